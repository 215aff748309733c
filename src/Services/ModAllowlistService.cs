/*
 * Keeps a static set of allowed mod GUIDs loaded from the ranked server and answers IsAllowed
 * offline from the last snapshot. RefreshIfStale on the component registered in Awake starts at
 * most one fetch at a time, and only after 30 minutes have passed since the last success. A
 * response that contains a mods list replaces the whole set, while network errors, parse errors or
 * a missing list keep the previous set. Before the first successful load the set is empty, so
 * every ID counts as not allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    /// <summary>
    /// Freigabeliste (Whitelist) stabiler Mod-GUIDs fuer die Mod-Quarantaene.
    ///
    /// Offline-tolerant wie die Sperrliste: der zuletzt geladene Snapshot gilt, Erstkontakt ohne
    /// Snapshot laesst nichts durch.
    /// </summary>
    public class ModAllowlistService : MonoBehaviour
    {
        private const float RequestTimeoutSeconds = 10f;

        public static ModAllowlistService Instance { get; private set; }

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Ordinal comparison is case-sensitive: a GUID must match the server's spelling exactly.
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal);

        private DateTime _lastSuccessUtc = DateTime.MinValue;
        private bool _fetchInProgress;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Offline aus dem zuletzt geladenen Snapshot; leere ID ist nie freigegeben.</summary>
        public static bool IsAllowed(string id)
        {
            // Null or empty IDs return false without querying the set.
            return !string.IsNullOrEmpty(id) && Allowed.Contains(id);
        }

        /// <summary>Snapshot der freigegebenen IDs (fuer das Diagnoseprotokoll).</summary>
        public static List<string> AllowedSnapshot()
        {
            // Returns a copy sorted case-insensitively for readable logs, even though matching
            // itself is case-sensitive.
            var list = new List<string>(Allowed);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Holt bei abgelaufenem Intervall die aktuelle Allowlist.
        /// </summary>
        public void RefreshIfStale()
        {
            if (_fetchInProgress || DateTime.UtcNow - _lastSuccessUtc < RefreshInterval)
                return;
            // Failed attempts never set _lastSuccessUtc, so each later call retries until a load
            // succeeds.
            StartCoroutine(FetchAllowlist());
        }

        [Serializable]
        private class AllowlistResponse
        {
            public List<AllowlistEntry> mods;
        }

        [Serializable]
        private class AllowlistEntry
        {
            public string guid;
        }

        private System.Collections.IEnumerator FetchAllowlist()
        {
            _fetchInProgress = true;
            var url = $"{RankedConfig.ApiBaseUrl}/ranked/mods/allowlist";
            using (var request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("X-API-Key", RankedConfig.ApiKey);
                request.timeout = (int)RequestTimeoutSeconds;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var response = JsonConvert.DeserializeObject<AllowlistResponse>(request.downloadHandler.text);
                        // A response without a mods list, including a null body, leaves the
                        // current set and timer untouched.
                        if (response?.mods != null)
                        {
                            Allowed.Clear();
                            int added = 0;
                            foreach (var entry in response.mods)
                            {
                                // HashSet.Add returns false for duplicates, so added counts
                                // distinct GUIDs only.
                                if (!string.IsNullOrEmpty(entry?.guid) && Allowed.Add(entry.guid))
                                    added++;
                            }
                            _lastSuccessUtc = DateTime.UtcNow;
                            RankedLog.Info($"[ModAllowlist] Whitelist geladen: {added} Eintrag(e).");
                        }
                    }
                    catch (Exception ex)
                    {
                        RankedLog.Warning("[ModAllowlist] Antwort nicht parsebar: " + ex.Message);
                    }
                }
                else
                {
                    RankedLog.Warning($"[ModAllowlist] Server nicht erreichbar ({request.responseCode} {request.error}) - " +
                        (Allowed.Count > 0
                            ? "die bisherige Liste bleibt aktiv."
                            : "Whitelist leer, die Quarantaene laesst nichts durch."));
                }
            }
            // Reached after success and failure alike, so a later RefreshIfStale call can start
            // again.
            _fetchInProgress = false;
        }
    }
}
