/*
 * Times one run through the states Armed, WaitingForInput, Running and Finished, and turns it into
 * a RunRecord. OnRunStarted captures the run's settings and map identity and waits; BeginRun
 * starts the clock on first input; AddSplit records elapsed times; and FinishRun, OnPlayerDied or
 * AbortRun end the run through EndRun. EndRun builds the record, seals it with the sentinel,
 * stores it and reports it to the race service. The clock runs on Unity's Time.time, and a UTC
 * start time is kept alongside it for the record's real elapsed time. The constructor publishes
 * the newest instance as Instance.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using RankedPeak.Models;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Tracking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Timer
{
    /// <summary>
    /// Misst den aktuellen Lauf: Start, Splits, Tode und Ende, und legt daraus den RunRecord an.
    /// </summary>
    public class RaceTimer
    {
        private readonly RunStorageService _storage;
        private TimerState _state;
        /// <summary>
        /// Time.time at start; RewindTo and ResyncStart move it to shift the clock.
        /// </summary>
        private float _startTimeSeconds;
        /// <summary>
        /// Frozen by EndRun and returned while Finished.
        /// </summary>
        private long _finalMs;
        /// <summary>
        /// Set in OnRunStarted and set again by BeginRun and ResyncStart, so real elapsed time
        /// counts from the actual clock start.
        /// </summary>
        private DateTime _startTimeUtc;
        private GameMode _mode;
        private int _ascentLevel;
        private bool _randomSeed;
        private int _routeIndex;
        private readonly List<SplitRecord> _splits = new List<SplitRecord>();
        private int _playerCount = 1;
        private string _mapName = string.Empty;
        /// <summary>
        /// -1 means no seed was applied.
        /// </summary>
        private int _seed = -1;
        private string _gameVersion = string.Empty;
        /// <summary>
        /// Becomes -1 when the loaded scene matches no catalog slot.
        /// </summary>
        private int _levelIndex = -1;
        private string _biomeId = string.Empty;
        private string _mapSetHash = string.Empty;

        public static RaceTimer Instance { get; private set; }

        public int Deaths { get; private set; }

        public RaceTimer(RunStorageService storage)
        {
            _storage = storage;
            Instance = this;
        }

        /// <summary>
        /// Has no state check, so it also counts outside a running run. Arm and OnRunStarted reset
        /// the count, and EndRun copies it into the record.
        /// </summary>
        public int CountRevive()
        {
            Deaths++;
            return Deaths;
        }

        public TimerState State => _state;
        public IReadOnlyList<SplitRecord> Splits => _splits;
        public GameMode CurrentMode => _mode;
        public int CurrentAscentLevel => _ascentLevel;
        public string CurrentMapName => _mapName;
        public int CurrentSeed => _seed;
        public bool CurrentSeedWasRandom => _randomSeed;
        public string CurrentGameVersion => _gameVersion;
        public int CurrentLevelIndex => _levelIndex;
        public string CurrentBiomeId => _biomeId;
        public int CurrentRouteIndex => _routeIndex;

        public RunRecord LastRunRecord { get; private set; }
        public bool LastRunWasPersonalBest { get; private set; }
        public long LastRunDeltaToPbMs { get; private set; }

        public long CurrentElapsedMs
        {
            get
            {
                switch (_state)
                {
                    case TimerState.Running:
                        // For example, a start at Time.time 12.5 read at 20.0 gives 7500 ms.
                        return (long)((Time.time - _startTimeSeconds) * 1000f);
                    case TimerState.Finished:
                        return _finalMs;
                    default:
                        // Every other state, including a run that is waiting for input, reads 0.
                        return 0L;
                }
            }
        }

        public bool RewindTo(long ms)
        {
            // Rewinding is allowed only in ghost training while running, and never to a negative
            // time.
            if (_state != TimerState.Running || _mode != GameMode.GhostTraining || ms < 0L)
            {
                RankedLog.Warning(string.Format("[RaceTimer] Zuruecksetzen abgelehnt (Zustand {0}, Modus {1}).", _state, _mode));
                return false;
            }

            // Moving the start back makes the clock read exactly ms; for example, ms 30000 at
            // Time.time 100 gives a start of 70. Splits later than ms are dropped, and a split
            // exactly at ms stays.
            _startTimeSeconds = Time.time - ms / 1000f;
            _splits.RemoveAll(s => s.ElapsedMs > ms);
            RankedLog.Info(string.Format("[RaceTimer] Training auf {0} ms zurueckgesetzt.", ms));
            return true;
        }

        /// <summary>
        /// Clears only the per-run counters; the map and settings fields and the last-run results
        /// keep their values.
        /// </summary>
        public void Arm()
        {
            _splits.Clear();
            Deaths = 0;
            _finalMs = 0L;
            _state = TimerState.Armed;
            RunSentinel.Instance?.AbortRun();
        }

        public void OnRunStarted()
        {
            // Spectators change no state at all.
            if (RaceService.Instance != null && RaceService.Instance.IsSpectator)
            {
                RankedLog.Info("[RaceTimer] Zuschauer - kein Lauf, keine Uhr, kein Datensatz.");
                return;
            }

            // A run that is not tracked arms the timer and clears the last-run results, so nothing
            // from the previous run is left reported.
            if (!RankedRunGate.TracksCurrentRun)
            {
                Arm();
                LastRunRecord = null;
                LastRunWasPersonalBest = false;
                LastRunDeltaToPbMs = 0L;
                RankedLog.Info("[RaceTimer] Vanilla-Lauf - keine Uhr, keine Aufzeichnung, kein Datensatz (Overlay.TrackVanillaRuns ist aus).");
                return;
            }

            // Only warns; the running run is then discarded without a record.
            if (_state == TimerState.Running)
            {
                RankedLog.Warning("[RaceTimer] StartRun waehrend laufendem Run - Timer wird neu gestartet, bisherige Aufzeichnung verworfen.");
            }

            _splits.Clear();
            Deaths = 0;
            _finalMs = 0L;
            _startTimeUtc = DateTime.UtcNow;
            _mode = RankedRunGate.CurrentMode();
            _ascentLevel = ReadAscentLevel();
            _playerCount = ReadPlayerCount();
            _mapName = SceneManager.GetActiveScene().name;
            // A seed is taken only when the gate allows interference and SeedService exists;
            // otherwise it is -1, and RandomSeed is then always false.
            _seed = RankedRunGate.MayInterfere && SeedService.Instance != null ? SeedService.Instance.EnsureSeed() : -1;
            _randomSeed = _seed >= 0 && RankedRunGate.RandomSeed;
            CaptureMapIdentity();
            _routeIndex = RunConfigService.GetCurrentRouteIndex();
            // The clock does not run yet; BeginRun starts it on first input.
            _state = TimerState.WaitingForInput;

            RankedLog.Info(string.Format(
                "[RaceTimer] Run erkannt (Map: {0} #{1} {2}, Strecke: {3}, Spiel: {4}, Set: {5}, Modus: {6}, Ascent: {7}, Spieler: {8}) - wartet auf erste Eingabe.",
                _mapName, _levelIndex, _biomeId, RunConfigService.GetRouteName(_routeIndex), _gameVersion, _mapSetHash, _mode, _ascentLevel, _playerCount));
        }

        /// <summary>
        /// Takes the level index from MapCatalog, but if that slot's scene name differs from the
        /// loaded scene, it switches to the slot that holds the loaded scene, or to -1 if none
        /// does. The biome is then looked up for the corrected index. The check is skipped when
        /// either name is empty.
        /// </summary>
        private void CaptureMapIdentity()
        {
            _gameVersion = MapCatalog.GameVersion;
            _mapSetHash = MapCatalog.MapSetHash;
            _levelIndex = MapCatalog.CurrentLevelIndex;

            string expectedScene = MapCatalog.GetSceneName(_levelIndex);
            if (!string.IsNullOrEmpty(expectedScene) && !string.IsNullOrEmpty(_mapName) && expectedScene != _mapName)
            {
                int slot = FindSlotForScene(_mapName);
                RankedLog.Warning(string.Format(
                    "[RaceTimer] Level-Index {0} zeigt auf '{1}', geladen ist aber '{2}'. Index wird auf Slot {3} korrigiert.",
                    _levelIndex, expectedScene, _mapName, slot));
                _levelIndex = slot;
            }

            _biomeId = MapCatalog.GetBiomeId(_levelIndex);
        }

        /// <summary>
        /// Returns the first matching slot, or -1 if none matches.
        /// </summary>
        private static int FindSlotForScene(string sceneName)
        {
            for (int i = 0; i < MapCatalog.SlotCount; i++)
            {
                if (MapCatalog.GetSceneName(i) == sceneName)
                {
                    return i;
                }
            }
            return -1;
        }

        public void BeginRun()
        {
            // Armed is accepted too, and in that case the map and settings fields keep whatever
            // earlier calls left in them.
            if (_state != TimerState.WaitingForInput && _state != TimerState.Armed)
            {
                return;
            }

            _startTimeSeconds = Time.time;
            _startTimeUtc = DateTime.UtcNow;
            _state = TimerState.Running;
            RunSentinel.Instance?.BeginRun(_startTimeUtc, _ascentLevel);

            RankedLog.Info(string.Format(
                "[RaceTimer] Zeitmessung gestartet (Map: {0} #{1} {2}, Spiel: {3}, Modus: {4}, Ascent: {5}, Spieler: {6})",
                _mapName, _levelIndex, _biomeId, _gameVersion, _mode, _ascentLevel, _playerCount));
        }

        /// <summary>
        /// Restarts the running clock at 0 and drops its splits, logging how much time was
        /// discarded; it does nothing unless the run is running.
        /// </summary>
        public void ResyncStart()
        {
            if (_state != TimerState.Running)
            {
                return;
            }

            long lostMs = (long)((Time.time - _startTimeSeconds) * 1000f);
            _startTimeSeconds = Time.time;
            _startTimeUtc = DateTime.UtcNow;
            _splits.Clear();
            RankedLog.Warning(string.Format("[RaceTimer] Uhr lief schon {0} ms vor dem Rennstart - auf 0 nachgezogen.", lostMs));
        }

        public void AddSplit(string segmentName)
        {
            if (_state != TimerState.Running)
            {
                return;
            }

            if (string.IsNullOrEmpty(segmentName))
            {
                segmentName = "Unknown";
            }

            long elapsed = CurrentElapsedMs;
            SplitRecord last = _splits.Count > 0 ? _splits[_splits.Count - 1] : null;
            // A repeated segment name updates the last split instead of adding one: "Beach" at
            // 5000 and then "Beach" at 6200 leaves a single split at 6200.
            if (last != null && last.SegmentName == segmentName)
            {
                last.ElapsedMs = elapsed;
                RankedLog.Info(string.Format("[RaceTimer] Split aktualisiert: {0} @ {1} ms", segmentName, elapsed));
                return;
            }

            _splits.Add(new SplitRecord { SegmentName = segmentName, ElapsedMs = elapsed });
            RankedLog.Info(string.Format("[RaceTimer] Split: {0} @ {1} ms", segmentName, elapsed));
        }

        public void FinishRun(string finalSegmentName = null)
        {
            if (_state != TimerState.Running)
            {
                return;
            }

            if (!string.IsNullOrEmpty(finalSegmentName))
            {
                // The final split is added before EndRun, so it is part of the record.
                AddSplit(finalSegmentName);
            }

            EndRun(RunResult.Completed);
        }

        public void OnPlayerDied()
        {
            if (_state != TimerState.Running)
            {
                return;
            }

            EndRun(RunResult.Died);
        }

        public void AbortRun()
        {
            // Leaving before the first input discards the run without a record; only a running run
            // is stored as Aborted.
            if (_state == TimerState.WaitingForInput)
            {
                RankedLog.Info("[RaceTimer] Run vor erster Eingabe verlassen - verworfen (kein Record).");
                Arm();
                return;
            }

            if (_state != TimerState.Running)
            {
                return;
            }

            EndRun(RunResult.Aborted);
        }

        public void SoftReset()
        {
            // From any state the timer is re-armed and no record is written.
            if (_state == TimerState.Running || _state == TimerState.WaitingForInput)
            {
                RankedLog.Info("[RaceTimer] Laufender Run per Hotkey verworfen (Soft-Reset, kein RunRecord gespeichert).");
            }

            Arm();
            RankedLog.Info("[RaceTimer] Timer zurueck auf Armed.");
        }

        private void EndRun(RunResult result)
        {
            // The game-clock time goes into TotalMs, and wall-clock time goes into RealElapsedMs,
            // clamped at 0. Setting Finished first makes later end calls return early.
            _finalMs = (long)((Time.time - _startTimeSeconds) * 1000f);
            long realElapsedMs = (long)Math.Max(0d, (DateTime.UtcNow - _startTimeUtc).TotalMilliseconds);
            _state = TimerState.Finished;

            // Splits are copied so that a later Arm does not empty the record. RouteBiomeName is
            // the first split's name, but only on routes with an index above 0.
            var record = new RunRecord
            {
                Id = Guid.NewGuid(),
                Mode = _mode,
                StartTimeUtc = _startTimeUtc,
                MapName = _mapName,
                Splits = new List<SplitRecord>(_splits),
                TotalMs = _finalMs,
                RealElapsedMs = realElapsedMs,
                Result = result,
                AscentLevel = _ascentLevel,
                PlayerCount = _playerCount,
                Seed = _seed,
                RandomSeed = _randomSeed,
                CustomRules = RankedRunGate.CustomRules,
                Deaths = Deaths,
                GameVersion = _gameVersion,
                LevelIndex = _levelIndex,
                BiomeId = _biomeId,
                MapSetHash = _mapSetHash,
                RouteIndex = _routeIndex,
                RouteBiomeName = _routeIndex > 0 && _splits.Count > 0 ? _splits[0].SegmentName : string.Empty
            };

            try
            {
                // Integrity stays null without a sentinel, and a sealing error is only logged, so
                // the record is still saved.
                record.Integrity = RunSentinel.Instance?.SealRun(_finalMs, realElapsedMs);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RaceTimer] Sentinel-Strom nicht abschliessbar: " + ex.Message);
            }

            // The last run is published before storing, and the PB fields are reset first, so a
            // failed AddRun leaves them false and 0.
            LastRunRecord = record;
            LastRunWasPersonalBest = false;
            LastRunDeltaToPbMs = 0L;

            try
            {
                long deltaToPb;
                LastRunWasPersonalBest = _storage.AddRun(record, out deltaToPb);
                LastRunDeltaToPbMs = deltaToPb;
            }
            catch (Exception ex)
            {
                RankedLog.Error(string.Format("[RaceTimer] Run konnte nicht gespeichert werden: {0}", ex));
            }

            RankedLog.Info(string.Format(
                "[RaceTimer] Run beendet: {0} nach {1} ms (Map: {2}), Splits: {3}, Neuer PB: {4}",
                result, _finalMs, _mapName, record.Splits.Count, LastRunWasPersonalBest));

            try
            {
                // The record is reported even when storing it failed.
                RaceService.Instance?.ReportFinish(record);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RaceTimer] Race-Ergebnis konnte nicht gemeldet werden: " + ex.Message);
            }
        }

        private static int ReadAscentLevel()
        {
            try
            {
                return Ascents.currentAscent;
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RaceTimer] Ascents.currentAscent nicht lesbar: " + ex.Message);
                // A failed read falls back to ascent 0.
                return 0;
            }
        }

        private static int ReadPlayerCount()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    // The room's count is used first, then the player list, each at least 1;
                    // outside a room or on any error the count is 1.
                    return Math.Max(1, PhotonNetwork.CurrentRoom.PlayerCount);
                }

                if (PhotonNetwork.InRoom)
                {
                    return Math.Max(1, PhotonNetwork.PlayerList.Length);
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[RaceTimer] Spielerzahl nicht ermittelbar: " + ex.Message);
            }

            return 1;
        }
    }
}
