/*
 * Runs the client side of ranked 1v1 ghost duels and ghost training against a web API. Matchmaking
 * fetches an opponent description, downloads that run's ghost recording and hands it to
 * GhostPlaybackService, and only after a successful load applies the ghost's seed and map and asks
 * RankedRunGate to select the mode. ActiveDuelMatch holds the matched opponent from a successful
 * matchmaking until the result has been submitted or the gate refuses. SubmitDuelResult reads it
 * to decide win or loss, posts the outcome, stores the server's answer in LastDuelResult and
 * raises DuelResultSettled. All network work runs as coroutines on the singleton, and callers
 * learn outcomes only through callbacks.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RankedPeak.Models;
using RankedPeak.Tracking;
using RankedPeak.Seeds;

namespace RankedPeak.Services
{
    /// <summary>
    /// Opponent description parsed from the matchmaking response. Missing fields get defaults
    /// there: Elo 1000, time 0, seed 0, level index 0, map name "Level_7" and Fallback "none".
    /// </summary>
    public class DuelMatchInfo
    {
        public string GhostRunId { get; set; }
        public string GhostPlayerName { get; set; }
        /// <summary>
        /// A value of 0 or less means no ghost time is known, and SubmitDuelResult then counts any
        /// completed run as a win.
        /// </summary>
        public long GhostTotalMs { get; set; }
        public int GhostElo { get; set; }
        /// <summary>
        /// Zero means the ghost has no seed, and ApplyGhostRun then clears the override seed
        /// instead of setting it.
        /// </summary>
        public int Seed { get; set; }
        public string MapName { get; set; }
        /// <summary>
        /// The map is forced only when this is above zero and MapSetHash matches the local map set.
        /// </summary>
        public int LevelIndex { get; set; }
        public string MapSetHash { get; set; }
        public string Fallback { get; set; }
    }

    /// <summary>
    /// Rating answer from the duel result endpoint; each property falls back to a default when the
    /// response omits it.
    /// </summary>
    public class DuelResultDto
    {
        public int OldElo { get; set; }
        public int NewElo { get; set; }
        public int Delta { get; set; }
        public bool Won { get; set; }
        public int PlacementGames { get; set; }
        public int PlacementRemaining { get; set; }
        public string Tier { get; set; }
        /// <summary>
        /// Stays null when the response has no "sub" field or it is JSON null, because the nullable
        /// cast maps a missing token to null.
        /// </summary>
        public int? Sub { get; set; }
        public bool Ranked { get; set; } = true;
    }

    public class DuelService : MonoBehaviour
    {
        /// <summary>
        /// Built on every access, so a later change to RankedConfig.ApiBaseUrl affects the next
        /// request.
        /// </summary>
        private static string BaseUrl => RankedConfig.ApiBaseUrl + "/ranked";
        private const string ApiKey = "YOUR_API_KEY";

        public static DuelService Instance { get; private set; }

        /// <summary>
        /// Raised only after a submitted result was answered and parsed, and before the caller's
        /// own onComplete.
        /// </summary>
        public static event Action<DuelResultDto> DuelResultSettled;

        /// <summary>
        /// Set only by a matchmaking run whose ghost loaded, and cleared by training, by a gate
        /// refusal and after every result submission.
        /// </summary>
        public DuelMatchInfo ActiveDuelMatch { get; private set; }
        public DuelResultDto LastDuelResult { get; private set; }

        void Awake()
        {
            // The first instance becomes the singleton and survives scene loads, and any later
            // copy destroys its own GameObject. Instance stays null until an Awake has run.
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void StartDuelMatchmaking(Action<DuelMatchInfo> onSuccess, Action<string> onError)
        {
            // The coroutine belongs to this component, so destroying or deactivating its
            // GameObject stops it before any callback fires.
            StartCoroutine(DuelMatchmakingRoutine(onSuccess, onError));
        }

        public void StartGhostTraining(string ghostRunId, string playerName, long totalMs, int seed, int levelIndex, string mapSetHash, Action onSuccess, Action<string> onError)
        {
            StartCoroutine(GhostTrainingRoutine(ghostRunId, playerName, totalMs, seed, levelIndex, mapSetHash, onSuccess, onError));
        }

        /// <summary>Ghost-Laden ohne Neu-Start.</summary>
        public void LoadGhostForReplay(string runId, string playerName, long totalMs, Action<bool> onDone)
        {
            // Only loads the ghost, with Elo 1000 and isDuel false; seed, map, gate and
            // ActiveDuelMatch stay as they are.
            StartCoroutine(DownloadAndSetGhost(runId, playerName, 1000, totalMs, false, onDone));
        }

        private IEnumerator GhostTrainingRoutine(string ghostRunId, string playerName, long totalMs, int seed, int levelIndex, string mapSetHash, Action onSuccess, Action<string> onError)
        {
            RankedLog.Info($"[Duel] Starte Ghost-Training vs. {playerName} (Run: {ghostRunId})...");
            
            bool ghostLoaded = false;
            // A nested IEnumerator yielded from a coroutine runs to its end first, and
            // DownloadAndSetGhost calls onDone on every path, so ghostLoaded is final here.
            yield return DownloadAndSetGhost(ghostRunId, playerName, 1000, totalMs, false, (ok) => ghostLoaded = ok);

            if (!ghostLoaded)
            {
                onError?.Invoke(RankedPeak.Localization.Loc.T("duel.err.noGhostData", playerName));
                yield break;
            }

            // Training must not leave duel state behind, otherwise SubmitDuelResult would report a
            // later ranked-duel run against this stale match.
            ActiveDuelMatch = null;
            LastDuelResult = null;

            // Seed and map are changed only after the ghost loaded, so a failed download leaves
            // the previous seed and forced level untouched.
            ApplyGhostRun(seed, levelIndex, mapSetHash, playerName);

            // On refusal the seed and map applied just above stay in place.
            if (!RankedRunGate.Select(GameMode.GhostTraining, levelIndex, false))
            {
                onError?.Invoke(RankedRunGate.LastRefusal);
                yield break;
            }
            onSuccess?.Invoke();
        }

        /// <summary>
        /// Seed und Karte eines Ghost-Runs uebernehmen, damit das Berg-Profil deckungsgleich ist.
        /// Die Karte wird nur erzwungen, wenn der Karten-Satz des Ghosts mit dem eigenen
        /// uebereinstimmt; sonst bleibt die Tageskarte und nur die Zeit ist vergleichbar.
        /// </summary>
        internal static void ApplyGhostRun(int seed, int levelIndex, string mapSetHash, string playerName)
        {
            // Clearing the override on a zero seed matters, because a seed set by an earlier ghost
            // would otherwise carry over to this run.
            if (seed == 0)
            {
                RankedLog.Warning($"[Duel] Ghost-Run von {playerName} hat keinen Seed - der Berg wird neu gewuerfelt, die Item-Funde weichen ab.");
                SeedService.Instance?.ClearOverrideSeed();
            }
            else
            {
                SeedService.Instance?.SetOverrideSeed(seed);
                RankedLog.Info($"[Duel] Seed des Ghost-Runs uebernommen: {seed} (vs. {playerName}).");
            }

            string ownHash = MapCatalog.MapSetHash;
            // Both hashes must be non-empty; "AB12" and "ab12" match because the comparison
            // ignores case, while an empty hash on either side counts as a different set.
            bool sameSet = !string.IsNullOrEmpty(mapSetHash)
                && !string.IsNullOrEmpty(ownHash)
                && string.Equals(mapSetHash, ownHash, StringComparison.OrdinalIgnoreCase);

            // Example: index 3 with equal hashes forces level 3; index 3 with differing hashes
            // clears the forced level, so one forced by an earlier ghost does not linger.
            if (levelIndex > 0 && sameSet)
            {
                string level = RankedGameLauncher.ForceLevelIndex(levelIndex);
                RankedLog.Info($"[Duel] Karte des Ghost-Runs erzwungen: Index {levelIndex} => '{level}'.");
            }
            else
            {
                RankedGameLauncher.ClearForcedLevel();
                if (levelIndex <= 0)
                    RankedLog.Warning($"[Duel] Ghost-Run von {playerName} hat keinen Level-Index - es bleibt bei der Tageskarte.");
                else
                    RankedLog.Warning($"[Duel] Karten-Satz des Ghosts weicht ab (Ghost '{mapSetHash}', eigener '{ownHash}') - Karte wird nicht erzwungen, nur die Zeit ist vergleichbar.");
            }
        }

        // Splits aus einer Ghost-JSON ziehen; ohne Splits wird null geliefert.
        private static System.Collections.Generic.List<SplitRecord> ReadSplits(JArray raw)
        {
            // Both PascalCase and camelCase keys are accepted for every entry. A non-numeric time
            // makes Value<long> throw, which the caller's try block catches.
            if (raw == null || raw.Count == 0) return null;
            var list = new System.Collections.Generic.List<SplitRecord>(raw.Count);
            foreach (JToken t in raw)
            {
                string name = t["SegmentName"]?.ToString() ?? t["segmentName"]?.ToString();
                // When "ElapsedMs" is present it wins over "elapsedMs"; an entry with neither is
                // skipped, and a missing name becomes an empty string.
                long? ms = t["ElapsedMs"] != null ? t["ElapsedMs"].Value<long>() : t["elapsedMs"]?.Value<long>();
                if (!ms.HasValue) continue;
                list.Add(new SplitRecord { SegmentName = name ?? string.Empty, ElapsedMs = ms.Value });
            }
            // Nach Zeit sortieren.
            list.Sort((a, b) => a.ElapsedMs.CompareTo(b.ElapsedMs));
            // Example: times 5000 and 2000 come back ordered 2000, 5000; if every entry lacked a
            // time the result is null, the same as empty input.
            return list.Count > 0 ? list : null;
        }

        private IEnumerator DownloadAndSetGhost(string runId, string playerName, int elo, long totalMs, bool isDuel, Action<bool> onDone)
        {
            string getGhostUrl = $"{BaseUrl}/ghosts/{runId}";
            using (UnityWebRequest req = UnityWebRequest.Get(getGhostUrl))
            {
                req.SetRequestHeader("X-API-Key", ApiKey);
                // Timeout in seconds; an expired request ends without Success and is reported as a
                // failed download.
                req.timeout = 10;
                yield return req.SendWebRequest();

                // Stays false unless the response parses and carries a non-empty pointData.
                bool success = false;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        JObject ghostDto = JObject.Parse(req.downloadHandler.text);
                        // These five fields are stringified whatever their JSON type, and any of
                        // them may be null when absent.
                        string pointData = ghostDto["pointData"]?.ToString();
                        string animData = ghostDto["animData"]?.ToString();
                        string itemData = ghostDto["itemData"]?.ToString();
                        string stateData = ghostDto["stateData"]?.ToString();
                        string inventoryData = ghostDto["inventoryData"]?.ToString();
                        // Motion, look and placed data are taken only when they are JSON strings;
                        // an object, array or null there becomes null.
                        string motionData = ghostDto["motionData"]?.Type == JTokenType.String ? ghostDto["motionData"].ToString() : null;
                        string lookData = ghostDto["lookData"]?.Type == JTokenType.String ? ghostDto["lookData"].ToString() : null;
                        string placedData = ghostDto["placedData"]?.Type == JTokenType.String ? ghostDto["placedData"].ToString() : null;
                        var splits = ReadSplits(ghostDto["splits"] as JArray);

                        if (!string.IsNullOrEmpty(pointData))
                        {
                            GhostPlaybackService.Instance?.SetExternalGhost(playerName, "Hiker", elo, totalMs, pointData, animData, itemData, stateData, inventoryData, isDuel, splits, motionData, lookData, placedData);
                            RankedLog.Info($"[Duel] Ghost {playerName} ({pointData.Length} Chars) erfolgreich geladen.");
                            success = true;
                        }
                        else
                        {
                            RankedLog.Warning($"[Duel] Ghost-Daten fuer Run {runId} haben keine Trajektorie.");
                        }
                    }
                    catch (Exception ex)
                    {
                        RankedLog.Error($"[Duel] Fehler beim Parsen des Ghosts: {ex.Message}");
                    }
                }
                else
                {
                    RankedLog.Warning($"[Duel] Ghost-Download fehlgeschlagen: {req.error}");
                }
                
                // Called exactly once on every path, including a failed request and a parse
                // exception, before the request is disposed.
                onDone?.Invoke(success);
            }
        }

        private IEnumerator DuelMatchmakingRoutine(Action<DuelMatchInfo> onSuccess, Action<string> onError)
        {
            string steamId = SteamIdentity.GetSteamId64();
            // Without a SteamId64 no request is sent and onError fires at once.
            if (string.IsNullOrEmpty(steamId))
            {
                onError?.Invoke(RankedPeak.Localization.Loc.T("duel.err.noSteam"));
                yield break;
            }

            string mapSetHash = MapCatalog.MapSetHash;
            string gameVersion = MapCatalog.GameVersion;

            string getMatchUrl = $"{BaseUrl}/duel/match?steamId={steamId}";
            // Optional query parameters are URL-escaped and left out entirely when empty, so the
            // server then receives only steamId.
            if (!string.IsNullOrEmpty(mapSetHash)) getMatchUrl += $"&mapSetHash={UnityWebRequest.EscapeURL(mapSetHash)}";
            if (!string.IsNullOrEmpty(gameVersion)) getMatchUrl += $"&gameVersion={UnityWebRequest.EscapeURL(gameVersion)}";
            RankedLog.Debug($"[Duel] Suche 1v1 Gegner: GET {getMatchUrl}...");

            using (UnityWebRequest req = UnityWebRequest.Get(getMatchUrl))
            {
                req.SetRequestHeader("X-API-Key", ApiKey);
                req.timeout = 10;
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    RankedLog.Warning($"[Duel] Matchmaking fehlgeschlagen: {req.error}");
                    onError?.Invoke(RankedPeak.Localization.Loc.T("duel.err.noOpponent", req.error));
                    yield break;
                }

                DuelMatchInfo match;
                try
                {
                    JObject matchDto = JObject.Parse(req.downloadHandler.text);
                    // The parse runs in a try block because JObject.Parse and Value<T> throw on
                    // malformed or mistyped JSON; the null-coalescing operators cover only absent
                    // fields.
                    match = new DuelMatchInfo
                    {
                        GhostRunId = matchDto["ghostRunId"]?.ToString(),
                        GhostPlayerName = matchDto["ghostPlayerName"]?.ToString() ?? RankedPeak.Localization.Loc.T("common.opponent"),
                        GhostElo = matchDto["ghostElo"]?.Value<int>() ?? 1000,
                        GhostTotalMs = matchDto["ghostTotalMs"]?.Value<long>() ?? 0,
                        MapName = matchDto["mapName"]?.ToString() ?? "Level_7",
                        Seed = matchDto["seed"]?.Value<int>() ?? 0,
                        LevelIndex = (int?)matchDto["levelIndex"] ?? 0,
                        MapSetHash = matchDto["mapSetHash"]?.ToString(),
                        Fallback = matchDto["fallback"]?.ToString() ?? "none"
                    };
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Duel] Match-Parse Fehler: {ex.Message}");
                    onError?.Invoke(RankedPeak.Localization.Loc.T("duel.err.matchmaking"));
                    yield break;
                }

                RankedLog.Info($"[Duel] Match gefunden: vs. {match.GhostPlayerName} ({match.GhostElo} ELO, {match.GhostTotalMs} ms, Seed: {match.Seed})");

                bool ghostLoaded = false;
                // Loaded with isDuel true and the opponent's own Elo, unlike training and replay,
                // which pass 1000.
                yield return DownloadAndSetGhost(match.GhostRunId, match.GhostPlayerName, match.GhostElo, match.GhostTotalMs, true, (ok) => ghostLoaded = ok);

                if (!ghostLoaded)
                {
                    onError?.Invoke(RankedPeak.Localization.Loc.T("duel.err.noGhostData", match.GhostPlayerName));
                    yield break;
                }

                // Reached only after the ghost loaded; a failed load above returns without
                // touching ActiveDuelMatch. LastDuelResult is reset so it can only hold a result
                // for this match.
                ActiveDuelMatch = match;
                LastDuelResult = null;

                // Dieselbe Seed-/Karten-Prozedur wie beim Training.
                ApplyGhostRun(match.Seed, match.LevelIndex, match.MapSetHash, match.GhostPlayerName);

                if (!RankedRunGate.Select(GameMode.RankedDuel, match.LevelIndex, false))
                {
                    // Cleared so a run started despite the refusal is not submitted as a duel
                    // result.
                    ActiveDuelMatch = null;
                    onError?.Invoke(RankedRunGate.LastRefusal);
                    yield break;
                }
                onSuccess?.Invoke(match);
            }
        }

        public void SubmitDuelResult(RankedPeak.Models.RunRecord run, Action<DuelResultDto> onComplete = null)
        {
            // Nur ein Duell-Lauf mit aktivem Match wird gemeldet.
            if (ActiveDuelMatch == null || run == null || run.Mode != RankedPeak.Models.GameMode.RankedDuel)
                return;

            // Gewonnen: Sieg gemeldet und unter der Ghost-Zeit (oder keine Ghost-Zeit bekannt).
            bool won = run.Result == RankedPeak.Models.RunResult.Completed
                && (ActiveDuelMatch.GhostTotalMs <= 0 || run.TotalMs < ActiveDuelMatch.GhostTotalMs);
            // Example: ghost 90000 ms, completed run 85000 ms gives won; exactly 90000 ms does
            // not, since the comparison is strict. The flag is fixed here, before the coroutine
            // starts.
            StartCoroutine(SubmitDuelResultRoutine(run, won, onComplete));
        }

        private IEnumerator SubmitDuelResultRoutine(RankedPeak.Models.RunRecord run, bool won, Action<DuelResultDto> onComplete)
        {
            string steamId = SteamIdentity.GetSteamId64();
            // Captured once at the start; SubmitDuelResult only starts this coroutine when
            // ActiveDuelMatch is set.
            var match = ActiveDuelMatch;
            string playerName = PlayerNameSanitizer.Current("Local");
            
            // Serialized with the property names exactly as written, so the JSON keys are
            // lowercase camelCase.
            var payloadDto = new { 
                steamId = steamId, 
                playerName = playerName,
                ghostRunId = match.GhostRunId,
                won = won,
                runId = run.Id.ToString()
            };
            
            string url = $"{BaseUrl}/duel/result";
            string bodyJson = JsonConvert.SerializeObject(payloadDto);
            
            RankedLog.Debug($"[Duel] POST {url} (Won: {won}, vs: {match.GhostPlayerName})...");
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                // The body is the UTF-8 bytes of the JSON, matching the Content-Type header set
                // below.
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyJson));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("X-API-Key", ApiKey);
                req.timeout = 10;
                
                yield return req.SendWebRequest();
                
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        JObject resultDto = JObject.Parse(req.downloadHandler.text);
                        // Won falls back to the locally computed flag, Elo values to 1000 and the
                        // placement game count to 3 when the response omits them.
                        var duelResult = new DuelResultDto
                        {
                            OldElo = resultDto["oldElo"]?.Value<int>() ?? 1000,
                            NewElo = resultDto["newElo"]?.Value<int>() ?? 1000,
                            Delta = resultDto["delta"]?.Value<int>() ?? 0,
                            Won = resultDto["won"]?.Value<bool>() ?? won,
                            PlacementGames = resultDto["placementGames"]?.Value<int>() ?? 3,
                            PlacementRemaining = resultDto["placementRemaining"]?.Value<int>() ?? 0,
                            Tier = resultDto["tier"]?.ToString() ?? "Hiker",
                            Sub = (int?)resultDto["sub"],
                            Ranked = resultDto["ranked"]?.Value<bool>() ?? true
                        };
                        
                        LastDuelResult = duelResult;
                        RankedLog.Info($"[Duel] Ergebnis gewertet: {(duelResult.Won ? "SIEG" : "NIEDERLAGE")} ({duelResult.OldElo} -> {duelResult.NewElo} ELO, Delta: {(duelResult.Delta >= 0 ? "+" : "")}{duelResult.Delta})");
                        // Refreshes the stored rating with no callback, independently of the event
                        // and onComplete below.
                        RatingService.Instance?.RefreshRating(null);
                        // An exception thrown by an event handler or by onComplete lands in the
                        // catch below and is logged as a parse error. onComplete is never called
                        // when the request or the parse fails.
                        DuelResultSettled?.Invoke(duelResult);
                        onComplete?.Invoke(duelResult);
                    }
                    catch (Exception ex)
                    {
                        RankedLog.Error($"[Duel] Parse-Fehler beim Duell-Ergebnis: {ex.Message}");
                    }
                }
                else
                {
                    RankedLog.Warning($"[Duel] Duell-Ergebnis konnte nicht gesendet werden: {req.error}");
                }
            }
            // Cleared whether or not the request succeeded, so a later SubmitDuelResult for this
            // match returns early until matchmaking runs again.
            ActiveDuelMatch = null;
        }
    }
}
