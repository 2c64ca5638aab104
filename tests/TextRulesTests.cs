/*
 * Pins the behaviour of the translation layer with xUnit tests. TranslationPolicy decides which
 * literals and localization tokens may be translated and rewrites token-bearing input.
 * FrenchLabels and ModTextCatalog supply fixed French wording, MenuTextPolicy filters menu
 * strings, AttributedText swaps registered phrases inside larger text, and ProviderFailurePolicy
 * sorts provider error messages. Translators are simulated by dictionary lookups that return null
 * for unknown text, so a null from the code under test means the text is left alone. Tests share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValheimModsFrench.Tests
{
    public sealed class TranslationPolicyTests
    {
        /// <summary>
        /// Returns a fresh policy with Ready already set, because an unready policy refuses every
        /// literal, as the next test shows.
        /// </summary>
        private static TranslationPolicy Ready() => new TranslationPolicy { Ready = true };

        [Fact]
        public void ANativeLiteralWithTwoFrenchTextsIsDroppedForGood()
        {
            var policy = Ready();
            // Mapping "Wood" to "Bois" and then to "Bois fin" is a conflict, and registering
            // "Bois" again afterwards must not bring the entry back.
            policy.RegisterNativeLiteral("Wood", "Bois");
            policy.RegisterNativeLiteral("Wood", "Bois fin");
            policy.RegisterNativeLiteral("Wood", "Bois");
            // This French drops the {0} marker, and the collection must still end up empty.
            policy.RegisterNativeLiteral("{0} arrows", "flèches");
            Assert.Empty(policy.NativeLiteralFrench);
        }

        [Fact]
        public void OnlyModTextCanBeTranslatedOnceReady()
        {
            var policy = new TranslationPolicy();
            // Before Ready is set, even plain mod text is refused.
            Assert.False(policy.CanTranslateLiteral("Fill to max"));
            policy.Ready = true;
            policy.Protect("$menu_quit", "Quit");
            Assert.True(policy.CanTranslateLiteral("Fill to max"));
            Assert.False(policy.CanTranslateLiteral("Quit"));
            // Text carrying a $ token, a bare number with a unit, or more than 1000 characters is
            // refused.
            Assert.False(policy.CanTranslateLiteral("Costs $item_wood"));
            Assert.False(policy.CanTranslateLiteral("12 %"));
            Assert.False(policy.CanTranslateLiteral(new string('a', 1001)));
            Assert.False(policy.CanTranslateToken("menu_quit", "Leave"));
        }

        [Fact]
        public void MarkersMustMatchInOrder()
        {
            Assert.True(TranslationPolicy.SameMarkers("<b>Heals</b> {0}", "<b>Soigne</b> {0}"));
            // The same placeholders in swapped order fail, so the markers are compared as a
            // sequence and not as a set.
            Assert.False(TranslationPolicy.SameMarkers("{0} of {1}", "{1} de {0}"));
            Assert.False(TranslationPolicy.SameMarkers("Heals", null));
            // Tags, numbers and placeholders are removed, leaving only the word runs between them
            // to send for translation.
            Assert.Equal(new[] { "Heals", "allies" }, TranslationPolicy.RequestSegments("<b>Heals</b> 5 {0} allies"));
        }

        [Fact]
        public void MarkedTextIsTranslatedBetweenMarkersOrNotAtAll()
        {
            var words = new Dictionary<string, string> { ["Heals"] = "Soigne", ["allies"] = "alliés", ["foes"] = "<i>ennemis</i>" };
            Func<string, string> translate = s => words.TryGetValue(s, out var f) ? f : null;
            // The double space before {0} survives, so only the pieces between markers are
            // translated and the rest is rebuilt from the source.
            Assert.Equal("<b>Soigne</b>  {0} alliés", TranslationPolicy.TranslateMarkedText("<b>Heals</b>  {0} allies", translate));
            Assert.Null(TranslationPolicy.TranslateMarkedText("<b>Heals</b> friends", translate));
            Assert.Null(TranslationPolicy.TranslateMarkedText("<b>Heals</b> foes", translate));
        }

        [Fact]
        public void OnlyModKeysAreRewrittenWithFrenchThatKeepsTheMarkers()
        {
            var policy = Ready();
            policy.Protect("menu_quit", "Quitter");
            var table = new Dictionary<string, string> { ["menu_quit"] = "Quitter", ["mod_a"] = "Forge", ["mod_b"] = "Deal {0}" };
            var french = new Dictionary<string, string> { ["Forge"] = "Forge FR", ["Deal {0}"] = "Inflige" };
            Func<string, string> lookup = k => table.TryGetValue(k, out var v) ? v : null;
            Func<string, string> translate = s => french.TryGetValue(s, out var f) ? f : null;
            // Protected menu_quit is kept, mod_a gets its French, mod_b is kept because "Inflige"
            // lost the {0}, and mod_c is kept because the lookup knows nothing of it.
            Assert.Equal("$menu_quit Forge FR $mod_b $mod_c", policy.RewriteInput("$menu_quit $mod_a $mod_b $mod_c", lookup, translate));
            Assert.Equal("$mod_a", new TranslationPolicy().RewriteInput("$mod_a", lookup, translate));
        }
    }

    public sealed class LabelTests
    {
        [Fact]
        public void FixedLabelsIgnoreCaseAndReadEffectLines()
        {
            // Lookup ignores case. Effect lines keep their number and turn "secs" into " s".
            Assert.Equal("Réglages", FrenchLabels.Translate("settings"));
            Assert.Equal("Durée: 12.5 s", FrenchLabels.Translate("Duration: 12.5secs"));
            Assert.Equal("Soins progressifs: 12", FrenchLabels.Translate("HealOverTime: 12"));
            // The doubled space is collapsed and the bracketed sync suffix is translated along
            // with the label.
            Assert.Equal("Rayon maximal [Non synchronisé avec le serveur]", FrenchLabels.Translate("Max  Radius [Not Synced with Server]"));
            Assert.Null(FrenchLabels.Translate("Nobody knows this"));
            Assert.True(FrenchLabels.IsKnownFrench("Rayon maximal [Synchronisé avec le serveur]"));
            Assert.True(FrenchLabels.IsKnownFrench("Réglages"));
            Assert.False(FrenchLabels.IsKnownFrench("Settings"));
        }

        [Fact]
        public void MaterialHeadersTranslateWholeNamesFirst()
        {
            // Known names are translated in place, and an unknown word such as "Woodland" on the
            // next line stays English. Null comes only when nothing matched.
            Assert.Equal("Terres embrumées Métal noir", FrenchLabels.MaterialHeader("Mistlands Black Metal"));
            Assert.Equal("Woodland Prairies", FrenchLabels.MaterialHeader("Woodland Meadows"));
            Assert.Null(FrenchLabels.MaterialHeader("Nothing to see"));
        }

        [Fact]
        public void SlotsAndShortcuts()
        {
            // The French slot name "Doigt" is accepted as input, and "BACK" shows the match
            // ignores case.
            Assert.Equal("Anneau", FrenchLabels.Slot("Doigt"));
            Assert.Equal("Cape", FrenchLabels.Slot("BACK"));
            Assert.Null(FrenchLabels.Slot("tail"));
            // Modifiers may be written with or without spaces around +, and mouse and joystick
            // buttons count as keys.
            foreach (var shortcut in new[] { "Ctrl + F5", "LeftShift+A", "Mouse1", "RightAlt + JoystickButton3" })
                Assert.True(FrenchLabels.IsShortcut(shortcut), shortcut);
            Assert.False(FrenchLabels.IsShortcut("a"));
            // A lone letter, or a modifier joined to an ordinary word, is not a shortcut.
            Assert.False(FrenchLabels.IsShortcut("Ctrl + Settings"));
        }

        [Fact]
        public void TheCatalogMatchesKeysExactlyAndTextsLoosely()
        {
            Assert.Equal("Démontage", ModTextCatalog.Workbench("dismantle"));
            // Workbench keys must match exactly, including case.
            Assert.Null(ModTextCatalog.Workbench("Dismantle"));
            // Translate trims the text and collapses whitespace and newlines before the
            // case-insensitive lookup.
            Assert.Equal("Rayon maximal", ModTextCatalog.Translate(" max\n radius "));
            // An unknown label with a sync suffix gives null rather than a suffix-only
            // translation.
            Assert.Null(ModTextCatalog.Translate("Unknown [Synced with Server]"));
        }

        [Fact]
        public void TheDecrementDescriptionIsMendedOnlyForTheGizmoOwners()
        {
            const string text = "Doubles snap divisions from current.";
            // The fixed text applies only for the two gizmo owner ids, only for the decrement key
            // in any case, and only when the English text matches exactly.
            Assert.Equal("Divise par deux le nombre de crans de rotation.",
                ModTextCatalog.ContextDescription("bruce.valheim.comfygizmo", "snapdivisiondecrement", text));
            Assert.Null(ModTextCatalog.ContextDescription("bruce.valheim.comfymods.gizmo", "SnapDivisionIncrement", text));
            Assert.Null(ModTextCatalog.ContextDescription("someone.else", "SnapDivisionDecrement", text));
            Assert.Null(ModTextCatalog.ContextDescription("bruce.valheim.comfymods.gizmo", "SnapDivisionDecrement", "Other."));
        }
    }

    public sealed class MenuTextPolicyTests
    {
        [Fact]
        public void RectanglesThatOnlyTouchDoNotOverlap()
        {
            // Edges are exclusive: a rectangle starting at 300 where the other ends at 300 merely
            // touches, while starting at 290 overlaps by 10.
            Assert.False(MenuTextPolicy.RectanglesOverlap(0, 300, 200, 320, 0, 0, 400, 300));
            Assert.True(MenuTextPolicy.RectanglesOverlap(0, 290, 200, 310, 0, 0, 400, 300));
        }

        [Fact]
        public void TechnicalValuesAndProtectedNamesAreKept()
        {
            // Hex colours with 6 or 8 digits, bare hex, signed comma decimals, URLs, paths, key
            // names and whitespace-only strings are all kept.
            foreach (var value in new[] { "#FF0000", "#FF000080", "DEADBEEF", "-12,5", "https://example.org/x", "C:\\Games", "F12", " " })
                Assert.True(MenuTextPolicy.IsTechnicalValue(value), value);
            Assert.False(MenuTextPolicy.IsTechnicalValue("Fill to max"));
            // Protected names match whole words or a word followed by an underscore, so "Keys" is
            // not protected.
            foreach (var name in new[] { "Widget", "Key", "Title", "Info", "Key_Fill", "Mod_Gizmo" })
                Assert.True(MenuTextPolicy.IsProtectedObject(name), name);
            Assert.False(MenuTextPolicy.IsProtectedObject("Keys"));
        }

        [Fact]
        public void OnlyBareIdentifiersAreSplitIntoWords()
        {
            // Identifiers split at case changes and underscores, an acronym run such as "HTTP"
            // stays whole, and text that already has spaces is returned unchanged.
            Assert.Equal("Max Radius Key", MenuTextPolicy.TranslationSource("MaxRadius_Key"));
            Assert.Equal("HTTP Port", MenuTextPolicy.TranslationSource("HTTPPort"));
            Assert.Equal("Fill to max", MenuTextPolicy.TranslationSource("Fill to max"));
        }
    }

    public sealed class AttributedTextTests
    {
        /// <summary>
        /// Uses the dictionary indexer, which throws for a missing key, so each test also proves
        /// that Rewrite asks only for registered phrases.
        /// </summary>
        private static string Rewrite(string text, Dictionary<string, string> french)
        {
            var attributed = new AttributedText();
            foreach (var source in french.Keys) attributed.Register(source);
            return attributed.Rewrite(text, s => french[s]);
        }

        [Fact]
        public void PhrasesAreLinesAndThePiecesBetweenNumbers()
        {
            // Yields each tag-free line first, then the pieces of that line around a number such
            // as "5%".
            Assert.Equal(new[] { "Adds 5% damage", "Adds", "damage", "to wolves" },
                AttributedText.SourcePhrases("<b>Adds 5% damage</b>\nto wolves").ToArray());
        }

        [Fact]
        public void TheLongestPhraseWinsAndWordEdgesHold()
        {
            var french = new Dictionary<string, string> { ["Max"] = "Maxi", ["Max Health"] = "Santé max", ["Fire"] = "Feu" };
            // "Max Health" wins over the shorter "Max" at the start, and the lone "Max" still gets
            // its own translation.
            Assert.Equal("Santé max: 10, Maxi", Rewrite("Max Health: 10, Max", french));
            // "Fire" inside "Firewood" and "Wildfire" is left alone because word edges are
            // required.
            Assert.Equal("Firewood Wildfire Feu", Rewrite("Firewood Wildfire Fire", french));
        }

        [Fact]
        public void SecsCountsRightAfterADigit()
        {
            // "secs" counts as a word straight after a digit, and its French " s" yields "10 s".
            Assert.Equal("Durée 10 s", Rewrite("Duration 10secs", new Dictionary<string, string> { ["Duration"] = "Durée", ["secs"] = " s" }));
        }

        [Fact]
        public void NumbersAndMarkersAreKept()
        {
            // Translations that change a number ("Heals 5" to "Soigne 6") or add a placeholder
            // ("Cold" to "{0} froid") are refused, while tags and $ tokens stay untouched.
            var french = new Dictionary<string, string> { ["Heals 5"] = "Soigne 6", ["Fire"] = "Feu", ["Cold"] = "{0} froid" };
            Assert.Equal("Heals 5 <color=red>Feu</color> $item_fire {0} Cold",
                Rewrite("Heals 5 <color=red>Fire</color> $item_fire {0} Cold", french));
            Assert.False(AttributedText.SameNumbers("1.5", "1,5"));
        }
    }

    public sealed class ProviderFailurePolicyTests
    {
        /// <summary>
        /// Null means no failure, and wording nothing else matches, such as "Error 4031", falls
        /// through to Transient.
        /// </summary>
        [Theory]
        [InlineData(null, TranslationFailureKind.None)]
        [InlineData("This text is already considered a translation for something else.", TranslationFailureKind.AlreadyTranslated)]
        [InlineData("The provided text exceeds the maximum length.", TranslationFailureKind.NotTranslatable)]
        [InlineData("The provided text (abc) cannot be translated.", TranslationFailureKind.NotTranslatable)]
        [InlineData("The translation endpoint is shutdown.", TranslationFailureKind.Unavailable)]
        [InlineData("HTTP 429: slow down", TranslationFailureKind.AccessDenied)]
        [InlineData("forbidden", TranslationFailureKind.AccessDenied)]
        [InlineData("Error 4031", TranslationFailureKind.Transient)]
        public void ErrorsAreClassifiedByTheirWording(string error, TranslationFailureKind kind)
        {
            Assert.Equal(kind, ProviderFailurePolicy.Classify(error));
        }
    }
}
