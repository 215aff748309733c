/*
 * Keeps a single persistent instance that fetches the player's published rating from the ranked
 * API by SteamID and holds it as CurrentRating. A fetch runs on Start, and again half a second
 * after each RunUploadService.UploadSettled event while the component is enabled. Overlapping
 * requests are dropped through IsLoading. Each finished request raises RatingUpdated and then the
 * caller's callback with the current rating. A 404, or a failure with no earlier rating, yields an
 * unranked placeholder instead of null.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using RankedPeak.Models;
using UnityEngine;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    /// <summary>
    /// Holt das veroeffentlichte Rang-Rating vom Server (<c>GET /ranked/rating/mine</c>)
    /// und haelt es als <see cref="CurrentRating"/> vor. Der Client fragt nur ab und
    /// rechnet nichts selbst.
    ///
    /// Der Spieler wird ueber seine SteamID identifiziert.
    /// </summary>
    public class RatingService : MonoBehaviour
    {
        /// <summary>
        /// Converted for UnityWebRequest.timeout, which takes whole seconds, by rounding up with
        /// CeilToInt: 10f becomes 10.
        /// </summary>
        private const float RequestTimeoutSeconds = 10f;
        private static string RankedBaseUrl => RankedConfig.ApiBaseUrl;
        private const string ApiKey = "<API_KEY>";

        public static RatingService Instance { get; private set; }

        public PlayerRating CurrentRating { get; private set; }
        /// <summary>
        /// True only after a successful parse or a 404; network and parse errors leave it
        /// unchanged.
        /// </summary>
        public bool IsLoaded { get; private set; }
        public bool IsLoading { get; private set; }

        /// <summary>Feuert, sobald ein Rating (oder der Unranked-Fallback) bereit liegt.</summary>
        public static event Action<PlayerRating> RatingUpdated;

        private void Awake()
        {
            // The first instance becomes the singleton and survives scene loads; later duplicates
            // destroy their GameObject.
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

        /// <summary>
        /// OnDisable removes the handler again, so a destroyed duplicate stops reacting to uploads.
        /// </summary>
        private void OnEnable()
        {
            // Nach jedem abgeschlossenen Upload das Rating frisch holen.
            RunUploadService.UploadSettled += OnUploadSettled;
        }

        private void OnDisable()
        {
            RunUploadService.UploadSettled -= OnUploadSettled;
        }

        private void Start()
        {
            RefreshRating();
        }

        private void OnUploadSettled(string runId, string status)
        {
            RankedLog.Info($"[RatingService] Run-Upload abgeschlossen ({status}) -> hole frisches Rating vom Server...");
            // Waits half a second before fetching, and does not wait for any earlier fetch that is
            // still running.
            StartCoroutine(DelayedRefreshRoutine(0.5f));
        }

        private IEnumerator DelayedRefreshRoutine(float delaySeconds)
        {
            yield return new WaitForSeconds(delaySeconds);
            RefreshRating();
        }

        public void RefreshRating(Action<PlayerRating> onComplete = null)
        {
            // A call made while a fetch is running is ignored, and its onComplete is never
            // invoked.
            if (IsLoading)
            {
                return;
            }

            StartCoroutine(FetchRatingRoutine(onComplete));
        }

        private IEnumerator FetchRatingRoutine(Action<PlayerRating> onComplete)
        {
            IsLoading = true;

            string steamId = SteamIdentity.GetSteamId64();
            // A "0" ID counts as not ready. The method returns without a request, without
            // RatingUpdated and without onComplete, but IsLoading is reset so a later call can
            // retry.
            if (string.IsNullOrEmpty(steamId) || steamId == "0")
            {
                RankedLog.Info("[RatingService] SteamID noch nicht bereit (Steam initialisiert spaeter) - warte auf Menue-Laden.");
                IsLoading = false;
                yield break;
            }

            string url = $"{RankedBaseUrl}/ranked/rating/mine?steamId={steamId}";
            RankedLog.Debug($"[RatingService] GET {url}...");

            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                www.SetRequestHeader("X-API-Key", ApiKey);
                www.timeout = Mathf.CeilToInt(RequestTimeoutSeconds);

                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // A body of JSON null deserializes to null, which becomes CurrentRating;
                        // that is why the log line uses null-conditional access.
                        PlayerRating rating = JsonConvert.DeserializeObject<PlayerRating>(www.downloadHandler.text);
                        CurrentRating = rating;
                        IsLoaded = true;
                        RankedLog.Info($"[RatingService] Rating geladen: {rating?.FormattedHeaderSignText} (Placements: {rating?.PlacementGames}/3, ELO: {rating?.Elo})");
                    }
                    catch (Exception ex)
                    {
                        // Parse errors keep any earlier rating and leave IsLoaded as it was.
                        RankedLog.Error($"[RatingService] Fehler beim Parsen des Ratings: {ex.Message}");
                        // Ohne bisheriges Rating auf Unranked zurueckfallen.
                        if (CurrentRating == null)
                        {
                            CurrentRating = new PlayerRating { PlacementGames = 0, Ranked = false, Tier = "UNRANKED" };
                        }
                    }
                }
                else if (www.responseCode == 404)
                {
                    // Spieler hat noch nie eine Rangwertung eingereicht - das ist der
                    // normale Neueinsteiger-Fall, kein Fehler.
                    RankedLog.Info("[RatingService] Spieler hat noch kein Rating (Unranked 0/3).");
                    CurrentRating = new PlayerRating { PlacementGames = 0, Ranked = false, Tier = "UNRANKED" };
                    IsLoaded = true;
                }
                else
                {
                    // Any other failure also keeps the previous rating, if there is one.
                    RankedLog.Warning($"[RatingService] Rating-Abruf fehlgeschlagen ({www.responseCode} {www.error}).");
                    if (CurrentRating == null)
                    {
                        CurrentRating = new PlayerRating { PlacementGames = 0, Ranked = false, Tier = "UNRANKED" };
                    }
                }

                IsLoading = false;
                // Runs after IsLoading is reset, so handlers may start a new refresh right away.
                RatingUpdated?.Invoke(CurrentRating);
                onComplete?.Invoke(CurrentRating);
            }
        }
    }
}
