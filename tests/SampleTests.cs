/*
 * End-to-end checks of one French run of the sample game. SampleRun plays it once with a line
 * added to the AutoTranslator French file, snapshots every shown text, switches the host to
 * English, snapshots again, quits, and keeps the log and the saved cache file. xUnit builds one
 * SampleRun for the SampleTests class and disposes it after the last test, so every test reads the
 * same run and none starts the game. Each assertion looks a text up by its snapshot key, kind then
 * original, and compares what was shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ValheimModsFrench.Tests
{
    /// <summary>The sample game played once in French, then switched to English.</summary>
    public sealed class SampleRun : IDisposable
    {
        public SampleRun()
        {
            // The Game property initializer has already run, so the copied folder exists to be
            // edited; the added line gives a French text for piece_crystal_totem_desc.
            Game.Edit("AutoTranslator/fr.txt", text => text + "piece_crystal_totem_desc=Description du totem\n");
            Game.Start().Host.Run();
            // Snapshot builds a new dictionary, so switching to English below leaves French as it
            // was.
            French = Game.Snapshot();
            Game.Host.SetLanguage("English");
            English = Game.Snapshot();
            Game.Quit();
            // Log and cache are read after Quit, so they include what happened while quitting.
            Log = Game.Log;
            Cache = File.ReadAllText(Game.CachePath);
        }

        public Game Game { get; } = new Game();
        public Dictionary<string, string> French { get; }
        public Dictionary<string, string> English { get; }
        public string Log { get; }
        public string Cache { get; }
        public void Dispose() => Game.Dispose();
    }

    public sealed class SampleTests : IClassFixture<SampleRun>
    {
        private readonly SampleRun run;
        public SampleTests(SampleRun run) { this.run = run; }
        /// <summary>
        /// Indexing throws KeyNotFoundException if the run never showed that text.
        /// </summary>
        private string French(string shown) => run.French[shown];

        [Fact]
        public void StrictStartHooksTheGameAndTheModLabels()
        {
            Assert.Contains("Mode strict actif", run.Log);
            Assert.Contains("Traduction ciblée attachée : StoreAndCraft.ModManagerPanel.AddEntryRow", run.Log);
            // The log must not contain any error tag.
            Assert.DoesNotContain("[Error", run.Log);
        }

        [Fact]
        public void NativeTableIsCapturedAndKeepsTheGamesFrench()
        {
            // 106 native keys were taken from the sample localization.csv, and the game's own
            // French for its $keys is shown unchanged, multi-line story text included.
            Assert.Contains("Protection native prête : 106 clés", run.Log);
            Assert.Equal("Démarrer la partie", French("localize: $menu_start"));
            Assert.StartsWith("Odin, le Père de tous, vous a envoyé, guerrier tombé, au Valheim.\nProuvez", French("localize: $msg_storyline"));
        }

        [Fact]
        public void ModWordsComeOutInFrenchFromLabelsAndTheEngine()
        {
            Assert.Equal("Réglages", French("word: forge_settings | Settings"));
            Assert.Equal("Bienvenue à la forge", French("word: forge_welcome | Welcome to the forge"));
        }

        [Fact]
        public void TextTheEngineLacksStaysEnglishAndIsCounted()
        {
            // forge_motd has no French in the engine, so it stays English and the failure counter
            // echecs_service in the log is at least 1.
            Assert.Equal("The ravens are watching", French("word: forge_motd | The ravens are watching"));
            Assert.Matches(@"echecs_service=[1-9]", run.Log);
        }

        [Fact]
        public void ConfigLabelsOfLoadedModsBecomeModLiterals()
        {
            // A configuration label of a loaded mod, passed through Localize, comes out in French.
            Assert.Equal("Outils de rangement", French("localize: Storage tools"));
        }

        [Fact]
        public void StoreAndCraftLabelsAreTranslated()
        {
            Assert.Equal("Remplir au maximum", French("label: Fill to max"));
            // A label with no translation anywhere is shown unchanged.
            Assert.Equal("Some label nobody translated", French("label: Some label nobody translated"));
        }

        [Fact]
        public void WorkbenchesPlusLabelsAreTranslated()
        {
            Assert.Equal("Démontage", French("workbench: dismantle"));
            // An unknown workbench key is shown as the key itself.
            Assert.Equal("unknown_key", French("workbench: unknown_key"));
            Assert.Equal("Armes", French("recipecategory: Weapons"));
            Assert.Equal("Outils", French("craftcategory: Tools"));
            Assert.Equal("Armures", French("categorybar: Armor"));
            Assert.Equal("Forêt-Noire Bois", French("header: Black Forest Wood"));
        }

        [Fact]
        public void AzuEpiSlotNamesAreTranslated()
        {
            Assert.Equal("Anneau", French("slot: finger"));
        }

        [Fact]
        public void ModMenusAreTranslatedAndProtectedTextsKept()
        {
            // Both config entries have the same English description yet get different French ones,
            // so the French follows the entry and not only its text.
            Assert.Equal("Augmenter les crans de rotation | Double le nombre de crans de rotation.",
                French("config: bruce.valheim.comfymods.gizmo | Keys | SnapDivisionIncrement | Doubles snap divisions from current."));
            Assert.Equal("Réduire les crans de rotation | Divise par deux le nombre de crans de rotation.",
                French("config: bruce.valheim.comfymods.gizmo | Keys | SnapDivisionDecrement | Doubles snap divisions from current."));
            Assert.Equal("Remplir au maximum", French("menu: SAC_SettingsPanel | Label | Fill to max"));
            Assert.Equal("Afficher la grille d'alignement", French("menu: Gizmo_Settings | Option | Show the snap grid"));
            // Titles, key names, colour codes, shortcuts, input fields and rows inside a mask are
            // shown with their English text unchanged.
            foreach (var kept in new[] { "Title | Settings", "Key_Fill | Fill to max", "Color | #FF0000", "Shortcut | Ctrl + F5",
                "Search (input) | Sort by name", "Far row (masked) | Sort by name" })
                Assert.EndsWith(French("menu: SAC_SettingsPanel | " + kept), kept);
            // The same text in the HUD status line stays English as well.
            Assert.Equal("Sort by name", French("menu: HUD | Status | Sort by name"));
        }

        [Fact]
        public void SwitchingToEnglishRestoresEveryMenuText()
        {
            Assert.Equal("Fill to max", run.English["menu: SAC_SettingsPanel | Label | Fill to max"]);
            Assert.Equal("Show the snap grid", run.English["menu: Gizmo_Settings | Option | Show the snap grid"]);
            // Back in English, the config entry shows its key and its English description.
            Assert.Equal("SnapDivisionDecrement | Doubles snap divisions from current.",
                run.English["config: bruce.valheim.comfymods.gizmo | Keys | SnapDivisionDecrement | Doubles snap divisions from current."]);
        }

        [Fact]
        public void ModItemsAndPiecesShowInFrench()
        {
            Assert.Equal("<color=orange>Bâton de guérison</color> | Soigne progressivement toutes les personnes à proximité. | " +
                "<color=yellow>Régénération</color> | Soins progressifs: 12 s",
                French("item: jotunn | StaffOfHealing | Staff of Healing | Heals everyone over time. | Regeneration | HealOverTime: 12secs"));
            Assert.Equal("<color=orange>Cape de brume</color> | Tissée du brouillard des Brumes. | <color=yellow>Déplacement invisible</color> | Discrétion +25%",
                French("item: itemmanager | MistCloak | Mist Cloak | Woven from the fog of the Mistlands. | Moving unseen | Stealth +25%"));
            // The ObjectDB item's name and description are $keys with no entry, so they are kept
            // as they are, while its status effect is translated.
            Assert.Equal("<color=orange>$item_moder_ward</color> | $item_moder_ward_description | <color=yellow>Protection de Moder</color> | Durée: 300 s",
                French("item: objectdb | ModerWard | $item_moder_ward | $item_moder_ward_description | Ward of Moder | Duration: 300secs"));
            Assert.Equal("Forge des braises | Une forge qui ne refroidit jamais.", French("piece: piece_emberforge | Ember Forge | A forge that never cools."));
            // The piece's description key stays untranslated although SampleRun added a French
            // line for it to fr.txt.
            Assert.Equal("Totem de cristal | piece_crystal_totem_desc", French("piece: piece_totem | Crystal Totem | piece_crystal_totem_desc"));
            // The recipe shows the name, the description and the name again, all in French.
            Assert.Equal("Cape de brume | Tissée du brouillard des Brumes. | Cape de brume",
                French("recipe: MistCloakRecipe | Mist Cloak | Woven from the fog of the Mistlands."));
        }

        [Fact]
        public void EngineTranslationsAreSavedToTheDiskCache()
        {
            // The engine's translation of the welcome text was written to fr.xml as a Source and
            // Translation pair.
            Assert.Contains("<Source>Welcome to the forge</Source>", run.Cache);
            Assert.Contains("<Translation>Bienvenue à la forge</Translation>", run.Cache);
        }
    }
}
