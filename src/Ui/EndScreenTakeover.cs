using System;
using System.Collections.Generic;
using System.Linq;
using RankedPeak.Services;
using TMPro;
using RankedPeak.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Keeps the finish screen's time and banner labels on the texts it was given, and on the
    /// unscaled clock refreshes the banner placement and a standings list from the race service.
    /// </summary>
    public class EndScreenTakeover : MonoBehaviour
    {
        private const float StandingsRefreshSeconds = 0.5f;

        private TMP_Text _timeLabel;
        private string _timeText = string.Empty;
        private TMP_Text[] _bannerLabels = Array.Empty<TMP_Text>();
        private string _bannerText = string.Empty;
        private RectTransform _standingsContent;
        private TMP_Text _standingsTemplate;
        private readonly List<TextMeshProUGUI> _standingRows = new List<TextMeshProUGUI>();
        private float _nextStandingsRefresh;

        /// <summary>Sets the labels to hold and the texts to keep on them.</summary>
        public void Initialize(TMP_Text timeLabel, string timeText, TMP_Text[] bannerLabels, string bannerText)
        {
            _timeLabel = timeLabel;
            _timeText = timeText;
            _bannerLabels = bannerLabels ?? Array.Empty<TMP_Text>();
            _bannerText = bannerText;
        }

        /// <summary>
        /// Replaces the banner text with the local player's placement once the race service reports a rank.
        /// </summary>
        private void RefreshBannerText()
        {
            // With no race in progress, the finish screen still reads the last finished race, so
            // the placement survives the race ending.
            RaceInfo? race = RaceService.Instance?.CurrentRace ?? RaceService.Instance?.LastFinishedRace;
            RaceParticipant? self = race?.Participants.Find(p => p.SteamId == SteamIdentity.GetSteamId64());
            // Until the service reports a rank, the banner keeps the text given to Initialize or
            // the last placement set.
            if (self?.Rank is not int rank)
            {
                return;
            }
            _bannerText = rank == 1 ? Loc.T("verdict.raceWon") : Loc.T("verdict.placeN", rank);
        }

        /// <summary>
        /// Sets the standings container, the template whose colour the rows take, and the rows to fill.
        /// </summary>
        public void TrackStandings(RectTransform content, TMP_Text template, List<TextMeshProUGUI> rows)
        {
            _standingsContent = content;
            _standingsTemplate = template;
            // The rows are copied, so later changes to the caller's list do not reach this
            // component.
            _standingRows.Clear();
            _standingRows.AddRange(rows);
        }

        /// <summary>
        /// LateUpdate so the labels keep the given text after the vanilla code has written them;
        /// an unchanged label is not written.
        /// </summary>
        private void LateUpdate()
        {
            if (_timeLabel != null && _timeLabel.text != _timeText)
            {
                _timeLabel.text = _timeText;
            }
            foreach (TMP_Text bannerLabel in _bannerLabels)
            {
                if (bannerLabel != null && bannerLabel.text != _bannerText)
                {
                    bannerLabel.text = _bannerText;
                }
            }
            // Standings are throttled to every 0.5 s on the unscaled clock, so they keep updating
            // while the game's time scale is zero. The first frame refreshes at once because the
            // next refresh time starts at 0.
            if (_standingsContent == null || Time.unscaledTime < _nextStandingsRefresh)
            {
                return;
            }
            _nextStandingsRefresh = Time.unscaledTime + StandingsRefreshSeconds;
            // The new banner text is written to the labels at the top of the next LateUpdate, not
            // this one.
            RefreshBannerText();
            RefreshStandings();
        }

        /// <summary>
        /// Fills the rows with every racer (no spectators), best first. Rows beyond the racer count
        /// are hidden, and the local player's row is drawn fully opaque.
        /// </summary>
        private void RefreshStandings()
        {
            RaceInfo? race = RaceService.Instance?.CurrentRace ?? RaceService.Instance?.LastFinishedRace;
            if (race == null)
            {
                return;
            }
            // Sorting a copy leaves the race's own participant list in its original order.
            List<RaceParticipant> participants = new List<RaceParticipant>(race.Runners);
            participants.Sort(CompareStandings);
            string self = SteamIdentity.GetSteamId64();
            // Rows beyond the participant count are hidden, and participants beyond the row count
            // are not shown.
            for (int i = 0; i < _standingRows.Count; i++)
            {
                bool active = i < participants.Count;
                _standingRows[i].gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }
                RaceParticipant participant = participants[i];
                // A participant without a rank shows "-" instead of a position.
                string position = participant.Rank.HasValue ? $"#{participant.Rank.Value}" : "-";
                string time = participant.State switch
                {
                    "finished" when participant.TotalMs.HasValue => FormatTime(participant.TotalMs.Value),
                    "finished" => Loc.T("state.finished"),
                    "dnf" => Loc.T("state.dnf"),
                    _ => $"{Mathf.RoundToInt(participant.Progress * 100f)} %",
                };
                // The TextMeshPro pos tags put the name at 45% and the time at 80% of the row's
                // width.
                _standingRows[i].text = $"{position}<pos=45%>{participant.PlayerName}<pos=80%>{time}";
                // The alpha chosen for the template or fallback colour is always overwritten on
                // the next line.
                Color tint = _standingsTemplate != null ? _standingsTemplate.color : new Color(0.25f, 0.22f, 0.19f);
                tint.a = participant.SteamId == self ? 1f : 0.8f;
                _standingRows[i].color = tint;
            }
        }

        /// <summary>
        /// The race's own standing order.
        /// </summary>
        private static int CompareStandings(RaceParticipant a, RaceParticipant b) => RaceParticipant.CompareByStanding(a, b);

        private static string FormatTime(long ms)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            // Hours fold into the minutes: 3,723,456 ms gives "62:03.456".
            return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
        }
    }
}
