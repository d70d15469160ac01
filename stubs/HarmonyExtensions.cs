// Stand-in for the one member src/ calls that Lib.Harmony lacks: Harmony.UnpatchSelf() belongs to
// a fork that no registry here serves. It hands on to Lib.Harmony's UnpatchAll for this instance.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's ID, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
