using System;

namespace RankedPeak.Services
{
using RankedPeak.Localization;
using RankedPeak.Ui.Native;
using UnityEngine;

    /// <summary>
    /// Schaltet die Vormerkung: ein Lobby-Start ist nur dann ein gewerteter
    /// Lauf, wenn er mit einer bestaetigten Vormerkung kommt.
    ///
    /// Jeder andere Start bleibt unberuehrt und wird nur getrackt, wenn
    /// <see cref="Plugin.TrackVanillaRuns"/> es verlangt.
    /// </summary>
    public static class RankedRunGate
    {
        /// <summary>True, solange der naechste Lobby-Start ein gewerteter Lauf sein soll.</summary>
        public static bool IsRankedRun { get; private set; }

        /// <summary>Wurde der Seed fuer den vorgemerkten Lauf gewuerfelt?</summary>
        public static bool RandomSeed { get; private set; }

        /// <summary>Wurde der Lauf mit abweichenden Regeln gestartet? Ein solcher Lauf steht in
        /// keiner Bestenliste. <see cref="Select"/> und <see cref="Disarm"/> setzen das Flag zurueck.</summary>
        public static bool CustomRules { get; private set; }

        /// <summary>
        /// Stays false unless a ranked run is pending, so it must be called after Select, which
        /// resets it.
        /// </summary>
        public static void MarkCustomRules(bool custom)
        {
            CustomRules = custom && IsRankedRun;
            if (CustomRules)
            {
                RankedLog.Info("[RunGate] Rennen mit abweichenden Regeln - der Lauf steht in keiner Bestenliste.");
            }
        }

        /// <summary>
        /// Wurde der Lauf mit Wiederbeleben gestartet? Ein Tod beendet den Lauf dann nicht.
        /// <see cref="Select"/> und <see cref="Disarm"/> setzen das Flag zurueck.
        /// </summary>
        public static bool ReviveDead { get; private set; }

        /// <summary>
        /// Same rule as MarkCustomRules: call after Select, which resets it.
        /// </summary>
        public static void MarkReviveDead(bool revive)
        {
            ReviveDead = revive && IsRankedRun;
            if (ReviveDead)
            {
                RankedLog.Info("[RunGate] Rennen mit Wiederbeleben - ein Tod beendet den Lauf nicht.");
            }
        }

        /// <summary>
        /// Merkt einen gewerteten Lauf im gewaehlten Modus vor.
        /// </summary>
        public static bool Select(RankedPeak.Models.GameMode mode, int levelIndex, bool randomSeed = false)
        {
            // Nur Plaetze, deren Szene dem Katalog entspricht, sind zulaessig.
            if (!MapCatalog.IsSlotAuthentic(levelIndex))
            {
                // Only used for the log; an empty result is logged as none.
                string detail = MapCatalog.DescribeCatalogDeviations();
                LastRefusal = Loc.T("gate.mapAltered",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger) + ">" +
                    MapCatalog.GetSceneName(levelIndex) + "</color>",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Heading) + ">" +
                    MapCatalog.ExpectedSceneName(MapCatalog.SlotOf(levelIndex)) + "</color>");
                RankedLog.Warning(
                    $"[RunGate] Abgelehnt: Slot {MapCatalog.SlotOf(levelIndex)} (Index {levelIndex}) " +
                    $"traegt '{MapCatalog.GetSceneName(levelIndex)}' statt '{MapCatalog.ExpectedSceneName(MapCatalog.SlotOf(levelIndex))}'. " +
                    "Katalog-Abweichungen: " + (string.IsNullOrEmpty(detail) ? "keine" : detail));
                return false;
            }

            // Cleared on success so the UI shows no stale refusal.
            LastRefusal = string.Empty;
            Plugin.SelectedMode.Value = mode;
            // Select resets CustomRules and ReviveDead to false, so the Mark calls must follow it.
            IsRankedRun = true;
            RandomSeed = randomSeed;
            CustomRules = false;
            ReviveDead = false;
            // Engaged on every successful Select. Disarm releases it only while a ranked run is
            // pending.
            ModQuarantine.Engage();
            RankedLog.Info(
                $"[RunGate] Gewerteter Lauf vorgemerkt: {mode}" +
                (randomSeed ? " (gewuerfelter Seed)" : string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// Wie <see cref="Select"/>, aber nur zum Zuschauen: dieselbe Welt, kein Lauf.
        /// </summary>
        public static bool SelectForSpectating(int levelIndex)
        {
            if (!MapCatalog.IsSlotAuthentic(levelIndex))
            {
                LastRefusal = Loc.T("gate.mapAltered",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger) + ">" +
                    MapCatalog.GetSceneName(levelIndex) + "</color>",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Heading) + ">" +
                    MapCatalog.ExpectedSceneName(MapCatalog.SlotOf(levelIndex)) + "</color>");
                RankedLog.Warning(
                    $"[RunGate] Zuschauen abgelehnt: Slot {MapCatalog.SlotOf(levelIndex)} " +
                    $"traegt '{MapCatalog.GetSceneName(levelIndex)}'.");
                return false;
            }

            LastRefusal = string.Empty;
            // Sets only the spectating flag; IsRankedRun keeps whatever value it had.
            Spectating = true;
            RankedLog.Info("[RunGate] Zuschauen vorbereitet - kein gewerteter Lauf, aber dieselbe Welt.");
            return true;
        }

        public static bool Spectating { get; private set; }

        public static bool Replaying { get; private set; }

        /// <summary>
        /// Bereitet das Nachfahren eines aelteren Laufs vor - dieselbe Welt, kein
        /// Rang. Hebt <see cref="IsRankedRun"/> auf.
        /// </summary>
        public static bool SelectForReplay(int levelIndex)
        {
            // Indices of 0 or below skip the catalog check and are accepted.
            if (levelIndex > 0 && !MapCatalog.IsSlotAuthentic(levelIndex))
            {
                LastRefusal = Loc.T("gate.mapAltered",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger) + ">" +
                    MapCatalog.GetSceneName(levelIndex) + "</color>",
                    "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Heading) + ">" +
                    MapCatalog.ExpectedSceneName(MapCatalog.SlotOf(levelIndex)) + "</color>");
                return false;
            }

            LastRefusal = string.Empty;
            // A replay is never ranked, so TracksCurrentRun and CurrentMode treat it as
            // non-ranked.
            if (IsRankedRun)
            {
                ModQuarantine.Release();
            }
            IsRankedRun = false;
            Replaying = true;
            RankedLog.Info("[RunGate] Replay vorgemerkt - dieselbe Welt, kein Lauf.");
            return true;
        }

        /// <summary>
        /// Hebt das Zuschauen auf, ohne andere Zustaende anzufassen.
        /// </summary>
        public static void StopSpectating()
        {
            if (!Spectating)
            {
                return;
            }

            Spectating = false;
            RankedLog.Info("[RunGate] Zuschauen beendet.");
        }

        /// <summary>
        /// Hebt Zuschauen, Replay und Vormerkung auf. Setzt bewusst nicht
        /// SelectedMode auf Vanilla zurueck: Der Profilwert bleibt als Vorgabe
        /// fuer die naechste Wahl erhalten.
        /// </summary>
        public static void Disarm()
        {
            StopSpectating();
            if (Replaying)
            {
                Replaying = false;
                RankedLog.Info("[RunGate] Replay beendet.");
            }
            // Flags and quarantine are reset only when a ranked run was pending; spectating and
            // replay were already cleared above.
            if (!IsRankedRun)
            {
                return;
            }

            IsRankedRun = false;
            RandomSeed = false;
            CustomRules = false;
            ReviveDead = false;
            ModQuarantine.Release();
            RankedLog.Info("[RunGate] Hauptmenue - Vormerkung aufgehoben, naechster Start waere Vanilla.");
        }

        /// <summary>Der fuer den aktuellen Besuch gueltige Modus.</summary>
        public static RankedPeak.Models.GameMode CurrentMode()
        {
            // Non-ranked visits report Vanilla whatever the stored profile value is.
            return IsRankedRun ? Plugin.SelectedMode.Value : RankedPeak.Models.GameMode.Vanilla;
        }

        /// <summary>
        /// Darf die mit dem Lauf zusammenhaengende Beobachtung eingreifen?
        /// </summary>
        public static bool MayInterfere => IsRankedRun || Spectating || Replaying;

        /// <summary>
        /// Soll der gerade laufende Besuch mitgeschnitten werden? Gewertete Laeufe und
        /// Zuschauen immer, andere Laeufe nur mit <see cref="Plugin.TrackVanillaRuns"/>;
        /// Replays nie.
        /// </summary>
        public static bool TracksCurrentRun =>
            !Replaying && (IsRankedRun || Spectating || Plugin.TrackVanillaRuns.Value);

        /// <summary>Warum der letzte Start nicht vorgemerkt werden konnte (lokalisierter Text).</summary>
        public static string LastRefusal { get; private set; } = string.Empty;
    }
}
