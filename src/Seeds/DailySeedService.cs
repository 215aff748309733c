/*
 * Fetches the daily seed from the backend and keeps it with its rotation date, the countdown and
 * the season ID. Static helpers derive the rotation date, the next season reset and a local season
 * ID from UTC time. RefreshIfStale starts FetchDaily only when no fetch is running and the stored
 * seed does not belong to the current rotation date. FetchDaily overwrites the public properties
 * only when it gets a parseable response with a positive seed. Every other outcome keeps the
 * earlier values, and callers check HasValidServerSeed before they use ServerSeed.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using RankedPeak.Services;

namespace RankedPeak.Seeds
{
    public class DailySeedService : MonoBehaviour
    {
        private const float RequestTimeoutSeconds = 10f;
        public static DailySeedService Instance { get; private set; }

        /// <summary>
        /// Stays -1 until a fetch succeeds. FetchDaily accepts only seeds above zero, so any stored
        /// value is positive.
        /// </summary>
        public int ServerSeed { get; private set; } = -1;
        public string ServerSeedDate { get; private set; }
        /// <summary>
        /// Copied from the response at fetch time and never counted down, so it grows stale as the
        /// session runs.
        /// </summary>
        public int SecondsUntilRotation { get; private set; } = -1;
        /// <summary>True, sobald fuer das aktuelle Rotationsdatum ein Server-Seed vorliegt.</summary>
        public bool HasValidServerSeed => ServerSeed >= 0 && ServerSeedDate == GetCurrentRotationDate();

        /// <summary>
        /// Serverseitige Saison-ID (S1, S2, ...) aus der letzten
        /// /ranked/daily-Antwort; null, wenn die Antwort ohne `season`-Feld kam.
        /// </summary>
        public string ServerSeason { get; private set; }

        /// <summary>
        /// Aktive Saison: serverseitige ID, sonst lokal berechnet
        /// ueber ComputeSeasonId.
        /// </summary>
        public string CurrentSeason => !string.IsNullOrEmpty(ServerSeason) ? ServerSeason : ComputeSeasonId(DateTime.UtcNow);

        /// <summary>
        /// ComputeSeasonId reads only Year and Month from this value, so its day and time do not
        /// affect season IDs.
        /// </summary>
        private static readonly DateTime FirstSeasonStart = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Tages-Rotationsdatum: der Tag wechselt um 17:00 UTC, nicht um Mitternacht.</summary>
        public static string GetCurrentRotationDate()
            => DateTime.UtcNow.AddHours(-17).ToString("yyyy-MM-dd");

        /// <summary>
        /// Nächster Monatswechsel um 17:00 UTC (Saison-Rotation, 1.-des-Monats-Konvention).
        /// </summary>
        public static DateTime GetNextSeasonResetUtc()
        {
            var now = DateTime.UtcNow;
            // Takes the 1st of the current month at 17:00 UTC and moves one month ahead if that
            // moment has passed. At 10:00 on the 1st the result is 17:00 the same day; on the 15th
            // it is 17:00 on the 1st of next month.
            var candidate = new DateTime(now.Year, now.Month, 1, 17, 0, 0, DateTimeKind.Utc);
            return candidate > now ? candidate : candidate.AddMonths(1);
        }

        /// <summary>
        /// Saison-ID (S1, S2, ...) für einen UTC-Zeitpunkt - nach Kalendermonaten
        /// seit Saison 1 (2026-08), Monate davor auf S1 geklemmt.
        /// </summary>
        public static string ComputeSeasonId(DateTime utc)
        {
            // Counts calendar months between the two year/month pairs. A date three months after
            // the first season's month gives 3 and thus S4. Any earlier month goes negative, and
            // Math.Max turns it into S1.
            int monthsSince = (utc.Year - FirstSeasonStart.Year) * 12 + (utc.Month - FirstSeasonStart.Month);
            return $"S{Math.Max(0, monthsSince) + 1}";
        }

        /// <summary>
        /// Assigned unconditionally, so the last instance to wake becomes Instance.
        /// </summary>
        private void Awake() => Instance = this;

        public void RefreshIfStale()
        {
            // After the 17:00 UTC rotation, or when the server's date string differs from the
            // local rotation date, HasValidServerSeed is false and every call fetches again.
            if (_fetchInProgress || HasValidServerSeed) return;
            StartCoroutine(FetchDaily());
        }

        [Serializable]
        private class DailyResponse
        {
            public string date;
            public int seed;
            public int secondsUntilRotation;
            // Saison-ID + Sekunden bis zur Saison-Rotation
            // (null bei einem Backend ohne dieses Feld - ComputeSeasonId-Fallback).
            public string season;
            public int secondsUntilSeasonReset;
        }

        private bool _fetchInProgress;

        private IEnumerator FetchDaily()
        {
            _fetchInProgress = true;
            string url = RankedConfig.ApiBaseUrl + "/ranked/daily";
            using (var req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("X-API-Key", RunUploadService.ApiKey);
                req.timeout = (int)RequestTimeoutSeconds;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var resp = JsonConvert.DeserializeObject<DailyResponse>(req.downloadHandler.text);
                        // A missing or zero seed deserializes to 0 and is ignored. When a seed is
                        // accepted, ServerSeason is overwritten even with null, so CurrentSeason
                        // falls back to ComputeSeasonId.
                        if (resp != null && resp.seed > 0)
                        {
                            ServerSeed = resp.seed;
                            ServerSeedDate = resp.date;
                            SecondsUntilRotation = resp.secondsUntilRotation;
                            ServerSeason = resp.season;
                            RankedLog.Info($"[DailySeed] Server-Seed fuer {resp.date}: {resp.seed} (Rotation in {resp.secondsUntilRotation}s, Saison {resp.season ?? "-"})");
                        }
                    }
                    catch (Exception e) { RankedLog.Warning($"[DailySeed] Antwort nicht parsebar: {e.Message}"); }
                }
                else
                {
                    RankedLog.Warning($"[DailySeed] Server nicht erreichbar ({req.responseCode} {req.error}) - lokaler Fallback-Seed bleibt aktiv.");
                }
            }
            // Reached on both success and failure, which lets RefreshIfStale start a new fetch.
            _fetchInProgress = false;
        }
    }
}
