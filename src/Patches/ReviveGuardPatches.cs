using System;
using HarmonyLib;
using RankedPeak.Services;

namespace RankedPeak.Patches;

/// <summary>
/// Leitet Tod und Ohnmacht des lokalen Climbers an den <see cref="ReviveController"/>: der Tod wird
/// dort abgefangen, ein Sofort-Tod als solcher markiert, und im abgefangenen Knockout uebernimmt
/// der Controller das Aufstehen.
/// </summary>
public static class ReviveGuardPatches
{
    /// <summary>
    /// Der Tod fragt zuerst nach einem Checkpoint. Faengt der Controller ihn ab, gilt er als
    /// aufgefangen (true) und das Sterben entfaellt; Checkpoint-Tode laesst er dem Spiel.
    /// </summary>
    [HarmonyPatch(typeof(Character), "TryCheckpoint")]
    public static class TryCheckpointPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance, ref bool __result)
        {
            try
            {
                ReviveController controller = ReviveController.Instance;
                if (controller == null || !controller.TryIntercept(__instance)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[Revive] Abfangen fehlgeschlagen: {ex}");
                return true;
            }
        }
    }

    /// <summary>Ein Sofort-Tod steht am sicheren Stand wieder auf: die Markierung gilt fuer diesen Aufruf.</summary>
    [HarmonyPatch(typeof(Character), "DieInstantly")]
    public static class DieInstantlyPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance) => Mark(__instance);

        [HarmonyFinalizer]
        public static void Finalizer() => ReviveController.InstantDeath = false;
    }

    /// <summary>Dasselbe fuer den lokalen Zweig des Sofort-Tods.</summary>
    [HarmonyPatch(typeof(Character), "DieInstantlyLocal")]
    public static class DieInstantlyLocalPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance) => Mark(__instance);

        [HarmonyFinalizer]
        public static void Finalizer() => ReviveController.InstantDeath = false;
    }

    private static void Mark(Character character)
    {
        if (character != null && character.IsLocal) ReviveController.InstantDeath = true;
    }

    /// <summary>
    /// Im abgefangenen Knockout entfaellt die Ohnmacht-Logik des Spiels (Todeszaehler, Aufwachen):
    /// Wartezeit, Aufgeben und Aufstehen regelt der Controller.
    /// </summary>
    [HarmonyPatch(typeof(Character), "HandlePassedOut")]
    public static class HandlePassedOutPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            return !(ReviveController.KnockedOut && __instance != null && __instance.IsLocal);
        }
    }
}
