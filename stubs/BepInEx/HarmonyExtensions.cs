// Stand-in for the UnpatchSelf member of the Harmony that BepInEx ships; Lib.Harmony lacks it.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes every patch that this Harmony instance made.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
