/*
 * Saves the state of both Unity's Random and Util.r, then seeds both from a sub-seed of the
 * spawner position; Exit later restores them. Enter does this only on the master client, when
 * RankedRunGate allows it and a SeedService exists. Otherwise it returns a default state whose
 * Active is false, and passing that to Exit does nothing.
 */
using System;
using Photon.Pun;
using UnityEngine;
using RankedPeak.Services;

namespace RankedPeak.Seeds
{
    public static class SeedScope
    {
        public static SeedScopeState Enter(Vector3 spawnerPosition)
        {
            if (!RankedRunGate.MayInterfere) return default;
            if (!PhotonNetwork.IsMasterClient) return default;
            if (SeedService.Instance == null) return default;

            try
            {
                var saved = new SeedScopeState
                {
                    SavedUnityState = UnityEngine.Random.state,
                    SavedUtilRandom = Util.r,
                };
                // Both generators get the same sub-seed, so both streams depend only on the
                // spawner position and SeedService.
                int sub = SeedService.Instance.GetSubSeed(spawnerPosition);
                UnityEngine.Random.InitState(sub);
                Util.r = new System.Random(sub);
                // Set last, so a throw before this point yields a default state with Active false,
                // and Exit then restores nothing.
                saved.Active = true;
                return saved;
            }
            catch (Exception e)
            {
                RankedLog.Error($"[SeedScope] Enter fehlgeschlagen: {e}");
                return default;
            }
        }

        public static void Exit(SeedScopeState state)
        {
            if (!state.Active) return;
            try
            {
                UnityEngine.Random.state = state.SavedUnityState;
                Util.r = state.SavedUtilRandom;
            }
            catch (Exception e)
            {
                RankedLog.Error($"[SeedScope] Exit fehlgeschlagen: {e}");
            }
        }
    }
}
