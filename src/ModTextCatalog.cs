/*
 * Holds fixed English-to-French tables for mod texts and answers lookups against them. Workbench
 * resolves short keys. Translate collapses whitespace, tries an exact lookup, then retries after
 * removing a known server-sync suffix and adds that suffix's French form back. IsFrench works the
 * other way: it strips French suffixes and tests the text against a set of every French value,
 * which the static constructor builds once. ContextDescription returns a fixed French description
 * for one setting key of two owner ids, and only when the English source matches exactly. No table
 * is changed after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ValheimModsFrench
{
    public static class ModTextCatalog
    {
        /// <summary>
        /// Keys are compared ordinally, so case matters: "biome0" resolves but "Biome0" does not.
        /// </summary>
        private static readonly Dictionary<string, string> WorkbenchKeys =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"dismantle","Démontage"}, {"dismantled","Objet démonté"}, {"dismantle_failed","Démontage impossible"},
            {"build_range","Portée de construction"}, {"default","par défaut"},
            {"no_access","Vous n'avez pas accès à cet endroit"}, {"now","actuellement"},
            {"search","Rechercher..."}, {"favorites","Favoris"},
            {"biome0","Prairies"}, {"biome1","Forêt-Noire"}, {"biome2","Marais"}, {"biome3","Montagnes"},
            {"biome4","Plaines"}, {"biome5","Terres embrumées"}, {"biome6","Terres de cendres"}, {"biome7","Grand Nord"},
            {"sub_OneHand","Une main"}, {"sub_TwoHand","Deux mains"}, {"sub_Knives","Couteaux"},
            {"sub_Swords","Épées"}, {"sub_Clubs","Massues"}, {"sub_Axes","Haches"}, {"sub_Spears","Lances"},
            {"sub_Polearms","Armes d'hast"}, {"sub_Bows","Arcs"}, {"sub_Crossbows","Arbalètes"},
            {"sub_Fists","Armes de poing"}, {"sub_Bombs","Bombes"}
        };

        /// <summary>
        /// Lookups here ignore case. Keys are stored with single spaces so that they line up with
        /// Normalize output. A multi-line description in the game still matches once its line
        /// breaks collapse to single spaces.
        /// </summary>
        private static readonly Dictionary<string, string> Texts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Flint Mace","Massue en silex"}, {"Crude Crossbow","Arbalète rudimentaire"},
            {"Fine Wood","Bois fin"}, {"Black Metal","Métal noir"}, {"Bear","Ours"},
            {"Serpent","Serpent"}, {"Yggdrasil","Yggdrasil"}, {"Charred","Carbonisé"}, {"Bloodgold","Or sanguin"},
            {"Hover an inventory item first.","Survolez d'abord un objet de l'inventaire."},
            {"1 - Global","1 - Général"}, {"2 - Radius","2 - Rayon"}, {"3 - Sharpness","3 - Netteté"},
            {"4 - Shovel","4 - Pelle"}, {"5 - Hoe","5 - Houe"}, {"6 - Cultivator","6 - Cultivateur"},
            {"Verbosity","Détail du journal"}, {"HoverInfo","Afficher la hauteur du terrain"},
            {"Radius Modifier","Ajuster le rayon"}, {"Adjust Radius Key","Touche d'ajustement du rayon"},
            {"Radius Scroll Speed","Variation du rayon à la molette"}, {"Max Radius","Rayon maximal"},
            {"Sharpness Modifier","Ajuster la netteté"}, {"Adjust Sharpness Key","Touche d'ajustement de la netteté"},
            {"Sharpness Scroll Speed","Variation de la netteté à la molette"}, {"Shovel","Activer la pelle"},
            {"Low will log basic information about the mod. Medium will log information that is useful for troubleshooting. High will log a lot of information, do not set it to this without good reason as it will slow Down your game.","Faible : informations essentielles. Moyen : informations de diagnostic. Élevé : journal détaillé, susceptible de ralentir le jeu."},
            {"Set to true/enabled to show terrain height when using square terrain tools.","Affiche la hauteur du terrain lors de l'utilisation des outils de terrassement carrés."},
            {"Set to true/enabled to allow modifying the radius of terrain tools using the scroll wheel. Note: Radius cannot be changed on square terraforming tools.","Permet d'ajuster le rayon des outils de terrassement avec la molette. Le rayon des outils carrés reste fixe."},
            {"Modifier key that must be held down when using scroll wheel to change the radius of terrain tools.","Touche à maintenir pendant l'utilisation de la molette pour ajuster le rayon des outils de terrassement."},
            {"How much each tick of movement from the scroll wheel will change radius size. Larger magnitude means the radius will faster. Negative numbers will reverse the scroll direction to adjust the radius.","Variation du rayon par cran de molette. Une valeur plus grande accélère l'ajustement ; une valeur négative inverse le sens."},
            {"Maximum radius of terrain tools.","Rayon maximal des outils de terrassement."},
            {"Set to true/enabled to allow modifying the hardness of terrain tools using the scroll wheel. Note: Sharpness cannot be changed on square terraforming tools and tools that do not alter ground height do not have a hardness.","Permet d'ajuster la netteté des outils de terrassement avec la molette. Ce réglage ne s'applique ni aux outils carrés, ni aux outils qui ne changent pas la hauteur du sol."},
            {"Modifier key that must be held down when using scroll wheel to change the hardness of terrain tools.","Touche à maintenir pendant l'utilisation de la molette pour ajuster la netteté des outils de terrassement."},
            {"How much each tick of movement from the scroll wheel will change sharpness. Larger magnitude means the sharpness will faster. Negative numbers will reverse the scroll direction to adjust the sharpness.","Variation de la netteté par cran de molette. Une valeur plus grande accélère l'ajustement ; une valeur négative inverse le sens."},
            {"Whether the shovel is craftable in-game. If Enabled then crafting is allowed. If Disabled then crafting new shovels is prevented but existing shovels are untouched.","Autorise la fabrication de pelles. Désactiver cette option empêche d'en fabriquer de nouvelles sans modifier les pelles existantes."},
            {"Set to true/enabled to add this terrain tool. Set to false/disabled to remove it.","Active ou retire cet outil de terrassement."},
            {"Percent of the crafting materials returned by dismantle.","Pourcentage des matériaux de fabrication récupérés lors du démontage."}
        };

        /// <summary>
        /// Holds every value from both tables and is compared ordinally. IsFrench uses it to
        /// recognize text that is already French, including entries such as "Serpent" that map to
        /// themselves.
        /// </summary>
        private static readonly HashSet<string> French = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Each pair is {English suffix, French suffix}. The leading space is part of the suffix,
        /// so removing it leaves the base text without a trailing blank.
        /// </summary>
        private static readonly string[][] ServerTags = {
            new[] { " [Synced with Server]", " [Synchronisé avec le serveur]" },
            new[] { " [Not Synced with Server]", " [Non synchronisé avec le serveur]" } };

        /// <summary>
        /// This runs before the first use of the class, so the set is complete before any IsFrench
        /// call. Values that appear twice are simply added once.
        /// </summary>
        static ModTextCatalog()
        {
            foreach (string value in Texts.Values) French.Add(value);
            foreach (string value in WorkbenchKeys.Values) French.Add(value);
        }

        /// <summary>
        /// Trims the text and turns every run of whitespace into one space. "  Max\n  Radius "
        /// becomes "Max Radius". Callers must pass a non-null string.
        /// </summary>
        private static string Normalize(string source) { return Regex.Replace(source.Trim(), @"\s+", " "); }

        public static string Workbench(string key)
        {
            string translation;
            // The null check matters because Dictionary.TryGetValue throws on a null key. Unknown
            // keys give null instead of a fallback.
            return key != null && WorkbenchKeys.TryGetValue(key, out translation) ? translation : null;
        }

        public static string Translate(string source)
        {
            // Null means "no translation known", and the caller keeps its own text.
            if (string.IsNullOrWhiteSpace(source)) return null;
            source = Normalize(source);
            string translation;
            // A full-text match is tried before any suffix handling, so an entry that itself ends
            // with a tag still wins.
            if (Texts.TryGetValue(source, out translation)) return translation;
            // The suffix test is ordinal even though the base lookup ignores case. For example,
            // "Max Radius [Synced with Server]" yields "Max Radius", then "Rayon maximal", and the
            // result is "Rayon maximal [Synchronisé avec le serveur]". The first tag that fits is
            // used.
            foreach (string[] tag in ServerTags)
                if (source.EndsWith(tag[0], StringComparison.Ordinal) &&
                    Texts.TryGetValue(source.Substring(0, source.Length - tag[0].Length), out translation))
                    return translation + tag[1];
            return null;
        }

        public static bool IsFrench(string source)
        {
            // Whitespace-only text normalizes to "", which is not in the set, so it also returns
            // false.
            if (string.IsNullOrEmpty(source)) return false;
            source = Normalize(source);
            // Every French tag found at the end is removed in turn. "Rayon maximal [Non
            // synchronisé avec le serveur]" is reduced to "Rayon maximal" before the lookup.
            foreach (string[] tag in ServerTags)
                if (source.EndsWith(tag[1], StringComparison.Ordinal))
                    source = source.Substring(0, source.Length - tag[1].Length);
            // This is ordinal, so text that differs from a stored value only by case is not
            // reported as French, unlike Translate's case-insensitive match.
            return French.Contains(source);
        }

        public static string ContextDescription(string owner, string key, string source)
        {
            // The override applies only when this exact English source string comes in. Any other
            // source returns null.
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(key) ||
                source != "Doubles snap divisions from current.") return null;
            // The owner id is compared without case against two accepted ids. Any other owner gets
            // null.
            if (!string.Equals(owner, "bruce.valheim.comfymods.gizmo", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(owner, "bruce.valheim.comfygizmo", StringComparison.OrdinalIgnoreCase))
                return null;
            // Only the SnapDivisionDecrement key receives the replacement text. Other keys under
            // the same owner and source return null.
            return string.Equals(key, "SnapDivisionDecrement", StringComparison.OrdinalIgnoreCase) ?
                "Divise par deux le nombre de crans de rotation." : null;
        }
    }
}
