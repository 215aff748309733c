/*
 * Queues finished runs for upload to the backend and keeps the queue as a JSON file so it survives
 * restarts. EnqueueRun drops practice modes, builds a RunUploadDto, appends and saves it, then
 * triggers a flush. FlushLoop also triggers one every 30 seconds. FlushRoutine takes the queue
 * head one at a time and hands it to UploadOnce, which posts any attached climb first and the run
 * second. A run leaves the queue only on success or a 400 reply. A run that stays queued ends the
 * loop until the next trigger. _pending is changed under _queueLock and rewritten to disk after
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RankedPeak.Models;
using RankedPeak.Tracking;

namespace RankedPeak.Services
{
    public class RunUploadService : MonoBehaviour
    {
        /// <summary>
        /// Sent as the X-API-Key header by every request in these services, including
        /// DailySeedService and UpdateCheckService.
        /// </summary>
        internal const string ApiKey = "YOUR_API_KEY";
        private const float RetryIntervalSeconds = 30f;
        /// <summary>
        /// Cast to int for UnityWebRequest.timeout, giving 15 seconds per request.
        /// </summary>
        private const float RequestTimeoutSeconds = 15f;

        private readonly string _queueFilePath;
        private readonly object _queueLock = new object();
        /// <summary>
        /// Works as a FIFO queue: index 0 is always the next upload. Entries are removed by
        /// reference once settled.
        /// </summary>
        private List<RunUploadDto> _pending = new List<RunUploadDto>();
        /// <summary>
        /// Set only when an unreadable queue file could not be backed up. For the rest of the
        /// session SaveQueue skips writing, so the queue lives only in memory.
        /// </summary>
        private bool _saveBlocked;
        /// <summary>
        /// True from the moment FlushRoutine takes a DTO until UploadOnce finishes. This keeps
        /// TriggerImmediateFlush from starting a second coroutine.
        /// </summary>
        private bool _uploadInProgress;

        public static RunUploadService Instance { get; private set; }

        /// <summary>
        /// Schliesst einen Sofort-Upload endgueltig ab: OK (bestaetigt) oder rejected
        /// (verworfen). Fuer Monitoring/Logging - nicht an
        /// Gameplay-Entscheidungen koppeln. Argumente: (recordId, resultText).
        /// </summary>
        public static event Action<string, string> UploadSettled;

        public RunUploadService()
        {
            // The path is built in the constructor because the field is readonly.
            _queueFilePath = Path.Combine(Paths.PluginPath, "RankedPeak_Data", "pending_uploads.json");
        }

        private void Awake()
        {
            // A second instance destroys its own GameObject, which keeps a single uploader.
            // DontDestroyOnLoad keeps the survivor across scene loads.
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // LoadQueue replaces _pending wholesale, so it has to run before the first flush, or
            // the persisted runs would not be seen.
            LoadQueue();
            // Erst die persistierte Queue abarbeiten (aeltere Runs), dann den Loop starten.
            TriggerImmediateFlush();
            StartCoroutine(FlushLoop());
        }

        /// <summary>
        /// Ghost-Training und Vanilla kommen nie in Serverdaten.
        /// </summary>
        public static bool IsBoardEligible(GameMode mode)
            => mode != GameMode.GhostTraining && mode != GameMode.Vanilla;

        public void EnqueueRun(RunRecord run, ClimbRecord climb = null)
        {
            // A null run is ignored. A null climb only means that no replay is attached.
            if (run == null) return;

            if (!IsBoardEligible(run.Mode))
            {
                RankedLog.Info($"[RunUpload] Run {run.Id} ({run.Mode}) ist ein Übungslauf - bleibt lokal, kein Upload.");
                return;
            }

            // Player name and SteamID are captured at enqueue time. GetSteamId64 returns null
            // while Steam is not ready, and that null is stored in the DTO.
            var dto = RunUploadDto.FromRun(run, climb, ReadPlayerName(), SteamIdentity.GetSteamId64());
            lock (_queueLock)
            {
                // Appending and saving under one lock keeps the file in step with the list.
                _pending.Add(dto);
                SaveQueue();
            }
            RankedLog.Info($"[RunUpload] Run {run.Id} (mit Climb: {climb != null}) eingereiht -> starte Sofort-Upload ({_pending.Count} offen).");

            // When a flush is already running, no new coroutine starts. The running loop picks up
            // this run after the entries ahead of it upload.
            TriggerImmediateFlush();
        }

        /// <summary>
        /// Sofort-Upload: feuert einen Flush, falls gerade keiner laeuft.
        /// </summary>
        public void TriggerImmediateFlush()
        {
            if (!_uploadInProgress && _pending.Count > 0)
            {
                StartCoroutine(FlushRoutine());
            }
        }

        public int PendingCount { get { lock (_queueLock) return _pending.Count; } }

        /// <summary>
        /// Loops for as long as this object lives. The first timed trigger comes 30 seconds after
        /// Start.
        /// </summary>
        private IEnumerator FlushLoop()
        {
            // Poll-Fallback: stoesst alle RetryIntervalSeconds einen Flush an
            // (Retry nach fehlgeschlagenen Uploads).
            while (true)
            {
                yield return new WaitForSeconds(RetryIntervalSeconds);
                TriggerImmediateFlush();
            }
        }

        /// <summary>
        /// Arbeitet die ganze Queue ab: JEDER Run wird
        /// einzeln hochgeladen (1 Run pro Request). Bleibt ein
        /// Run nach einem Fehler in der Queue liegen, bricht
        /// die Schleife ab und wartet auf den naechsten Trigger/Timer.
        /// </summary>
        private IEnumerator FlushRoutine()
        {
            if (_uploadInProgress) yield break;
            while (true)
            {
                RunUploadDto dto = null;
                lock (_queueLock)
                {
                    // Taking the head and setting the flag in the same lock means no second flush
                    // can start between the check and the upload.
                    if (_pending.Count > 0)
                    {
                        dto = _pending[0];
                        _uploadInProgress = true;
                    }
                    else
                    {
                        _uploadInProgress = false;
                    }
                }
                if (dto == null) break;
                // Yielding the nested IEnumerator makes the coroutine wait until both POSTs of
                // UploadOnce have finished.
                yield return UploadOnce(dto);
                // _uploadInProgress bleibt true, solange Climb- und Run-POST laufen
                // - erst hier wieder freigeben.
                _uploadInProgress = false;
                bool stillPending;
                lock (_queueLock) stillPending = _pending.Contains(dto);
                // A DTO that is still queued means UploadOnce failed, so the loop stops instead of
                // retrying at once. For example, with three runs queued, the first succeeds and
                // the second gets a 500. The loop ends with two runs left, and FlushLoop retries
                // from the second one 30 seconds later.
                if (stillPending) break;
            }
        }

        private static string ReadPlayerName()
            => PlayerNameSanitizer.Current("Local");

        /// <summary>
        /// Returns the "status" field of the reply as text. It returns null for a non-JSON body or
        /// a missing field, and the caller then reports "ok".
        /// </summary>
        private static string ParseStatus(string responseText)
        {
            try { return JObject.Parse(responseText)["status"]?.ToString(); }
            catch (Exception) { return null; }
        }

        private static void NotifySettled(string runId, string status)
        {
            // Listener exceptions are caught here. Otherwise they would break UploadOnce after the
            // run had already been removed from the queue.
            try { UploadSettled?.Invoke(runId, status); }
            catch (Exception e) { RankedLog.Warning($"[RunUpload] UploadSettled-Listener fehlgeschlagen: {e.Message}"); }
        }

        // Wire-DTO: Round-Trip ueber die Queue-Datei.
        public class RunUploadDto
        {
            public string id;
            public string playerName;
            public string mode;
            public string mapName;
            public int seed;
            public bool randomSeed;
            public bool customRules;
            public int deaths;
            public List<SplitDto> splits;
            public long totalMs;
            public string startTimeUtc;
            public long realElapsedMs;
            public string result;
            public int ascentLevel;
            public int playerCount;
            public string modVersion;
            /// <summary>
            /// Stays null unless FromRun attaches a climb payload, and UploadOnce clears it again
            /// if the server rejects that climb.
            /// </summary>
            public string climbId;
            public string steamId;
            public string gameVersion;
            public int levelIndex;
            public string biomeId;
            public string mapSetHash;
            public int route;
            public string routeBiomeName;
            public List<ModEntry> mods;
            public string modSetHash;
            public string itemBlocklistVersion;
            public IntegrityReport integrityData;

            /// <summary>
            /// Stored in the queue file together with the run. By the time the run itself is
            /// serialized for posting, this is always null.
            /// </summary>
            public ClimbUploadDto climbPayload;

            public static RunUploadDto FromRun(RunRecord run, ClimbRecord climb, string playerName, string steamId)
            {
                var dto = new RunUploadDto
                {
                    id = run.Id.ToString(),
                    playerName = playerName,
                    steamId = steamId,
                    mode = run.Mode.ToString(),
                    mapName = run.MapName,
                    seed = run.Seed,
                    randomSeed = run.RandomSeed,
                    customRules = run.CustomRules,
                    deaths = run.Deaths,
                    splits = run.Splits.ConvertAll(s => new SplitDto { SegmentName = s.SegmentName, ElapsedMs = s.ElapsedMs }),
                    totalMs = run.TotalMs,
                    startTimeUtc = run.StartTimeUtc == default ? null : run.StartTimeUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                    realElapsedMs = run.RealElapsedMs,
                    integrityData = run.Integrity,
                    result = run.Result.ToString(),
                    ascentLevel = run.AscentLevel,
                    playerCount = run.PlayerCount,
                    modVersion = RankedInfo.VERSION,
                    // climbId nur bei einem tatsaechlich mitgesendeten Climb-Payload
                    // setzen - sonst zeigt der Backend-Run-Datensatz auf einen nie
                    // angelegten Climb.
                    climbId = null,
                    gameVersion = run.GameVersion,
                    levelIndex = run.LevelIndex,
                    biomeId = run.BiomeId,
                    mapSetHash = run.MapSetHash,
                    route = run.RouteIndex,
                    routeBiomeName = run.RouteBiomeName,
                    mods = ModInventory.GetMods(),
                    modSetHash = ModInventory.GetModSetHash(),
                    itemBlocklistVersion = string.IsNullOrEmpty(ItemBlocklistService.Version) ? null : ItemBlocklistService.Version,
                };

                // Climb-Payload nur fuer erfolgreiche Abschluesse ohne Tod.
                if (climb != null && !climb.WasDeathClimb && run.Result == RunResult.Completed)
                {
                    // Only completed runs without a death reach here, which is why isSuccessful is
                    // fixed to true.
                    dto.climbPayload = new ClimbUploadDto
                    {
                        id = climb.Id.ToString(),
                        levelId = climb.MapName,
                        playerName = playerName,
                        biomeName = climb.BiomeName,
                        duration = climb.DurationInSeconds,
                        pointData = climb.PointData,
                        animData = climb.AnimData,
                        itemData = climb.ItemData,
                        stateData = climb.StateData,
                        inventoryData = climb.InventoryData,
                        motionData = climb.MotionData,
                        lookData = climb.LookData,
                        placedData = climb.PlacedData,
                        compressionVersion = 1,
                        isSuccessful = true,
                        ascentLevel = climb.AscentLevel,
                        modVersion = RankedInfo.VERSION,
                    };
                    // Nur eine tatsaechlich mitgesendete Replay-Aufzeichnung verlinken.
                    dto.climbId = dto.climbPayload.id;
                }

                return dto;
            }
        }

        /// <summary>
        /// This is the body of the POST to /api/climbs. Duration is in seconds, while run times are
        /// in milliseconds.
        /// </summary>
        public class ClimbUploadDto
        {
            public string id;
            public string levelId;
            public string playerName;
            public string biomeName;
            public float duration;
            public string pointData;
            public string animData;
            public string itemData;
            public string stateData;
            public string inventoryData;
            public string motionData;
            public string lookData;
            public string placedData;
            public int compressionVersion;
            public bool isSuccessful;
            public int ascentLevel;
            public string modVersion;
        }

        /// <summary>
        /// Its fields are PascalCase, so the JSON keys are "SegmentName" and "ElapsedMs", unlike
        /// the lowercase keys of the other DTOs.
        /// </summary>
        public class SplitDto
        {
            public string SegmentName;
            public long ElapsedMs;
        }

        /// <summary>
        /// Changes the DTO in place and saves the queue after each climb outcome. A restart
        /// therefore resumes at the right step and does not resend a climb that was already
        /// accepted.
        /// </summary>
        private IEnumerator UploadOnce(RunUploadDto dto)
        {
            // Zuerst einen angehaengten Climb hochladen, danach den Run.
            if (dto.climbPayload != null)
            {
                string climbUrl = RankedConfig.ApiBaseUrl + "/api/climbs";
                string climbJson = JsonConvert.SerializeObject(dto.climbPayload);
                RankedLog.Debug($"[RunUpload] Sende Climb {dto.climbPayload.id} an {climbUrl}...");
                using (var climbReq = new UnityWebRequest(climbUrl, "POST"))
                {
                    climbReq.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(climbJson));
                    climbReq.downloadHandler = new DownloadHandlerBuffer();
                    climbReq.SetRequestHeader("Content-Type", "application/json");
                    climbReq.SetRequestHeader("X-API-Key", ApiKey);
                    climbReq.timeout = (int)RequestTimeoutSeconds;

                    yield return climbReq.SendWebRequest();

                    // A 201 status also counts as accepted, in addition to Unity's Success result.
                    if (climbReq.result == UnityWebRequest.Result.Success || climbReq.responseCode == 201)
                    {
                        RankedLog.Info($"[RunUpload] Climb {dto.climbPayload.id} erfolgreich hochgeladen.");
                        // Climb ist angelegt: beim Retry nicht erneut senden.
                        dto.climbPayload = null; 
                        SaveQueue();
                    }
                    else if (climbReq.responseCode == 400 || climbReq.responseCode == 413)
                    {
                        // Der Climb ist deterministisch kaputt -> nicht ewig retryn,
                        // aber den Run selbst noch einreichen (kein Ghost-Update).
                        RankedLog.Warning($"[RunUpload] Climb vom Server abgelehnt ({climbReq.responseCode}): {climbReq.downloadHandler.text}");
                        // On a 400 or 413 the climb is dropped and climbId is cleared. The run is
                        // then posted without pointing at a climb that was never created.
                        dto.climbPayload = null;
                        dto.climbId = null;
                        SaveQueue();
                    }
                    else
                    {
                        RankedLog.Warning($"[RunUpload] Climb-Upload fehlgeschlagen ({climbReq.responseCode} {climbReq.error}) - Retry folgt.");
                        // The DTO stays at the head with its climb payload intact, so FlushRoutine
                        // sees it still pending and stops.
                        yield break; // Verhindert das Senden des Runs
                    }
                }
            }

            string url = RankedConfig.ApiBaseUrl + "/ranked/runs";
            string json = JsonConvert.SerializeObject(dto);
            RankedLog.Debug($"[RunUpload] POST {url} (Run {dto.id}, {dto.mode}, {dto.totalMs} ms, {dto.result})");

            using (var request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("X-API-Key", ApiKey);
                request.timeout = (int)RequestTimeoutSeconds;

                yield return request.SendWebRequest();

                // Removal and save happen under the lock before listeners are notified, so a
                // listener reads the updated queue.
                if (request.result == UnityWebRequest.Result.Success)
                {
                    lock (_queueLock)
                    {
                        _pending.Remove(dto);
                        SaveQueue();
                    }
                    RankedLog.Info($"[RunUpload] Run {dto.id} erfolgreich hochgeladen ({_pending.Count} offen).");
                    NotifySettled(dto.id, ParseStatus(request.downloadHandler.text) ?? "ok");
                }
                else if (request.responseCode == 400)
                {
                    // A 400 reply discards the run for good. Repeating the same body would fail
                    // again.
                    lock (_queueLock)
                    {
                        _pending.Remove(dto);
                        SaveQueue();
                    }
                    RankedLog.Warning($"[RunUpload] Run {dto.id} vom Server abgelehnt (400): {request.downloadHandler.text} - verworfen.");
                    NotifySettled(dto.id, "rejected");
                }
                else
                {
                    // Network errors, timeouts and any other status leave the DTO in place for the
                    // next flush.
                    RankedLog.Warning($"[RunUpload] Upload fehlgeschlagen ({request.responseCode} {request.error}) - Retry in {RetryIntervalSeconds}s.");
                }
            }
        }

        /// <summary>
        /// A missing file keeps the empty list, and a file holding JSON null also yields an empty
        /// list. An unreadable file starts empty and is copied aside before the next SaveQueue
        /// overwrites it.
        /// </summary>
        private void LoadQueue()
        {
            try
            {
                if (!File.Exists(_queueFilePath)) return;
                var json = File.ReadAllText(_queueFilePath);
                // A file containing JSON null yields null here, which the ?? turns into an empty
                // list.
                _pending = JsonConvert.DeserializeObject<List<RunUploadDto>>(json) ?? new List<RunUploadDto>();
                if (_pending.Count > 0) RankedLog.Info($"[RunUpload] {_pending.Count} ausstehende Uploads geladen.");
            }
            catch (Exception e)
            {
                RankedLog.Error($"[RunUpload] Queue-Laden fehlgeschlagen, starte leer: {e.Message}");
                _pending = new List<RunUploadDto>();
                // The backup name adds a UTC timestamp, and an existing file with that name is
                // overwritten. If the copy fails, saving is blocked so the unreadable original is
                // kept.
                try { File.Copy(_queueFilePath, $"{_queueFilePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak", true); }
                catch { _saveBlocked = true; }
            }
        }

        private void SaveQueue()
        {
            // The unreadable file could not be copied aside, so it is left untouched this session.
            if (_saveBlocked) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_queueFilePath));
                // Rewrites the whole list every time. A failed write is only logged, and the
                // in-memory queue stays unchanged.
                File.WriteAllText(_queueFilePath, JsonConvert.SerializeObject(_pending, Formatting.Indented));
            }
            catch (Exception e) { RankedLog.Error($"[RunUpload] Queue-Speichern fehlgeschlagen: {e.Message}"); }
        }
    }
}
