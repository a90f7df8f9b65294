// Stand-in for the one HarmonyX call the plug-in makes; Lib.Harmony has UnpatchAll(id) instead.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
