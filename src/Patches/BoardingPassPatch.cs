using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using RankedPeak.Localization;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Patches;

/// <summary>
/// Überführt die Bordkarte in einen Raumcontroller. Ist wirklich ein Rennen aktiv, wird sie
/// zur Raum-Ansicht. Starten beginnt das Rennen, "eine Stufe höher" und "eins runter" sind gesperrt,
/// die Überschrift trägt den Raumcode und der Text listet Teilnehmer, Ascent und Route. Ohne Rennen
/// bleibt alles unverändert.
/// </summary>
[HarmonyPatch(typeof(BoardingPass))]
public static class BoardingPassPatch
{
    /// <summary>Das Rennen, dessen Raum gerade offen ist (lobby) – sonst null.</summary>
    private static RaceInfo ActiveLobbyRace()
    {
        // Only a race in "lobby" status counts. A running or finished race gives null here, so the
        // boarding pass and its buttons behave as in the unmodded game.
        RaceInfo race = RaceService.Instance?.CurrentRace;
        return race != null && race.Status == "lobby" ? race : null;
    }

    [HarmonyPatch("StartGame")]
    [HarmonyPrefix]
    public static bool StartGamePrefix()
    {
        try
        {
            RaceInfo race = ActiveLobbyRace();
            if (race == null)
            {
                // A prefix that returns true lets the original StartGame run. Returning false
                // skips it.
                return true; // kein Rennen – normales Spiel starten
            }

            RaceService service = RaceService.Instance;
            if (!service.IsHost)
            {
                // Nur der Host startet das Rennen; die Bordkarte bleibt offen.
                RankedLog.Info("[Race] Nur der Host startet das Rennen.");
                // Guests get false too, so they cannot start an ordinary game while a lobby is
                // open.
                return false;
            }

            RankedLog.Info("[Race] Host startet das Rennen an der Bordkarte " +
                           $"({race.RunnerCount}/{race.MaxPlayers} Teilnehmer).");
            // The method returns false whatever StartRace reports. A failed start is only logged
            // and the boarding pass stays open.
            service.StartRace(err => RankedLog.Warning($"[Race] Start fehlgeschlagen: {err}"));
            return false;
        }
        catch (Exception ex)
        {
            RankedLog.Error($"[Race] Bordkarten-Patch fehlgeschlagen: {ex}");
            // If the patch throws, the original StartGame runs so the button still does something.
            return true;
        }
    }

    [HarmonyPatch("IncrementAscent")]
    [HarmonyPrefix]
    public static bool IncrementAscentPrefix()
    {
        // While a lobby is open the original method is skipped, so the ascent stays at the race's
        // value.
        return ActiveLobbyRace() == null; // im Rennen: keine andere Ascent
    }

    [HarmonyPatch("DecrementAscent")]
    [HarmonyPrefix]
    public static bool DecrementAscentPrefix()
    {
        return ActiveLobbyRace() == null;
    }

    [HarmonyPatch("ToggleCustom")]
    [HarmonyPrefix]
    public static bool ToggleCustomPrefix()
    {
        // Die Kartenwahl am Bildschirm ist im Rennen gesperrt.
        return ActiveLobbyRace() == null;
    }

    [HarmonyPatch("OpenCustom")]
    [HarmonyPrefix]
    public static bool OpenCustomPrefix()
    {
        return ActiveLobbyRace() == null;
    }

    [HarmonyPatch("OnOpen")]
    [HarmonyPostfix]
    public static void OnOpenPostfix(BoardingPass __instance)
    {
        // This postfix runs after the game's OnOpen, so the race texts overwrite the ones the game
        // just wrote.
        ShowRaceInfo(__instance);
    }

    [HarmonyPatch("UpdateAscent")]
    [HarmonyPostfix]
    public static void UpdateAscentPostfix(BoardingPass __instance)
    {
        // UpdateAscent rewrites the title and description, so the race texts have to be applied
        // again after it.
        ShowRaceInfo(__instance);
    }

    private static void ShowRaceInfo(BoardingPass boardingPass)
    {
        try
        {
            if (boardingPass == null)
            {
                return;
            }

            RaceInfo race = ActiveLobbyRace();
            if (race == null)
            {
                // Called on every open or refresh without a lobby. It does nothing when no control
                // was hidden.
                RestoreHiddenControls();
                return; // kein Rennen – die Bordkarte bleibt unberührt
            }

            // Bei jedem Aufruf neu, damit die Ausblendung auch nach einem Vanilla-Refresh greift.
            HideDuringRace(boardingPass.incrementAscentButton);
            // Buttons that are already inactive are not recorded, so restoring only brings back
            // what this patch turned off.
            HideDuringRace(boardingPass.decrementAscentButton);
            HideDuringRace(boardingPass.customRunButton);
            HideDuringRace(boardingPass.customOptionsButton);

            RaceService service = RaceService.Instance;

            if (boardingPass.ascentTitle != null)
            {
                boardingPass.ascentTitle.text = "RACE " + race.InviteCode;
            }

            if (boardingPass.ascentDesc != null)
            {
                StringBuilder desc = new StringBuilder();
                desc.Append(Loc.T("race.pass.participants", race.RunnerCount, race.MaxPlayers));
                desc.Append("   ·   " + RunConfigService.GetAscentName(race.Ascent));
                // For a secret-seed race, -1 is passed in place of the real level index while the
                // lobby is open.
                desc.Append("   ·   " + RunConfigService.GetRouteName(race.Route, race.SecretSeed && race.Status == "lobby" ? -1 : race.LevelIndex));
                desc.AppendLine();
                foreach (RaceParticipant runner in race.Runners)
                {
                    // The host is marked by comparing Steam IDs, not by a flag on the participant.
                    bool isHostRunner = runner.SteamId == race.HostSteamId;
                    desc.Append(runner.PlayerName + (isHostRunner ? " (" + Loc.T("common.host") + ")" : string.Empty) + "   ");
                }
                desc.AppendLine();

                // With no service instance the guest hint is shown.
                desc.Append(Loc.T(service != null && service.IsHost ? "race.pass.hostHint" : "race.pass.guestHint"));

                boardingPass.ascentDesc.text = desc.ToString();
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. Whatever text the game set stays in place.
            RankedLog.Warning($"[Race] Bordkarte konnte nicht beschriftet werden: {ex.Message}");
        }
    }

    /// <summary>Die Vanilla-Bedienelemente, die im Rennen nicht auf die Bordkarte gehören.</summary>
    private static readonly List<GameObject> HiddenControls = new List<GameObject>();

    /// <summary>
    /// Die Vanilla-Bedienelemente an der Bordkarte (Ascent-Wahl, Kartenwahl) werden im Rennen
    /// deaktiviert – nicht entfernt, damit sie später wieder eingeblendet werden können.
    /// </summary>
    private static void HideDuringRace(Button button)
    {
        // A missing button, or one already off, is not recorded. Restoring will not switch on a
        // control the game itself had hidden.
        if (button == null || !button.gameObject.activeSelf)
        {
            return; // fehlt oder schon ausgeblendet
        }

        button.gameObject.SetActive(false);
        HiddenControls.Add(button.gameObject);
    }

    /// <summary>
    /// Verlässt die Bordkarte den Rennen-Zustand, kommen die ausgeblendeten Bedienelemente wieder.
    /// </summary>
    private static void RestoreHiddenControls()
    {
        if (HiddenControls.Count == 0)
        {
            return;
        }

        foreach (GameObject control in HiddenControls)
        {
            // Entries whose objects have been destroyed compare equal to null and are skipped.
            if (control != null)
            {
                control.SetActive(true);
            }
        }

        RankedLog.Info($"[Race] {HiddenControls.Count} Bordkarten-Bedienelemente wieder freigegeben.");
        // The list is cleared after restoring so the next race starts with no stale entries.
        HiddenControls.Clear();
    }
}
