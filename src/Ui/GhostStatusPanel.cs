/*
 * Builds its widgets lazily on the first Update and builds them again if the panel object was
 * destroyed. After that, each Update shows the panel only when it is live or in preview. Live
 * means the ghost-panel setting is on, an external ghost is playing, and the timer overlay or a
 * replay is showing. Live frames read the ghost service through Refresh and its helpers, while
 * preview paints fixed values through the same widgets. The helpers share the panel height:
 * BuildPanel records the height without the backpack row, and the icon refreshes add or drop one
 * icon row. _routeSegments caches the route layout and is reset to -1 whenever that layout must be
 * redone.
 */
using RankedPeak.Localization;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Ui.Native;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Top-left panel for the ghost being followed: its name, clock, time gap, status bars,
    /// route segments and what it is carrying.
    /// </summary>
    public class GhostStatusPanel : MonoBehaviour
    {
        /// <summary>
        /// Content width is this minus both paddings: 214 - 2 * 10 = 194.
        /// </summary>
        private const float PanelWidth = 214f;
        /// <summary>
        /// Fixed x used while a replay runs, in place of the configured position.
        /// </summary>
        private const float ReplayPanelX = 1686f;
        private const float Padding = 10f;
        private const float BarHeight = 7f;
        private const float SegmentRowHeight = 30f;
        private const float IconSize = 26f;
        private const float IconGap = 3f;
        /// <summary>
        /// The hand slot plus three belt slots, as filled in RefreshIcons.
        /// </summary>
        private const int TopSlots = 4;
        /// <summary>
        /// One backpack icon plus at most four backpack items, matching the 0..4 clamp in
        /// RefreshIcons.
        /// </summary>
        private const int BottomSlots = 5;

        private static readonly Color Background = new Color(0.05f, 0.06f, 0.08f, 0.82f);
        private static readonly Color TextPrimary = new Color(0.94f, 0.95f, 0.97f);
        private static readonly Color TextMuted = new Color(0.62f, 0.66f, 0.72f);
        private static readonly Color Accent = new Color(0.45f, 0.72f, 1f);
        private static readonly Color Ahead = new Color(0.35f, 0.85f, 0.45f);
        private static readonly Color Behind = new Color(0.95f, 0.45f, 0.35f);

        private RectTransform _panel;
        private TextMeshProUGUI _nameLabel;
        private TextMeshProUGUI _clockLabel;
        private TextMeshProUGUI _deltaLabel;
        private StatusBarStrip _statusBar;
        private HudBar _adrenalineBar;
        private SegmentTrack _segments;
        private TextMeshProUGUI _segmentTimeLabel;
        private ItemIconRow _topIcons;
        private ItemIconRow _bottomIcons;
        /// <summary>
        /// Panel height with only the top icon row, worked out in BuildPanel; the backpack row adds
        /// IconSize + IconGap to it.
        /// </summary>
        private float _heightWithoutBottomRow;
        /// <summary>
        /// -1 means no route is laid out, so the next RefreshSegments calls SetRoute.
        /// </summary>
        private int _routeSegments = -1;
        private bool _built;
        /// <summary>
        /// Cleared and refilled on each bar refresh, one entry per status type.
        /// </summary>
        private readonly List<float> _statusBuffer = new List<float>();

        /// <summary>
        /// Forces the panel visible with canned readings for the settings screen, so the position
        /// and size sliders are usable with no ghost in the scene.
        /// </summary>
        public static bool PreviewMode { get; set; }

        private void Update()
        {
            // A destroyed Unity object compares equal to null, so the build flag is cleared here
            // and a fresh panel is built below.
            if (_built && _panel == null)
            {
                _built = false;
            }
            if (!_built)
            {
                BuildPanel();
            }

            GhostPlaybackService ghost = GhostPlaybackService.Instance;
            bool live = Plugin.GhostPanelEnabled.Value
                && ghost != null
                && ghost.IsGhostRunning
                && ghost.IsExternalGhostActive
                && (TimerOverlay.Visible || ReplayService.Active);
            // PreviewMode shows the panel even when ghost is null; that case goes to
            // RefreshPreview, never to Refresh.
            bool active = live || PreviewMode;
            _panel.gameObject.SetActive(active);
            if (!active)
            {
                return;
            }

            NativeUiFactory.EnsureCanvasAlive();
            // Anchors and pivot are top-left, so the configured Y is negated to move the panel
            // down. Replays pin it to a fixed spot, but not in preview, so the sliders still move
            // the preview.
            _panel.anchoredPosition = ReplayService.Active && !PreviewMode
                ? new Vector2(ReplayPanelX, -20f)
                : new Vector2(Plugin.GhostPanelX.Value, -Plugin.GhostPanelY.Value);
            if (live)
            {
                // live is only true when ghost is non-null.
                Refresh(ghost!);
            }
            else
            {
                RefreshPreview();
            }
        }

        private void BuildPanel()
        {
            _built = true;
            // The new SegmentTrack has no route yet, so the cached count must force a fresh
            // SetRoute.
            _routeSegments = -1;
            Image image = PeakWindowStyle.CreateSurface(NativeUiFactory.GetCanvas().transform, "RankedPeak_GhostStatus", Background, 8);
            _panel = (RectTransform)image.transform;
            _panel.anchorMin = new Vector2(0f, 1f);
            _panel.anchorMax = new Vector2(0f, 1f);
            _panel.pivot = new Vector2(0f, 1f);

            const float left = Padding;
            float contentWidth = PanelWidth - Padding * 2f;
            // y is a running offset from the top. Traced: 10, 29 after the name, 56 after the
            // clock row, 66 after the status bar, 79 after adrenaline, 115 after segments, and 141
            // after the top icons. That gives a base height of 151.
            float y = Padding;

            _nameLabel = PeakWindowStyle.CreateText(_panel, "Name", string.Empty, 15f, Accent, TextAlignmentOptions.Left, false, 1f);
            _nameLabel.overflowMode = TextOverflowModes.Ellipsis;
            NativeUiFactory.Place((RectTransform)_nameLabel.transform, left, y, contentWidth, 18f);
            y += 19f;

            _clockLabel = PeakWindowStyle.CreateText(_panel, "Clock", string.Empty, 21f, TextPrimary, TextAlignmentOptions.Left);
            // The clock takes 56% of the content width and the delta label the other 44%, shifted
            // 5 units down.
            NativeUiFactory.Place((RectTransform)_clockLabel.transform, left, y, contentWidth * 0.56f, 24f);
            _deltaLabel = PeakWindowStyle.CreateText(_panel, "Delta", string.Empty, 15f, TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)_deltaLabel.transform, left + contentWidth * 0.56f, y + 5f, contentWidth * 0.44f, 20f);
            y += 27f;

            _statusBar = StatusBarStrip.Create(_panel, "StatusBar", left, y, contentWidth, BarHeight);
            // Only Padding is added after a 7-tall bar, leaving a 3-unit gap before the adrenaline
            // bar.
            y += Padding;

            _adrenalineBar = HudBar.Create(_panel, "Adrenaline", left, y, contentWidth * 0.5f, BarHeight);
            y += BarHeight + 6f;

            _segments = SegmentTrack.Create(_panel, "Segments", left, y, contentWidth * 0.62f, SegmentRowHeight, SegmentTrack.Style.Row);
            _segmentTimeLabel = PeakWindowStyle.CreateText(_panel, "SegmentTime", string.Empty, 13f, TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)_segmentTimeLabel.transform, left + contentWidth * 0.62f, y, contentWidth * 0.38f, 16f);
            y += SegmentRowHeight + 6f;

            _topIcons = ItemIconRow.Create(_panel, "Held", left, y, IconSize, IconGap, TopSlots, 1);
            y += IconSize;
            _heightWithoutBottomRow = y + Padding;
            // Placed at 144, below the base height, so it lies outside the panel until sizeDelta
            // grows to 180.
            _bottomIcons = ItemIconRow.Create(_panel, "Pack", left, y + IconGap, IconSize, IconGap, BottomSlots, 0);

            _panel.sizeDelta = new Vector2(PanelWidth, _heightWithoutBottomRow);
            // Stays hidden until Update decides whether it should show.
            _panel.gameObject.SetActive(false);
        }

        private void Refresh(GhostPlaybackService ghost)
        {
            // An empty ghost name falls back to the localized title; otherwise the name is
            // upper-cased with invariant culture.
            string name = string.IsNullOrEmpty(ghost.CurrentGhostPlayerName)
                ? Loc.T("ghostPanel.title")
                : ghost.CurrentGhostPlayerName.ToUpperInvariant();
            _nameLabel.text = Loc.T("ghostPanel.nameSuffix", name);
            _clockLabel.text = FormatTime(ghost.GhostElapsedMs);
            // Muted once the ghost has finished.
            _clockLabel.color = ghost.GhostFinished ? TextMuted : TextPrimary;
            RefreshDelta(ghost);
            RefreshBars(ghost.CurrentBars);
            RefreshSegments(ghost);
            RefreshIcons(ghost.CurrentInventory);
        }

        /// <summary>
        /// A believable arrangement for the settings screen, using the same paint as the live path
        /// so what the sliders show is what the ghost will get.
        /// </summary>
        private void RefreshPreview()
        {
            _nameLabel.text = Loc.T("ghostPanel.nameSuffix", Loc.T("ghostPanel.title"));
            _clockLabel.text = "12:34.5";
            _clockLabel.color = TextPrimary;
            _deltaLabel.gameObject.SetActive(true);
            _deltaLabel.text = Loc.T("ghostPanel.remaining", "1:20");
            _deltaLabel.color = Ahead;

            _statusBuffer.Clear();
            for (int i = 0; i < GhostStateTrack.StatusCount; i++)
            {
                // Slot 2 gets 0.18, slot 1 gets 0.12, and every other status stays empty.
                _statusBuffer.Add(i == 2 ? 0.18f : i == 1 ? 0.12f : 0f);
            }
            _statusBar.SetActive(true);
            _statusBar.Set(0.55f, _statusBuffer, 0);
            _adrenalineBar.SetActive(true);
            _adrenalineBar.Set(0.4f, AfflictionPalette.Adrenaline);
            _adrenalineBar.SetCap(0f);

            // The preview lays out a made-up 4-segment route, so the cache is cleared to make the
            // next live refresh lay out the real route.
            _routeSegments = -1;
            _segments.SetActive(true);
            _segments.SetRoute(4, "SRAG", false);
            _segments.SetReached(2, AfflictionPalette.Stamina, false);
            _segmentTimeLabel.gameObject.SetActive(true);
            _segmentTimeLabel.text = "4:12";

            _topIcons.ShowSlots(TopSlots);
            for (int i = 0; i < TopSlots; i++)
            {
                _topIcons.Set(i, GhostItemTrack.NoItem, i == 0);
            }
            _bottomIcons.ShowSlots(BottomSlots);
            for (int i = 0; i < BottomSlots; i++)
            {
                _bottomIcons.Set(i, GhostItemTrack.NoItem, false);
            }
            // The preview always shows the backpack row: 151 + 26 + 3 = 180.
            _panel.sizeDelta = new Vector2(PanelWidth, _heightWithoutBottomRow + IconSize + IconGap);
        }

        private void RefreshDelta(GhostPlaybackService ghost)
        {
            // Without a known ghost total, or during a replay, no gap is shown.
            if (ghost.CurrentGhostTotalMs <= 0L || ReplayService.Active)
            {
                _deltaLabel.gameObject.SetActive(false);
                return;
            }
            _deltaLabel.gameObject.SetActive(true);
            if (ghost.GhostFinished)
            {
                // After the ghost finishes, this shows how far the player trails it. For example,
                // own 95000 ms minus ghost 90000 ms gives "+5.0s". FormatShort drops the sign, so
                // the plus is added here.
                _deltaLabel.text = "+" + FormatShort(ghost.OwnElapsedMs - ghost.CurrentGhostTotalMs);
                _deltaLabel.color = Behind;
                return;
            }
            // Time the ghost still needs to finish. For example, a total of 200000 ms and 120000
            // ms elapsed gives 80000 ms, shown as "1:20".
            _deltaLabel.text = Loc.T("ghostPanel.remaining", FormatShort(ghost.CurrentGhostTotalMs - ghost.GhostElapsedMs));
            _deltaLabel.color = Ahead;
        }

        private void RefreshBars(byte[] bars)
        {
            // With no bar data recorded, both bars are hidden.
            bool hasBars = bars != null;
            _statusBar.SetActive(hasBars);
            if (!hasBars)
            {
                _adrenalineBar.SetActive(false);
                return;
            }
            _statusBuffer.Clear();
            for (int i = 0; i < GhostStateTrack.StatusCount; i++)
            {
                _statusBuffer.Add(GhostStateTrack.StatusFrom(bars, (CharacterAfflictions.STATUSTYPE)i));
            }
            _statusBar.Set(GhostStateTrack.StaminaFrom(bars), _statusBuffer, GhostStateTrack.FlagsFrom(bars));

            float extraStamina = GhostStateTrack.ExtraStaminaFrom(bars);
            // The value at status index 13 serves as the adrenaline bar's cap.
            float adrenalineCap = GhostStateTrack.StatusFrom(bars, (CharacterAfflictions.STATUSTYPE)13);
            // Hidden while both values are essentially zero, but still set so it is current when
            // it reappears.
            _adrenalineBar.SetActive(extraStamina > 0.001f || adrenalineCap > 0.001f);
            _adrenalineBar.Set(extraStamina, AfflictionPalette.Adrenaline);
            _adrenalineBar.SetCap(adrenalineCap);
        }

        /// <summary>
        /// Shows how many segments the ghost has reached and the time of its last one. The route is
        /// only laid out again when its segment count changes.
        /// </summary>
        private void RefreshSegments(GhostPlaybackService ghost)
        {
            RaceTimer? timer = RaceTimer.Instance;
            // Without a race timer the count is 0 and the whole segment row is hidden.
            int segments = timer != null ? SegmentTrack.SegmentCountFor(timer.CurrentLevelIndex, timer.CurrentRouteIndex) : 0;
            if (segments <= 0)
            {
                _segments.SetActive(false);
                _segmentTimeLabel.gameObject.SetActive(false);
                return;
            }
            _segments.SetActive(true);
            if (segments != _routeSegments)
            {
                _routeSegments = segments;
                // The route label comes from the level's biome, and the flag is set for any route
                // index above 0.
                _segments.SetRoute(segments, timer != null ? MapCatalog.GetBiomeLabel(timer.CurrentLevelIndex) : null, timer != null && timer.CurrentRouteIndex > 0);
            }
            _segments.SetReached(ghost.GhostSegmentsReached, AfflictionPalette.Stamina, ghost.GhostFinished);

            long lastSegmentMs = ghost.GhostLastSegmentMs;
            // A negative time means the ghost has reached no segment yet, so the label is hidden.
            _segmentTimeLabel.gameObject.SetActive(lastSegmentMs >= 0L);
            if (lastSegmentMs >= 0L)
            {
                _segmentTimeLabel.text = FormatShort(lastSegmentMs);
            }
        }

        private void RefreshIcons(InventorySnapshot? inventory)
        {
            // Without an inventory snapshot, only empty slots are shown, with the hand slot
            // marked.
            if (inventory == null)
            {
                ShowHeldOnly();
                return;
            }
            _topIcons.ShowSlots(TopSlots);
            _topIcons.Set(0, inventory.Hand, true);
            // Belt entries 0..2 go to slots 1..3; slot 0 holds the hand item.
            for (int i = 0; i < 3; i++)
            {
                _topIcons.Set(1 + i, inventory.Belt[i], false);
            }

            // BackpackType 0 is treated as no backpack, so the bottom row is hidden and the panel
            // shrinks.
            if (inventory.BackpackType == 0)
            {
                _bottomIcons.ShowSlots(0);
                _panel.sizeDelta = new Vector2(PanelWidth, _heightWithoutBottomRow);
                return;
            }
            // The clamp keeps 1 + capacity within BottomSlots. For example, BackpackSlots 6
            // becomes 4, giving 5 slots.
            int capacity = Mathf.Clamp((int)inventory.BackpackSlots, 0, 4);
            _bottomIcons.ShowSlots(1 + capacity);
            _bottomIcons.SetBackpack(0, inventory.BackpackType);
            for (int i = 0; i < capacity; i++)
            {
                _bottomIcons.Set(1 + i, inventory.BackpackItems[i], false);
            }
            _panel.sizeDelta = new Vector2(PanelWidth, _heightWithoutBottomRow + IconSize + IconGap);
        }

        private void ShowHeldOnly()
        {
            _topIcons.ShowSlots(TopSlots);
            for (int i = 0; i < TopSlots; i++)
            {
                // Slot 0 gets the same flag as the hand slot in RefreshIcons.
                _topIcons.Set(i, GhostItemTrack.NoItem, i == 0);
            }
            _bottomIcons.ShowSlots(0);
            _panel.sizeDelta = new Vector2(PanelWidth, _heightWithoutBottomRow);
        }

        private static string FormatTime(long ms)
        {
            System.TimeSpan time = System.TimeSpan.FromMilliseconds(ms);
            // Shows tenths, and hours fold into minutes. For example, 754321 ms gives "12:34.3",
            // and 3723000 ms gives "62:03.0".
            return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}.{time.Milliseconds / 100}";
        }

        private static string FormatShort(long ms)
        {
            System.TimeSpan time = System.TimeSpan.FromMilliseconds(System.Math.Abs(ms));
            // Uses the absolute value, so callers add any sign themselves. At one minute or more
            // it shows "m:ss", such as 80000 giving "1:20"; below that it shows seconds and
            // tenths, such as 5300 giving "5.3s".
            return time.TotalMinutes >= 1d ? $"{(int)time.TotalMinutes}:{time.Seconds:00}" : $"{time.Seconds}.{time.Milliseconds / 100}s";
        }
    }
}
