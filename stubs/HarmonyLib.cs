// Stand-in for the one HarmonyX call that Lib.Harmony lacks; the rest is the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes the patches made under this instance's id, and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
