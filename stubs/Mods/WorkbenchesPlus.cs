// Stand-in for the WorkbenchesPlus mod: its key lookup, category labels, category chips and material
// headers, each giving back or showing the text it is given. Not the mod's code.
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;

namespace WorkbenchesPlus
{
    [BepInPlugin("mods.workbenchesplus", "WorkbenchesPlus", "1.0.0")]
    public sealed class WorkbenchesPlusPlugin : BaseUnityPlugin { }

    public static class Loc
    {
        /// <summary>The mod has no English table here: a key shows as itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string key) => key;
    }

    public static class RecipeCategories
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Label(string category) => category;
    }

    public static class CraftCategories
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Label(string category) => category;
    }

    public static class CategoryBar
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StyleLabel(TMP_Text label, string text) => label.text = text;
    }

    public static class MaterialSectionHeaders
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MakeHeader(string title) => title;
    }
}
