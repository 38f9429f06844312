// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the Lib.Harmony package lacks.
namespace HarmonyLib
{
  public static class HarmonyXExtensions
  {
    /// <summary>
    /// Removes every patch that this Harmony instance's id applied.
    /// </summary>
    public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
  }
}
