/*
 * Decides which game and mod texts may be machine-translated into French, and supplies fixed
 * French labels. TranslationPolicy keeps protected native keys and texts, filled through Protect,
 * plus a map of unambiguous English-to-French native literals. Once Ready is set, RewriteInput
 * swaps each $token for a translation of its looked-up text, but only when the key and text are
 * unprotected and the markers (tokens, brace groups, tags) come back unchanged and in the same
 * order. TranslateMarkedText translates only the prose between markers. FrenchLabels answers from
 * a fixed case-insensitive table and an effect-line pattern, then falls back to ModTextCatalog.
 */
using System.Collections.Generic;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimModsFrench;

public sealed class TranslationPolicy
{
    /// <summary>
    /// Group 1 captures the key without its dollar sign, made of letters, digits and underscores,
    /// so "$item_axe." yields "item_axe".
    /// </summary>
    private static readonly Regex Tokens = new(@"\$([\w]+)");
    /// <summary>
    /// Matches $names, brace groups that contain no inner braces, and angle-bracket tags; every
    /// translation is checked to keep this exact marker sequence.
    /// </summary>
    private static readonly Regex Markers = new(@"\$\w+|\{[^{}]*\}|<[^>]+>");
    /// <summary>
    /// Keys are stored without leading dollar signs and compared ordinally, so case matters.
    /// </summary>
    public readonly HashSet<string> NativeKeys = new(StringComparer.Ordinal);
    public readonly HashSet<string> NativeTexts = new(StringComparer.Ordinal);
    public readonly HashSet<string> ModLiterals = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> NativeLiteralFrench = new(StringComparer.Ordinal);
    /// <summary>
    /// Once an English literal has been given two different French values, it is dropped from
    /// NativeLiteralFrench and every later registration for it is ignored.
    /// </summary>
    private readonly HashSet<string> ambiguousNativeLiterals = new(StringComparer.Ordinal);
    /// <summary>
    /// Gates CanTranslateLiteral, CanTranslateToken and RewriteInput; while false, nothing
    /// qualifies and RewriteInput returns its input untouched.
    /// </summary>
    public bool Ready;
    /// <summary>
    /// Registering the same pair twice just rewrites it, but "Open" as "Ouvrir" then "Ouvert" makes
    /// it ambiguous. A pair whose markers differ is neither stored nor marked ambiguous.
    /// </summary>
    public void RegisterNativeLiteral(string english, string french)
    {
        if (string.IsNullOrWhiteSpace(english) || string.IsNullOrWhiteSpace(french) || ambiguousNativeLiterals.Contains(english))
            return;
        if (NativeLiteralFrench.TryGetValue(english, out var previous) && previous != french)
        {
            NativeLiteralFrench.Remove(english);
            ambiguousNativeLiterals.Add(english);
        }
        else if (SameMarkers(english, french))
            NativeLiteralFrench[english] = french;
    }
    /// <summary>
    /// The check runs at call time, so literals registered before Ready is set are not recorded.
    /// </summary>
    public void RegisterModLiteral(string source)
    {
        if (CanTranslateLiteral(source))
            ModLiterals.Add(source);
    }

    /// <summary>
    /// Needs two consecutive ASCII letters, no dollar sign anywhere, at most 1000 characters, and
    /// no exact match in NativeTexts; "OK" passes, while "42%" and "Take $item" fail.
    /// </summary>
    public bool CanTranslateLiteral(string source) =>
        Ready && !string.IsNullOrWhiteSpace(source) && source.Length <= 1000 && !NativeTexts.Contains(source) && !source.Contains("$") &&
        Regex.IsMatch(source, @"[A-Za-z]{2}");
    /// <summary>
    /// "$$sword" is stored as key "sword" because TrimStart removes every leading dollar. Empty
    /// keys and whitespace-only values are skipped.
    /// </summary>
    public void Protect(string key, string value)
    {
        if (!string.IsNullOrEmpty(key)) NativeKeys.Add(key.TrimStart('$'));
        if (!string.IsNullOrWhiteSpace(value)) NativeTexts.Add(value);
    }
    /// <summary>
    /// Unlike CanTranslateLiteral, the source may contain markers and need not contain letters;
    /// only the key and text protections and the length limit apply.
    /// </summary>
    public bool CanTranslateToken(string key, string source) => Ready && !NativeKeys.Contains(key) && !string.IsNullOrWhiteSpace(source) && source.Length <= 1000 && !NativeTexts.Contains(source);
    /// <summary>
    /// Compares markers as ordered lists: "Deal {0} to &lt;b&gt;" and "Inflige {0} à &lt;b&gt;"
    /// match, but swapping {0} and &lt;b&gt; fails. Two marker-free strings match, and null on
    /// either side does not.
    /// </summary>
    public static bool SameMarkers(string source, string translated)
    {
        if (source == null || translated == null)
            return false;
        var a = new List<string>();
        foreach (Match m in Markers.Matches(source))
            a.Add(m.Value);
        var b = new List<string>();
        foreach (Match m in Markers.Matches(translated))
            b.Add(m.Value);
        if (a.Count != b.Count)
            return false;
        for (var index = 0; index < a.Count; index++)
            if (a[index] != b[index])
                return false;
        return true;
    }

    public static bool HasMarkers(string source) => source != null && Markers.IsMatch(source);
    /// <summary>
    /// Yields the trimmed pieces between markers that contain two ASCII letters, the same pieces
    /// TranslatePart would translate; "Heal &lt;b&gt;20&lt;/b&gt; HP" yields "Heal" and "HP", while
    /// the marker-free gap "20" is skipped.
    /// </summary>
    public static IEnumerable<string> RequestSegments(string source)
    {
        if (string.IsNullOrEmpty(source))
            yield break;
        foreach (var part in Markers.Split(source))
        {
            var trimmed = part.Trim();
            if (Regex.IsMatch(trimmed, @"[A-Za-z]{2}"))
                yield return trimmed;
        }
    }
    /// <summary>
    /// Markers are copied verbatim and each gap between them goes through TranslatePart. One failed
    /// gap makes the whole result null, though later gaps are still translated.
    /// </summary>
    public static string TranslateMarkedText(string source, Func<string, string> translate)
    {
        var output = new StringBuilder();
        var position = 0;
        var ready = true;
        foreach (Match marker in Markers.Matches(source))
        {
            // Adjacent markers leave an empty gap, which TranslatePart returns unchanged because
            // it has no letters.
            output.Append(TranslatePart(source.Substring(position, marker.Index - position), translate, ref ready));
            output.Append(marker.Value);
            position = marker.Index + marker.Length;
        }
        // The tail after the last marker, or the whole text when there are no markers.
        output.Append(TranslatePart(source.Substring(position), translate, ref ready));
        return ready ? output.ToString() : null;
    }
    /// <summary>
    /// Surrounding whitespace is kept: "  Heal " sends "Heal" to translate and, given "Soigne",
    /// returns "  Soigne ". A blank result, or one that brings in its own markers, clears ready and
    /// returns the gap as it was.
    /// </summary>
    private static string TranslatePart(string text, Func<string, string> translate, ref bool ready)
    {
        if (!Regex.IsMatch(text, @"[A-Za-z]{2}"))
            return text;
        var trimmed = text.Trim();
        var translated = translate(trimmed);
        if (string.IsNullOrWhiteSpace(translated) || HasMarkers(translated))
        {
            ready = false;
            return text;
        }

        // The first occurrence of the trimmed text begins right after the leading whitespace, so
        // only the core is replaced.
        var start = text.IndexOf(trimmed, StringComparison.Ordinal);
        return text.Substring(0, start) + translated + text.Substring(start + trimmed.Length);
    }
    /// <summary>
    /// Each $token is handled on its own: a protected key, a rejected looked-up text, or a
    /// translation that is empty or changes the markers leaves that token as written, while the
    /// rest can still be replaced.
    /// </summary>
    public string RewriteInput(string input, Func<string, string> lookup, Func<string, string> translate)
    {
        if (!Ready || string.IsNullOrEmpty(input))
            return input;
        return Tokens.Replace(input, match =>
        {
            var key = match.Groups[1].Value;
            // Checked before lookup, so protected keys never reach the lookup delegate.
            if (NativeKeys.Contains(key)) return match.Value;
            var source = lookup(key);
            if (!CanTranslateToken(key, source)) return match.Value;
            var french = translate(source);
            if (string.IsNullOrEmpty(french) || !SameMarkers(source, french)) return match.Value;
            return french;
        });
    }
}

public static class FrenchLabels
{
    /// <summary>
    /// Keys are matched case-insensitively, so "weapons" finds "Weapons". Some values carry their
    /// own spacing, as with "secs" mapping to " s".
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        // MMHImpEquipment
        ["Staff of Healing"] = "Bâton de guérison",
        ["Crystal Totem"] = "Totem de cristal",
        ["Moders Heritage"] = "Héritage de Moder",
        ["Heals everyone over time."] = "Soigne progressivement toutes les personnes à proximité.",
        ["HealOverTime"] = "Soins progressifs",
        ["Duration"] = "Durée",
        ["secs"] = " s",
        ["HealOverTime:"] = "Soins progressifs :",
        ["Duration:"] = "Durée :",
        ["Boost wearer's Eitr by"] = "Augmente l'Eitr du porteur de",
        // MMHImpAdditional
        ["Cultivatable piece of ground that can be placed on rafts."] = "Sol cultivable pouvant être placé sur les radeaux.",
        ["All"] = "Tout", ["Weapons"] = "Armes", ["Armor"] = "Armures", ["Shields"] = "Boucliers", ["Tools"] = "Outils", ["Ammo"] = "Munitions", ["Magic"] = "Magie", ["Food"] = "Nourriture", ["Feasts"] = "Festins", ["Bait"] = "Appâts", ["Potions"] = "Potions", ["Materials"] = "Matériaux", ["Trinkets"] = "Bijoux", ["Clothes"] = "Vêtements", ["Furniture"] = "Meubles", ["Building"] = "Construction",
        ["Health"] = "Santé", ["Stamina"] = "Endurance", ["Eitr"] = "Eitr", ["Cast"] = "Fonte", ["Prep"] = "Préparation", ["Fish"] = "Poissons", ["Misc"] = "Divers", ["Mix"] = "Divers",
        ["Wood"] = "Bois", ["Stone"] = "Pierre", ["FineWood"] = "Bois fin", ["BlackMetal"] = "Métal noir", ["Bronze"] = "Bronze", ["Copper"] = "Cuivre", ["Silver"] = "Argent", ["Iron"] = "Fer", ["Flint"] = "Silex", ["Bone"] = "Os", ["Leather"] = "Cuir", ["Bows"] = "Arcs", ["Crossbows"] = "Arbalètes", ["Chitin"] = "Chitine", ["Crystal"] = "Cristal", ["Obsidian"] = "Obsidienne", ["Ancient"] = "Ancien", ["Wolf"] = "Loup", ["Root"] = "Racines", ["Capes"] = "Capes", ["Rags"] = "Haillons", ["Rag"] = "Haillons", ["Rootweave Cape"] = "Cape tissée de racines", ["Carapace"] = "Carapace", ["Flametal"] = "Flametal", ["Needle"] = "Dard", ["Antler"] = "Bois de cerf",
        ["Settings"] = "Réglages", ["Fill to max"] = "Remplir au maximum", ["Auto-fill"] = "Remplissage auto", ["Auto-store"] = "Stockage auto", ["on"] = "activé", ["off"] = "désactivé", ["Save"] = "Enregistrer", ["Close"] = "Fermer",
        // ModMenu
        ["Mods"] = "Mods", ["Mods by Ellenor"] = "Mods de Ellenor", ["Other mods"] = "Autres mods", ["Choose a mod to change its settings."] = "Choisissez un mod pour modifier ses réglages.", ["Favorite"] = "Favori", ["(this mod)"] = "(ce mod)", ["mods have no settings."] = "mods n’ont aucun réglage.",
        // MoreRecipes
        ["Bone War Pike"] = "Pique de guerre en os", ["Dwarven War Pike"] = "Pique de guerre naine", ["Fletcher table"] = "Table d’archerie", ["Bow vise"] = "Étau d’archerie",
        // GizmoLocalisation
        ["GizmoColors - X"] = "Couleurs - axe X",
        ["GizmoColors - Y"] = "Couleurs - axe Y",
        ["GizmoColors - Z"] = "Couleurs - axe Z",
        ["XGizmoColor"] = "Couleur de l'axe X",
        ["YGizmoColor"] = "Couleur de l'axe Y",
        ["ZGizmoColor"] = "Couleur de l'axe Z",
        ["emissionColorFactorX"] = "Intensite lumineuse X",
        ["emissionColorFactorY"] = "Intensite lumineuse Y",
        ["emissionColorFactorZ"] = "Intensite lumineuse Z",
        ["Sets the color of x gizmo (rotations about x axis)."] = "Definit la couleur du gizmo pour les rotations autour de l'axe X.",
        ["Sets the color of y gizmo (rotations about y axis)."] = "Definit la couleur du gizmo pour les rotations autour de l'axe Y.",
        ["Sets the color of z gizmo (rotations about z axis)."] = "Definit la couleur du gizmo pour les rotations autour de l'axe Z.",
        ["Factor to multiply the target color by and set as emission color."] = "Multiplicateur de la couleur utilisee pour l'emission lumineuse.",
        ["Keys"] = "Touches",
        ["SnapDivisions"] = "Pas de rotation",
        ["Number of snap angles per 180 degrees. Vanilla uses 8."] = "Nombre de crans de rotation sur 180 degrés. Le jeu de base en utilise 8.",
        ["XRotationKey"] = "Rotation autour de X",
        ["ZRotationKey"] = "Rotation autour de Z",
        ["ResetRotationKey"] = "Réinitialiser l'axe sélectionné",
        ["ResetAllRotationKey"] = "Réinitialiser tous les axes",
        ["ChangeRotationMode"] = "Changer de mode de rotation",
        ["CopyPieceRotation"] = "Copier la rotation d'une pièce",
        ["SelectTargetPieceKey"] = "Choisir la pièce de référence",
        ["SnapDivisionIncrement"] = "Augmenter les crans de rotation",
        ["SnapDivisionDecrement"] = "Réduire les crans de rotation",
        ["Hold this key to rotate on the X-axis/plane (red circle)."] = "Maintenez cette touche pour tourner autour de l'axe X (cercle rouge).",
        ["Hold this key to rotate on the Z-axis/plane (blue circle)."] = "Maintenez cette touche pour tourner autour de l'axe Z (cercle bleu).",
        ["Press this key to reset the selected axis to zero rotation."] = "Appuyez pour remettre à zéro la rotation de l'axe sélectionné.",
        ["Press this key to reset _all axis_ rotations to zero rotation."] = "Appuyez pour remettre à zéro la rotation de tous les axes.",
        ["Press this key to toggle rotation modes."] = "Appuyez pour changer de mode de rotation.",
        ["Press this key to copy targeted piece's rotation."] = "Appuyez pour copier la rotation de la pièce visée.",
        ["Selects target piece to be used."] = "Sélectionne la pièce de référence.",
        ["Doubles snap divisions from current."] = "Double le nombre de crans de rotation.",
        // WorkbenchesPlus
        ["EnableMod"] = "Activer le mod", ["Master switch for Workbenches+."] = "Active ou désactive Workbenches+.",
        ["Crafting Menu"] = "Menu de fabrication",
        ["EnableCategories"] = "Afficher les catégories", ["Show category chips under the repair button."] = "Affiche les catégories sous le bouton de réparation.",
        ["ShowCraftabilityIndicators"] = "Signaler les recettes réalisables", ["Show a small green checkmark on fully craftable recipe rows."] = "Affiche une coche verte pour les recettes dont tous les ingrédients sont disponibles.",
        ["EnableCraftMultiplier"] = "Activer la fabrication multiple", ["Show up/down arrows beside the craft button to craft several at once."] = "Affiche des flèches près du bouton de fabrication pour créer plusieurs objets à la fois.",
        ["EnableUpgradeCompare"] = "Comparer les améliorations",
        ["Dismantle"] = "Démontage",
        ["EnableDismantle"] = "Activer le démontage", ["DismantleRefundPercent"] = "Matériaux récupérés au démontage (%)",
        ["Weapon Vanity"] = "Apparence des armes",
        ["Vanity"] = "Apparence",
        ["Loadout"] = "Équipement prédéfini",
        ["Rootweave Chest"] = "Tunique tissée de racines",
        ["Shows the vanity button (👔) in the inventory. Use this to customize your character's appearance with cosmetic overrides. [Synced with Server]"] = "Affiche le bouton d'apparence dans l'inventaire pour personnaliser l'aspect du personnage sans modifier son équipement. [Synchronisé avec le serveur]",
        ["Shows the loadout button (🎯) in the inventory. Use this to save and quickly swap between different equipment sets. [Synced with Server]"] = "Affiche le bouton des équipements prédéfinis pour enregistrer et changer rapidement d'ensemble. [Synchronisé avec le serveur]",
    };

    /// <summary>
    /// Built from the label values with ordinal comparison, so recognizing French text is
    /// case-sensitive even though the label lookup is not.
    /// </summary>
    private static readonly HashSet<string> FrenchTexts = new(Labels.Values, StringComparer.Ordinal);
    /// <summary>
    /// Replaces whole-word, case-sensitive biome and material names: biomes map inline, and the
    /// rest go through Translate or stay as they are. "Iron Swamp" becomes "Fer Marais". Multi-word
    /// names and "Mountains" are listed before their shorter forms so the longer match wins.
    /// </summary>
    public static string MaterialHeader(string source)
    {
        if (string.IsNullOrEmpty(source)) return null;
        var translated = Regex.Replace(source,
            @"\b(?:Black Forest|Deep North|Fine Wood|Black Metal|FineWood|BlackMetal|Meadows|Mountains|Mountain|Mistlands|Ashlands|Ocean|Swamp|Plains|Wood|Stone|Flint|Copper|Bronze|Chitin|Iron|Silver|Crystal|Antler|Leather|Bear|Serpent|Yggdrasil|Needle|Carapace|Charred|Flametal|Bloodgold|Rags|Rag|Bone|Root|Materials|Misc|Mix)\b",
            match => match.Value switch
            {
                "Black Forest" => "Forêt-Noire", "Deep North" => "Grand Nord", "Meadows" => "Prairies", "Mountains" or "Mountain" => "Montagnes", "Mistlands" => "Terres embrumées", "Ashlands" => "Terres de cendres", "Ocean" => "Océan", "Swamp" => "Marais", "Plains" => "Plaines", _ => Translate(match.Value) ?? match.Value
            });
        // Null signals that nothing changed or that the markers no longer match.
        return translated != source && TranslationPolicy.SameMarkers(source, translated) ? translated : null;
    }
    /// <summary>
    /// Checks the effect-line pattern first, then the label table, then ModTextCatalog; "Duration:
    /// 12.5secs" gives "Durée: 12.5 s", and "HealOverTime:3" gives "Soins progressifs: 3".
    /// </summary>
    public static string Translate(string source)
    {
        if (source == null) return null;
        // The number may use a dot or a comma and is copied exactly as written.
        var effect = Regex.Match(source, @"^(HealOverTime|Duration):\s*(\d+(?:[.,]\d+)?)(secs)?$");
        if (effect.Success)
            return (effect.Groups[1].Value == "HealOverTime" ? "Soins progressifs: " : "Durée: ") + effect.Groups[2].Value + (effect.Groups[3].Success ? " s" : "");
        return Labels.TryGetValue(source, out var french) ? french : ModTextCatalog.Translate(source);
    }
    /// <summary>
    /// True for any label value, matched case-sensitively, or for text ModTextCatalog reports as
    /// French.
    /// </summary>
    public static bool IsKnownFrench(string source) => source != null && (FrenchTexts.Contains(source) || ModTextCatalog.IsFrench(source));

    /// <summary>
    /// Maps English or French slot names, compared after invariant lowercasing, to a short French
    /// label, so "RING" and "anneau" both give "Anneau". Unknown names give null.
    /// </summary>
    public static string Slot(string source)
    {
        if (source == null) return null;
        return source.ToLowerInvariant() switch
        {
            "finger" or "doigt" or "ring" or "anneau" => "Anneau",
            "chest" or "bréchet" or "brechet" or "torse" => "Torse",
            "legs" or "jambes" or "jambières" => "Jambes",
            "shoulder" or "épaule" or "épaules" or "back" => "Cape",
            "head" or "tête" => "Tête",
            "utility" or "utilitaire" => "Utilitaire",
            "wisplight" or "lumière de feu-follet" => "Feu-follet",
            "backpack" or "packpack" or "sac à dos" => "Sac",
            "earring" or "boucle d’oreille" or "boucle d'oreille" => "Boucle",
            "trinket" or "bijou" => "Bijou",
            _ => null
        };
    }

    /// <summary>
    /// Accepts any number of "modifier +" prefixes, with optional Left or Right and spaces around
    /// the plus, then one key. "LeftCtrl + F5" matches, but "Shift+a" does not, because single
    /// letters must be uppercase, and neither does "F123", because function keys allow at most two
    /// digits.
    /// </summary>
    public static bool IsShortcut(string source) =>
        !string.IsNullOrEmpty(source) && Regex.IsMatch(source,
            @"^(?:(?:Left|Right)?(?:Ctrl|Control|Alt|Shift|Command)\s*\+\s*)*(?:JoystickButton\d+|Mouse\d+|[A-Z]|F\d{1,2}|LeftControl|RightControl|LeftAlt|RightAlt|LeftShift|RightShift)$");
}
