/*
 * Keeps a JSON-backed history of runs in runs.json under the plugin folder, along with per-mode,
 * per-track personal bests and player-pinned comparison runs. The constructor loads the file once.
 * Every public method then locks _fileLock and works on the in-memory _data, and each change
 * writes the whole data back through Save. If the file cannot be read, the history starts empty
 * and the file is copied aside; if that copy fails, saving stays off for the session. The
 * comparison queries only consider completed runs without deaths on the same mode, map and track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using RankedPeak.Models;
using BepInEx;

namespace RankedPeak.Services
{
    public class RunStorageService
    {
        /// <summary>
        /// AddRun drops the oldest runs, at the front of the list, once the history grows past this
        /// count.
        /// </summary>
        private const int MaxHistoryEntries = 100;

        private readonly string _filePath;
        /// <summary>
        /// Guards both _data and the file writes, so in-memory changes and saves from different
        /// callers do not interleave.
        /// </summary>
        private readonly object _fileLock = new object();
        private RunStorageData _data = new RunStorageData();
        /// <summary>
        /// Set only by Load when an unreadable file could not be backed up. Save then returns at
        /// once, so that file is never overwritten.
        /// </summary>
        private bool _saveBlocked;

        /// <summary>
        /// Pin key: mode+map+track.
        /// </summary>
        public static string ComparisonKey(GameMode mode, string mapName, int routeIndex)
            => $"{mode}|{mapName}|{routeIndex}";

        public RunStorageService()
        {
            string pluginDir = Path.Combine(Paths.PluginPath, "RankedPeak_Data");
            _filePath = Path.Combine(pluginDir, "runs.json");
            Load();
        }

        /// <summary>
        /// Personal bests are track-specific: the whole game (track 0) keeps the bare mode key,
        /// mini-runs key per track.
        /// </summary>
        private static string PersonalBestKey(GameMode mode, int routeIndex) =>
            routeIndex <= 0 ? mode.ToString() : $"{mode}|Route{routeIndex}";

        public long? GetPersonalBestMs(GameMode mode, int routeIndex = 0)
        {
            lock (_fileLock)
            {
                // Keys come from PersonalBestKey: Speedrun on track 0 looks up "Speedrun", and
                // track 2 looks up "Speedrun|Route2".
                if (_data.PersonalBests.TryGetValue(PersonalBestKey(mode, routeIndex), out var ms))
                    return ms;
                return null;
            }
        }

        public List<RunRecord> GetRecentRuns()
        {
            lock (_fileLock)
            {
                // Sorts a copy, newest first, so the stored list keeps its insertion order, which
                // AddRun's trimming of the oldest entries depends on.
                var sorted = new List<RunRecord>(_data.Runs);
                sorted.Sort((a, b) => b.StartTimeUtc.CompareTo(a.StartTimeUtc));
                return sorted;
            }
        }

        /// <summary>
        /// The player's pinned comparison run for this pool and track, or null (not set, or
        /// its record was removed from history).
        /// </summary>
        public RunRecord GetPinnedComparison(GameMode mode, string mapName, int routeIndex = 0)
        {
            lock (_fileLock)
            {
                // The pin holds the run id as a string, so it is matched against each run's
                // Id.ToString().
                if (!_data.PinnedComparisons.TryGetValue(ComparisonKey(mode, mapName, routeIndex), out var idText) ||
                    string.IsNullOrEmpty(idText)) return null;
                foreach (var r in _data.Runs)
                    if (r.Id.ToString() == idText) return r;
                return null;   // pin is orphaned
            }
        }

        /// <param name="run">The run to pin, or null to clear the pin.</param>
        public void SetPinnedComparison(GameMode mode, string mapName, int routeIndex, RunRecord run)
        {
            lock (_fileLock)
            {
                var key = ComparisonKey(mode, mapName, routeIndex);
                if (run == null) _data.PinnedComparisons.Remove(key);
                else _data.PinnedComparisons[key] = run.Id.ToString();
                Save();
            }
        }

        public List<RunRecord> GetRunsForComparison(GameMode mode, string mapName, int routeIndex = 0)
        {
            lock (_fileLock)
            {
                var matching = new List<RunRecord>();
                foreach (var r in _data.Runs)
                {
                    // Keeps only completed, deathless runs that have at least one split. The
                    // ascending sort by TotalMs puts the fastest run at index 0.
                    if (r.Result == RunResult.Completed && r.Deaths == 0 && r.Mode == mode && r.MapName == mapName &&
                        r.RouteIndex == routeIndex && r.Splits.Count > 0)
                        matching.Add(r);
                }
                matching.Sort((a, b) => a.TotalMs.CompareTo(b.TotalMs));
                return matching;
            }
        }

        public RunRecord GetBestRunForRoute(GameMode mode, string mapName, int routeIndex = 0)
        {
            lock (_fileLock)
            {
                RunRecord best = null;
                foreach (var r in _data.Runs)
                {
                    if (r.Result == RunResult.Completed && r.Deaths <= 0 && r.Mode == mode && r.MapName == mapName &&
                        r.RouteIndex == routeIndex && r.Splits.Count > 0)
                    {
                        // Because the comparison is strict, a tie keeps the earlier run in
                        // history.
                        if (best == null || r.TotalMs < best.TotalMs) best = r;
                    }
                }
                return best;
            }
        }

        public Dictionary<int, long> GetBestSegmentTimes(GameMode mode, string mapName, int routeIndex = 0)
        {
            var bestTimes = new Dictionary<int, long>();
            lock (_fileLock)
            {
                foreach (var run in _data.Runs)
                {
                    if (run.Result != RunResult.Completed || run.Deaths > 0 || run.Mode != mode || run.MapName != mapName || run.RouteIndex != routeIndex)
                        continue;

                    for (int i = 0; i < run.Splits.Count; i++)
                    {
                        // Splits hold cumulative elapsed times, so each segment is the gap to the
                        // previous split. For example, splits of 60000 and 150000 give segment 0 =
                        // 60000 and segment 1 = 90000.
                        long segmentStartMs = i > 0 ? run.Splits[i - 1].ElapsedMs : 0L;
                        long duration = run.Splits[i].ElapsedMs - segmentStartMs;
                        // Zero or negative gaps, such as repeated or out-of-order splits, never
                        // count as a best segment.
                        if (duration <= 0) continue;

                        if (!bestTimes.TryGetValue(i, out long bestMs) || duration < bestMs)
                        {
                            bestTimes[i] = duration;
                        }
                    }
                }
            }
            return bestTimes;
        }

        public bool AddRun(RunRecord record, out long deltaToPreviousPbMs)
        {
            lock (_fileLock)
            {
                deltaToPreviousPbMs = 0;
                bool isNewPb = false;

                // Only completed, deathless runs can set a personal best; every run is still added
                // to the history below.
                if (record.Result == RunResult.Completed && record.Deaths == 0)
                {
                    string pbKey = PersonalBestKey(record.Mode, record.RouteIndex);
                    if (_data.PersonalBests.TryGetValue(pbKey, out long currentPb))
                    {
                        isNewPb = record.TotalMs < currentPb;
                        // A negative delta means the run was faster. With a best of 100000 and a
                        // new time of 95000, the delta is -5000 and the best is replaced. A slower
                        // run gets a positive delta and leaves the best unchanged. The delta stays
                        // 0 when no best existed before.
                        deltaToPreviousPbMs = record.TotalMs - currentPb;
                    }
                    else
                    {
                        isNewPb = true;
                    }

                    if (isNewPb)
                    {
                        _data.PersonalBests[pbKey] = record.TotalMs;
                    }
                }

                _data.Runs.Add(record);
                if (_data.Runs.Count > MaxHistoryEntries)
                {
                    // Trims from the front, where the oldest runs sit: 101 runs means index 0 is
                    // removed.
                    _data.Runs.RemoveRange(0, _data.Runs.Count - MaxHistoryEntries);
                }

                Save();
                return isNewPb;
            }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(_filePath)) return;
                string json = File.ReadAllText(_filePath);
                // A file that deserializes to null, such as the literal "null", yields empty data
                // instead of a null reference.
                _data = JsonConvert.DeserializeObject<RunStorageData>(json) ?? new RunStorageData();
                MigrateLegacyModeKeys();
                RankedLog.Info($"[RunStorage] {_data.Runs.Count} Runs aus {_filePath} geladen.");
            }
            catch (Exception ex)
            {
                RankedLog.Error("[RunStorage] Laden fehlgeschlagen, starte mit leerer History: " + ex.Message);
                _data = new RunStorageData();
                // The backup gets a UTC timestamp in its name so the unreadable content is kept.
                // If even this copy fails, saving is turned off.
                try { File.Copy(_filePath, $"{_filePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak", true); }
                catch { _saveBlocked = true; }
            }
        }

        // The removed mode keys (CustomPractice, RandomDaily) fold their personal bests into the
        // Speedrun key (keeping the faster time), and the legacy keys are removed.
        private void MigrateLegacyModeKeys()
        {
            var speedrunKey = GameMode.Speedrun.ToString();
            bool changed = false;
            foreach (var legacyKey in new[] { "CustomPractice", "RandomDaily" })
            {
                if (!_data.PersonalBests.TryGetValue(legacyKey, out long legacyMs)) continue;

                // The faster time wins: with Speedrun at 120000 and CustomPractice at 110000,
                // Speedrun becomes 110000.
                long mergedMs = _data.PersonalBests.TryGetValue(speedrunKey, out long speedrunMs)
                    ? Math.Min(speedrunMs, legacyMs)
                    : legacyMs;
                _data.PersonalBests[speedrunKey] = mergedMs;
                _data.PersonalBests.Remove(legacyKey);
                changed = true;
                RankedLog.Info($"[RunStorage] Bestzeit aus '{legacyKey}' nach '{speedrunKey}' uebernommen ({mergedMs} ms).");
            }
            // Writes back only when at least one legacy key was folded in, so loading a current
            // file does not rewrite it.
            if (changed) Save();
        }

        private void Save()
        {
            // The unreadable file could not be copied aside, so it is left untouched this session.
            if (_saveBlocked) return;
            try
            {
                // Creates the RankedPeak_Data folder on the first save, since Load does not create
                // it.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                // Rewrites the whole file each time. A failure is logged and the in-memory data
                // stays as it is.
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(_data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                RankedLog.Error("[RunStorage] Speichern fehlgeschlagen: " + ex.Message);
            }
        }

        private class RunStorageData
        {
            public List<RunRecord> Runs { get; set; } = new List<RunRecord>();
            public Dictionary<string, long> PersonalBests { get; set; } = new Dictionary<string, long>();
            // Player-chosen comparison runs (mode|map|track -> run id as string).
            public Dictionary<string, string> PinnedComparisons { get; set; } = new Dictionary<string, string>();
        }
    }
}
