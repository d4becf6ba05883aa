// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the loader's Harmony has and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
