/*
 * Keeps a capped list of climb records in climbs.json under the plugin data folder, and writes
 * each record's motion and placed data to its own file in a "replay" subfolder named by the record
 * Id. The constructor loads the list once. AddClimb, Trim and GetClimbs hold one lock while they
 * change or copy the list. Trimming drops the oldest records, with DNF and completed records
 * capped separately, and deletes the replay files of the records it drops. LoadReplay reads that
 * data back into a record on demand. Both kinds of file are written to a temporary file first and
 * then swapped into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using RankedPeak.Models;

namespace RankedPeak.Services
{
    /// <summary>
    /// Speichert Climbs in climbs.json; Bewegungsspuren liegen getrennt im Ordner "replay".
    /// </summary>
    public class ClimbStorageService
    {
        /// <summary>
        /// Cap for completed records only; DNF records are capped by KeepDnf instead.
        /// </summary>
        private const int MaxClimbEntries = 100;

        private readonly string _filePath;
        private readonly object _fileLock = new object();
        private ClimbStorageData _data = new ClimbStorageData();
        /// <summary>
        /// Only Load ever sets this, and nothing clears it, so it lasts for the life of the
        /// instance.
        /// </summary>
        private bool _saveBlocked;

        public ClimbStorageService()
        {
            string folder = Path.Combine(Paths.PluginPath, "RankedPeak_Data");
            _filePath = Path.Combine(folder, "climbs.json");
            Load();
        }

        public static bool IsDnf(ClimbRecord record)
        {
            // A completed run that is flagged as a death climb still counts as a DNF, just like a
            // died or aborted run.
            return record.Result != RunResult.Completed || record.WasDeathClimb;
        }

        /// <summary>
        /// Read from config on every use. A missing config entry gives 10, and negative values
        /// clamp to 0; for example, -3 becomes 0.
        /// </summary>
        private static int KeepDnf => Math.Max(0, Plugin.ReplayKeepDnf?.Value ?? 10);

        public void AddClimb(ClimbRecord record)
        {
            lock (_fileLock)
            {
                // With the cap at 0, a DNF is rejected before any replay file is written, so
                // nothing is stored at all.
                if (IsDnf(record) && KeepDnf == 0)
                {
                    RankedLog.Info("[ClimbStorage] DNF-Aufzeichnung nicht behalten (Einstellung 0).");
                    return;
                }

                // HasReplay is only set here, to whether the write succeeded; a record without
                // motion or placed data keeps the HasReplay value it came with.
                if (!string.IsNullOrEmpty(record.MotionData) || !string.IsNullOrEmpty(record.PlacedData))
                {
                    record.HasReplay = WriteReplay(record);
                }

                _data.Climbs.Add(record);
                // Save runs even when nothing was trimmed, because the new record itself must be
                // persisted.
                TrimLocked();
                Save();
            }
        }

        public void Trim()
        {
            lock (_fileLock)
            {
                // Only writes the file when records were actually dropped, for example after
                // KeepDnf was lowered.
                if (TrimLocked())
                {
                    Save();
                }
            }
        }

        // Entfernt die aeltesten Eintraege, getrennt nach DNF und abgeschlossenen Climbs.
        private bool TrimLocked()
        {
            // Each value is how many records of that kind exceed their cap; for example, 12 DNFs
            // with KeepDnf 10 gives dnfLeft 2.
            int dnfLeft = _data.Climbs.FindAll(IsDnf).Count - KeepDnf;
            int doneLeft = _data.Climbs.Count - _data.Climbs.FindAll(IsDnf).Count - MaxClimbEntries;
            if (dnfLeft <= 0 && doneLeft <= 0)
            {
                return false;
            }

            var removed = new List<ClimbRecord>();
            // RemoveAll visits the list in order, and AddClimb appends, so the earliest records go
            // first. The post-decrement removes while the counter is still above 0: with dnfLeft 2
            // the first two DNFs are removed and the third sees 0 and stays.
            _data.Climbs.RemoveAll(climb =>
            {
                bool remove = IsDnf(climb) ? dnfLeft-- > 0 : doneLeft-- > 0;
                if (remove)
                {
                    removed.Add(climb);
                    return true;
                }
                return false;
            });

            // Replay files are deleted only after the list is settled; DeleteReplay swallows
            // errors, so one failed delete does not stop the rest.
            foreach (ClimbRecord climb in removed)
            {
                DeleteReplay(climb);
            }

            return removed.Count > 0;
        }

        private string ReplayPath(ClimbRecord record)
        {
            // Write, load and delete all derive the same path from the Id, so a record and its
            // replay file stay paired.
            return Path.Combine(Path.GetDirectoryName(_filePath), "replay", record.Id.ToString() + ".json");
        }

        private bool WriteReplay(ClimbRecord record)
        {
            try
            {
                string path = ReplayPath(record);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                WriteAtomic(path, JsonConvert.SerializeObject(new ReplayFile { Motion = record.MotionData, Placed = record.PlacedData }));
                return true;
            }
            catch (Exception ex)
            {
                // Returning false marks the record as having no replay, but AddClimb still stores
                // the record itself.
                RankedLog.Error("[ClimbStorage] Bewegungsspur nicht speicherbar: " + ex.Message);
                return false;
            }
        }

        public void LoadReplay(ClimbRecord record)
        {
            // Skips records without a replay, and records whose MotionData is already filled, so
            // repeated calls read the file only once; this method takes no lock.
            if (record == null || !record.HasReplay || record.MotionData != null)
            {
                return;
            }

            try
            {
                string path = ReplayPath(record);
                if (!File.Exists(path))
                {
                    return;
                }

                ReplayFile replay = JsonConvert.DeserializeObject<ReplayFile>(File.ReadAllText(path));
                // A file that holds JSON null leaves both fields null.
                record.MotionData = replay?.Motion;
                record.PlacedData = replay?.Placed;
            }
            catch (Exception ex)
            {
                RankedLog.Warning(string.Format("[ClimbStorage] Bewegungsspur von {0} nicht lesbar: {1}", record.Id, ex.Message));
            }
        }

        private void DeleteReplay(ClimbRecord record)
        {
            try
            {
                string path = ReplayPath(record);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void WriteAtomic(string path, string content)
        {
            // The temp file sits beside the target, and a leftover .tmp is simply overwritten by
            // the next write.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, content);
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, so a first write uses Move instead;
                // the null argument means no backup copy is kept.
                File.Replace(tempPath, path, null);
                return;
            }
            File.Move(tempPath, path);
        }

        public List<ClimbRecord> GetClimbs()
        {
            lock (_fileLock)
            {
                // Callers get a copy of the list that they can enumerate outside the lock, but the
                // record objects in it are shared.
                return new List<ClimbRecord>(_data.Climbs);
            }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return;
                }

                string json = File.ReadAllText(_filePath);
                // A file that contains JSON null also starts with an empty list.
                _data = JsonConvert.DeserializeObject<ClimbStorageData>(json) ?? new ClimbStorageData();
                RankedLog.Info(string.Format("[ClimbStorage] {0} Climbs aus {1} geladen.", _data.Climbs.Count, _filePath));
            }
            catch (Exception ex)
            {
                // A corrupt file starts empty and is copied aside before the next Save overwrites it.
                RankedLog.Error("[ClimbStorage] Laden fehlgeschlagen, starte leer: " + ex.Message);
                _data = new ClimbStorageData();
                // The copy is stamped with UTC time down to the second and overwrites a copy of
                // the same name.
                try { File.Copy(_filePath, $"{_filePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak", true); }
                catch { _saveBlocked = true; }
            }
        }

        private void Save()
        {
            // The unreadable file could not be copied aside, so it is left untouched this session.
            if (_saveBlocked) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                WriteAtomic(_filePath, JsonConvert.SerializeObject(_data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the in-memory list stays as it is and is written
                // again on the next save.
                RankedLog.Error("[ClimbStorage] Speichern fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Root object of climbs.json.
        /// </summary>
        private class ClimbStorageData
        {
            public List<ClimbRecord> Climbs { get; set; } = new List<ClimbRecord>();
        }

        /// <summary>
        /// Shape of one per-record replay file.
        /// </summary>
        private class ReplayFile
        {
            public string Motion { get; set; }
            public string Placed { get; set; }
        }
    }
}
