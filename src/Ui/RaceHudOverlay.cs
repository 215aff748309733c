/*
 * Builds a race panel in the top-left of the shared canvas and refreshes it every frame from the
 * current race, or fills it with sample rows when preview is forced. Update rebuilds the widgets
 * if the panel was destroyed, handles the race-menu hotkey, decides visibility and position, then
 * calls Refresh for a live race or RefreshPreview otherwise. Refresh sets headline and hint from
 * race status, countdowns, spectator count and the spectator service. It then hands off to
 * RefreshRows, which sorts runners, lets ChooseWindow pick which standings fill the rows, and
 * fills each row's label, bars, item icons and microphone. Every per-row widget sits in parallel
 * lists indexed by row slot, created once in BuildPanel, so those lists must always stay the same
 * length.
 */
using System.Collections.Generic;
using RankedPeak.Ui.Native;
using RankedPeak.Live;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Tracking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    /// <summary>
    /// Renn-Anzeige als TMP-Panel oben links: Kopfzeile, Hinweis und je Teilnehmer
    /// eine Zeile mit Status-, Adrenalin- und Segmentleisten sowie Gegenstandsicons.
    /// </summary>
    public class RaceHudOverlay : MonoBehaviour
    {
        const float PanelWidth = 380f;
        const float Padding = 12f;
        // Jede Spielerzeile traegt Name/Status und darunter die Leisten.
        const float RowHeight = 42f;
        const float BarHeight = 6f;
        const float IconSize = 18f;
        const float IconGap = 2f;
        const int IconsPerRow = 9;
        /// <summary>
        /// Slot index where the backpack frame icon goes: slot 0 is the hand item and slots 1 to 3
        /// the belt, so the pack starts at 4.
        /// </summary>
        const int PackStart = 4;
        const float NameWidth = 150f;
        // Obergrenze der Zeilen; die Spitze kommt immer mit.
        const int MaxRows = 8;
        const int NeighbourRadius = 2;
        // So viele von der Spitze stehen immer oben.
        const int LeadersShown = 3;
        /// <summary>
        /// Stored in _window in place of a runner index to mark a separator row; it can never be a
        /// valid list index.
        /// </summary>
        const int GapMarker = -1;
        const float SegmentHeight = 12f;
        static readonly Color Background = new Color(0.05f, 0.06f, 0.08f, 0.82f);
        static readonly Color TextPrimary = new Color(0.94f, 0.95f, 0.97f);
        static readonly Color TextMuted = new Color(0.62f, 0.66f, 0.72f);
        static readonly Color Accent = new Color(0.45f, 0.72f, 1f);
        /// <summary>
        /// Ahead colours the countdown headline and a speaking microphone; Behind colours the
        /// remaining-time headline and a muted microphone.
        /// </summary>
        static readonly Color Ahead = new Color(0.35f, 0.85f, 0.45f);
        static readonly Color Behind = new Color(0.94f, 0.42f, 0.38f);

        /// <summary>
        /// Stays null until BuildPanel runs; Unity's destroyed-object comparison also makes it null
        /// once the canvas is torn down, which Update uses to trigger a rebuild.
        /// </summary>
        RectTransform _panel;

        /// <summary>
        /// Das Panel (null, solange es nicht gebaut ist).
        /// </summary>
        public static RectTransform PanelRect { get; private set; }
        TextMeshProUGUI _headlineLabel;
        TextMeshProUGUI _hintLabel;
        readonly List<TextMeshProUGUI> _rows = new List<TextMeshProUGUI>();
        // Je Zeile ein Streifen fuer Ausdauer und Statuswerte.
        readonly List<StatusBarStrip> _statusBars = new List<StatusBarStrip>();
        /// <summary>
        /// One per row slot, visible only on gap rows.
        /// </summary>
        readonly List<Image> _separators = new List<Image>();

        readonly List<HudBar> _adrenalineBars = new List<HudBar>();

        readonly List<ItemIconRow> _iconRows = new List<ItemIconRow>();

        readonly List<SegmentTrack> _segmentTicks = new List<SegmentTrack>();

        // Vor jedem Spielerblock ein kleines Mikro, damit klar ist, wer gerade spricht
        // und wer stummgeschaltet ist.
        readonly List<Image> _voiceIcons = new List<Image>();
        /// <summary>
        /// Row slot i shows sorted runner _window[i], or a separator when the entry is GapMarker;
        /// rows beyond its count are hidden.
        /// </summary>
        readonly List<int> _window = new List<int>();
        bool _built;

        /// <summary>
        /// Vorschau: Beispielzeilen, damit man die Wirkung des Versatzes
        /// am echten Widget sieht.
        /// </summary>
        public static bool PreviewMode { get; set; }

        /// <summary>
        /// Runs every frame: rebuild if needed, handle the hotkey, then show, position and refresh
        /// the panel.
        /// </summary>
        void Update()
        {
            // Wird das Canvas mitsamt Panel zerstoert, bauen wir alles neu.
            if (_built && _panel == null)
            {
                // BuildPanel only appends to these lists, so they must be emptied first or the
                // indices would point at destroyed widgets alongside the new ones.
                _built = false;
                _rows.Clear();
                _statusBars.Clear();
                _separators.Clear();
                _segmentTicks.Clear();
                _adrenalineBars.Clear();
                _iconRows.Clear();
                _voiceIcons.Clear();
            }

            // Nicht in Awake: wir bauen das Panel hier faul nach.
            if (!_built) BuildPanel();

            var race = RaceService.Instance?.CurrentRace;
            var openKey = Plugin.RaceMenuKey.Value;
            // KeyCode.None disables the hotkey, and it is ignored while a modal suppresses
            // hotkeys.
            if (openKey != KeyCode.None && !RankedPeak.Ui.Native.ModalGuard.HotkeysSuppressed
                && Input.GetKeyDown(openKey))
            {
                if (race != null) CustomRunModal.OpenRace();
                else RankedLog.Info($"[RaceHud] {openKey} gedrueckt, aber kein Rennen aktiv - "
                    + "das Renn-Fenster bleibt zu.");
            }

            // Preview forces the panel on even with the HUD disabled or no race running.
            bool show = (Plugin.RaceHudEnabled.Value && race != null && TimerOverlay.HudVisible) || PreviewMode;
            // Applied before the early return so that a hidden panel actually disappears.
            _panel.gameObject.SetActive(show);
            if (!show) return;

            NativeUiFactory.EnsureCanvasAlive();
            // Y is negated because the panel is anchored and pivoted at the top-left, so a larger
            // configured Y moves it down the screen.
            _panel.anchoredPosition = new Vector2(Plugin.RaceHudX.Value, -Plugin.RaceHudY.Value);

            // A live race takes precedence over preview content.
            if (race != null) { Refresh(race); return; }

            RefreshPreview();
        }

        void BuildPanel()
        {
            // Set at the start, so a second call in the same frame cannot build a duplicate panel.
            _built = true;
            // Reset so EnsureRouteSegments pushes the route to the freshly created segment tracks
            // even if the segment count is unchanged.
            _routeSegments = -1;
            Image root = PeakWindowStyle.CreateSurface(NativeUiFactory.GetCanvas().transform,
                "RankedPeak_RaceHud", Background, 10);
            _panel = (RectTransform)root.transform;
            PanelRect = _panel;
            // Anchor and pivot at the top-left corner so anchoredPosition offsets the panel from
            // that corner.
            _panel.anchorMin = new Vector2(0f, 1f);
            _panel.anchorMax = new Vector2(0f, 1f);
            _panel.pivot = new Vector2(0f, 1f);
            // Initial height only; RefreshRows and RefreshPreview set the real height from the
            // rows shown.
            _panel.sizeDelta = new Vector2(PanelWidth, 200f);

            _headlineLabel = PeakWindowStyle.CreateText(_panel, "Headline", string.Empty,
                22f, Accent, TextAlignmentOptions.Left, false);
            NativeUiFactory.Place((RectTransform)_headlineLabel.transform,
                Padding, Padding, PanelWidth - 2f * Padding, 28f);

            _hintLabel = PeakWindowStyle.CreateText(_panel, "Hint", string.Empty,
                16f, TextMuted, TextAlignmentOptions.Left, false);
            NativeUiFactory.Place((RectTransform)_hintLabel.transform,
                Padding, RowHeight, PanelWidth - 2f * Padding, 22f);

            float contentWidth = PanelWidth - 2f * Padding;
            // Leistenbreite hinter der Namensspalte.
            float barsWidth = contentWidth - NameWidth;
            // With the constants: content 380 - 24 = 356, bars 356 - 150 = 206, status strip 206 *
            // 0.74 = 152.44, adrenaline 206 - 152.44 - 4 = 49.56.
            float stateWidth = barsWidth * 0.74f;
            float adrenalineWidth = barsWidth - stateWidth - 4f;

            for (int i = 0; i < MaxRows; i++)
            {
                // Rows start below the headline and hint: row 0 at 66, row 7 at 66 + 7 * 42 = 360.
                float y = 66f + i * RowHeight;
                var row = PeakWindowStyle.CreateText(_panel, $"Row{i}", string.Empty,
                    16f, TextPrimary, TextAlignmentOptions.Left, false);
                // IconIndent (20) serves as the label height; RefreshVoiceIcon re-places the label
                // with the same y formula and must stay in step with it.
                NativeUiFactory.Place((RectTransform)row.transform,
                    Padding, y, NameWidth, IconIndent);

                // Mikro direkt vor der Kopfzeile, feste Groesse.
                var voice = PeakWindowStyle.CreateSurface(_panel, $"Row{i}_Voice", Color.white, 0);
                voice.type = Image.Type.Simple;
                voice.preserveAspect = true;
                voice.color = TextPrimary;
                NativeUiFactory.Place((RectTransform)voice.transform, Padding, y + 2f, 16f, 16f);
                // Hidden until RefreshVoiceIcon decides the row needs a microphone.
                voice.gameObject.SetActive(false);
                _voiceIcons.Add(voice);

                row.textWrappingMode = TextWrappingModes.NoWrap;
                _rows.Add(row);

                // Trenner fuer die Luecke zwischen Spitze und eigenem Umfeld.
                var sep = PeakWindowStyle.CreateSurface(_panel, $"Row{i}_Separator",
                    new Color(1f, 1f, 1f, 0.16f), 1);
                NativeUiFactory.Place((RectTransform)sep.transform, Padding, y + 9f,
                    contentWidth, 1f);
                sep.gameObject.SetActive(false);
                _separators.Add(sep);

                // Status and adrenaline strips sit 13 units below the row top, under the name
                // line.
                float stripTop = y + Padding + 1f;
                // The bars start right after the name column.
                float barsX = Padding + NameWidth;
                _statusBars.Add(StatusBarStrip.Create(_panel, $"Row{i}_Status",
                    barsX, stripTop, stateWidth, BarHeight));
                _adrenalineBars.Add(HudBar.Create(_panel, $"Row{i}_Adrenaline",
                    barsX + stateWidth + 4f, stripTop, adrenalineWidth, BarHeight));
                // The segment track shares the status strip's x and width but sits on the row's
                // top line.
                _segmentTicks.Add(SegmentTrack.Create(_panel, $"Row{i}_Segments",
                    barsX, y, stateWidth, SegmentHeight, SegmentTrack.Style.Ticks));
                _iconRows.Add(ItemIconRow.Create(_panel, $"Row{i}_Items",
                    32f, y + 21f, IconSize, IconGap, IconsPerRow, 1, PackStart));
                // Every row starts hidden; SetRowActive hides all of its widgets together.
                SetRowActive(i, false);
            }
            // Hidden until Update has decided whether the panel should show.
            _panel.gameObject.SetActive(false);
        }

        void Refresh(RaceInfo race)
        {
            var svc = RaceService.Instance;

            // Vor dem eigentlichen Start kuendigt die Kopfzeile den Beginn an.
            if (svc?.MsUntilStart is long toGo and > 0)
            {
                _headlineLabel.text = Loc.T("race.hud.aboutToStart");
                _headlineLabel.color = Accent;
                _hintLabel.gameObject.SetActive(false);
                RefreshRows(race);
                return;
            }

            switch (race.Status)
            {
                case "loading":
                    _headlineLabel.text = Loc.T("race.hud.waiting");
                    _headlineLabel.color = Accent;
                    break;
                case "countdown":
                    _headlineLabel.text = Loc.T("race.hud.go");
                    _headlineLabel.color = Ahead;
                    break;
                case "finished":
                    _headlineLabel.text = Loc.T("race.hud.finished");
                    _headlineLabel.color = TextMuted;
                    break;
                case "lobby":
                {
                    bool host = svc?.IsHost == true;
                    // Produces, for example, "RACE ABC123   3/8" from the invite code and the
                    // runner and seat counts.
                    _headlineLabel.text = $"RACE {race.InviteCode}   "
                        + $"{race.RunnerCount}/{race.MaxPlayers}";
                    _headlineLabel.color = Accent;
                    // Hint text is only set here; whether it is visible is decided after the
                    // switch.
                    _hintLabel.text = host
                        ? Loc.T("race.hud.hintHost", Plugin.RaceMenuKey.Value)
                        : Loc.T("race.hud.hintGuest", Plugin.RaceMenuKey.Value);
                    break;
                }
                default:
                    // Laeuft eine Restzeit, steht sie in der Kopfzeile.
                    if (svc?.MsUntilEnd is long rest and > 0)
                    {
                        _headlineLabel.text = $"RACE  {race.InviteCode}   "
                            + Loc.T("race.hud.endsIn", Ui.Native.RaceBoardPanel.FormatCountdown(rest));
                        _headlineLabel.color = Behind;
                    }
                    else
                    {
                        _headlineLabel.text = $"RACE  {race.InviteCode}";
                        _headlineLabel.color = Accent;
                    }
                    break;
            }

            // Zuschauerzahl klein und gedimmt hinter der Kopfzeile.
            if (race.SpectatorCount > 0)
                _headlineLabel.text += "   <size=80%><color=#"
                    + ColorUtility.ToHtmlStringRGB(TextMuted) + ">"
                    + Loc.T("board.info.spectators", race.SpectatorCount) + "</color></size>";

            var live = RankedPeak.Live.SpectatorService.Instance;
            // The spectator hint is used only while that service offers, holds or has the world
            // held; a non-null BlockedReason replaces it either way.
            string hint = live != null && (live.Offered || live.Holding || live.WorldHeld)
                ? live.HintText() : null;
            string blocked = live != null ? live.BlockedReason() : null;
            if (blocked != null) hint = blocked;
            if (hint != null)
            {
                // Hinweis des Zuschauerdienstes hat Vorrang.
                _hintLabel.gameObject.SetActive(true);
                _hintLabel.text = hint;
                _hintLabel.color = Accent;
            }
            else
            {
                // Without a spectator hint, the hint only shows in the lobby, where the switch
                // above filled in the host or guest text.
                _hintLabel.gameObject.SetActive(race.Status == "lobby");
                _hintLabel.color = TextMuted;
            }

            RefreshRows(race);
        }

        /// <summary>
        /// Ohne laufendes Rennen (Vorschau): Beispielzeilen mit Leisten,
        /// Icons und Segmenten.
        /// </summary>
        void RefreshPreview()
        {
            // Fixed sample header; the preview always fills all row slots.
            _headlineLabel.text = "RACE ------";
            _headlineLabel.color = Accent;
            _hintLabel.gameObject.SetActive(false);

            for (int i = 0; i < _rows.Count; i++)
            {
                SetRowActive(i, true);
                // Row 0 reads "1. <name> 1   90 %", and each later row loses 9 percent, down to 27
                // % on row 7.
                _rows[i].text = $"{i + 1}. {Loc.T("race.hud.previewName")} {i + 1}"
                    + $"   {90 - i * 9} %";
                _rows[i].color = i == 0 ? Accent : TextPrimary;

                _statusBuffer.Clear();
                // Sample status values: channel 2 at 0.15, every other channel at 0.
                for (int c = 0; c < GhostStateTrack.StatusCount; c++)
                    _statusBuffer.Add(c == 2 ? 0.15f : 0f);
                _statusBars[i].SetActive(true);
                // Sample stamina falls by 0.05 per row, from 0.7 on row 0 to 0.35 on row 7.
                _statusBars[i].Set(0.7f - i * 0.05f, _statusBuffer, 0);

                _adrenalineBars[i].SetActive(true);
                _adrenalineBars[i].Set(0.5f, AfflictionPalette.Adrenaline);
                _adrenalineBars[i].SetCap(0f);

                _segmentTicks[i].SetActive(true);
                _segmentTicks[i].SetRoute(4, null, false);
                // Reached segments count down, max(0, 3 - i): row 0 has 3, and rows 3 and later
                // have none.
                _segmentTicks[i].SetReached(Mathf.Max(0, 3 - i), AfflictionPalette.Stamina, false);

                _iconRows[i].ShowSlots(IconsPerRow);
                for (int slot = 0; slot < IconsPerRow; slot++)
                    _iconRows[i].Set(slot, GhostItemTrack.NoItem, slot == 0);
                // Shows the backpack frame in the pack slot with backpack type 1.
                _iconRows[i].SetBackpack(PackStart, 1);
            }
            // 414 = 78 + 8 * 42, the same height RefreshRows gives to a full set of rows.
            _panel.sizeDelta = new Vector2(PanelWidth, 414f);
        }

        /// <summary>
        /// Scratch list reused for every row and refilled before each Set call.
        /// </summary>
        readonly List<float> _statusBuffer = new List<float>();

        void RefreshRows(RaceInfo race)
        {
            // Nach Platzierung sortieren.
            var sorted = new List<RaceParticipant>(race.Runners);
            sorted.Sort(RaceParticipant.CompareByStanding);

            string me = SteamIdentity.GetSteamId64();
            // Eigenen Fortschritt ggf. verbergen.
            bool hideProgress = RaceProgress.OwnDisplayHidden();

            // Must run before the loop because _window drives which runner each slot shows.
            ChooseWindow(sorted, me);
            EnsureRouteSegments();

            for (int i = 0; i < _rows.Count; i++)
            {
                // Slots past the window are hidden; for active slots, SetRowActive only shows the
                // label and the code below handles the other widgets.
                bool active = i < _window.Count;
                SetRowActive(i, active);
                if (!active) continue;

                int index = _window[i];
                // Gap rows show only the separator line; everything else in the slot is hidden.
                if (index == GapMarker)
                {
                    _rows[i].gameObject.SetActive(false);
                    _separators[i].gameObject.SetActive(true);
                    _statusBars[i].SetActive(false);
                    _adrenalineBars[i].SetActive(false);
                    _segmentTicks[i].SetActive(false);
                    _iconRows[i].ShowSlots(0);
                    _voiceIcons[i].gameObject.SetActive(false);
                    continue;
                }

                _separators[i].gameObject.SetActive(false);
                var p = sorted[index];
                bool isMe = p.SteamId == me;

                // Mit Todesmarke wird der Name kuerzer, damit die Zeile passt.
                _rows[i].text = $"{index + 1}. {ShortName(p.PlayerName, p.Deaths > 0 ? 9 : 12)}"
                    + $"   {DescribeState(p, hideProgress && isMe)}";
                _rows[i].color = isMe ? Accent
                    : p.State == "dnf" ? TextMuted : TextPrimary;

                RefreshBars(i, p);
                RefreshIcons(i, p);
                // No microphone is drawn for the local player or when the race has voice chat off.
                RefreshVoiceIcon(i, p, race.VoiceChat && !isMe);
            }

            // Gap rows count as rows: for example, five shown entries give 78 + 5 * 42 = 288.
            int shown = Mathf.Min(_window.Count, _rows.Count);
            _panel.sizeDelta = new Vector2(PanelWidth, 78f + shown * RowHeight);
        }

        /// <summary>
        /// Waehlt die sichtbaren Zeilen: die Spitze, eine Luecke und das
        /// Umfeld des eigenen Platzes.
        /// </summary>
        void ChooseWindow(List<RaceParticipant> sorted, string mySteamId)
        {
            // Fields of 8 or fewer runners fit completely and are listed in order.
            _window.Clear();

            if (sorted.Count <= MaxRows)
            {
                for (int i = 0; i < sorted.Count; i++) _window.Add(i);
                return;
            }

            // The index is -1 when the local player is not among the runners.
            int me = sorted.FindIndex(p => p.SteamId == mySteamId);
            int leaders = Mathf.Min(LeadersShown, sorted.Count);
            // With 3 leaders, a player at index 0 to 4 already falls inside the first 8 rows, so
            // those rows are shown unchanged.
            if (me < 0 || me < leaders + 2)
            {
                // Noch nicht platziert oder selbst vorn: die ersten Zeilen.
                for (int i = 0; i < MaxRows; i++) _window.Add(i);
                return;
            }

            // 8 - 3 - 1 = 4 slots remain for the player's neighbourhood.
            int afterLeaders = MaxRows - leaders - 1; // eine Zeile Abstand
            // (4 - 1) / 2 = 1 runner above the player. For example, with 20 runners and me at
            // index 10, first = 9, giving the window 0, 1, 2, gap, 9, 10, 11, 12.
            int first = me - (afterLeaders - 1) / 2;
            // The clamp keeps the block past the leaders and inside the list: me at index 19 of 20
            // gives 18, clamped to 16, so the window is 0, 1, 2, gap, 16 to 19.
            first = Mathf.Clamp(first, leaders, sorted.Count - afterLeaders);

            for (int i = 0; i < leaders; i++) _window.Add(i);
            if (first > leaders) _window.Add(GapMarker);
            else afterLeaders++; // Abstand nicht gebraucht, ein Gegner mehr passt noch

            for (int i = first; i < sorted.Count && i < first + afterLeaders; i++)
                _window.Add(i);
        }

        /// <summary>
        /// Segmentzahl der aktuellen Route; -1, solange noch keine gesetzt ist.
        /// </summary>
        int _routeSegments = -1;

        /// <summary>
        /// Reapplies the route to every segment track only when the segment count changes; with no
        /// race timer the count is 0.
        /// </summary>
        void EnsureRouteSegments()
        {
            var t = RankedPeak.Timer.RaceTimer.Instance;
            int segmentCount = t != null
                ? SegmentTrack.SegmentCountFor(t.CurrentLevelIndex, t.CurrentRouteIndex)
                : 0;
            if (segmentCount == _routeSegments) return;

            _routeSegments = segmentCount;
            foreach (var ticks in _segmentTicks)
                ticks.SetRoute(segmentCount, null, t != null && t.CurrentRouteIndex > 0);
        }

        /// <summary>
        /// Activating shows just the label; deactivating hides every widget of the slot and empties
        /// its icon row.
        /// </summary>
        void SetRowActive(int index, bool active)
        {
            _rows[index].gameObject.SetActive(active);
            if (!active)
            {
                _voiceIcons[index].gameObject.SetActive(false);
                _separators[index].gameObject.SetActive(false);
                _statusBars[index].SetActive(false);
                _adrenalineBars[index].SetActive(false);
                _segmentTicks[index].SetActive(false);
                _iconRows[index].ShowSlots(0);
            }
        }

        /// <summary>
        /// Height of each name label, and the width of the shift applied when a microphone is
        /// shown.
        /// </summary>
        const float IconIndent = 20f;

        /// <summary>
        /// Mikro-Symbol am Spieler: stumm, spricht oder still.
        /// </summary>
        void RefreshVoiceIcon(int index, RaceParticipant p, bool wanted)
        {
            // Runs after RefreshRows has activated the slot, so _rows[index] is a shown label.
            var img = _voiceIcons[index];
            var rect = (RectTransform)_rows[index].transform;
            // Same row top as BuildPanel: 66 + index * 42.
            float y = 66f + index * RowHeight;
            if (!wanted)
            {
                // The label is only re-placed when the icon's visibility actually changes, not on
                // every frame.
                if (img.gameObject.activeSelf)
                {
                    img.gameObject.SetActive(false);
                    NativeUiFactory.Place(rect, Padding, y, NameWidth, IconIndent);
                }
                return;
            }

            if (!img.gameObject.activeSelf)
            {
                // The label moves 20 units right and loses 20 units of width to make room for the
                // icon.
                img.gameObject.SetActive(true);
                // Platz fuer das Mikro links schaffen.
                NativeUiFactory.Place(rect, Padding + 20f, y, NameWidth - 20f, IconIndent);
            }

            var voice = RaceVoiceService.Instance;
            bool muted = RaceVoiceService.IsMuted(p.SteamId);
            // The level is 0 when the voice service is missing or reports no level for this
            // player.
            float level = voice != null && voice.TryGetSpeakingLevel(p.SteamId, out float v) ? v : 0f;
            var sprite = muted ? RaceVoiceService.MutedSprite() : RaceVoiceService.SpriteForLevel(level);
            // The sprite is only assigned when it is non-null and differs from the current one.
            if (sprite != null && img.sprite != sprite) img.sprite = sprite;
            // Muted takes precedence; otherwise a level above 0.01 counts as speaking.
            img.color = muted ? Behind : level > 0.01f ? Ahead : TextMuted;
        }

        void RefreshIcons(int index, RaceParticipant p)
        {
            // Nur fuer Laufende gibt es ein Inventar.
            bool known = p.State != "finished"
                && p.State != "dnf";
            if (!known)
            {
                _iconRows[index].ShowSlots(0);
                return;
            }

            // Slot 0 is the hand item, with NoItem when none is held; it is the only slot passed
            // true.
            _iconRows[index].Set(0, (ushort)(p.HandItem ?? GhostItemTrack.NoItem), true);
            for (int b = 0; b < 3; b++)
            {
                // Belt slots 1 to 3 fall back to NoItem when the belt array is null or shorter
                // than three entries.
                ushort id = p.Belt != null && b < p.Belt.Length
                    ? (ushort)p.Belt[b] : GhostItemTrack.NoItem;
                _iconRows[index].Set(1 + b, id, false);
            }
            // Without a backpack only the four hand and belt slots are shown.
            if ((p.BackpackType ?? 0) == 0)
            {
                _iconRows[index].ShowSlots(PackStart);
                return;
            }

            // Rucksack: Rahmen-Icon plus belegte Faecher.
            int bag = Mathf.Clamp(p.BackpackSlots ?? 0, 0, 4);
            _iconRows[index].ShowSlots(PackStart + 1 + bag);
            _iconRows[index].SetBackpack(PackStart, (byte)p.BackpackType.Value);
            for (int slot = 0; slot < bag; slot++)
            {
                ushort id = p.Pack != null && slot < p.Pack.Length
                    ? (ushort)p.Pack[slot] : GhostItemTrack.NoItem;
                _iconRows[index].Set(PackStart + 1 + slot, id, false);
            }
        }

        // Leisten nur bei bekanntem Zustand zeigen; fuer Fertige und
        // Ausgeschiedene bleiben sie aus.
        void RefreshBars(int index, RaceParticipant p)
        {
            // Bars need a running runner with a known Health value; anything else hides the status
            // strip and, below, the segment track.
            bool known = p.State != "finished"
                && p.State != "dnf"
                && p.Health != null;
            _statusBars[index].SetActive(known);
            if (!known) _segmentTicks[index].SetActive(false);

            // Nebenleiste: Zusatzausdauer, gekappt durch Statuskanal 13.
            float capStatus = p.Status != null && p.Status.Length > 13 ? p.Status[13] : 0f;
            // The adrenaline bar appears only when extra stamina or the cap is above 0.001.
            _adrenalineBars[index].SetActive(known
                && (p.ExtraStamina > 0.001f || capStatus > 0.001f));
            if (!known) return;

            _statusBuffer.Clear();
            // The buffer always holds StatusCount entries, padded with 0 when the runner sends
            // fewer.
            for (int i = 0; i < GhostStateTrack.StatusCount; i++)
            {
                if (p.Status != null)
                    _statusBuffer.Add(i < p.Status.Length ? p.Status[i] : 0f);
                else
                    // Altes Format ohne Statusliste: nur der staerkste Kanal, aus der Gesundheit abgeleitet.
                    _statusBuffer.Add(p.TopStatus == i ? Mathf.Clamp01(1f - p.Health!.Value) : 0f);
            }
            // A missing stamina value draws as an empty bar.
            _statusBars[index].Set(p.Stamina ?? 0f, _statusBuffer, p.Flags);

            _adrenalineBars[index].Set(p.ExtraStamina ?? 0f, AfflictionPalette.Adrenaline);
            _adrenalineBars[index].SetCap(capStatus);
            // The segment track is only useful for routes with more than one segment.
            _segmentTicks[index].SetActive(_routeSegments > 1);
            // The reached-segment count is taken from Flags with its low four bits shifted away.
            _segmentTicks[index].SetReached(p.Flags >> 4, AfflictionPalette.Stamina, false);
        }

        /// <summary>
        /// Null or empty names become the localized anonymous label.
        /// </summary>
        static string ShortName(string name, int maxChars = 12)
        {
            if (string.IsNullOrEmpty(name)) return Loc.T("common.anonymous");
            // Overlong names keep maxChars - 1 characters plus an ellipsis, so a 15-character name
            // at limit 12 becomes 11 characters followed by "…".
            return name.Length > maxChars ? name.Substring(0, maxChars - 1) + "…" : name;
        }

        /// <summary>
        /// <paramref name="hideProgress"/> verbirgt nur die Anzeige des Fortschritts.
        /// </summary>
        static string DescribeState(RaceParticipant p, bool hideProgress = false)
        {
            // Arm order matters: a finished runner with a total time shows the time, and one
            // without falls back to the finished label; for running states, being down takes
            // precedence over the hidden-progress text, which takes precedence over the rounded
            // percentage.
            return p.State switch
            {
                "finished" when p.TotalMs is long q => FormatTime(q) + p.DeathTagShort,
                "finished" => Loc.T("state.finished") + p.DeathTagShort,
                "dnf" => Loc.T("state.dnf") + p.DeathTagShort,
                "race_ready" => Loc.T("state.ready"),
                "loading" => Loc.T("state.loading"),
                _ => (p.Down ? "<color=#" + ColorUtility.ToHtmlStringRGB(RankedPeak.Ui.Native.PeakWindowStyle.Danger) + ">" + Loc.T("state.down") + "</color>" : hideProgress ? Loc.T("state.hiddenProgress") : $"{Mathf.RoundToInt(p.Progress * 100f)} %") + p.DeathTagShort,
            };
        }

        /// <summary>
        /// Minutes come from TotalMinutes, so they are not capped at 59: 125,432 ms gives
        /// "02:05.432", and 3,725,000 ms gives "62:05.000".
        /// </summary>
        static string FormatTime(long ms)
        {
            var t = System.TimeSpan.FromMilliseconds(ms);
            return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
        }
    }
}
