/*
 * Keeps a static set of blocked item object names loaded from the ranked server, answers lookups
 * offline from that snapshot, and reports the game's item catalog once per component instance.
 * RefreshIfStale starts one coroutine that GETs the blocklist and replaces the set only on a
 * parseable response. Afterwards, on its first run, the coroutine builds the catalog from the item
 * database, fingerprints it and POSTs it unless PlayerPrefs already holds that fingerprint as
 * delivered. The set and Version are static, so the lookup members need no instance, while refresh
 * timing and the in-progress flag live on the component that Awake registers as Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    /// <summary>
    /// Zentrale Itemsperre und Item-Katalog-Dienst.
    ///
    /// 1. SPERRLISTE: GET /ranked/items/blocklist holt die serverseitig gepflegte Liste der
    ///    GESPERRTEN Spielitems (Objektname, z. B. "(Itm_RopeShootGun)"). Die Pruefung erfolgt
    ///    offline aus dem zuletzt geladenen Snapshot.
    ///
    /// 2. KATALOG-MELDUNG: einmalig pro fachlichem Katalog-Stand (Hash) meldet der Client den vollen
    ///    Item-Katalog an POST /ranked/items/catalog - Objektname, Datenbank-ID, Anzeigename, Seltenheit,
    ///    Spawn-Orte und ob das Item in einem Loot-Pool liegt. Fehler sind nicht sperrend.
    /// </summary>
    public class ItemBlocklistService : MonoBehaviour
    {
        /// <summary>
        /// Cast to whole seconds for UnityWebRequest.timeout, so both requests give up after 10 s.
        /// </summary>
        private const float RequestTimeoutSeconds = 10f;

        /// <summary>
        /// Set in Awake, so it points at whichever component instance ran Awake last.
        /// </summary>
        public static ItemBlocklistService Instance { get; private set; }

        /// <summary>
        /// Measured from the last successful load only; a failed fetch leaves _lastSuccessUtc
        /// unchanged, so the next RefreshIfStale call tries again at once.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Case-insensitive, so "(itm_ropeshootgun)" and "(Itm_RopeShootGun)" hit the same entry
        /// and differing-case duplicates from the server collapse into one.
        /// </summary>
        private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// PlayerPrefs key for the catalog fingerprint that the server last accepted on this
        /// machine.
        /// </summary>
        private const string CatalogHashPref = "RankedPeak_ItemCatalogHash";
        /// <summary>
        /// PlayerPrefs key for the random reporter ID used when no Steam ID is available.
        /// </summary>
        private const string ReporterPref = "RankedPeak_ItemCatalogReporter";

        /// <summary>
        /// MinValue makes the very first RefreshIfStale call count as stale.
        /// </summary>
        private DateTime _lastSuccessUtc = DateTime.MinValue;
        /// <summary>
        /// Stops RefreshIfStale from starting a second fetch while a blocklist request is pending.
        /// </summary>
        private bool _fetchInProgress;
        /// <summary>
        /// Set before the report starts, so a failed delivery is not retried by this instance; only
        /// a new instance will try again.
        /// </summary>
        private bool _catalogReported;

        /// <summary>Versionskennung des zuletzt geladenen Sperrlisten-Standes (leer = keiner geladen).</summary>
        public static string Version { get; private set; } = string.Empty;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Ist das gegebene Spielitem (Objektname, z. B. "(Itm_RopeShootGun)") gesperrt?
        /// Offline aus dem zuletzt geladenen Snapshot; leerer Name ist nie gesperrt.
        /// </summary>
        public static bool IsBlocked(string itemObjectName)
        {
            // Empty or null names short-circuit to false before the set is queried.
            return !string.IsNullOrEmpty(itemObjectName) && Blocked.Contains(itemObjectName);
        }

        /// <summary>Anzahl gesperrter Items im zuletzt geladenen Snapshot.</summary>
        public static int BlockedCount => Blocked.Count;

        /// <summary>Snapshot der gesperrten Objektnamen (fuer das Diagnoseprotokoll).</summary>
        public static List<string> BlockedSnapshot()
        {
            // Copies the set so callers cannot change the live snapshot; the sort gives a stable
            // order for log output.
            var list = new List<string>(Blocked);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Holt bei abgelaufenem Intervall die aktuelle Sperrliste UND meldet bei neuem Katalog-Stand den
        /// Item-Katalog (die Katalog-Meldung haengt an derselben Coroutine, damit sie nie parallel zur
        /// Sperrlisten-Abfrage startet).
        /// </summary>
        public void RefreshIfStale()
        {
            if (_fetchInProgress || DateTime.UtcNow - _lastSuccessUtc < RefreshInterval)
                return;
            StartCoroutine(FetchBlocklist());
        }

        // ------------------------------------------------------------------
        // 1) Sperrliste abrufen
        // ------------------------------------------------------------------

        [Serializable]
        private class BlocklistResponse
        {
            /// <summary>
            /// A response whose items list is null still clears the set, leaving nothing blocked.
            /// </summary>
            public List<BlocklistEntry> items;
            public string version;
        }

        [Serializable]
        private class BlocklistEntry
        {
            public string name;
            public string note;
        }

        private System.Collections.IEnumerator FetchBlocklist()
        {
            _fetchInProgress = true;
            var url = $"{RankedConfig.ApiBaseUrl}/ranked/items/blocklist";
            using (var request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("X-API-Key", RankedConfig.ApiKey);
                request.timeout = (int)RequestTimeoutSeconds;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var response = JsonConvert.DeserializeObject<BlocklistResponse>(request.downloadHandler.text);
                        // A body that deserializes to null, such as the literal null, keeps the
                        // old set and timestamp, so the next call retries.
                        if (response != null)
                        {
                            // The set is replaced, not merged: names missing from the new list
                            // stop being blocked.
                            Blocked.Clear();
                            if (response.items != null)
                            {
                                foreach (var entry in response.items)
                                {
                                    // Null entries and empty names are skipped; adding a name
                                    // already present has no effect.
                                    if (!string.IsNullOrEmpty(entry?.name))
                                        Blocked.Add(entry.name);
                                }
                            }
                            Version = response.version ?? string.Empty;
                            // Only a parsed response restarts the 30-minute interval.
                            _lastSuccessUtc = DateTime.UtcNow;
                            RankedLog.Info($"[ItemBlocklist] Sperrliste geladen: {Blocked.Count} Item(s), Stand {Version}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parsing throws before Clear runs, so the previous snapshot and Version
                        // stay active.
                        RankedLog.Warning("[ItemBlocklist] Antwort nicht parsebar: " + ex.Message);
                    }
                }
                else
                {
                    // An empty Version means no list has ever loaded, so IsBlocked returns false
                    // for everything.
                    RankedLog.Warning($"[ItemBlocklist] Server nicht erreichbar ({request.responseCode} {request.error}) - " +
                        (string.IsNullOrEmpty(Version) ? "keine Sperrliste vorhanden, es spawnt alles." : $"der zuletzt geladene Stand {Version} bleibt aktiv."));
                }
            }
            // Cleared before the catalog step, so a RefreshIfStale call during the upload can
            // already start a new fetch; the report itself does not repeat because of
            // _catalogReported.
            _fetchInProgress = false;

            // 2) Item-Katalog melden: einmal pro Spielsitzung, wenn die Sperrlisten-Pruefung erledigt ist.
            if (!_catalogReported)
            {
                _catalogReported = true;
                // Yielding the nested enumerator makes Unity run ReportCatalog to completion
                // inside this coroutine.
                yield return ReportCatalog();
            }
        }

        // ------------------------------------------------------------------
        // 2) Item-Katalog melden
        // ------------------------------------------------------------------

        [Serializable]
        private class CatalogEntry
        {
            public string name;
            public int id;
            public string displayName;
            public string rarity;
            /// <summary>
            /// String form of the spawnLocations value, exactly as its ToString renders it.
            /// </summary>
            public string pools;
            /// <summary>
            /// True only when LootData exists and spawnLocations is non-zero.
            /// </summary>
            public bool inLootPool;
        }

        [Serializable]
        private class CatalogRequest
        {
            public string reporter;
            public List<CatalogEntry> items;
        }

        private System.Collections.IEnumerator ReportCatalog()
        {
            List<CatalogEntry> entries;
            string hash;
            try
            {
                // Any exception while reading the game data aborts the report without sending and
                // without storing a hash.
                entries = BuildCatalog();
                hash = HashCatalog(entries);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[ItemBlocklist] Item-Katalog nicht lesbar: " + ex.Message);
                yield break;
            }

            // An unreadable item database yields an empty list, and nothing is sent.
            if (entries.Count == 0)
                yield break;

            // Schon fuer diesen Katalog-Stand gemeldet? Dann nichts senden.
            string lastReported = PlayerPrefs.GetString(CatalogHashPref, string.Empty);
            // Matches the fingerprint stored after an earlier successful POST, so an unchanged
            // catalog is sent once per machine.
            if (lastReported == hash)
                yield break;

            var body = new CatalogRequest
            {
                reporter = GetReporterId(),
                items = entries
            };
            string json = JsonConvert.SerializeObject(body);
            var url = $"{RankedConfig.ApiBaseUrl}/ranked/items/catalog";
            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                // The JSON body is sent as raw UTF-8 bytes with an explicit Content-Type header.
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("X-API-Key", RankedConfig.ApiKey);
                request.timeout = (int)RequestTimeoutSeconds;
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    // The hash is saved only after success, so a failed delivery is retried the
                    // next time ReportCatalog runs with the same catalog.
                    PlayerPrefs.SetString(CatalogHashPref, hash);
                    PlayerPrefs.Save();
                    RankedLog.Info($"[ItemBlocklist] Item-Katalog gemeldet: {entries.Count} Eintrag/Eintraege.");
                }
                else
                {
                    RankedLog.Info($"[ItemBlocklist] Katalog-Meldung nicht zugestellt ({request.responseCode} "
                        + request.error + ") - beim naechsten Start erneut.");
                }
            }
        }

        /// <summary>Baut den Katalog aus ItemDatabase.itemLookup. Liest nur, veraendert nichts am Spiel.</summary>
        private static List<CatalogEntry> BuildCatalog()
        {
            var entries = new List<CatalogEntry>();
            var database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            var lookup = database?.itemLookup;
            if (lookup == null)
                return entries;

            foreach (var kv in lookup)
            {
                Item item = kv.Value;
                if (item == null)
                    continue;
                LootData loot = item.GetComponent<LootData>();
                // The GameObject name is the same form of name that the blocklist entries use.
                string objectName = item.gameObject.name;

                // Items without LootData are still reported, with empty rarity and pools and
                // inLootPool false.
                entries.Add(new CatalogEntry
                {
                    name = objectName,
                    id = kv.Key,
                    displayName = item.UIData?.itemName ?? string.Empty,
                    rarity = loot != null ? loot.Rarity.ToString() : string.Empty,
                    pools = loot != null ? loot.spawnLocations.ToString() : string.Empty,
                    inLootPool = loot != null && loot.spawnLocations != 0
                });
            }

            // Ordinal sorting by name makes the fingerprint independent of the dictionary's
            // enumeration order.
            entries.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            return entries;
        }

        /// <summary>Fachlicher Fingerabdruck des Katalogs (Name|ID-Paare, sortiert), 16 Hexzeichen.</summary>
        private static string HashCatalog(List<CatalogEntry> entries)
        {
            // Only name and ID enter the fingerprint; for example, an entry "A" with ID 3 adds
            // "A|3\n". Changes to display name, rarity or pools therefore do not cause a new
            // report.
            var sb = new StringBuilder();
            foreach (var e in entries)
                sb.Append(e.name).Append('|').Append(e.id).Append('\n');

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                // The first 16 hex characters are the first 8 bytes of the SHA-256 digest.
                return hex.ToString(0, 16);
            }
        }

        /// <summary>Stabile Kennung des Meldenden: SteamID64 falls verfuegbar, sonst eine gespeicherte zufaellige GUID.</summary>
        private static string GetReporterId()
        {
            // The Steam ID takes priority, so the stored GUID is only created and used without
            // one.
            string steamId = SteamIdentity.GetSteamId64();
            if (!string.IsNullOrEmpty(steamId))
                return steamId;

            string generated = PlayerPrefs.GetString(ReporterPref, string.Empty);
            if (string.IsNullOrEmpty(generated))
            {
                // Format "N" gives 32 hex digits without hyphens; saving it keeps the ID the same
                // on later calls and launches.
                generated = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(ReporterPref, generated);
                PlayerPrefs.Save();
            }
            return generated;
        }
    }
}
