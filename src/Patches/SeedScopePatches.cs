/*
 * Runs item spawns and spawn-spot selection inside a seed scope derived from the spawner's
 * position. Each prefix enters the scope and hands its state to the matching postfix through
 * Harmony's __state, and the postfix exits it, so Enter and Exit stay paired per call. Spawn
 * postfixes may also log the spawned items. Separately, the temple creation RPC gets its seed
 * argument replaced by one from the seed service.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using RankedPeak.Seeds;
using RankedPeak.Services;
using UnityEngine;

namespace RankedPeak.Patches
{
    /// <summary>
    /// Seed-Konsistenz fuer Ingame-Spawns. Jeder Spawn laeuft in einem Seed-Scope,
    /// der aus der Position des Spawners abgeleitet wird. Der Tempel erhaelt den
    /// aus dem Run-Seed abgeleiteten Schluessel.
    /// </summary>
    public static class SeedScopePatches
    {
        /// <summary>
        /// A null spawner gets the default state, which the postfix still passes to SeedScope.Exit.
        /// </summary>
        private static void EnterScope(MonoBehaviour spawner, out SeedScopeState state)
        {
            state = spawner != null
                ? SeedScope.Enter(spawner.transform.position)
                : default;
        }

        /// <summary>
        /// Logs only with debug spawn logging enabled, on the master client, and while a seed is
        /// set; null entries in the result are skipped.
        /// </summary>
        private static void LogSpawnResult(MonoBehaviour spawner, string method,
                                           System.Collections.Generic.List<PhotonView> result)
        {
            if (!Plugin.DebugSpawnLogging.Value) return;
            if (!PhotonNetwork.IsMasterClient || SeedService.Instance == null
                || !SeedService.Instance.CurrentSeed.HasValue) return;
            try
            {
                var names = new System.Text.StringBuilder();
                if (result != null)
                    foreach (var v in result)
                    {
                        if (v == null) continue;
                        if (names.Length > 0) names.Append(", ");
                        names.Append(v.name);
                    }
                var p = spawner.transform.position;
                Plugin.Log.LogInfo(
                    $"[SpawnLog] seed={SeedService.Instance.CurrentSeed.Value} {method} " +
                    $"spawner={spawner.name} pos=({p.x:F1},{p.y:F1},{p.z:F1}) items=[{names}]");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[SpawnLog] Logging fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix and postfix share the state value, so each TrySpawnItems call exits exactly the
        /// scope it entered.
        /// </summary>
        [HarmonyPatch(typeof(Spawner), nameof(Spawner.TrySpawnItems))]
        public static class TrySpawnItemsPatch
        {
            public static void Prefix(Spawner __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            /// <summary>
            /// The scope is exited before logging, so the logging code runs outside it.
            /// </summary>
            public static void Postfix(Spawner __instance, SeedScopeState __state,
                                      System.Collections.Generic.List<PhotonView> __result)
            {
                SeedScope.Exit(__state);
                LogSpawnResult(__instance, "TrySpawnItems", __result);
            }
        }

        /// <summary>
        /// Same pairing as TrySpawnItems, applied to SpawnItems.
        /// </summary>
        [HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems))]
        public static class SpawnItemsPatch
        {
            public static void Prefix(Spawner __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            public static void Postfix(Spawner __instance, SeedScopeState __state,
                                      System.Collections.Generic.List<PhotonView> __result)
            {
                SeedScope.Exit(__state);
                LogSpawnResult(__instance, "SpawnItems", __result);
            }
        }

        // Spawn-Punkte ebenfalls im Seed-Scope ermitteln.
        [HarmonyPatch(typeof(Spawner), nameof(Spawner.GetSpawnSpots))]
        public static class GetSpawnSpotsPatch
        {
            public static void Prefix(Spawner __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            /// <summary>
            /// No result is logged for spawn spots; the postfix only closes the scope.
            /// </summary>
            public static void Postfix(SeedScopeState __state)
            {
                SeedScope.Exit(__state);
            }
        }

        [HarmonyPatch(typeof(GroundPlaceSpawner), nameof(GroundPlaceSpawner.SpawnItems))]
        public static class GroundPlaceSpawnerPatch
        {
            public static void Prefix(GroundPlaceSpawner __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            public static void Postfix(GroundPlaceSpawner __instance, SeedScopeState __state,
                                      System.Collections.Generic.List<PhotonView> __result)
            {
                SeedScope.Exit(__state);
                LogSpawnResult(__instance, "GroundPlaceSpawner.SpawnItems", __result);
            }
        }

        /// <summary>
        /// The target method is named by string, so this patch depends on a method called
        /// SpawnItems existing on BerryBush.
        /// </summary>
        [HarmonyPatch(typeof(BerryBush), "SpawnItems")]
        public static class BerryBushPatch
        {
            public static void Prefix(BerryBush __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            public static void Postfix(BerryBush __instance, SeedScopeState __state,
                                      System.Collections.Generic.List<PhotonView> __result)
            {
                SeedScope.Exit(__state);
                LogSpawnResult(__instance, "BerryBush.SpawnItems", __result);
            }
        }

        [HarmonyPatch(typeof(BerryVine), "SpawnItems")]
        public static class BerryVinePatch
        {
            public static void Prefix(BerryVine __instance, out SeedScopeState __state)
            {
                EnterScope(__instance, out __state);
            }

            public static void Postfix(BerryVine __instance, SeedScopeState __state,
                                      System.Collections.Generic.List<PhotonView> __result)
            {
                SeedScope.Exit(__state);
                LogSpawnResult(__instance, "BerryVine.SpawnItems", __result);
            }
        }

        // Tempel-Seed: Master verteilt den aus dem Run-Seed abgeleiteten Schluessel.
        [HarmonyPatch(typeof(TempleConfig), "CreateTemple_RPC")]
        public static class TempleSeedPatch
        {
            /// <summary>
            /// Overwrites the seed argument before the RPC body runs. When interference is not
            /// allowed, the service is missing, or GetTempleSeed throws, the incoming seed is kept.
            /// </summary>
            public static void Prefix(ref int seed)
            {
                if (!RankedRunGate.MayInterfere || SeedService.Instance == null) return;
                try
                {
                    seed = SeedService.Instance.GetTempleSeed();
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Seed] Temple-Seed-Patch fehlgeschlagen: {ex}");
                }
            }
        }
    }
}
