using System;
using HarmonyLib;
using RankedPeak.Services;

namespace RankedPeak.Patches;

/// <summary>
/// Blockierliste für Items: steht ein Item in einem Ranked-Run auf der Blockierliste,
/// meldet <see cref="RunSettings.IsItemEnabled(string)"/> es als gesperrt.
/// In gewöhnlichen Runs bleibt <paramref name="__result"/> unverändert.
/// </summary>
[HarmonyPatch(typeof(RunSettings), nameof(RunSettings.IsItemEnabled), new Type[] { typeof(string) })]
public static class ItemBlockPatch
{
    [HarmonyPostfix]
    public static void IsItemEnabledPostfix(string itemObjectName, ref bool __result)
    {
        // The blocklist only turns items off. An item the game already disabled stays disabled.
        if (!__result)
        {
            return; // das Spiel hat das Item selbst bereits gesperrt
        }

        try
        {
            if (RankedRunGate.IsRankedRun && ItemBlocklistService.IsBlocked(itemObjectName))
            {
                __result = false;
            }
        }
        catch (Exception ex)
        {
            // If the check throws, __result stays true and the item remains enabled.
            RankedLog.Warning($"[ItemBlock] Sperrpruefung fehlgeschlagen: {ex.Message}");
        }
    }
}
