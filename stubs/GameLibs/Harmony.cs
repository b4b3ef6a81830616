// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks: it hands on to UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
