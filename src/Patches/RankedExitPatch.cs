/*
 * Redirects the end of a run and drives the ranked race timer through Harmony hooks on game
 * methods. While the spectator service holds the world, the airport load is suppressed, and after
 * a ranked or spectated run the player leaves to the main menu; during a replay the cursor state
 * is forced every frame. StartRun resets the lifecycle flags, the campfire prefix and postfix pass
 * the finished segment name between them, and death hooks set a death flag. One end-of-game hook,
 * picked at runtime by ApplyEndGamePatches, feeds OnRunCompleted, whose latch lets only the first
 * end signal finish or fail the run.
 */
using System;
using HarmonyLib;
using RankedPeak.Live;
using RankedPeak.Services;
using UnityEngine;
using Zorro.Core;

namespace RankedPeak.Patches
{
    /// <summary>
    /// Nach Run-Ende landen Ranked-Spieler und Zuschauer im Hauptmenue statt im Flughafen.
    /// Solange der Zuschauer-Dienst die Welt haelt, wird der Flughafen gar nicht geladen.
    /// </summary>
    [HarmonyPatch(typeof(GameOverHandler), "LoadAirport")]
    public static class RankedExitPatch
    {
        /// <summary>
        /// Returning false from this prefix skips LoadAirport entirely. The hold check comes first,
        /// so it applies even when the run is neither ranked nor spectated.
        /// </summary>
        [HarmonyPrefix]
        public static bool LoadAirportPrefix()
        {
            SpectatorService svc = SpectatorService.Instance;
            if (svc != null && svc.HoldWorld)
            {
                // The world stays loaded and the airport is not entered at all while the hold
                // lasts.
                svc.NoteWorldHeld("LoadAirport");
                RankedLog.Info("[Zuschauen] Flughafen wartet - das Rennen laeuft noch.");
                return false;
            }
            // Outside ranked and spectator play, returning true lets the game load the airport as
            // usual.
            if (!RankedRunGate.IsRankedRun && !RankedRunGate.Spectating) return true;

            try
            {
                RankedLog.Info("[Run] Lauf beendet - zurueck ins Hauptmenue statt in den Flughafen.");
                // Leaving the game replaces the airport load; the original is skipped only when
                // this call returns without throwing.
                Player.LeaveCurrentGame();
                return false;
            }
            catch (Exception ex)
            {
                RankedLog.Error("[Run] Hauptmenue nicht erreichbar (" + ex.Message + ") - das Spiel geht seinen eigenen Weg.");
                // If leaving fails, returning true falls back to the normal airport load so the
                // player is not stranded.
                return true;
            }
        }
    }

    /// <summary>
    /// CursorHandler.Update schreibt Cursor.lockState/visible laufend zurueck. Waehrend ein
    /// Replay aktiv ist, halten wir den Cursor frei (Freischalten) oder gesperrt (kein
    /// Freischalten) und ueberspringen das Original.
    /// </summary>
    [HarmonyPatch(typeof(CursorHandler), "Update")]
    public static class ReplayCursorPatch
    {
        /// <summary>
        /// Runs in place of every CursorHandler.Update call; only while a replay is active does it
        /// return false, so the original cannot overwrite the cursor state set here.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (!Replay.ReplayService.Active) return true;

            bool free = Replay.ReplayService.CursorFree;
            // Example: with CursorFree true the cursor is unlocked and shown; with false it is
            // locked and hidden.
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
            return false;
        }
    }

    /// <summary>
    /// Ranked-Speedrun-Timer: Lauf-Lifecycle-Hooks (Start, Splits, Tod, Run-Ende).
    /// Jeder Patch und jede Run-Ende-Erkennung wird protokolliert.
    /// </summary>
    public static class RunLifecyclePatches
    {
        // Anzeigename des gerade abgeschlossenen Segments, im Campfire.Light_Rpc-Prefix
        // erfasst, solange currentSegment noch das abgeschlossene Segment ist. Im Postfix
        // koennte das Segment bereits weitergeschaltet sein.
        private static string _campfireCompletedSegmentName;

        /// <summary>
        /// Latch set by the first recognised run end and cleared only in StartRunPostfix;
        /// OnRunCompleted and the PeakSequence postfix both return early while it is set.
        /// </summary>
        private static bool _gameEndingDetected;
        // Spieler-Tod waehrend des Runs: ein gestorbener Lauf darf nicht als "Completed" gelten.
        private static bool _localPlayerDiedThisRun;

        /// <summary>
        /// Both flags must be reset here; otherwise a latch or death left over from the previous
        /// run would swallow or misclassify the next run's end.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "StartRun")]
        [HarmonyPostfix]
        public static void StartRunPostfix()
        {
            try
            {
                _gameEndingDetected = false;
                _localPlayerDiedThisRun = false;
                RankedLog.Info("[RunLifecycle] RunManager.StartRun - Run gestartet.");
                // The timer instance may be absent, in which case the start is only logged.
                Timer.RaceTimer.Instance?.OnRunStarted();
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] Fehler in StartRunPostfix: {ex}");
            }
        }

        // Segment-Split bei jedem Campfire.Light_Rpc. Prefix erfasst den Namen, Postfix wertet ihn aus.
        [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
        [HarmonyPrefix]
        public static void CampfireLightPrefix()
        {
            try
            {
                // Cleared first so that a failed lookup leaves null and the postfix skips the
                // split instead of reusing a stale name.
                _campfireCompletedSegmentName = null;
                var mh = Singleton<MapHandler>.Instance;
                if (mh != null)
                    _campfireCompletedSegmentName = GetSegmentDisplayName(mh, mh.currentSegment);
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] Fehler in CampfireLightPrefix: {ex}");
            }
        }

        /// <summary>
        /// Takes the name captured by the prefix and clears it before acting, so a postfix without
        /// a matching prefix does nothing. The mini-run goal campfire ends the run through
        /// OnRunCompleted, which still honours the latch and the death check; any other campfire
        /// only records a split.
        /// </summary>
        [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
        [HarmonyPostfix]
        public static void CampfireLightPostfix(Campfire __instance)
        {
            try
            {
                if (_campfireCompletedSegmentName == null) return;
                string completedName = _campfireCompletedSegmentName;
                _campfireCompletedSegmentName = null;

                if (IsMiniRunEndingCampfire(__instance))
                    OnRunCompleted("Campfire.Light_Rpc (Mini-Run-Ziel)", completedName);
                else
                    Timer.RaceTimer.Instance?.AddSplit(completedName);
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] Fehler in CampfireLightPostfix: {ex}");
            }
        }

        // Beim Sprung in den Nadir wird der Kiln-Split gesetzt, solange der Timer laeuft.
        [HarmonyPatch(typeof(MapHandler), "JumpToSegmentLogic")]
        [HarmonyPostfix]
        public static void JumpToSegmentLogicPostfix(Segment newSegment)
        {
            // Only jumps into Nadir matter; every other segment change returns immediately.
            if (newSegment != Segment.Nadir) return;

            try
            {
                var timer = Timer.RaceTimer.Instance;
                // No split is added unless the timer is running, so a jump before the start or
                // after the finish leaves the splits unchanged.
                if (timer == null || timer.State != Timer.TimerState.Running) return;

                MapHandler mh = Singleton<MapHandler>.Instance;
                // The split is named after the Tomb segment, the one being left, not Nadir;
                // without a MapHandler the enum name of Tomb is used.
                string fromName = mh != null
                    ? GetSegmentDisplayName(mh, (int)Segment.Tomb)
                    : Segment.Tomb.ToString();
                RankedLog.Info($"[RunLifecycle] Sprung in den Nadir - Kiln-Split '{fromName}'.");
                timer.AddSplit(fromName);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RunLifecycle] Kiln-Split beim Nadir-Sprung fehlgeschlagen: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the progress point title for the current segment index via
        /// MountainProgressHandler.Instance. Example: if the index is outside the progressPoints
        /// array, the title is empty, or reading throws, the result is "NADIR".
        /// </summary>
        private static string NadirDisplayName(MapHandler mapHandler)
        {
            try
            {
                var pts = MountainProgressHandler.Instance?.progressPoints;
                int idx = mapHandler.currentSegment;
                if (pts != null && idx >= 0 && idx < pts.Length && !string.IsNullOrEmpty(pts[idx].title))
                    return pts[idx].title;
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RunLifecycle] Nadir-Titel nicht lesbar: {ex.Message}");
            }
            return "NADIR";
        }

        // Das Spiel markiert pro Mini-Run genau ein Lagerfeuer als Ziel.
        private static bool IsMiniRunEndingCampfire(Campfire campfire)
        {
            try
            {
                return campfire != null && campfire.IsMiniRunEndingCampfire();
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RunLifecycle] IsMiniRunEndingCampfire nicht lesbar: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The mini-run counts as active when either of the two reads of the MiniRun setting
        /// returns 1. A read that throws leaves the result false, so run end is then only accepted
        /// in Tomb or Nadir.
        /// </summary>
        private static bool IsMiniRunActive()
        {
            bool mini = false;
            try
            {
                mini = RunSettings.GetValue(
                           RunSettings.SETTINGTYPE.MiniRun, false) == 1
                    || RunSettings.GetValue(
                           RunSettings.SETTINGTYPE.MiniRun, true) == 1;
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RunLifecycle] MiniRun-Einstellung nicht lesbar: {ex.Message}");
            }
            return mini;
        }

        /// <summary>
        /// Three tiers: the progress point title at segmentIndex, then the name of the map's
        /// current biome, then the Segment enum name. The second tier uses the current biome
        /// regardless of segmentIndex.
        /// </summary>
        private static string GetSegmentDisplayName(MapHandler mapHandler, int segmentIndex)
        {
            // Die Progress-Punkte tragen die lokalisierten Namen des Spiels; die feste
            // englische Zuordnung bleibt als Fallback.
            try
            {
                var progress = Singleton<MountainProgressHandler>.Instance;
                var pts = progress != null ? progress.progressPoints : null;
                if (pts != null && segmentIndex >= 0 && segmentIndex < pts.Length)
                {
                    string title = pts[segmentIndex].title;
                    if (!string.IsNullOrEmpty(title)) return title;
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RunLifecycle] Progress-Point-Titel nicht lesbar (Segment {segmentIndex}): {ex.Message}");
            }

            try
            {
                return GetBiomeDisplayName(mapHandler.GetCurrentBiome());
            }
            catch (Exception)
            {
                // Only reached when reading the current biome throws. Example: index 3 gives the
                // name of Segment value 3, while index 9 or -1 gives "Unknown".
                return segmentIndex >= 0 && segmentIndex <= 6 ? ((Segment)segmentIndex).ToString() : "Unknown";
            }
        }

        /// <summary>
        /// Listed biomes map to fixed English names; any other value falls back to its enum name.
        /// </summary>
        private static string GetBiomeDisplayName(Biome.BiomeType biome)
        {
            switch (biome)
            {
                case Biome.BiomeType.Shore: return "Shore";
                case Biome.BiomeType.Tropics: return "Tropics";
                case Biome.BiomeType.Roots: return "Roots";
                case Biome.BiomeType.Alpine: return "Alpine";
                case Biome.BiomeType.Mesa: return "Mesa";
                case Biome.BiomeType.Caldera: return "Caldera";
                case Biome.BiomeType.Gloom: return "Gloom";
                case Biome.BiomeType.Peak: return "Peak";
                case Biome.BiomeType.Nadir: return "Nadir";
                default: return biome.ToString();
            }
        }

        // Zwei unabhaengige Tod-Pfade des Characters: die RPC-Variante RPCA_Die und die
        // direkte Die()-Methode.
        [HarmonyPatch(typeof(Character), "RPCA_Die")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        public static void RpcaDiePostfix(Character __instance)
        {
            // Both death paths call the same handler; setting the death flag twice has no further
            // effect on it. High priority places these postfixes ahead of lower-priority ones on
            // the same method.
            OnCharacterDied(__instance, "RPCA_Die");
        }

        [HarmonyPatch(typeof(Character), "Die")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        public static void DiePostfix(Character __instance)
        {
            OnCharacterDied(__instance, "Die");
        }

        private static void OnCharacterDied(Character character, string source)
        {
            try
            {
                // Nur der LOKALE Character zaehlt: ein toter Mitspieler beendet nicht den eigenen Lauf.
                var local = Character.localCharacter;
                // A death of any other character returns here. When no local character is known,
                // the check is skipped and the death is counted as the local player's.
                if (local != null && !ReferenceEquals(local, character)) return;

                RankedLog.Info($"[RunLifecycle] Lokaler Spieler gestorben ({source}).");
                _localPlayerDiedThisRun = true;
                // The flag makes a later run-end signal count as died even if the timer call here
                // is skipped because no timer exists.
                Timer.RaceTimer.Instance?.OnPlayerDied();
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] Fehler in OnCharacterDied ({source}): {ex}");
            }
        }

        // Try/catch je Patch, damit eine fehlende Methode die Fallbacks
        // (Character.EndGame, RunManager.EndGame, PeakSequence.CheckGameComplete) nicht blockiert.
        public static void ApplyEndGamePatches(Harmony harmony)
        {
            // Tries the three hooks in order and stops at the first that installs, so at most one
            // end-of-game hook is active. Each Try method catches its own errors, so a failure
            // only moves on to the next fallback.
            try
            {
                if (TryPatchCharacterEndGame(harmony))
                {
                    RankedLog.Info("[RunLifecycle] Character.EndGame gepatcht.");
                    return;
                }

                if (TryPatchRunManagerEndGame(harmony))
                {
                    RankedLog.Info("[RunLifecycle] RunManager.EndGame gepatcht (Fallback).");
                    return;
                }

                if (TryPatchPeakSequence(harmony))
                {
                    RankedLog.Info("[RunLifecycle] PeakSequence.CheckGameComplete gepatcht (Fallback).");
                    return;
                }

                RankedLog.Error("[RunLifecycle] Kein EndGame-Patch moeglich - Run-Ende wird nicht erkannt.");
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] EndGame-Patches fehlgeschlagen: {ex}");
            }
        }

        /// <summary>
        /// The target is looked up by name; a null result returns false so the next fallback is
        /// tried. Low priority lets other prefixes on EndGame run before this one.
        /// </summary>
        private static bool TryPatchCharacterEndGame(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(Character), "EndGame");
                if (target == null)
                {
                    RankedLog.Warning("[RunLifecycle] Character.EndGame nicht gefunden.");
                    return false;
                }
                var prefix = AccessTools.Method(typeof(RunLifecyclePatches), nameof(CharacterEndGamePrefix));
                harmony.Patch(target, prefix: new HarmonyMethod(prefix) { priority = Priority.Low });
                return true;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] TryPatchCharacterEndGame fehlgeschlagen: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Same scheme as the Character.EndGame attempt, applied to RunManager.EndGame.
        /// </summary>
        private static bool TryPatchRunManagerEndGame(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(RunManager), "EndGame");
                if (target == null)
                {
                    RankedLog.Warning("[RunLifecycle] RunManager.EndGame nicht gefunden.");
                    return false;
                }
                var prefix = AccessTools.Method(typeof(RunLifecyclePatches), nameof(RunManagerEndGamePrefix));
                harmony.Patch(target, prefix: new HarmonyMethod(prefix) { priority = Priority.Low });
                return true;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] TryPatchRunManagerEndGame fehlgeschlagen: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Installs a postfix rather than a prefix, so endingGame is read after CheckGameComplete
        /// has run.
        /// </summary>
        private static bool TryPatchPeakSequence(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(PeakSequence), "CheckGameComplete");
                if (target == null)
                {
                    RankedLog.Warning("[RunLifecycle] PeakSequence.CheckGameComplete nicht gefunden.");
                    return false;
                }
                var postfix = AccessTools.Method(typeof(RunLifecyclePatches), nameof(PeakSequenceCheckGameCompletePostfix));
                harmony.Patch(target, postfix: new HarmonyMethod(postfix) { priority = Priority.Low });
                return true;
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] TryPatchPeakSequence fehlgeschlagen: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Called before Character.EndGame when the first strategy was installed; the label only
        /// identifies the source in logs.
        /// </summary>
        public static void CharacterEndGamePrefix()
        {
            TryDetectRunEnd("Character.EndGame");
        }

        public static void RunManagerEndGamePrefix()
        {
            TryDetectRunEnd("RunManager.EndGame");
        }

        /// <summary>
        /// Harmony fills ___endingGame from the PeakSequence instance's private endingGame field.
        /// Once the latch is set, further calls skip detection.
        /// </summary>
        public static void PeakSequenceCheckGameCompletePostfix(ref bool ___endingGame)
        {
            // Nur auswerten, sobald das Spiel das Ende eingeleitet hat.
            if (!___endingGame || _gameEndingDetected) return;
            TryDetectRunEnd("PeakSequence.CheckGameComplete");
        }

        /// <summary>
        /// Accepts a run end only in Tomb or Nadir, or in any segment while a mini-run is active;
        /// the segment's display name is then handed to OnRunCompleted.
        /// </summary>
        private static void TryDetectRunEnd(string source)
        {
            try
            {
                MapHandler mapHandler = Singleton<MapHandler>.Instance;
                if (mapHandler == null)
                {
                    RankedLog.Warning($"[RunLifecycle] {source}: MapHandler nicht verfuegbar, Segment nicht pruefbar.");
                    return;
                }

                Segment currentSegment = mapHandler.GetCurrentSegment();

                // Tomb and Nadir fall through to completion. Example: an EndGame call in any other
                // segment with the mini-run setting off is logged and returns without touching the
                // timer or the latch.
                switch (currentSegment)
                {
                    case Segment.Tomb:
                        break;
                    case Segment.Nadir:
                        break;
                    default:
                        if (!IsMiniRunActive())
                        {
                            RankedLog.Info($"[RunLifecycle] {source} in Segment {currentSegment} - nicht am Peak, kein Run-Ende.");
                            return;
                        }
                        break;
                }

                // Nadir uses its own name lookup with the "NADIR" default; every other segment
                // goes through the three-tier GetSegmentDisplayName.
                string segmentName = currentSegment == Segment.Nadir
                    ? NadirDisplayName(mapHandler)
                    : GetSegmentDisplayName(mapHandler, (int)currentSegment);
                OnRunCompleted(source, segmentName);
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[RunLifecycle] Fehler bei Run-Ende-Erkennung ({source}): {ex}");
            }
        }

        private static void OnRunCompleted(string source, string finalSegmentName)
        {
            // Nach der ersten Erkennung werden weitere Signale ignoriert, damit der Lauf
            // nicht doppelt beendet wird.
            if (_gameEndingDetected) return;
            // Set before the death check, so a run that ends as died also blocks every later end
            // signal until the next StartRun.
            _gameEndingDetected = true;

            // The flag catches deaths seen by the hooks; the live dead state catches a death that
            // did not pass through them.
            if (_localPlayerDiedThisRun || IsLocalPlayerDead())
            {
                RankedLog.Info($"[RunLifecycle] {source}: Spieler ist tot - Run gilt als Died, nicht Completed (Bug B1).");
                Timer.RaceTimer.Instance?.OnPlayerDied();
                return;
            }

            RankedLog.Info($"[RunLifecycle] Run-Ende erkannt via {source} (Zielsegment: {finalSegmentName}).");
            Timer.RaceTimer.Instance?.FinishRun(finalSegmentName);
        }

        /// <summary>
        /// False when there is no local character, no data, or reading throws.
        /// </summary>
        private static bool IsLocalPlayerDead()
        {
            try
            {
                var local = Character.localCharacter;
                return local != null && local.data != null && local.data.dead;
            }
            catch
            {
                return false;
            }
        }
    }
}
