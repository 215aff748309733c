using System;
using HarmonyLib;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RankedPeak.Live;

namespace RankedPeak.Patches;

/// <summary>
/// Sprachchat im Rennen: solange <see cref="RaceVoiceService.Active"/> gilt, betritt der
/// Voice-Client den Raum des Rennens in dessen Region, und eine Stimme im Renn-Raum bekommt ihren
/// Sprecher vom <see cref="RaceVoiceService"/>. Sonst bleibt alles beim Spiel.
/// </summary>
public static class RaceVoicePatches
{
    /// <summary>Der Voice-Raum ist der des Rennens statt des der Spielsitzung.</summary>
    [HarmonyPatch(typeof(PunVoiceClient), "GetVoiceRoomName")]
    public static class RoomNamePatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref string __result)
        {
            string room = RaceVoiceService.RaceRoomName;
            if (room != null) __result = room;
        }
    }

    /// <summary>
    /// Beim Verbinden gilt die Region des Rennens. RegionOverridden haelt fest, ob der Client gerade
    /// ausserhalb der Region der Spielsitzung verbunden ist.
    /// </summary>
    [HarmonyPatch(typeof(VoiceConnection), "ConnectUsingSettings")]
    public static class RegionPatch
    {
        [HarmonyPrefix]
        public static void Prefix(VoiceConnection __instance, AppSettings overwriteSettings)
        {
            try
            {
                AppSettings settings = overwriteSettings ?? __instance.Settings;
                string region = RaceVoiceService.RaceRegion;
                if (settings == null || region == null)
                {
                    RaceVoiceService.RegionOverridden = false;
                    return;
                }
                settings.FixedRegion = region;
                RaceVoiceService.RegionOverridden = true;
                RankedLog.Info($"[RaceVoice] Voice verbindet in der Renn-Region {region}.");
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RaceVoice] Region nicht setzbar: {ex.Message}");
            }
        }
    }

    /// <summary>Stimmen im Renn-Raum haben keine Spielfigur: ihr Sprecher kommt vom Dienst.</summary>
    [HarmonyPatch(typeof(VoiceConnection), "SimpleSpeakerFactory")]
    public static class SpeakerPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(VoiceConnection __instance, int playerId, byte voiceId, ref Speaker __result)
        {
            RaceVoiceService service = RaceVoiceService.Instance;
            if (service == null || !RaceVoiceService.InRaceRoom(__instance)) return true;
            try
            {
                __result = service.CreateSpeaker(__instance, playerId, voiceId);
                return false;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RaceVoice] Sprecher p#{playerId} nicht erzeugbar: {ex}");
                return true;
            }
        }
    }
}
