/*
 * Draws a timer HUD panel on the game's native UI canvas and redraws its contents every frame from
 * one of three sources: a replayed ghost, a spectated race runner, or the local run timer. Update
 * rebuilds the widget tree whenever the panel object has been destroyed and works out visibility
 * from config flags and the overlay toggle. RefreshContent then chooses a layout. Each layout
 * stacks a title, meta lines, up to eight pooled split rows, the large clock and footer lines from
 * top to bottom by passing a running y offset through the refresh methods, and the final y sets
 * the panel height. Nothing is drawn until Initialize has supplied a timer, and split comparisons
 * come from stored runs through a SplitComparison cached by a string key.
 */
using BepInEx.Configuration;
using RankedPeak.Live;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Replay;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Ui.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Unity component that parents every widget it creates under one background surface on the
    /// native canvas, so destroying that surface takes all rows and labels with it.
    /// </summary>
    public class NativeTimerPanel : MonoBehaviour
    {
        /// <summary>
        /// Layout is in canvas units. Padding is taken off both sides of the width, so every
        /// content rectangle is 340 - 2 × 12 = 316 wide.
        /// </summary>
        private const float PanelWidth = 340f;
        private const float Padding = 12f;
        private const float MetaLineHeight = 20f;
        private const float SplitRowHeight = 26f;
        /// <summary>
        /// Height of the large clock row; the refresh methods advance y by this amount after
        /// placing it.
        /// </summary>
        private const float TimeHeight = 56f;
        /// <summary>
        /// Only this many row objects ever exist. Longer runs scroll, so only the most recent eight
        /// rows are visible.
        /// </summary>
        private const int MaxSplitRows = 8;
        // Equal digit advance for the timers, so the numbers stay still instead of jittering.
        private const string MonoDigits = "<mspace=0.58em>";
        // The biome that is labelled "GLOOM" in the split rows.
        private const Biome.BiomeType GloomBiome = (Biome.BiomeType)8;
        /// <summary>
        /// Palette. The rich-text color tags are built from these through Hex, so the alpha channel
        /// only applies where a color is assigned directly to a label or image.
        /// </summary>
        private static readonly Color Background = new Color(0.05f, 0.06f, 0.08f, 0.82f);
        private static readonly Color RowBackground = new Color(1f, 1f, 1f, 0.05f);
        private static readonly Color TextPrimary = new Color(0.94f, 0.95f, 0.97f);
        private static readonly Color TextMuted = new Color(0.62f, 0.66f, 0.72f);
        private static readonly Color Ahead = new Color(0.35f, 0.85f, 0.45f);
        private static readonly Color Behind = new Color(0.94f, 0.42f, 0.38f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
        private static readonly Color Accent = new Color(0.45f, 0.72f, 1f);
        private static readonly Color Warning = new Color(0.98f, 0.72f, 0.30f);

        /// <summary>
        /// Stays null until Initialize runs, and Update does nothing while it is null.
        /// </summary>
        private RaceTimer _timer;
        /// <summary>
        /// Passed to each new SplitComparison, which reads stored runs as its reference.
        /// </summary>
        private RunStorageService _storage;
        private RectTransform _panel;
        private TextMeshProUGUI _titleLabel;
        private TextMeshProUGUI _metaLabel;
        private TextMeshProUGUI _timeLabel;
        private TextMeshProUGUI _comparisonLabel;
        private TextMeshProUGUI _sobLabel;
        private TextMeshProUGUI _statusLabel;
        /// <summary>
        /// Filled by BuildPanel and cleared when the panel is destroyed, because the rows are
        /// children of that panel.
        /// </summary>
        private readonly List<SplitRow> _splitRows = new List<SplitRow>();
        private bool _built;
        /// <summary>
        /// Visibility from the previous frame, used to detect the frame on which the panel appears.
        /// </summary>
        private bool _wasActive;
        /// <summary>
        /// Reference data for the current mode, map and route, rebuilt only when _comparisonKey
        /// changes.
        /// </summary>
        private SplitComparison _comparison;
        private string _comparisonKey;
        // Which clock the panel shows while spectating a finished runner. Per session, not saved.
        private bool _showLiveClock;

        /// <summary>
        /// Must be called before the first Update that should draw anything; it does not build the
        /// panel itself.
        /// </summary>
        public void Initialize(RaceTimer timer, RunStorageService storage)
        {
            _timer = timer;
            _storage = storage;
        }

        /// <summary>Shows the panel permanently with dummy run data, so it can be styled without playing.</summary>
        public static bool PreviewMode { get; set; }

        /// <summary>
        /// Runs every frame in the order rebuild, visibility, position, content.
        /// </summary>
        private void Update()
        {
            if (_timer == null)
            {
                return;
            }

            // If the panel was destroyed (native UI levelled between runs), allow rebuilding.
            if (_built && _panel == null)
            {
                // Unity's overloaded null check reports the destroyed panel as null; the old row
                // handles would point at destroyed objects, so they are dropped before rebuilding.
                _built = false;
                _splitRows.Clear();
            }

            if (!_built)
            {
                BuildPanel();
            }

            // The && binds tighter than ||, so PreviewMode alone forces the panel visible.
            // Otherwise the overlay toggle must be on, together with either the native timer
            // setting or an active replay.
            bool visible = (Plugin.UseNativeTimer.Value || ReplayService.Active)
                           && TimerOverlay.Visible
                           || PreviewMode;
            if (visible)
            {
                // Ensures the canvas exists before the panel is activated.
                NativeUiFactory.EnsureCanvasAlive();
            }
            _panel.gameObject.SetActive(visible);

            // Raise it above the level's world UI only when it appears (already on top otherwise).
            if (visible && !_wasActive)
            {
                // Called only on the hidden-to-visible transition, not on every frame.
                NativeUiFactory.EnsureTopMost();
            }
            _wasActive = visible;

            // When the panel is hidden, no content is refreshed, so a hidden panel costs no text
            // rebuilding.
            if (!_panel.gameObject.activeSelf)
            {
                return;
            }

            // The configured Y is negated, so larger Y settings move the panel further down in
            // Unity's upward-positive coordinates.
            _panel.anchoredPosition = new Vector2(
                Plugin.OverlayPositionX.Value,
                -Plugin.OverlayPositionY.Value);

            RefreshContent();
        }

        /// <summary>
        /// Creates the widgets once. Positions of zero and the 400 height are placeholders, because
        /// every refresh re-places each element and resizes the panel.
        /// </summary>
        private void BuildPanel()
        {
            // Set first so Update does not call BuildPanel again on later frames.
            _built = true;

            // The panel sits above scene UI (such as the map-selection popup); native Z-Order
            // overrides peak's own override sorting.
            UnityEngine.UI.Image background = PeakWindowStyle.CreateSurface(
                NativeUiFactory.GetCanvas().transform, "RankedPeak_TimerPanel", Background, 10);
            _panel = background.transform as RectTransform;
            // The x and y here are placeholders; Update overwrites anchoredPosition from config on
            // every visible frame.
            NativeUiFactory.Place(_panel, x: 10f, y: 10f, width: PanelWidth, height: 400f);

            float contentWidth = PanelWidth - (Padding * 2f);
            _titleLabel = CreateLabel("Title", 19f, TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place(_titleLabel.transform as RectTransform, x: Padding, y: Padding, width: contentWidth, height: 24f);

            _metaLabel = CreateLabel("Meta", 14f, TextMuted, TextAlignmentOptions.Left);
            // CreateLabel turns wrapping off, so it is turned back on here: the meta text takes
            // two lines in its 40-unit height.
            _metaLabel.textWrappingMode = TextWrappingModes.Normal;
            NativeUiFactory.Place(_metaLabel.transform as RectTransform, x: Padding, y: 36f, width: contentWidth, height: 40f);

            // The whole pool of rows is created up front and hidden. Refreshes only toggle and
            // re-place rows, never allocate them.
            for (int index = 0; index < MaxSplitRows; index++)
            {
                _splitRows.Add(CreateSplitRow(index, contentWidth));
            }

            // Right-aligned so the growing digits stay anchored to the panel's right edge.
            _timeLabel = CreateLabel("Time", 44f, TextPrimary, TextAlignmentOptions.Right);
            NativeUiFactory.Place(_timeLabel.transform as RectTransform, x: Padding, y: 0f, width: contentWidth, height: TimeHeight);

            // These three footer labels get their positions from the footer methods on each
            // refresh.
            _comparisonLabel = CreateLabel("Comparison", 15f, TextMuted, TextAlignmentOptions.Left);
            _sobLabel = CreateLabel("SumOfBest", 15f, TextMuted, TextAlignmentOptions.Left);
            _statusLabel = CreateLabel("Status", 16f, Accent, TextAlignmentOptions.Left);
        }

        /// <summary>
        /// Builds one row with three columns. With a content width of 316 the name starts at x 6
        /// and is about 164 wide, the delta starts at about 142 and is about 70 wide, and the time
        /// starts at about 209 and is about 107 wide.
        /// </summary>
        private SplitRow CreateSplitRow(int index, float contentWidth)
        {
            // The surface starts transparent. The refresh methods tint its Image with
            // RowBackground for the live segment and clear it for finished rows.
            GameObject rowObject = PeakWindowStyle.CreateSurface(_panel, $"Split{index}", Color.clear, 6).gameObject;
            RectTransform row = rowObject.transform as RectTransform;
            // The row extends 4 units past the content edge on each side, so the highlight frames
            // the text.
            NativeUiFactory.Place(row, x: Padding - 4f, y: 0f, width: contentWidth + 8f, height: SplitRowHeight);

            TextMeshProUGUI name = CreateLabel("Name", 16f, TextPrimary, TextAlignmentOptions.Left, row);
            NativeUiFactory.Place(name.transform as RectTransform, x: 6f, y: 0f, width: contentWidth * 0.52f, height: SplitRowHeight);
            TextMeshProUGUI delta = CreateLabel("Delta", 15f, TextMuted, TextAlignmentOptions.Right, row);
            NativeUiFactory.Place(delta.transform as RectTransform, x: contentWidth * 0.45f, y: 0f, width: contentWidth * 0.22f, height: SplitRowHeight);
            TextMeshProUGUI time = CreateLabel("Time", 16f, TextPrimary, TextAlignmentOptions.Right, row);
            NativeUiFactory.Place(time.transform as RectTransform, x: contentWidth * 0.66f, y: 0f, width: contentWidth * 0.34f, height: SplitRowHeight);

            // Hidden until a refresh method decides the row has something to show.
            rowObject.SetActive(false);
            return new SplitRow { Root = row, Name = name, Delta = delta, Time = time };
        }

        /// <summary>
        /// Without a parent, labels go under the panel itself. The row labels pass their row as the
        /// parent.
        /// </summary>
        private TextMeshProUGUI CreateLabel(string name, float fontSize, Color color, TextAlignmentOptions alignment, Transform parent = null)
        {
            // NativeUiFactory.CreateText constrains horizontal overflow, which breaks the timer layout.
            TextMeshProUGUI label = PeakWindowStyle.CreateText(parent ?? _panel, name, string.Empty, fontSize, color, alignment);
            // With no wrapping and overflow mode, long text spills past its rectangle instead of
            // being broken or clipped.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        /// <summary>The runner the local player is spectating, while the spectator is active.</summary>
        private static RaceParticipant SpectatedRunner()
        {
            SpectatorService spectator = SpectatorService.Instance;
            if (spectator == null || !spectator.Active)
            {
                return null;
            }

            string steamId = spectator.FollowSteamId;
            RaceInfo race = RaceService.Instance?.CurrentRace;
            if (steamId == null || race == null)
            {
                return null;
            }

            foreach (RaceParticipant runner in race.Runners)
            {
                if (runner.SteamId == steamId)
                {
                    return runner;
                }
            }
            return null;
        }

        // === replay ===

        private void RefreshReplayContent()
        {
            // Replay layout: every value comes from the ghost playback. A missing playback falls
            // back to zero times and "-" labels.
            GhostPlaybackService playback = GhostPlaybackService.Instance;
            float contentWidth = PanelWidth - (Padding * 2f);
            float y = Padding;

            // The training pause changes only the title word and the meta text key.
            bool training = ReplayService.TrainingPaused;
            _titleLabel.text = "PEAK RANKED  <color=#" + Hex(TextMuted) + ">·</color>  " + (training ? "TRAINING" : "REPLAY");
            y += 24f;

            // When there is no seed service or no seed, "-" is shown.
            string seedText = SeedService.Instance != null && SeedService.Instance.TryGetSeed(out int seed)
                ? seed.ToString(CultureInfo.InvariantCulture)
                : "-";
            string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            _metaLabel.text = Loc.T("hud.meta.seed", seedText) + "   " + sceneName
                              + "\n<color=#" + Hex(Accent) + ">"
                              + Loc.T(training ? "hud.training.ghost" : "hud.replay.of", playback?.CurrentGhostPlayerName ?? "-")
                              + "</color>";
            NativeUiFactory.Place(_metaLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: 40f);
            y += 44f;

            // Ghost clock used both to filter which splits count as passed and to show the open
            // segment's duration.
            long ghostTime = playback != null ? playback.GhostElapsedMs : 0L;
            bool ghostFinished = playback != null && playback.GhostFinished;

            // The ghost's splits shown against the ghost's clock; since both sit on the recorded
            // run, the delta needs no comparison to be exact.
            List<SplitRecord> shown = new List<SplitRecord>();
            IReadOnlyList<SplitRecord> all = playback?.CurrentGhostSplits;
            if (all != null)
            {
                // A split counts as passed once its time is at or below the ghost clock, so a
                // split exactly at the current time is already shown.
                foreach (SplitRecord split in all)
                {
                    if (split.ElapsedMs <= ghostTime)
                    {
                        shown.Add(split);
                    }
                }
            }

            // One extra row for the segment in progress, but only while the ghost is still running
            // and recorded splits remain. Example: 5 recorded splits with 3 passed gives 3 + 1 = 4
            // rows.
            bool hasOpen = !ghostFinished && all != null && shown.Count < all.Count;
            int rowTotal = shown.Count + (hasOpen ? 1 : 0);
            // Scrolls to the newest rows: 10 passed splits plus the open row makes 11 rows, so
            // firstRow is 3 and the eight visible rows cover indexes 3 to 10.
            int firstRow = Math.Max(0, rowTotal - MaxSplitRows);

            for (int index = 0; index < _splitRows.Count; index++)
            {
                SplitRow row = _splitRows[index];
                int splitIndex = firstRow + index;
                if (splitIndex >= rowTotal)
                {
                    row.Root.gameObject.SetActive(false);
                    continue;
                }

                row.Root.gameObject.SetActive(true);
                NativeUiFactory.Place(row.Root, x: Padding - 4f, y: y, width: contentWidth + 8f, height: SplitRowHeight);
                y += SplitRowHeight;
                Image highlight = row.Root.GetComponent<Image>();
                if (highlight != null)
                {
                    highlight.color = Color.clear;
                }

                int number = splitIndex + 1;
                // For the open row splitIndex equals shown.Count, so the previous time is the last
                // passed split. The first row measures from zero.
                long previousMs = splitIndex > 0 && splitIndex - 1 < shown.Count ? shown[splitIndex - 1].ElapsedMs : 0L;
                if (splitIndex < shown.Count)
                {
                    row.Name.text = SegmentName(number, shown[splitIndex].SegmentName);
                    row.Name.color = TextPrimary;
                    // The delta column holds the segment's own duration. Splits at 65000 and 90000
                    // ms show 00:25.000 for the second segment.
                    row.Delta.text = MonoDigits + FormatTime(shown[splitIndex].ElapsedMs - previousMs);
                    row.Delta.color = TextMuted;
                    row.Time.text = MonoDigits + FormatTime(shown[splitIndex].ElapsedMs);
                    row.Time.color = TextPrimary;
                }
                else
                {
                    // The open row falls back to its number when the map handler has no segment
                    // for it. Its delta column counts the live segment time up from the last
                    // passed split.
                    row.Name.text = SegmentName(number, number.ToString(CultureInfo.InvariantCulture));
                    row.Name.color = Accent;
                    row.Delta.text = MonoDigits + FormatTime(ghostTime - previousMs);
                    row.Delta.color = Accent;
                    // The open row has no cumulative time yet, so a placeholder is shown in muted
                    // color.
                    row.Time.text = "--:--";
                    row.Time.color = TextMuted;
                }
            }

            y += 4f;
            _timeLabel.text = MonoDigits + FormatTime(ghostTime);
            // Gold once the ghost has finished, accent color while it plays.
            _timeLabel.color = ghostFinished ? Gold : Accent;
            NativeUiFactory.Place(_timeLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: TimeHeight);
            y += TimeHeight;

            long ghostRunTotal = playback != null ? playback.CurrentGhostTotalMs : 0L;
            // Shows the ghost's recorded total, or "-" when the total is zero or unknown.
            _comparisonLabel.text = Loc.T("hud.replay.final") + "<pos=58%>"
                                    + (ghostRunTotal > 0 ? FormatTime(ghostRunTotal) : "-");
            NativeUiFactory.Place(_comparisonLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: MetaLineHeight);
            y += MetaLineHeight;

            // The replay layout has neither a sum-of-best line nor a status line. The empty label
            // still takes no height because y is not advanced for it.
            _sobLabel.text = string.Empty;
            _statusLabel.gameObject.SetActive(false);

            // Height is the stacked content plus bottom padding, so the background shrinks and
            // grows with the visible rows.
            _panel.sizeDelta = new Vector2(PanelWidth, y + Padding);
        }

        private void RefreshContent()
        {
            // The replay layout takes priority over the live one, except in preview mode.
            if (ReplayService.Active && !PreviewMode)
            {
                RefreshReplayContent();
                return;
            }

            // While a run is live or finished, the run's own mode is shown. Before that the
            // configured selection is used, so the panel already reflects the mode that will be
            // played.
            GameMode mode = _timer.State == TimerState.Running || _timer.State == TimerState.Finished
                            ? _timer.CurrentMode
                            : Plugin.SelectedMode.Value;
            // Must run before the split rows, clock color and footer read _comparison.
            EnsureComparison(mode);

            float contentWidth = PanelWidth - (Padding * 2f);
            float y = Padding;

            RaceInfo currentRace = RaceService.Instance?.CurrentRace;
            // During a race the title shows the invite code instead of the mode name.
            string titleText = currentRace != null ? "RACE " + currentRace.InviteCode : ModeName(mode);
            // A vanilla run is not an official result: the words sit in the warning color.
            string titleToneHex = mode == GameMode.Vanilla ? Hex(Warning) : Hex(TextMuted);
            _titleLabel.text = mode == GameMode.Vanilla
                ? $"PEAK RANKED  <color=#{titleToneHex}>·  {titleText}</color>"
                : $"PEAK RANKED  <color=#{titleToneHex}>·</color>  {titleText}";
            y += 24f;

            string route = currentRace != null
                ? "   " + RunConfigService.GetRouteName(currentRace.Route, currentRace.LevelIndex)
                : string.Empty;
            // A negative seed is treated as no seed and shown as "-".
            string seedText = _timer.CurrentSeed >= 0 ? _timer.CurrentSeed.ToString() : "-";
            RaceParticipant spectated = SpectatedRunner();
            // Finished means a stored run record exists as well as the finished state.
            bool finished = _timer.State == TimerState.Finished && _timer.LastRunRecord != null;

            // The timer overlay is reused for the spectator: its time and split rows follow the
            // runner instead of the local run, with a visible marker so it is never mistaken.
            if (spectated == null)
            {
                // Leaving the spectator resets the choice, so the next spectating session starts
                // on the runner's live clock.
                _showLiveClock = false;
            }
            KeyCode clockKey = Plugin.ClockToggleKey.Value;
            // The toggle only works once the local run has finished, because before that the
            // spectated clock is always shown. A key of None disables it, and modal hotkey
            // suppression blocks it.
            if (finished && spectated != null
                && clockKey != KeyCode.None
                && !ModalGuard.HotkeysSuppressed && Input.GetKeyDown(clockKey))
            {
                _showLiveClock = !_showLiveClock;
            }
            // Spectated view is shown while the local run is unfinished, or after it finishes if
            // the player switched back to the live clock.
            bool showWatching = spectated != null && (!finished || _showLiveClock);

            string metaPrimary;
            if (showWatching)
            {
                // After the local run finishes, the key hint for switching to the player's own
                // result is appended.
                metaPrimary = $"<color=#{Hex(Accent)}>{Loc.T("hud.watching", spectated.PlayerName)}</color>"
                              + (finished ? $"   <color=#{Hex(TextMuted)}>{Loc.T("hud.clock.switchOwn", KeyLabels.Describe(clockKey))}</color>" : string.Empty);
            }
            else if (spectated != null)
            {
                // The player's own result is shown while spectating, with a hint naming the key
                // and the runner to switch back to.
                metaPrimary = $"<color=#{Hex(Gold)}>{Loc.T("hud.clock.own")}</color>   <color=#{Hex(TextMuted)}>{Loc.T("hud.clock.switchLive", KeyLabels.Describe(clockKey), spectated.PlayerName)}</color>";
            }
            else if (mode == GameMode.GhostTraining && ReplayService.GhostOffsetMs != 0)
            {
                // The offset sign is inverted for display. A GhostOffsetMs of 1500 shows "-1.5 s",
                // and -2000 shows "+2.0 s"; a zero offset skips this branch.
                double offsetSeconds = -ReplayService.GhostOffsetMs / 1000.0;
                metaPrimary = $"<color=#{Hex(Accent)}>{Loc.T("hud.ghostOffset", offsetSeconds.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " s")}</color>";
            }
            else
            {
                // Default second meta line when there is no spectating or ghost offset to report.
                metaPrimary = $"RTA · PEAK RANKED {Plugin.DisplayVersion}";
            }

            // Vanilla leaves out the seed and replaces the second line with the warning note, so
            // metaPrimary is not shown in that mode.
            _metaLabel.text = mode == GameMode.Vanilla
                ? Loc.T("hud.meta.ascent", _timer.CurrentAscentLevel) + "   " + _timer.CurrentMapName + route
                  + "\n<color=#" + Hex(Warning) + ">" + Loc.T("hud.vanilla.note") + "</color>"
                : Loc.T("hud.meta.seed", seedText) + "   " + Loc.T("hud.meta.ascent", _timer.CurrentAscentLevel) + "   " + _timer.CurrentMapName + route
                  + "\n" + metaPrimary;
            NativeUiFactory.Place(_metaLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: 40f);
            y += 44f;

            // Chooses the row source and receives the y just below the last visible row.
            y = showWatching ? RefreshWatchedSplits(spectated, y, contentWidth) : RefreshSplits(y, contentWidth);

            // Spectated clock gets a small accent prefix at 36% size. A runner without a live time
            // shows 00:00.000.
            _timeLabel.text = showWatching
                ? "<size=36%><color=#" + Hex(Accent) + ">" + Loc.T("hud.clock.live") + "</color></size> " + MonoDigits + FormatTime(spectated.LiveTimeMs ?? 0L)
                : MonoDigits + FormatTime(_timer.CurrentElapsedMs);
            // Own clock color encodes ahead, behind, personal best or a failed run through
            // CurrentTimeColor.
            _timeLabel.color = showWatching ? Accent : CurrentTimeColor();
            NativeUiFactory.Place(_timeLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: TimeHeight);
            y += TimeHeight;

            // Spectated view swaps the comparison, sum-of-best and status lines for the place and
            // progress lines.
            y = showWatching ? RefreshWatchedFooter(spectated, y, contentWidth) : RefreshFooter(y, contentWidth, mode);

            _panel.sizeDelta = new Vector2(PanelWidth, y + Padding);
        }

        /// <summary>Four fixed placeholder rows, so the panel's bounding box can be designed.</summary>
        private float PreviewSplits(float y, float contentWidth)
        {
            for (int index = 0; index < _splitRows.Count; index++)
            {
                SplitRow row = _splitRows[index];
                bool show = index < 4;
                row.Root.gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }

                NativeUiFactory.Place(row.Root, x: Padding - 4f, y: y, width: contentWidth + 8f, height: SplitRowHeight);
                y += SplitRowHeight;
                row.Name.text = Loc.T("hud.preview.segment", index + 1);
                row.Delta.text = string.Empty;
                row.Time.text = "--:--";
            }

            return y;
        }

        /// <summary>The runner's splits, shown against that runner's own best.</summary>
        private float RefreshWatchedSplits(RaceParticipant runner, float y, float contentWidth)
        {
            // The runner's cumulative split times, one per reached segment; rows are named by
            // segment number because the list carries no names.
            IReadOnlyList<long> splits = LiveSplitTrack.For(runner.SteamId);
            int firstRow = Math.Max(0, splits.Count - MaxSplitRows);

            for (int index = 0; index < _splitRows.Count; index++)
            {
                SplitRow row = _splitRows[index];
                int splitIndex = firstRow + index;
                if (splitIndex >= splits.Count)
                {
                    row.Root.gameObject.SetActive(false);
                    continue;
                }

                row.Root.gameObject.SetActive(true);
                NativeUiFactory.Place(row.Root, x: Padding - 4f, y: y, width: contentWidth + 8f, height: SplitRowHeight);
                y += SplitRowHeight;
                Image highlight = row.Root.GetComponent<Image>();
                if (highlight != null)
                {
                    highlight.color = Color.clear;
                }

                int number = splitIndex + 1;
                long splitMs = splits[splitIndex];
                row.Name.text = SegmentName(number, number.ToString(CultureInfo.InvariantCulture));
                row.Name.color = TextPrimary;
                row.Time.text = MonoDigits + FormatTime(splitMs);

                // The best is looked up per segment number and compared with the cumulative split
                // time. A split of 125000 against a best of 120000 shows "+5.0" in red.
                long? best = LiveSplitTrack.BestFor(number);
                if (best.HasValue && splitMs > best.Value)
                {
                    long behind = splitMs - best.Value;
                    row.Delta.text = FormatDelta(behind);
                    row.Delta.color = Behind;
                    row.Time.color = TextPrimary;
                }
                else
                {
                    // A missing best or a time at or below the best counts as a best and is shown
                    // in gold.
                    row.Delta.text = Loc.T("hud.watching.best");
                    row.Delta.color = Gold;
                    row.Time.color = Gold;
                }
            }

            return y + 4f;
        }

        /// <summary>The run's segment label, taken from the map handler like the overlay does.</summary>
        private static string SegmentName(int segment, string fallback)
        {
            try
            {
                MapHandler maps = Singleton<MapHandler>.Instance;
                if (maps != null && maps.segments != null && segment - 1 >= 0 && segment - 1 < maps.segments.Length)
                {
                    Biome.BiomeType biome = maps.segments[segment - 1].biome;
                    return biome == GloomBiome ? "GLOOM" : biome.ToString().ToUpperInvariant();
                }
            }
            catch (Exception)
            {
            }

            return fallback;
        }

        /// <summary>The standings line replaces the goal/comparison lines, where the splits no longer fit.</summary>
        private float RefreshWatchedFooter(RaceParticipant runner, float y, float contentWidth)
        {
            RaceInfo race = RaceService.Instance?.CurrentRace;
            int total = 0;
            int position = 0;
            if (race != null)
            {
                foreach (RaceParticipant other in race.Runners)
                {
                    total++;
                    if (other.SteamId != runner.SteamId && other.Progress > runner.Progress)
                    {
                        position++;
                    }
                }
            }

            _comparisonLabel.text = Loc.T("hud.watching.place") + "<pos=58%>"
                                    + (position + 1) + " / " + Math.Max(total, 1);
            NativeUiFactory.Place(_comparisonLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: MetaLineHeight);
            y += MetaLineHeight;

            _sobLabel.text = Loc.T("hud.watching.progress") + "<pos=58%>"
                             + Mathf.RoundToInt(Mathf.Clamp01(runner.Progress) * 100f).ToString(CultureInfo.InvariantCulture) + " %";
            NativeUiFactory.Place(_sobLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: MetaLineHeight);
            y += MetaLineHeight;

            _statusLabel.gameObject.SetActive(false);
            return y;
        }

        /// <summary>
        /// Local run rows. Finished splits show the delta to the comparison; during a run one extra
        /// highlighted row shows the segment in progress.
        /// </summary>
        private float RefreshSplits(float y, float contentWidth)
        {
            if (PreviewMode)
            {
                return PreviewSplits(y, contentWidth);
            }

            IReadOnlyList<SplitRecord> splits = _timer.Splits;
            bool running = _timer.State == TimerState.Running;
            // The extra row exists only while running, so a finished run shows just its recorded
            // splits.
            int rowCount = splits.Count + (running ? 1 : 0);
            int firstRow = Math.Max(0, rowCount - MaxSplitRows);

            for (int index = 0; index < _splitRows.Count; index++)
            {
                SplitRow row = _splitRows[index];
                int splitIndex = firstRow + index;
                if (splitIndex >= rowCount)
                {
                    row.Root.gameObject.SetActive(false);
                    continue;
                }

                row.Root.gameObject.SetActive(true);
                NativeUiFactory.Place(row.Root, x: Padding - 4f, y: y, width: contentWidth + 8f, height: SplitRowHeight);
                y += SplitRowHeight;

                Image highlight = row.Root.GetComponent<Image>();
                // Only the row one past the last split can be the live segment, and only while
                // running.
                if (running && splitIndex == splits.Count)
                {
                    // The segment currently being played.
                    if (highlight != null)
                    {
                        highlight.color = RowBackground;
                    }

                    // The segment name is unknown until the split is taken, so a placeholder is
                    // shown and the time column is left empty.
                    row.Name.text = "…";
                    row.Name.color = TextMuted;
                    row.Time.text = string.Empty;
                    SetLiveDelta(row, splitIndex);
                    continue;
                }

                if (highlight != null)
                {
                    highlight.color = Color.clear;
                }

                SplitRecord split = splits[splitIndex];
                // Segment duration is the difference of cumulative times, with the first segment
                // measured from zero.
                long previousMs = splitIndex > 0 ? splits[splitIndex - 1].ElapsedMs : 0L;
                long segmentMs = split.ElapsedMs - previousMs;
                row.Name.text = split.SegmentName;
                row.Name.color = TextPrimary;
                row.Time.text = MonoDigits + FormatTime(split.ElapsedMs);

                // Compares the run against the mode's reference at the same split.
                long? bestSegment = _comparison?.GetBestSegmentMs(splitIndex);
                // Gold marks a segment at or below the stored best segment, and it overrides the
                // ahead or behind color.
                bool gold = bestSegment.HasValue && segmentMs <= bestSegment.Value;

                long? reference = _comparison?.GetReferenceElapsedMs(splitIndex);
                if (reference.HasValue)
                {
                    // A negative delta means ahead. 118000 against a reference of 120000 gives
                    // -2000, shown as "-2.0" in green.
                    long delta = split.ElapsedMs - reference.Value;
                    row.Delta.text = FormatDelta(delta);
                    row.Delta.color = gold ? Gold : (delta <= 0 ? Ahead : Behind);
                    row.Time.color = gold ? Gold : TextPrimary;
                }
                else
                {
                    // Without a reference the delta column shows the segment duration instead.
                    row.Delta.text = MonoDigits + FormatTime(segmentMs);
                    row.Delta.color = gold ? Gold : TextMuted;
                    row.Time.color = TextPrimary;
                }
            }

            return y + 4f;
        }

        /// <summary>
        /// During the live segment a delta appears only once the clock has passed the reference
        /// split time. While the run is ahead or level, the column stays blank.
        /// </summary>
        private void SetLiveDelta(SplitRow row, int index)
        {
            long? reference = _comparison?.GetReferenceElapsedMs(index);
            // The run's own delta column remains free during the current segment.
            if (!reference.HasValue)
            {
                row.Delta.text = string.Empty;
                return;
            }

            long delta = _timer.CurrentElapsedMs - reference.Value;
            if (delta <= 0L)
            {
                row.Delta.text = string.Empty;
                return;
            }

            row.Delta.text = FormatDelta(delta);
            row.Delta.color = Behind;
        }

        private float RefreshFooter(float y, float contentWidth, GameMode mode)
        {
            // Reference total is shown only when the comparison reports that it has a reference.
            long? reference = _comparison != null && _comparison.HasReference
                ? _comparison.ReferenceTotalMs
                : (long?)null;
            // The label changes when the comparison is pinned.
            string referenceLabel = _comparison != null && _comparison.IsPinned
                ? Loc.T("hud.compare.pinned")
                : Loc.T("hud.compare");
            _comparisonLabel.text = reference.HasValue
                ? referenceLabel + MonoDigits + "<pos=58%>" + FormatTime(reference.Value)
                : referenceLabel + "<pos=58%>-";
            NativeUiFactory.Place(_comparisonLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: MetaLineHeight);
            y += MetaLineHeight;

            long? sobTotal = _comparison?.GetSumOfBest();
            _sobLabel.text = sobTotal.HasValue
                ? Loc.T("hud.sob") + MonoDigits + "<pos=58%>" + FormatTime(sobTotal.Value)
                : Loc.T("hud.sob") + "<pos=58%>-";
            NativeUiFactory.Place(_sobLabel.transform as RectTransform, x: Padding, y: y, width: contentWidth, height: MetaLineHeight);
            y += MetaLineHeight;

            (string Status, Color Tone) status = BuildStatusLine();
            _statusLabel.gameObject.SetActive(status.Status != null);
            if (status.Status != null)
            {
                _statusLabel.text = status.Status;
                _statusLabel.color = status.Tone;
                // Drawn 2 units lower than the running y and advances 24, which leaves a small gap
                // above the status line.
                NativeUiFactory.Place(_statusLabel.transform as RectTransform, x: Padding, y: y + 2f, width: contentWidth, height: 22f);
                y += 24f;
            }

            return y;
        }

        /// <summary>
        /// Checked in priority order: waiting to start, racing an external ghost or duel, then the
        /// finished result. Any other case returns null, which hides the line.
        /// </summary>
        private (string Status, Color Tone) BuildStatusLine()
        {
            if (_timer.State == TimerState.WaitingForInput)
            {
                return (Loc.T("hud.ready"), Accent);
            }

            GhostPlaybackService playback = GhostPlaybackService.Instance;
            if (_timer.State == TimerState.Running && playback != null && playback.IsExternalGhostActive)
            {
                string tag = Loc.T(playback.IsDuelActive ? "hud.vs" : "hud.ghost");
                // Shows the opponent's name and their recorded total time, not a live delta.
                return (tag + " " + playback.CurrentGhostPlayerName + "  " + FormatTime(playback.CurrentGhostTotalMs), Accent);
            }

            if (_timer.State == TimerState.Finished && _timer.LastRunRecord != null)
            {
                switch (_timer.LastRunRecord.Result)
                {
                    case RunResult.Completed:
                        // A completed run that did not set a personal best shows its delta to the
                        // best, green when at or under it.
                        return _timer.LastRunWasPersonalBest
                            ? (Loc.T("hud.newPb"), Gold)
                            : (Loc.T("hud.finish", FormatDelta(_timer.LastRunDeltaToPbMs)), _timer.LastRunDeltaToPbMs <= 0 ? Ahead : Behind);
                    case RunResult.Died:
                        return (Loc.T("hud.died"), Behind);
                    case RunResult.Aborted:
                        return (Loc.T("hud.aborted"), Behind);
                }
            }

            return (null, TextMuted);
        }

        private Color CurrentTimeColor()
        {
            // A finished run overrides comparison colors: red for a death or abort, gold for a
            // personal best, otherwise the plain color.
            if (_timer.State == TimerState.Finished && _timer.LastRunRecord != null)
            {
                if (_timer.LastRunRecord.Result != RunResult.Completed)
                {
                    return Behind;
                }

                return _timer.LastRunWasPersonalBest ? Gold : TextPrimary;
            }

            if (_timer.State != TimerState.Running || _comparison == null || !_comparison.HasReference)
            {
                return TextPrimary;
            }

            // The in-progress segment's index equals the split count, so the clock is compared
            // with the reference time of the split that comes next.
            long? reference = _comparison.GetReferenceElapsedMs(_timer.Splits.Count);
            if (!reference.HasValue)
            {
                return TextPrimary;
            }

            return _timer.CurrentElapsedMs <= reference.Value ? Ahead : Behind;
        }

        /// <summary>
        /// A comparison is constructed only on a key change, so stored runs are not re-read every
        /// frame.
        /// </summary>
        private void EnsureComparison(GameMode mode)
        {
            // The comparison is rebuilt when the mode, map name or route index changes or a new run
            // is armed. Every other frame reuses the same SplitComparison. Example key: "Speedrun|<map>|0|False".
            string key = $"{mode}|{_timer.CurrentMapName}|{_timer.CurrentRouteIndex}|{_timer.State == TimerState.WaitingForInput}";
            if (_comparisonKey == key && _comparison != null)
            {
                return;
            }

            _comparisonKey = key;
            _comparison = new SplitComparison(_storage, mode, _timer.CurrentMapName, _timer.CurrentRouteIndex);
        }

        /// <summary>
        /// Any mode without its own case is shown with the custom label.
        /// </summary>
        private static string ModeName(GameMode mode)
        {
            switch (mode)
            {
                case GameMode.StaticDaily:
                    return Loc.T("mode.staticDaily");
                case GameMode.Speedrun:
                    return Loc.T("mode.speedrun");
                case GameMode.LiveRace:
                    return Loc.T("mode.liveRace");
                case GameMode.RankedDuel:
                    return Loc.T("mode.rankedDuel");
                case GameMode.GhostTraining:
                    return Loc.T("mode.ghostTraining");
                case GameMode.Vanilla:
                    return Loc.T("mode.vanilla");
                default:
                    return Loc.T("mode.custom");
            }
        }

        private static string Hex(Color color)
        {
            // Gives six RGB hex digits for rich-text color tags; alpha is not included.
            return ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Minutes come from TotalMinutes, so they do not wrap at an hour. For example, 3725043 ms
        /// gives "62:05.043" and -1500 ms gives "-00:01.500".
        /// </summary>
        private static string FormatTime(long ms)
        {
            bool negative = ms < 0;
            TimeSpan time = TimeSpan.FromMilliseconds(negative ? -ms : ms);
            string sign = negative ? "-" : string.Empty;
            return string.Format("{0}{1:00}:{2:00}.{3:000}", sign, (int)time.TotalMinutes, time.Seconds, time.Milliseconds);
        }

        private static string FormatDelta(long deltaMs)
        {
            // One decimal with an explicit sign and an invariant decimal point. For example, 2340
            // gives "+2.3", -800 gives "-0.8" and 0 gives "+0.0".
            return (deltaMs / 1000.0).ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles to one pooled row. Root is toggled and re-placed, and the three labels are
        /// rewritten on each refresh.
        /// </summary>
        private class SplitRow
        {
            public RectTransform Root;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Delta;
            public TextMeshProUGUI Time;
        }
    }
}
