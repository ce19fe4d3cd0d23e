// Stands in for HarmonyX, BepInEx's fork of Harmony: its Harmony.UnpatchSelf, over Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
