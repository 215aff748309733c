/*
 * Coroutine that asks the ranked API for the daily leaderboard of the run's mode and player count,
 * then looks for this run or the local Steam player in the returned entries. It reports a
 * localized text through the callback: an "unreachable" text when the request fails, a position
 * with the total count when an entry matches, and a "none" text when no entry matches or the
 * response cannot be parsed. If the record or the callback is null it ends at once without calling
 * back; otherwise it calls back exactly once. It must be driven by Unity's coroutine runner,
 * because it yields on SendWebRequest.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using RankedPeak.Localization;
using RankedPeak.Models;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    /// <summary>
    /// Holt die Tagesbestenliste und liefert den Rang des Laufs als Text.
    /// </summary>
    public static class DailyRankService
    {
        public static IEnumerator FetchRankText(RunRecord record, string runId, Action<string> onResult)
        {
            if (record == null || onResult == null)
            {
                yield break;
            }

            // Only the first 200 entries are requested, so a run ranked below them is reported
            // with the "none" text.
            string url = RankedConfig.ApiBaseUrl + "/ranked/leaderboards"
                + string.Format("?mode={0}&playerCount={1}&period=daily&limit=200", record.Mode, record.PlayerCount);

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("X-API-Key", "<API_KEY>");
                // UnityWebRequest's timeout is in seconds.
                request.timeout = 10;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    RankedLog.Warning("[DailyRank] Leaderboard-Abruf fehlgeschlagen: " + request.error);
                    onResult(Loc.T("rank.unreachable"));
                    yield break;
                }

                string text;
                try
                {
                    JObject root = JObject.Parse(request.downloadHandler.text);
                    JArray entries = root["entries"] as JArray;
                    JToken totalToken = root["total"];
                    // A response without "total" shows a total of 0.
                    int total = totalToken == null ? 0 : totalToken.Value<int>();
                    string steamId = SteamIdentity.GetSteamId64();

                    int? rank = null;
                    if (entries != null)
                    {
                        foreach (JToken entry in entries)
                        {
                            string entryRunId = entry["runId"]?.ToString();
                            string entrySteamId = entry["steamId"]?.ToString();
                            // The first entry in list order that matches either the run id or the
                            // Steam id wins. The Steam check is skipped when no Steam id is known.
                            if (entryRunId == runId || (!string.IsNullOrEmpty(steamId) && entrySteamId == steamId))
                            {
                                JToken rankToken = entry["rank"];
                                // A matching entry without "rank" leaves rank null, which also
                                // gives the "none" text.
                                rank = rankToken == null ? (int?)null : rankToken.Value<int>();
                                break;
                            }
                        }
                    }

                    text = rank.HasValue ? Loc.T("rank.position", rank.Value, total) : Loc.T("rank.none");
                }
                catch (Exception ex)
                {
                    RankedLog.Warning("[DailyRank] Leaderboard-Parse fehlgeschlagen: " + ex.Message);
                    text = Loc.T("rank.none");
                }

                // The callback sits outside the try, so an exception thrown by it is not logged as
                // a parse failure.
                onResult(text);
            }
        }
    }
}
