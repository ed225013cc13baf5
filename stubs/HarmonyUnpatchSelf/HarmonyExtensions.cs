// Stand-in for Harmony.UnpatchSelf of the loader's Harmony build: removes the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
