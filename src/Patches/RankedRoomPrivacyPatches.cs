using HarmonyLib;
using Photon.Realtime;
using RankedPeak.Services;
using Steamworks;

namespace RankedPeak.Patches;

/// <summary>
/// Ein gewerteter Lauf bleibt unter sich: der Raum des Hosts erscheint in keiner Liste, die
/// Steam-Lobby ist privat und die Rich Presence schweigt, solange <see cref="RankedRunGate"/> einen
/// gewerteten Lauf vormerkt. Den Raum schliesst danach <see cref="RankedRoomGuard"/>.
/// </summary>
public static class RankedRoomPrivacyPatches
{
    /// <summary>Der Photon-Raum des Hosts wird unsichtbar angelegt.</summary>
    [HarmonyPatch(typeof(HostState), "HostRoomOptions")]
    public static class HostRoomOptionsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(RoomOptions __result)
        {
            if (!RankedRunGate.IsRankedRun || __result == null) return;
            __result.IsVisible = false;
            RankedLog.Info("[RoomPrivacy] Gewerteter Lauf - Raum unsichtbar angelegt.");
        }
    }

    /// <summary>Die Steam-Lobby eines gewerteten Laufs ist privat statt fuer Freunde offen.</summary>
    [HarmonyPatch(typeof(SteamMatchmaking), nameof(SteamMatchmaking.CreateLobby))]
    public static class LobbyTypePatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref ELobbyType eLobbyType)
        {
            if (!RankedRunGate.IsRankedRun || eLobbyType == ELobbyType.k_ELobbyTypePrivate) return;
            RankedLog.Info($"[RoomPrivacy] Gewerteter Lauf - Lobby privat statt {eLobbyType}.");
            eLobbyType = ELobbyType.k_ELobbyTypePrivate;
        }
    }

    /// <summary>
    /// Waehrend eines gewerteten Laufs setzt das Spiel keine Rich Presence (kein Beitreten ueber die
    /// Freundesliste); Loeschen bleibt erlaubt.
    /// </summary>
    [HarmonyPatch(typeof(SteamFriends), nameof(SteamFriends.SetRichPresence))]
    public static class RichPresencePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(string pchValue, ref bool __result)
        {
            if (!RankedRunGate.IsRankedRun || string.IsNullOrEmpty(pchValue)) return true;
            __result = true;
            return false;
        }
    }
}
