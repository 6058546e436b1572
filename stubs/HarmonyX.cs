// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the real Harmony used here) does not have.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
