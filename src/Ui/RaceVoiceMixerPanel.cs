/*
 * Shows a per-participant voice mixer while a race is running, race voice is active and the pause
 * menu is open, and hides it otherwise. Update decides visibility each frame and builds the window
 * lazily once the canvas exists. It then calls Refresh, which fills one reusable Row per other
 * participant from RaceVoiceService and passes the row count to Layout for sizing and placement.
 * Rows are created on demand and kept; surplus ones are deactivated and their SteamId cleared,
 * which disarms their slider and mute listeners. Slider and mute button write straight back into
 * RaceVoiceService, and the next Refresh mirrors that state into the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Localization;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Per-player voice mixer inside the pause menu: one slider per participant that adjusts/mutes
    /// only the hearing of that one player and lights up a speaker symbol while they talk.
    /// </summary>
    public class RaceVoiceMixerPanel : MonoBehaviour
    {
        /// <summary>
        /// These sizes are in canvas units and feed both HeightForRows and Layout, so changing one
        /// shifts the window height and the list area together.
        /// </summary>
        private const float PanelWidth = 420f;
        private const float TitleBarHeight = 56f;
        private const float Padding = 18f;
        private const float RowHeight = 54f;
        private const float FooterHeight = 28f;
        private const float Gap = 12f;
        private const float TopMargin = 40f;

        /// <summary>At most this many participants get a row; the list scrolls when they outgrow the window.</summary>
        private const int MaxRows = 32;

        /// <summary>
        /// _window, _list and _footer are only usable once Build has set _built; Update never
        /// reaches Refresh or Layout before that.
        /// </summary>
        private PeakWindowStyle.WindowParts _window;
        private PeakWindowStyle.ScrollArea _list;
        private TextMeshProUGUI _footer;
        private bool _built;
        private bool _visible;

        /// <summary>
        /// Runs every frame: hides the window as soon as any show condition fails, and keeps
        /// retrying Build while the canvas is unavailable, so Refresh only ever runs on a built,
        /// visible window.
        /// </summary>
        private void Update()
        {
            RaceInfo race = RaceService.Instance?.CurrentRace;
            bool show = race != null && RaceVoiceService.Active && PauseMenuOpen();
            if (!show)
            {
                if (_visible)
                    SetVisible(false);
                return;
            }

            if (!_built)
                Build();
            // Build returns without setting _built when the canvas is not alive, so the next frame
            // simply tries again.
            if (!_built)
                return;

            if (!_visible)
                SetVisible(true);
            Refresh(race);
        }

        /// <summary>
        /// Without a local character the menu counts as closed; any exception from reading the
        /// pause state is swallowed and also counts as closed, so Update just hides the mixer.
        /// </summary>
        private static bool PauseMenuOpen()
        {
            if (Character.localCharacter == null)
                return false;
            try
            {
                return GUIManager.InPauseMenu;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Root and shadow are separate objects and are toggled together; raising the canvas to the
        /// top on show keeps the mixer above other UI.
        /// </summary>
        private void SetVisible(bool visible)
        {
            _visible = visible;
            if (_window.Root != null)
                _window.Root.gameObject.SetActive(visible);
            if (_window.Shadow != null)
                _window.Shadow.gameObject.SetActive(visible);
            if (visible)
                Ui.Native.NativeUiFactory.EnsureTopMost();
        }

        private void Build()
        {
            if (!Ui.Native.NativeUiFactory.EnsureCanvasAlive())
                return;

            Transform canvas = Ui.Native.NativeUiFactory.GetCanvas().transform;
            // Created at the one-row height; the first Layout call resizes it because
            // _appliedHeight starts at -1.
            _window = PeakWindowStyle.CreateWindow(canvas, "RankedPeak_VoiceMixer", PanelWidth, HeightForRows(1),
                TitleBarHeight, Loc.T("voice.mixer.title"), string.Empty);
            // Anchored at the *right* of the canvas (the pause menu is on the left), so the window
            // keeps a fixed gap from the screen border and never collides with the menu.
            foreach (RectTransform rect in new[] { _window.Root, _window.Shadow })
            {
                rect.anchorMin = new Vector2(1f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 1f);
            }

            // 420 - 2 * 18 = 384 units of inner width; the scroll area starts one row tall and
            // Layout stretches it later.
            const float innerWidth = PanelWidth - Padding * 2f;
            // The list viewport takes whatever height the rows don't need. When the roster outgrows
            // it, the list scrolls instead of running off-screen.
            _list = PeakWindowStyle.CreateScrollArea(_window.Body, "List",
                Padding, Padding, innerWidth, RowHeight, RowHeight);

            // The footer gets its real position from Layout, below the list.
            _footer = PeakWindowStyle.CreateText(_window.Body, "Footer", string.Empty,
                17f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left, false);
            _built = true;
            RankedLog.Info("[RaceVoice] Misch-Fenster gebaut (Liste scrollt, bis " + MaxRows.ToString(CultureInfo.InvariantCulture) + " Reihen).");
        }

        /// <summary>
        /// Title bar, 36 units of body chrome, the rows (at least one), footer and gap: one row
        /// gives 56 + 36 + 54 + 28 + 12 = 186, five rows give 402.
        /// </summary>
        private static float HeightForRows(int rows)
        {
            return TitleBarHeight + 36f + Mathf.Max(1, rows) * RowHeight + FooterHeight + Gap;
        }

        /// <summary>
        /// Sizes the window for the current roster: as tall as its rows need, never taller than the
        /// screen, and below the race panel when that panel overlaps the mixer's column.
        /// </summary>
        private void Layout(int rows)
        {
            const float sideMargin = 40f;

            float top = TopMargin;
            RectTransform panel = RaceHudOverlay.PanelRect;
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                // Only when the panel actually sits above the voice column the window moves down;
                // a panel on the left side leaves the menu position untouched.
                Vector3[] corners = new Vector3[4];
                // corners[0] is the bottom-left and corners[2] the top-right corner, read as
                // screen pixels with y growing upwards. On a 1920 by 1080 screen the mixer column
                // spans x 1460 to 1880; an overlapping panel whose bottom edge is at y 700 pushes
                // top to 1080 - 700 + 12 = 392.
                panel.GetWorldCorners(corners);
                float left = Screen.width - sideMargin - PanelWidth;
                float right = Screen.width - sideMargin;
                if (corners[2].x > left && corners[0].x < right)
                    top = Mathf.Max(top, Screen.height - corners[0].y + Gap);
            }

            // available never drops below the one-row height, so on a very short screen the window
            // can run past the bottom instead of vanishing. With top 40 on 1080 lines available is
            // 1028, while 32 rows would want 1860, so the height is capped at 1028 and the list
            // scrolls.
            float available = Mathf.Max(HeightForRows(1), Screen.height - top - Gap);
            float wanted = Mathf.Min(HeightForRows(rows), available);
            // Re-placing body, list and footer only when the height really changes avoids redoing
            // that work every frame.
            if (!Mathf.Approximately(wanted, _appliedHeight))
            {
                _appliedHeight = wanted;
                _window.Root.sizeDelta = new Vector2(PanelWidth, wanted);
                _window.Shadow.sizeDelta = new Vector2(PanelWidth + 18f, wanted + 18f);
                NativeUiFactory.Place(_window.Body, 0f, 63f, PanelWidth, wanted - TitleBarHeight - 14f);
                const float innerWidth = PanelWidth - Padding * 2f;
                // Subtracts the same chrome as HeightForRows, so without clamping this equals rows
                // * RowHeight; the Max below keeps at least one row of viewport.
                float listHeight = wanted - TitleBarHeight - 36f - FooterHeight - Gap;
                NativeUiFactory.Place((RectTransform)_list.Scroll.transform, Padding, Padding, innerWidth, Mathf.Max(RowHeight, listHeight));
                NativeUiFactory.Place((RectTransform)_footer.transform, Padding,
                    Padding + Mathf.Max(RowHeight, listHeight) + Gap / 2f, innerWidth, FooterHeight);
            }

            // The content is resized only when the row count changes and is never shorter than the
            // viewport, so a short roster does not scroll.
            if (rows != _appliedRows)
            {
                _appliedRows = rows;
                float viewport = ((RectTransform)_list.Scroll.transform).sizeDelta.y;
                _list.Content.sizeDelta = new Vector2(0f, Mathf.Max(rows * RowHeight, viewport));
            }

            // Offsets are negative because anchor and pivot are the top-right corner: 40 units in
            // from the right edge and top units down, with the shadow 8 units lower.
            _window.Root.anchoredPosition = new Vector2(-sideMargin, -top);
            _window.Shadow.anchoredPosition = new Vector2(-sideMargin, -top - 8f);
        }

        private readonly List<Row> _rows = new List<Row>();
        private float _appliedHeight = -1f;
        private int _appliedRows = -1;

        /// <summary>
        /// Rows are only ever added, never destroyed; missing indices are built one at a time so
        /// _rows stays dense and indexable.
        /// </summary>
        private Row EnsureRow(int index)
        {
            while (_rows.Count <= index)
                _rows.Add(BuildRow(_rows.Count));
            return _rows[index];
        }

        private Row BuildRow(int index)
        {
            float innerWidth = _list.ContentWidth;
            GameObject root = new GameObject("Row" + index, typeof(RectTransform));
            root.transform.SetParent(_list.Content, false);
            // Top-anchored content: rows hang downwards and the list itself scrolls.
            NativeUiFactory.Place(root.transform as RectTransform, 0f, index * RowHeight, innerWidth, RowHeight);

            Transform parent = root.transform;
            Row row = new Row { Root = root };
            row.Icon = PeakWindowStyle.CreateSurface(parent, "Icon", Color.white, 0);
            row.Icon.type = Image.Type.Simple;
            row.Icon.preserveAspect = true;
            row.Icon.color = PeakWindowStyle.Heading;
            NativeUiFactory.Place(row.Icon.transform as RectTransform, 0f, 4f, 26f, 26f);

            row.Name = PeakWindowStyle.CreateText(parent, "Name", string.Empty,
                19f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left, false);
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            NativeUiFactory.Place(row.Name.transform as RectTransform, 34f, 0f, innerWidth - 150f, 26f);
            row.Percent = PeakWindowStyle.CreateText(parent, "Percent", string.Empty,
                18f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right, false);
            NativeUiFactory.Place(row.Percent.transform as RectTransform, innerWidth - 200f, 0f, 60f, 26f);

            row.MuteButton = PeakWindowStyle.CreatePill(parent, "Mute", Loc.T("voice.mixer.mute"),
                innerWidth - 130f, 0f, 130f, 28f, 15f);
            row.Slider = PeakWindowStyle.CreateSlider(parent, "Level", 34f, 30f, innerWidth - 34f, 20f);

            Row captured = row;
            // Ignores changes while Applying is set or when the row is unbound (a hidden row);
            // otherwise the new level goes to RaceVoiceService, and any level above zero lifts an
            // existing mute.
            row.Slider.onValueChanged.AddListener(value =>
            {
                if (captured.Applying || string.IsNullOrEmpty(captured.SteamId))
                    return;
                RaceVoiceService.SetLevel(captured.SteamId, value);
                if (value > 0f && RaceVoiceService.IsMuted(captured.SteamId))
                    RaceVoiceService.SetMuted(captured.SteamId, false); // dragging the slider un-mutes.
            });
            // Flips the stored mute flag; the pill colour, name colour and icon follow on the next
            // Refresh.
            row.MuteButton.onClick.AddListener(() =>
            {
                if (string.IsNullOrEmpty(captured.SteamId))
                    return;
                RaceVoiceService.SetMuted(captured.SteamId, !RaceVoiceService.IsMuted(captured.SteamId));
            });
            return row;
        }

        /// <summary>
        /// Widgets of one reusable list row. SteamId is the participant bound to it, or null while
        /// the row is hidden, and Applying marks programmatic slider writes.
        /// </summary>
        private class Row
        {
            public GameObject Root;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Percent;
            public Image Icon;
            public Slider Slider;
            public Button MuteButton;
            public string SteamId;
            public bool Applying;
        }

        private void Refresh(RaceInfo race)
        {
            RaceLiveConnection live = RaceLiveConnection.Instance;
            string me = SteamIdentity.GetSteamId64();
            int shown = 0;
            // Participants are taken in race order, skipping the local player by SteamId, until 32
            // rows are filled; anyone beyond that gets no row.
            foreach (RaceParticipant participant in race.Participants)
            {
                // The local player gets no row of their own.
                if (participant.SteamId == me)
                    continue;
                if (shown >= MaxRows)
                    break;
                FillRow(EnsureRow(shown), participant);
                shown++;
            }

            // Rows left over from a larger earlier roster are hidden and unbound, so their
            // controls can no longer change anyone's voice.
            for (int i = shown; i < _rows.Count; i++)
            {
                if (_rows[i].Root.activeSelf)
                    _rows[i].Root.SetActive(false);
                _rows[i].SteamId = null;
            }

            Layout(shown);
            _footer.text = shown == 0
                ? Loc.T("voice.mixer.alone")
                : Loc.T("voice.mixer.hint");
            // The offline text replaces the hint only when a live connection object exists,
            // reports not connected and at least one row is shown.
            if (live != null && !live.IsConnected && shown > 0)
                _footer.text = Loc.T("voice.mixer.offline");
        }

        private void FillRow(Row row, RaceParticipant participant)
        {
            if (!row.Root.activeSelf)
                row.Root.SetActive(true);
            row.SteamId = participant.SteamId;

            // Name colour, percent text and mute pill all follow the muted state; a spectator's
            // name goes through the spectator format.
            bool muted = RaceVoiceService.IsMuted(participant.SteamId);
            float level = RaceVoiceService.GetLevel(participant.SteamId);
            row.Name.text = participant.IsSpectator
                ? Loc.T("voice.mixer.spectator", participant.PlayerName)
                : participant.PlayerName;
            row.Name.color = muted ? PeakWindowStyle.TextMuted : PeakWindowStyle.TextPrimary;
            // The level is shown doubled: 0.5 reads as 100 %, 0.75 as 150 %.
            row.Percent.text = muted
                ? Loc.T("voice.mixer.mutedShort")
                : Mathf.RoundToInt(level * 200f).ToString(CultureInfo.InvariantCulture) + " %";

            // SetValueWithoutNotify keeps the listener quiet while we mirror external state into the UI.
            if (!Mathf.Approximately(row.Slider.value, level))
            {
                // Applying is raised around the write as a second guard beside
                // SetValueWithoutNotify; the write only happens when the slider differs from the
                // stored level.
                row.Applying = true;
                row.Slider.SetValueWithoutNotify(level);
                row.Applying = false;
            }
            PeakWindowStyle.SetPillSelected(row.MuteButton, muted, PeakWindowStyle.Danger);
            // The icon shows who is talking right now.
            RaceVoiceService voice = RaceVoiceService.Instance;
            float speakingLevel;
            // Falls back to 0 when there is no voice service instance or no speaking reading; a
            // muted participant always gets the muted sprite, whatever their speaking level.
            float speaking = voice != null && voice.TryGetSpeakingLevel(participant.SteamId, out speakingLevel)
                ? speakingLevel : 0f;
            Sprite sprite = muted ? RaceVoiceService.MutedSprite() : RaceVoiceService.SpriteForLevel(speaking);
            // A null sprite leaves the previous icon in place, and an unchanged one is not
            // reassigned.
            if (sprite != null && row.Icon.sprite != sprite)
                row.Icon.sprite = sprite;
        }
    }
}
