// Stand-in for the host (BepInEx): HarmonyX, which BepInEx ships, has Harmony.UnpatchSelf; Lib.Harmony lacks it.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
