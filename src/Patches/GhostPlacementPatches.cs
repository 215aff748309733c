using System;
using HarmonyLib;
using RankedPeak.Live;
using UnityEngine;

namespace RankedPeak.Patches;

/// <summary>
/// Meldet gebaute Ranken und eingeschlagene Kletterhaken an die Ablagen der Mitstreiter.
/// </summary>
public static class GhostPlacementPatches
{
    /// <summary>
    /// Nach dem Bau einer Ranke werden Anfang, Ende, Durchhang und Mitte erfasst.
    /// </summary>
    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.ForceBuildVine_RPC))]
    public static class VineBuiltPatch
    {
        /// <summary>
        /// As a postfix it runs after the vine is built. Exceptions are caught so recording never
        /// breaks the game's RPC.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(JungleVine __instance,
            Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            try
            {
                GhostPlacements.OnVineBuilt(__instance, from, to, hang, mid);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Placed] Ranke nicht erfassbar: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Vor dem Einschlagen eines Kletterhakens werden Prefab, Trefferpunkt
    /// und Ausrichtung zur getroffenen Flaeche erfasst.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.HammerClimbingSpike))]
    public static class PitonHammeredPatch
    {
        /// <summary>
        /// As a prefix it reads the spike component before the original method runs.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(CharacterItems __instance, RaycastHit hit)
        {
            try
            {
                var comp = __instance.currentClimbingSpikeComponent;
                if (comp == null || comp.hammeredVersionPrefab == null) return;
                // Nothing is recorded when there is no hammered prefab. LookRotation(-normal)
                // points forward into the hit surface.
                GhostPlacements.OnPitonHammered(__instance.character,
                    comp.hammeredVersionPrefab.name, hit.point,
                    Quaternion.LookRotation(-hit.normal, Vector3.up));
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Placed] Kletterhaken nicht erfassbar: {ex.Message}");
            }
        }
    }
}
