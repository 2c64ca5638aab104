// Stand-in for the one HarmonyX member that BepInEx ships and Lib.Harmony lacks: UnpatchSelf,
// handed on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
