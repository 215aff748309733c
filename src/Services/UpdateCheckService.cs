/*
 * Asks the backend once, at Start, whether there is a notice for the running mod version, and
 * exposes it through HasUpdate, Message and Type. The properties are set only when the reply has
 * hasUpdate true and a non-empty message. Network errors, parse errors and empty replies leave
 * HasUpdate false and Message null. Nothing here checks again later, so readers just poll the
 * properties.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

namespace RankedPeak.Services
{
    /// <summary>
    /// Frag beim Backend nach einem optionalen Update-/News-Hinweis.
    /// Bewusst fire-and-forget: Fehler/kein Eintrag -> niemand merkt was.
    /// </summary>
    public class UpdateCheckService : MonoBehaviour
    {
        private const float RequestTimeoutSeconds = 10f;
        public static UpdateCheckService Instance { get; private set; }

        public bool HasUpdate { get; private set; }
        public string Message { get; private set; }
        public string Type { get; private set; }

        [System.Serializable]
        private class UpdateResponse
        {
            public bool hasUpdate;
            public string message;
            public string type;
        }

        /// <summary>
        /// Assigned unconditionally, so the last instance to wake becomes Instance.
        /// </summary>
        private void Awake() => Instance = this;

        private void Start() => StartCoroutine(Check());

        private IEnumerator Check()
        {
            // The version is URL-escaped because it forms the last path segment of the URL.
            string url = $"{RankedConfig.ApiBaseUrl}/ranked/updates/check/{UnityWebRequest.EscapeURL(RankedInfo.VERSION)}";
            using (var req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("X-API-Key", RunUploadService.ApiKey);
                // Cast to int for the request timeout, giving 10 seconds.
                req.timeout = (int)RequestTimeoutSeconds;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    RankedLog.Info($"[Update] Kein Hinweis abrufbar ({req.responseCode} {req.error}) - ohne Folgen.");
                    yield break;
                }
                try
                {
                    var info = JsonConvert.DeserializeObject<UpdateResponse>(req.downloadHandler.text);
                    if (info != null && info.hasUpdate && !string.IsNullOrEmpty(info.message))
                    {
                        HasUpdate = true;
                        Message = info.message;
                        // A missing or empty type falls back to "info".
                        Type = string.IsNullOrEmpty(info.type) ? "info" : info.type;
                        RankedLog.Info($"[Update] Hinweis fuer {RankedInfo.VERSION} ({Type}): {Message}");
                    }
                    else
                    {
                        RankedLog.Debug($"[Update] Kein Hinweis fuer {RankedInfo.VERSION}.");
                    }
                }
                catch (System.Exception e)
                {
                    RankedLog.Warning($"[Update] Antwort nicht parsebar: {e.Message}");
                }
            }
        }
    }
}
