/*
 * Shows the after-run card: the result box, run facts, up to seven splits, live-race standings,
 * upload status, daily rank and an optional spectate or main-menu choice, or a compact bar at the
 * bottom when minimized. Update drives everything once Initialize has supplied the timer. Each
 * frame it rebuilds the widget tree if a scene change destroyed it, calls ShowSummary when the
 * timer's finished record has a new Id, and reopens the card if something else closed it. It
 * closes the card on timeout, Escape or the overlay key. Upload, race and duel events only change
 * the status fields, and RefreshDynamicLines copies those fields to the labels each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Localization;
using RankedPeak.Live;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RankedPeak.Ui
{

    // Zusammenfassung nach dem Laufende: Ergebnis, Laufdaten, Zwischenzeiten, im Live-Rennen die
    // Standings, dazu Upload-Status und Tagesrang. Einklappbar in eine kompakte Leiste unten.
    public class RunSummaryPanel : MenuWindow
    {
        /// <summary>
        /// The heights differ by exactly DecisionRowHeight (660 + 66 = 726), so the decision row
        /// fits only when SetTall(true) has grown the frame. The body is the height minus the 72
        /// title bar and 14 more: 574 normally and 640 when tall. The decision row spans 558 to
        /// 624.
        /// </summary>
        private const float WindowWidth = 940f;
        private const float WindowHeight = 660f;
        private const float TitleBarHeight = 72f;
        private const float WindowPadding = 22f;
        private const float BoxPadding = 22f;
        /// <summary>
        /// Update closes the card this many seconds after _hideAtTime is set. ShowSummary and the
        /// reopen path set it. The timeout is ignored while the decision row is visible.
        /// </summary>
        private const float AutoHideSeconds = 90f;

        /// <summary>
        /// Vertical layout inside the body: the head boxes run from y 8 to 208, the splits box from
        /// 216 to 516, the footer labels from 524 to 552 and the decision row from 558.
        /// </summary>
        private const float HeadRowHeight = 200f;
        private const float SplitsBoxY = 216f;
        private const float SplitsBoxHeight = 300f;
        private const float FooterY = 524f;
        private const float DecisionRowHeight = 66f;
        private const float DecisionY = 558f;
        private const float WindowHeightTall = 726f;
        private const float MiniWidth = 520f;
        private const float MiniHeight = 58f;

        /// <summary>
        /// The labels are created once at these counts and are hidden or shown as needed, so any
        /// extra data is never drawn. ShowSummary fills at most five info lines: three fixed lines,
        /// an optional seed line and at most one mode line.
        /// </summary>
        private const int MaxInfoLines = 6;
        private const int MaxSplitLines = 7;
        private const int MaxStandingLines = 7;
        private const float SplitRowHeight = 30f;
        /// <summary>
        /// With standings present, the split column takes 55% of the 852 text width (468.6). The
        /// standings column starts at 22 + 468.6 + 16 = 506.6 and is 0.45 × 852 − 16 = 367.4 wide.
        /// </summary>
        private const float StandingsSplit = 0.55f;

        /// <summary>
        /// TextMeshPro &lt;pos&gt; tab stops. The split rows built in ShowSummary use the same 6%,
        /// 48% and 74% stops, so the header columns line up with them. As a property it calls Loc.T
        /// again each time it is read.
        /// </summary>
        private static string SplitColumns => "#<pos=6%>" + Loc.T("summary.col.segment")
            + "<pos=48%>" + Loc.T("summary.col.total") + "<pos=74%>" + Loc.T("summary.col.time");

        /// <summary>
        /// Filled in BuildPanel and cleared in Update when the canvas has been destroyed, so each
        /// list always holds the labels of the current tree only.
        /// </summary>
        private readonly List<TextMeshProUGUI> _infoLines = new();
        private readonly List<TextMeshProUGUI> _splitLines = new();
        private readonly List<TextMeshProUGUI> _standingLines = new();

        private RaceTimer _timer;
        private RunStorageService _storage;
        private RectTransform _root;
        private RectTransform _windowRoot;     // volles Fenster
        private RectTransform _miniRoot;       // eingeklappte Leiste
        private RectTransform _windowFrame;    // Hoehe wechselt mit SetTall
        private RectTransform _windowShadow;
        private RectTransform _windowBody;

        private RectTransform _decisionRow; // Zuschauen / zum Hauptmenue
        private TextMeshProUGUI _decisionLabel;
        private TextMeshProUGUI _modeLabel;
        private TextMeshProUGUI _resultLabel;
        private TextMeshProUGUI _timeLabel;
        private TextMeshProUGUI _deltaLabel;
        private TextMeshProUGUI _statusLabel;
        private TextMeshProUGUI _rankLabel;
        private TextMeshProUGUI _splitHeaderLabel;
        private TextMeshProUGUI _standingsHeaderLabel;
        private bool _built;
        /// <summary>
        /// Update compares this with the timer record's Id to spot a new run. OnUploadSettled
        /// ignores events for any other run id. Setting it to null forces the same run to be shown
        /// again.
        /// </summary>
        private string _shownRunId;
        private RunRecord _shownRecord;
        private float _hideAtTime;
        /// <summary>
        /// Written by ShowSummary, OnUploadSettled and the duel callback. Only RefreshDynamicLines
        /// copies it onto the status label.
        /// </summary>
        private string _uploadStatusText;
        private Color _uploadStatusColor;
        // The duel's Elo change once it has come; it keeps the status line when the upload settles.
        private (string Text, Color Color)? _duelStatus;
        /// <summary>
        /// Null until FetchDailyRank's callback delivers text. Until then RefreshDynamicLines may
        /// show a loading hint. _rankFetched limits the fetch to once per shown run.
        /// </summary>
        private string _dailyRankText;
        private bool _rankFetched;

        public override bool openOnStart => false;
        public override bool selectOnOpen => false;
        public override bool blocksPlayerInput => false;
        public override bool showCursorWhileOpen => true;

        private GameObject _panelPlaceholder;
        /// <summary>
        /// Before BuildPanel runs, the base class gets the inactive placeholder made in Start
        /// instead of a null object.
        /// </summary>
        public override GameObject panel => _root != null ? _root.gameObject : _panelPlaceholder;

        /// <summary>
        /// Must be called before the panel does anything: Update returns at once while _timer is
        /// null.
        /// </summary>
        public void Initialize(RaceTimer timer, RunStorageService storage)
        {
            _timer = timer;
            _storage = storage;
        }

        public override void Start()
        {
            // Parented under this component and kept inactive, so the panel property has an object
            // to return before the real tree exists.
            _panelPlaceholder = new GameObject("PanelPlaceholder");
            _panelPlaceholder.transform.SetParent(transform, false);
            _panelPlaceholder.SetActive(false);
        }

        private void OnEnable()
        {
            // The events are static, so subscribing only while the component is enabled keeps a
            // disabled panel from being called. OnDisable removes the same two handlers.
            RunUploadService.UploadSettled += OnUploadSettled;
            RaceService.RaceUpdated += OnRaceUpdated;
        }

        private void OnDisable()
        {
            RunUploadService.UploadSettled -= OnUploadSettled;
            RaceService.RaceUpdated -= OnRaceUpdated;
        }

        // Neuer Rennstand -> Standings-Spalte aktualisieren, solange das Panel steht.
        private void OnRaceUpdated(RaceInfo race)
        {
            // Race updates can arrive at any time. The standings are redrawn only when the tree
            // exists, is still alive and is currently active.
            if (_built && _root != null && _root.gameObject.activeSelf)
                RefreshStandings(ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted));
        }

        public override void Update()
        {
            // Initialize has not run yet, so there is no timer to read.
            if (_timer == null)
                return;
            // Ein Szenenwechsel zerstoert das Canvas samt Fensterbaum - totes Handle -> neu bauen.
            if (_built && _root == null)
            {
                // Unity reports a destroyed RectTransform as null while _built is still true.
                // Resetting the flags and clearing the label lists lets BuildPanel make a fresh
                // tree. The null run id makes ShowSummary redraw the same run into it.
                _built = false;
                _shownRunId = null;
                _decisionVisible = false;
                _infoLines.Clear();
                _splitLines.Clear();
                _standingLines.Clear();
            }
            if (!_built)
                BuildPanel();
            RunRecord record = _timer.LastRunRecord;
            // A summary is due only when the config switch is on, the timer is in the Finished
            // state and a record exists.
            var finished = Plugin.ShowRunSummary.Value
                           && _timer.State == TimerState.Finished
                           && record != null;

            // The first frame a new run id appears, the whole card is rebuilt from the record.
            if (finished && _shownRunId != record.Id.ToString())
            {
                ShowSummary(record);
            }
            else if (finished && !_dismissed && !isOpen)
            {
                // Vom Spiel geschlossen (nicht vom Nutzer) -> wieder oeffnen.
                if (!_reopenLogged)
                {
                    // The log line is written once per shown run; ShowSummary resets
                    // _reopenLogged. The card reopens only while _dismissed is false, so a user's
                    // close is respected.
                    _reopenLogged = true;
                    RankedLog.Info("[Summary] Karte wurde vom Spiel geschlossen (MenuWindow.CloseAllWindows) - wird wieder geoeffnet.");
                }
                // A reopen restarts the 90-second timeout.
                _hideAtTime = Time.time + AutoHideSeconds;
                Open();
                NativeUiFactory.EnsureTopMost();
            }

            if (!isOpen)
                return;
            // Closing goes through Dismiss, so once the run stops being finished, the timeout
            // passes with no decision pending, or a key is pressed, the card stays closed until
            // the next run. Otherwise the status, rank and decision lines are refreshed every
            // frame.
            if (!finished || (!_decisionVisible && Time.time >= _hideAtTime)
                          || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.OverlayToggleKey.Value))
                Dismiss();
            else
                RefreshDynamicLines();
        }

        private void BuildPanel()
        {
            // Set first so Update does not call BuildPanel again on later frames.
            _built = true;
            Canvas canvas = NativeUiFactory.GetCanvas();
            var rootObject = new GameObject("RankedPeak_SummaryRoot", typeof(RectTransform));
            rootObject.transform.SetParent(canvas.transform, false);
            _root = (RectTransform)rootObject.transform;
            // Zero offsets with 0..1 anchors make the root cover the whole canvas, so both
            // children can anchor against the full screen.
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            // Vollbild (Fensterstil) ...
            var windowHost = new GameObject("SummaryWindowHost", typeof(RectTransform));
            windowHost.transform.SetParent(_root, false);
            _windowRoot = (RectTransform)windowHost.transform;
            _windowRoot.anchorMin = Vector2.zero;
            _windowRoot.anchorMax = Vector2.one;
            _windowRoot.offsetMin = Vector2.zero;
            _windowRoot.offsetMax = Vector2.zero;
            // Built at the tall height. The _tall = true plus SetTall(false) pair below then
            // shrinks it to 660. That pair is needed because SetTall returns early when the
            // requested height is already set.
            PeakWindowStyle.WindowParts parts = PeakWindowStyle.CreateWindow(
                _windowRoot, "SummaryWindow", WindowWidth, WindowHeightTall, TitleBarHeight,
                Loc.T("summary.title"), Loc.T("summary.subtitle"));
            _windowFrame = parts.Root;
            _windowShadow = parts.Shadow;
            _windowBody = parts.Body;
            // Der Fensterrahmen faengt keine Klicks ab.
            Image panelImage = parts.Root.GetComponent<Image>();
            // With raycastTarget off, clicks on empty parts of the frame go to what lies behind
            // it; the buttons still take their own clicks.
            if (panelImage != null)
                panelImage.raycastTarget = false;
            BuildTitleBarActions(parts.TitleBar);
            RectTransform body = parts.Body;
            // 940 − 2 × 22 = 896. Every box and row below is laid out within this width.
            float innerWidth = WindowWidth - WindowPadding * 2f;
            BuildResultBox(body, innerWidth);
            BuildSplitsBox(body, innerWidth);
            BuildFooter(body, innerWidth);
            BuildDecisionRow(body, innerWidth);

            // ... und die eingeklappte Leiste unten.
            BuildMiniBar();
            _tall = true;
            SetTall(false);
            // The root stays inactive until ShowSummary or the reopen path opens the window.
            _root.gameObject.SetActive(false);
        }

        // Einklappen + X in der Kopfleiste; EXPAND in der kompakten Leiste klappt das Fenster wieder auf.
        private void BuildTitleBarActions(RectTransform titleBar)
        {
            // Pill x positions are in title-bar space: collapse covers 662 to 852 and close covers
            // 864 to 908, inside the 940 width. Collapse only minimizes; close goes through
            // Dismiss.
            Button collapsePill = PeakWindowStyle.CreatePill(titleBar, "BtnCollapse",
                Loc.T("summary.btn.collapse"), 662f, 16f, 190f, 40f, 18f);
            TintOnBar(collapsePill);
            collapsePill.onClick.AddListener(() => SetMinimized(true));

            Button closePill = PeakWindowStyle.CreatePill(titleBar, "BtnClose",
                "X", 864f, 16f, 44f, 40f, 22f);
            TintOnBar(closePill);
            closePill.onClick.AddListener(Dismiss);
        }

        // _dismissed meldet Update, dass das Schliessen gewollt war - dann wird nicht wieder geoeffnet.
        private bool _dismissed;
        /// <summary>
        /// Prevents the "closed by the game" log line from repeating every frame during the reopen
        /// path.
        /// </summary>
        private bool _reopenLogged;
        private void Dismiss()
        {
            // Must be set before Close so that Update's reopen check sees the close as intended.
            // ShowSummary clears it for the next run.
            _dismissed = true;
            Close();
        }

        private void BuildMiniBar()
        {
            // Anchored at the bottom center with its pivot at the bottom edge, so the bar sits 26
            // units above the screen bottom whatever the resolution.
            Image bgImage = PeakWindowStyle.CreateSurface(_root, "SummaryMini",
                new Color(0.05f, 0.06f, 0.08f, 0.9f), 10);
            _miniRoot = (RectTransform)bgImage.transform;
            _miniRoot.anchorMin = new Vector2(0.5f, 0f);
            _miniRoot.anchorMax = new Vector2(0.5f, 0f);
            _miniRoot.pivot = new Vector2(0.5f, 0f);
            _miniRoot.anchoredPosition = new Vector2(0f, 26f);
            _miniRoot.sizeDelta = new Vector2(MiniWidth, MiniHeight);
            _miniLabel = PeakWindowStyle.CreateText(_miniRoot, "MiniText", string.Empty,
                22f, NativeUiFactory.TextPrimary, TextAlignmentOptions.Left);
            // The label covers x 18 to 378. The expand pill starts at 520 − 16 − 132 = 372 and is
            // centered vertically at (58 − 38) / 2 = 10.
            NativeUiFactory.Place((RectTransform)_miniLabel.transform, 18f, 0f, 360f, MiniHeight);

            Button expandPill = PeakWindowStyle.CreatePill(_miniRoot, "BtnExpand", Loc.T("summary.btn.expand"),
                MiniWidth - 16f - 132f, (MiniHeight - 38f) * 0.5f, 132f, 38f, 17f);
            expandPill.onClick.AddListener(() => SetMinimized(false));
            // Starts hidden. Only ApplyMinimizedState decides which of the window and the bar is
            // visible.
            _miniRoot.gameObject.SetActive(false);
        }

        // Pill auf der Kopfleiste: halbtransparentes Weiss statt der eingebauten Pill-Farbe.
        private static void TintOnBar(Button button)
        {
            // Buttons without an Image component keep their default look.
            Image image = button.GetComponent<Image>();
            if (image != null)
                image.color = new Color(1f, 1f, 1f, 0.22f);
        }

        // Der Zustand liegt in der Plugin-Konfiguration und haelt ueber Szenenwechsel.
        private void SetMinimized(bool minimized)
        {
            // Stored in the plugin config rather than in a field. ShowSummary calls
            // ApplyMinimizedState again for each new run, so a collapsed card opens collapsed next
            // time.
            Plugin.SummaryMinimized.Value = minimized;
            ApplyMinimizedState();
        }

        private void ApplyMinimizedState()
        {
            // Shows exactly one of the full window and the compact bar. The null checks allow
            // calls before BuildPanel.
            bool minimized = Plugin.SummaryMinimized.Value;
            if (_windowRoot != null)
                _windowRoot.gameObject.SetActive(!minimized);
            if (_miniRoot != null)
                _miniRoot.gameObject.SetActive(minimized);
        }

        private void BuildResultBox(RectTransform body, float innerWidth)
        {
            // With innerWidth 896: box 519.68, info box 896 − 519.68 − 16 = 360.32, and label
            // width inside the result box 519.68 − 44 = 475.68.
            float boxWidth = innerWidth * 0.58f;
            float infoWidth = innerWidth - boxWidth - 16f;
            float textWidth = boxWidth - BoxPadding * 2f;

            // Links: Modus-Zeile / Ergebnis / Zeit / Vergleich.
            RectTransform box = PeakWindowStyle.CreateBox(
                body, "BoxResult", Loc.T("summary.box.result"), WindowPadding, 8f, boxWidth, HeadRowHeight);
            _modeLabel = PeakWindowStyle.CreateText(box, "Mode", string.Empty, 19f,
                PeakWindowStyle.TextMuted, TextAlignmentOptions.Left, false, 6f);
            NativeUiFactory.Place((RectTransform)_modeLabel.transform,
                BoxPadding, 48f, textWidth, 24f);
            _resultLabel = PeakWindowStyle.CreateText(box, "Result", string.Empty, 30f,
                PeakWindowStyle.Positive, TextAlignmentOptions.Left, false, 5f);
            NativeUiFactory.Place((RectTransform)_resultLabel.transform,
                BoxPadding, TitleBarHeight, textWidth, 38f);
            _timeLabel = PeakWindowStyle.CreateText(box, "Time", "00:00.000", 50f,
                PeakWindowStyle.Heading, TextAlignmentOptions.Left);
            NativeUiFactory.Place((RectTransform)_timeLabel.transform,
                BoxPadding, 110f, textWidth, 56f);
            _deltaLabel = PeakWindowStyle.CreateText(box, "Delta", string.Empty, 20f,
                PeakWindowStyle.TextMuted, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)_deltaLabel.transform,
                BoxPadding, 166f, textWidth, 26f);

            // Rechts: die Fakten (eigene Box, keine Nachbar-Frames).
            RectTransform info = PeakWindowStyle.CreateBox(body, "BoxRun", Loc.T("summary.box.run"),
                WindowPadding + boxWidth + 16f, 8f, infoWidth, HeadRowHeight);
            // Info lines start at y 46 and step 21 while each is 24 tall, so neighbors overlap by
            // 3. The sixth line ends at 46 + 5 × 21 + 24 = 175, inside the 200-high box. Because
            // wrapping is off, long lines stay on one row.
            float infoY = BoxPadding + 24f;
            for (int i = 0; i < MaxInfoLines; i++)
            {
                TextMeshProUGUI line = PeakWindowStyle.CreateText(
                    info, $"Info{i}", string.Empty, 19f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
                NativeUiFactory.Place((RectTransform)line.transform,
                    BoxPadding, infoY, infoWidth - BoxPadding * 2f, 24f);
                line.textWrappingMode = TextWrappingModes.NoWrap;
                line.gameObject.SetActive(false);
                _infoLines.Add(line);
                infoY += 21f;
            }
        }

        // Splits links, im Live-Rennen rechts daneben die Standings-Spalte.
        private void BuildSplitsBox(RectTransform body, float innerWidth)
        {
            // Seven rows at 86 + i × 30 end at 296, just inside the 300-high box.
            RectTransform box = PeakWindowStyle.CreateBox(
                body, "BoxSplits", Loc.T("summary.box.splits"), WindowPadding, SplitsBoxY, innerWidth, SplitsBoxHeight);
            float textWidth = innerWidth - BoxPadding * 2f;

            _splitHeaderLabel = PeakWindowStyle.CreateText(box, "SplitHeader", SplitColumns,
                19f, PeakWindowStyle.Heading, TextAlignmentOptions.Left, false, 3f);
            NativeUiFactory.Place((RectTransform)_splitHeaderLabel.transform,
                BoxPadding, 50f, textWidth, 26f);
            PeakWindowStyle.CreateSeparator(box, "SplitSeparator",
                BoxPadding, 78f, textWidth);

            for (int i = 0; i < MaxSplitLines; i++)
            {
                TextMeshProUGUI line = PeakWindowStyle.CreateText(
                    box, $"Split{i}", string.Empty, 22f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
                NativeUiFactory.Place((RectTransform)line.transform,
                    BoxPadding, 86f + i * SplitRowHeight, textWidth, SplitRowHeight);
                line.gameObject.SetActive(false);
                _splitLines.Add(line);
            }

            // Standings-Spalte: gleiche Zeilen wie die Splits, nach rechts geschoben, schmaler.
            float standingsX = BoxPadding + textWidth * StandingsSplit + 16f;
            // The width here equals the remainder after the 55% split column and the 16 gap. The
            // standings labels share the split rows' y positions, so both columns line up row by
            // row.
            float standingsWidth = textWidth * 0.45f - 16f;
            _standingsHeaderLabel = PeakWindowStyle.CreateText(box, "StandingsHeader",
                "#<pos=18%>" + Loc.T("summary.col.player") + "<pos=68%>" + Loc.T("summary.col.time"), 19f, PeakWindowStyle.Heading,
                TextAlignmentOptions.Left, false, 3f);
            NativeUiFactory.Place((RectTransform)_standingsHeaderLabel.transform,
                standingsX, 50f, standingsWidth, 26f);
            // RefreshStandings turns the header and rows on only when the shown run has race
            // standings.
            _standingsHeaderLabel.gameObject.SetActive(false); // nur im Live-Rennen
            for (int i = 0; i < MaxStandingLines; i++)
            {
                TextMeshProUGUI line = PeakWindowStyle.CreateText(
                    box, $"Standing{i}", string.Empty, 21f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
                NativeUiFactory.Place((RectTransform)line.transform,
                    standingsX, 86f + i * SplitRowHeight, standingsWidth, SplitRowHeight);
                line.gameObject.SetActive(false);
                _standingLines.Add(line);
            }
        }

        // Upload-Status links, Tagesrang rechts.
        private void BuildFooter(RectTransform body, float innerWidth)
        {
            // The footer is split 60/40 across 896: the status covers 537.6 on the left and the
            // right-aligned rank label covers the remaining 358.4.
            _statusLabel = PeakWindowStyle.CreateText(body, "UploadStatus", string.Empty,
                21f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Place((RectTransform)_statusLabel.transform,
                WindowPadding, FooterY, innerWidth * 0.6f, 28f);
            _rankLabel = PeakWindowStyle.CreateText(body, "DailyRank", string.Empty,
                21f, PeakWindowStyle.Heading, TextAlignmentOptions.Right);
            NativeUiFactory.Place((RectTransform)_rankLabel.transform,
                WindowPadding + innerWidth * 0.6f, FooterY, innerWidth * 0.4f, 28f);
        }

        // Entscheidungszeile (Zuschauen / zum Hauptmenue): nur sichtbar, solange eine Wahl ansteht;
        // das Fenster waechst dann von 660 auf 726.
        private bool _decisionVisible;
        /// <summary>
        /// Mirrors the height last applied to the frame, so SetTall can skip calls that change
        /// nothing.
        /// </summary>
        private bool _tall;
        private TextMeshProUGUI _miniLabel;
        private Button _watchButton;
        private TextMeshProUGUI _watchLabel;
        private Button _airportButton;

        private void BuildDecisionRow(RectTransform body, float innerWidth)
        {
            var rowObject = new GameObject("DecisionRow", typeof(RectTransform));
            rowObject.transform.SetParent(body, false);
            _decisionRow = (RectTransform)rowObject.transform;
            // The row is placed at y 558 in the body. Only the 640 body of the tall window
            // contains it.
            NativeUiFactory.Place(_decisionRow, WindowPadding, DecisionY, innerWidth, DecisionRowHeight);
            _decisionLabel = PeakWindowStyle.CreateText(_decisionRow, "DecisionHint", string.Empty,
                21f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place((RectTransform)_decisionLabel.transform,
                0f, 12f, innerWidth * 0.42f, 34f);
            // Both pills are right-aligned: the main-menu pill covers 646 to 896 and the watch
            // pill 382 to 632. The 42% hint label (376.3 wide) ends before the watch pill.
            _watchButton = PeakWindowStyle.CreatePill(_decisionRow, "BtnWatch", Loc.T("spectate.btn.watch"),
                innerWidth - 250f - 14f - 250f, 6f,
                250f, 46f, 18f);
            PeakWindowStyle.SetPillSelected(_watchButton, true, PeakWindowStyle.PillAccent);
            // Kept so that RefreshDecisionRow can relabel the watch pill between watching and the
            // final standings.
            _watchLabel = _watchButton.GetComponentInChildren<TextMeshProUGUI>();
            _watchButton.onClick.AddListener(OnWatchClicked);
            _airportButton = PeakWindowStyle.CreatePill(_decisionRow, "BtnAirport",
                Loc.T("spectate.btn.toMenu"), innerWidth - 250f,
                6f, 250f, 46f, 18f);
            PeakWindowStyle.SetPillSelected(_airportButton, false);
            _airportButton.onClick.AddListener(OnAirportClicked);
            _decisionRow.gameObject.SetActive(false);
        }

        private void OnWatchClicked()
        {
            // Without a SpectatorService the click does nothing and the card stays open.
            var spectator = SpectatorService.Instance;
            if (spectator == null)
                return;
            // The card is dismissed before the spectator or race window takes over, so Update does
            // not reopen it.
            Dismiss();
            // Angebotenes Zuschauen sofort starten, sonst das Renn-Fenster oeffnen.
            if (spectator.Offered)
                spectator.Begin();
            else
                CustomRunModal.OpenRace();
        }

        private void OnAirportClicked()
        {
            // Dismissed first in every case, including when leaving the game throws below.
            Dismiss();
            var spectator = SpectatorService.Instance;
            // Laufendes oder angebotenes Zuschauen: der SpectatorService verlaesst die Welt selbst.
            if (spectator != null && (spectator.Holding || spectator.WorldHeld || spectator.Offered))
            {
                // Any held, offered or running spectate hands the exit to the SpectatorService,
                // and the race and scene handling below is skipped.
                spectator.LeaveToMainMenu("Knopf auf dem Bericht");
                return;
            }
            RaceService.Instance?.DismissFinishedRace();
            // Nur aus einem Level heraus zurueck ins Hauptmenue.
            if (SceneManager.GetActiveScene().name.StartsWith("Level_"))
            {
                // Outside a scene whose name starts with "Level_" only the finished race is
                // dismissed. A failure to leave is logged and not rethrown, so the click handler
                // itself never throws.
                try
                {
                    RankedLog.Info("[Summary] Rennen vorbei - zurueck ins Hauptmenue.");
                    Player.LeaveCurrentGame();
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Summary] Rueckweg ins Hauptmenue fehlgeschlagen: {ex.Message}");
                }
            }
        }

        private void SetTall(bool tall)
        {
            // Also returns while the frame is missing, so calls before BuildPanel are ignored.
            if (_tall == tall || _windowFrame == null)
                return;
            _tall = tall;
            float height = tall ? WindowHeightTall : WindowHeight;
            _windowFrame.sizeDelta = new Vector2(WindowWidth, height);
            // The shadow is 18 larger each way than the frame, and the body keeps the frame height
            // minus 86 (title bar 72 plus 14).
            if (_windowShadow != null)
                _windowShadow.sizeDelta = new Vector2(WindowWidth + 18f, height + 18f);
            if (_windowBody != null)
                _windowBody.sizeDelta = new Vector2(WindowWidth, height - TitleBarHeight - 14f);
        }

        private static string ModeName(GameMode mode)
        {
            switch (mode)
            {
                case GameMode.StaticDaily:
                    return Loc.T("mode.staticDaily");
                case GameMode.RankedDuel:
                    return Loc.T("mode.rankedDuel");
                case GameMode.Speedrun:
                    return Loc.T("mode.speedrun");
                case GameMode.GhostTraining:
                    return Loc.T("mode.ghostTraining");
                case GameMode.LiveRace:
                    return Loc.T("mode.liveRace");
                default:
                    // Modes without a key fall back to the upper-cased enum name, for example
                    // Vanilla gives "VANILLA".
                    return mode.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Bundles the mode line, the headline and its color so that ShowSummary can fill both the
        /// result box and the compact bar from one call.
        /// </summary>
        private readonly struct Verdict
        {
            public readonly string ModeName;
            public readonly string Headline;
            public readonly Color HeadlineColor;

            public Verdict(string modeName, string headline, Color headlineColor)
            {
                ModeName = modeName;
                Headline = headline;
                HeadlineColor = headlineColor;
            }
        }

        private static Verdict BuildVerdict(RunRecord record, RaceInfo race)
        {
            // The order matters: Died and every other non-Completed result are decided before any
            // race or duel logic, so an aborted race run never shows a placement.
            string mode = ModeName(record.Mode);
            if (record.Result == RunResult.Died)
                return new Verdict(mode, Loc.T("verdict.died"), PeakWindowStyle.Danger);
            if (record.Result != RunResult.Completed)
                return new Verdict(mode, Loc.T("verdict.aborted"), PeakWindowStyle.Danger);
            // Live-Rennen: die Platzierung aus den Standings entscheidet.
            if (race != null)
            {
                // The own participant is matched by Steam ID. If none is found, the rank is null
                // and Placement falls back to the plain "finished" headline.
                RaceParticipant self = race.Participants.Find(
                    p => p.SteamId == SteamIdentity.GetSteamId64());
                return Placement(mode, self?.Rank);
            }
            // Duell: Sieg = schneller als der Gegner-Run, ehe der Server antwortet.
            if (record.Mode == GameMode.RankedDuel)
            {
                // The win is judged locally from the ghost's total. With no ghost or a
                // non-positive total it counts as won. A tie counts as lost: 61000 ms against
                // 61000 ms is not strictly faster.
                var ghost = GhostPlaybackService.Instance;
                if (ghost == null || ghost.CurrentGhostTotalMs <= 0
                    || record.TotalMs < ghost.CurrentGhostTotalMs)
                    return new Verdict(mode, Loc.T("verdict.won"), PeakWindowStyle.Gold);
                return new Verdict(mode, Loc.T("verdict.lost"), PeakWindowStyle.Danger);
            }
            return new Verdict(mode, Loc.T("verdict.finished"), PeakWindowStyle.Positive);
        }

        // Platzierungs-Farben: Gold/Silber/Bronze.
        private static Verdict Placement(string mode, int? rank)
        {
            // Ranks 1 to 3 get gold, silver and bronze. Rank 4 becomes the placeN text with 4 in
            // positive color, and a null rank gives "finished".
            if (rank == 1)
                return new Verdict(mode, Loc.T("verdict.won"), PeakWindowStyle.Gold);
            if (rank == 2)
                return new Verdict(mode, Loc.T("verdict.place2"), PeakWindowStyle.Silver);
            if (rank == 3)
                return new Verdict(mode, Loc.T("verdict.place3"), PeakWindowStyle.Bronze);
            return rank.HasValue
                ? new Verdict(mode, Loc.T("verdict.placeN", rank), PeakWindowStyle.Positive)
                : new Verdict(mode, Loc.T("verdict.finished"), PeakWindowStyle.Positive);
        }

        // Fuer die dunkle Leiste: Saettigung begrenzen, Helligkeit mindestens 0.85.
        private static Color OnDark(Color color)
        {
            // Hue is kept, saturation is capped at 0.72 and value is raised to at least 0.85. A
            // dark red with S 0.9 and V 0.5 becomes S 0.72 and V 0.85, readable on the near-black
            // bar.
            Color.RGBToHSV(color, out float hue, out float saturation, out float value);
            return Color.HSVToRGB(hue, Mathf.Min(saturation, 0.72f), Mathf.Max(value, 0.85f));
        }

        // Nur Laeufe im Live-Rennen-Modus gehoeren zu einem Rennen.
        private static RaceInfo RaceFor(RunRecord record)
        {
            // Non-race runs and a missing RaceService give null. A current race wins over the last
            // finished one.
            if (record == null || record.Mode != GameMode.LiveRace)
                return null;
            RaceService service = RaceService.Instance;
            return service?.CurrentRace ?? service?.LastFinishedRace;
        }

        private void ShowSummary(RunRecord record)
        {
            // Resets all per-run state: the timeout, the dismiss and log flags, the daily rank and
            // the duel status. Values left over from the previous run would otherwise carry into
            // this card.
            _shownRunId = record.Id.ToString();
            _shownRecord = record;
            _hideAtTime = Time.time + AutoHideSeconds;
            _dismissed = false;
            _reopenLogged = false;
            _dailyRankText = null;
            _rankFetched = false;
            bool rankedUpload = RunUploadService.IsBoardEligible(record.Mode);
            // The initial status: the vanilla text for Vanilla, "sending" for board-eligible
            // modes, and the practice text otherwise. OnUploadSettled or the duel callback
            // replaces it later.
            _uploadStatusText = Loc.T(record.Mode == GameMode.Vanilla ? "summary.upload.vanilla"
                : rankedUpload ? "summary.upload.sending" : "summary.upload.practice");
            _uploadStatusColor = PeakWindowStyle.TextMuted;
            _duelStatus = null;

            _timeLabel.text = FormatTime(record.TotalMs);
            // Revives are appended in danger color at 45% size after the time, inside the same
            // label.
            if (record.Deaths > 0) // Tode als Hinweis an die Endzeit haengen
                _timeLabel.text += " <size=45%><color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger)
                                   + ">" + Loc.T("summary.revived", record.Deaths) + "</color></size>";
            // Cleared before AddModeInfo, so a path that sets no comparison, such as a duel
            // without a ghost, leaves the delta line empty.
            SetDelta(string.Empty, PeakWindowStyle.TextMuted);
            // Asks the upload service to send now, so the upload status can settle while the card
            // is still showing.
            RunUploadService.Instance?.TriggerImmediateFlush();

            RaceInfo race = RaceFor(record);
            Verdict verdict = BuildVerdict(record, race);
            _modeLabel.text = verdict.ModeName;
            SetResult(verdict.Headline, verdict.HeadlineColor);
            // Kompakte Leiste: Modus, Ergebnis in aufgehellter Ergebnisfarbe, Zeit.
            string verdictHex = ColorUtility.ToHtmlStringRGB(OnDark(verdict.HeadlineColor));
            // The compact bar repeats mode, headline and time. The headline color is passed
            // through OnDark so it stays readable on the dark bar.
            _miniLabel.text = verdict.ModeName + "   <color=#" + verdictHex + ">"
                + verdict.Headline + "</color>   " + FormatTime(record.TotalMs);

            var info = new List<(string Line, Color Color)>
            {
                (Loc.T("summary.info.map", record.MapName, MapCatalog.ToDisplaySignature(record.BiomeId)), PeakWindowStyle.TextPrimary),
                (Loc.T("summary.info.ascent", record.AscentLevel, record.GameVersion), PeakWindowStyle.TextPrimary),
                (Loc.T("summary.info.route", RunConfigService.GetRouteName(record.RouteIndex, record.LevelIndex))
                    + (string.IsNullOrEmpty(record.RouteBiomeName) ? string.Empty : " (" + record.RouteBiomeName + ")"),
                 PeakWindowStyle.TextPrimary)
            };
            // A negative seed means none was set, and no seed line is added.
            if (record.Seed >= 0) // nur bei gesetztem Seed
                info.Add((Loc.T("summary.info.seed", record.Seed), PeakWindowStyle.TextPrimary));
            AddModeInfo(record, race, info);

            // Surplus labels are hidden rather than cleared, so their old text is never visible.
            for (int i = 0; i < _infoLines.Count; i++)
            {
                bool visible = i < info.Count;
                _infoLines[i].gameObject.SetActive(visible);
                if (visible)
                {
                    _infoLines[i].text = info[i].Line;
                    _infoLines[i].color = info[i].Color;
                }
            }

            // Each segment time is this split's elapsed time minus the previous one, starting from
            // 0. Splits at 65000 and 140500 ms make row 2 read total 02:20.500 and segment
            // 01:15.500.
            int splitCount = Math.Min(record.Splits.Count, MaxSplitLines);
            string mutedHex = ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted);
            for (int i = 0; i < _splitLines.Count; i++)
            {
                bool visible = i < splitCount;
                _splitLines[i].gameObject.SetActive(visible);
                if (visible)
                {
                    SplitRecord split = record.Splits[i];
                    long previousMs = i > 0 ? record.Splits[i - 1].ElapsedMs : 0;
                    _splitLines[i].text = $"<color=#{mutedHex}>{i + 1}</color><pos=6%>{split.SegmentName}"
                        + "<pos=48%>" + FormatTime(split.ElapsedMs)
                        + "<pos=74%><color=#" + mutedHex + ">" + FormatTime(split.ElapsedMs - previousMs) + "</color>";
                }
            }

            // The order is fixed: standings and minimized state are set before Open, and
            // RefreshDynamicLines fills the status, rank and decision row in the same frame the
            // card appears.
            RefreshStandings(mutedHex);
            ApplyMinimizedState();
            Open();
            NativeUiFactory.EnsureTopMost();
            RefreshDynamicLines();
            RankedLog.Info($"[Summary] Run-Summary angezeigt (Run {_shownRunId}, {record.Result}, {record.TotalMs} ms).");
        }

        // Modus-eigene Infozeilen und Vergleich.
        private void AddModeInfo(RunRecord record, RaceInfo race, List<(string Line, Color Color)> info)
        {
            // A live race adds its invite and runner line, compares against the winner and skips
            // all ghost handling.
            if (race != null)
            {
                info.Add((Loc.T("summary.info.race", race.InviteCode, race.RunnerCount), PeakWindowStyle.TextPrimary));
                SetRaceComparison(record, race);
                return;
            }
            GhostPlaybackService ghost = GhostPlaybackService.Instance;
            // A ghost counts only when it is external, active and has a positive total. Otherwise
            // duels show no opponent line and ghost training falls back to the personal best.
            bool haveGhost = ghost != null && ghost.IsExternalGhostActive && ghost.CurrentGhostTotalMs > 0;
            if (record.Mode == GameMode.RankedDuel)
            {
                if (haveGhost)
                {
                    info.Add((Loc.T("summary.info.opponent",
                        Truncate(ghost.CurrentGhostPlayerName, 14), ghost.CurrentGhostElo), PeakWindowStyle.TextPrimary));
                    // Vergleich der Gesamtzeit mit dem Gegner
                    SetComparison(Loc.T("summary.cmp.opponent"), ghost.CurrentGhostTotalMs, record.TotalMs);
                }
                // The duel result is submitted even without a ghost. The callback replaces the
                // upload status line with the Elo change, which stays there.
                DuelService.Instance?.SubmitDuelResult(record, result =>
                {
                    // A negative Delta already carries its own minus when formatted. Only zero and
                    // positive values get a "+", so zero shows "+0".
                    string sign = result.Delta >= 0 ? "+" : string.Empty;
                    _uploadStatusText = Loc.T("summary.duel.result",
                        Loc.T(result.Won ? "summary.duel.won" : "summary.duel.lost"),
                        result.OldElo, result.NewElo, sign + result.Delta);
                    _uploadStatusColor = result.Won ? PeakWindowStyle.Positive : PeakWindowStyle.Danger;
                    // Stored so that a later OnUploadSettled puts the Elo line back over its own
                    // status text.
                    _duelStatus = (_uploadStatusText, _uploadStatusColor);
                    RefreshDynamicLines();
                });
            }
            else if (record.Mode == GameMode.GhostTraining && haveGhost)
            {
                // Ghost names are cut at 22 characters, duel opponents at 14.
                info.Add((Loc.T("summary.info.ghost", Truncate(ghost.CurrentGhostPlayerName, 22)), PeakWindowStyle.TextPrimary));
                SetComparison(Loc.T("summary.cmp.ghost"), ghost.CurrentGhostTotalMs, record.TotalMs);
            }
            else
            {
                SetPersonalBestComparison(record);
            }
        }

        private void SetComparison(string opponentLabel, long opponentMs, long ownMs)
        {
            // A negative delta means faster than the opponent and shows in positive color. Own
            // 95000 against 97500 ms gives −2500, "−2.500 s". A tie also counts as positive.
            long delta = ownMs - opponentMs;
            SetDelta(opponentLabel + " " + FormatTime(opponentMs) + "   " + FormatDelta(delta),
                delta <= 0 ? PeakWindowStyle.Positive : PeakWindowStyle.Danger);
        }

        // Live-Rennen: Vergleich mit dem Sieger, sonst mit der persoenlichen Bestzeit.
        private void SetRaceComparison(RunRecord record, RaceInfo race)
        {
            // Only a rank-1 runner with a recorded time counts as the winner. If there is none, or
            // the winner is the local player, the personal-best comparison is used instead.
            RaceParticipant leader = race.Participants.Find(p => p.Rank == 1 && p.TotalMs.HasValue);
            if (leader == null || leader.SteamId == SteamIdentity.GetSteamId64())
            {
                SetPersonalBestComparison(record);
                return;
            }
            SetComparison(Loc.T("summary.cmp.winner", Truncate(leader.PlayerName, 14)),
                leader.TotalMs.Value, record.TotalMs);
        }

        private void SetPersonalBestComparison(RunRecord record)
        {
            // Runs that were not completed have no personal-best comparison, and the delta line is
            // left empty.
            if (record.Result != RunResult.Completed)
            {
                SetDelta(string.Empty, PeakWindowStyle.TextMuted);
            }
            else if (_timer.LastRunWasPersonalBest)
            {
                SetDelta(Loc.T("summary.newPb"), PeakWindowStyle.Positive);
            }
            else
            {
                // Both values come from the timer. A delta of zero or below shows in positive
                // color, a slower run in muted color.
                long delta = _timer.LastRunDeltaToPbMs;
                SetDelta(Loc.T("summary.cmp.pb", FormatDelta(delta)),
                    delta <= 0 ? PeakWindowStyle.Positive : PeakWindowStyle.TextMuted);
            }
        }

        // Mit Standings wird die Split-Spalte schmaler, ohne stehen die Splits breit.
        private void RefreshStandings(string mutedHex)
        {
            // The race is resolved from the shown record, not from whatever race is current. The
            // width of the split column is reset on every call, so it recovers the full 852 once
            // standings disappear.
            RaceInfo race = ShownRace();
            bool haveStandings = race != null && race.Participants.Count > 0;
            _standingsHeaderLabel.gameObject.SetActive(haveStandings);
            float textWidth = WindowWidth - WindowPadding * 2f - BoxPadding * 2f;
            float splitWidth = haveStandings
                ? textWidth * StandingsSplit
                : textWidth;
            foreach (TextMeshProUGUI label in _splitLines)
            {
                RectTransform rect = (RectTransform)label.transform;
                rect.sizeDelta = new Vector2(splitWidth, rect.sizeDelta.y);
            }
            if (_splitHeaderLabel != null)
            {
                RectTransform rect = (RectTransform)_splitHeaderLabel.transform;
                rect.sizeDelta = new Vector2(splitWidth, rect.sizeDelta.y);
            }
            if (!haveStandings)
            {
                foreach (TextMeshProUGUI label in _standingLines)
                    label.gameObject.SetActive(false);
                return;
            }
            // The sort runs on a copy, so the race's own Runners list keeps its order. The check
            // above tests Participants, while the rows list Runners.
            var ranked = new List<RaceParticipant>(race.Runners); // Kopie, nach Stand sortiert
            ranked.Sort(CompareStandings);
            string mySteam = SteamIdentity.GetSteamId64();
            for (int i = 0; i < _standingLines.Count; i++)
            {
                bool visible = i < ranked.Count;
                _standingLines[i].gameObject.SetActive(visible);
                if (!visible)
                    continue;
                RaceParticipant runner = ranked[i];
                string rank = runner.Rank.HasValue ? $"#{runner.Rank.Value}" : "-";
                // Finished runners show their time, or the finished text if none was recorded. DNF
                // runners show the dnf text. Both get the death tag. Anyone else shows rounded
                // progress, for example 0.437 gives "44 %".
                string time = runner.State == "finished"
                    ? (runner.TotalMs.HasValue ? FormatTime(runner.TotalMs.Value) : Loc.T("state.finished")) + runner.DeathTag
                    : runner.State == "dnf"
                        ? Loc.T("state.dnf") + runner.DeathTag // Tote nicht als 0:00 zeigen
                        : $"{Mathf.RoundToInt(runner.Progress * 100f)} %";
                _standingLines[i].text = $"<color=#{mutedHex}>{rank}</color>"
                    + $"<pos=18%>{runner.PlayerName}" + $"<pos=68%>{time}";
                // The local player's row is tinted with the pill color and DNF rows are muted, so
                // the player is easy to find among up to seven rows.
                _standingLines[i].color = runner.SteamId == mySteam ? PeakWindowStyle.Pill
                    : runner.State == "dnf" ? PeakWindowStyle.TextMuted : PeakWindowStyle.TextPrimary;
            }
        }

        // Die Tabelle gehoert zum gezeigten Lauf, nicht zum gerade aktuellen Zustand.
        private RaceInfo ShownRace() => RaceFor(_shownRecord);

        // Sortierung nach Stand, wie in der Rennliste.
        private static int CompareStandings(RaceParticipant a, RaceParticipant b)
            => RaceParticipant.CompareByStanding(a, b);

        private void SetResult(string text, Color color)
        {
            _resultLabel.text = text;
            _resultLabel.color = color;
        }

        private void SetDelta(string text, Color color)
        {
            _deltaLabel.text = text;
            _deltaLabel.color = color;
        }

        private void RefreshDynamicLines()
        {
            // Runs every frame while open, so the status fields changed by the events and the duel
            // callback appear without any direct label access there.
            _statusLabel.text = _uploadStatusText;
            _statusLabel.color = _uploadStatusColor;
            // Tagesrang: bis die Antwort da ist, Ladehinweis fuer gewertete Ziel-Laeufe.
            string rankText = _dailyRankText;
            // This reads the timer's latest record rather than _shownRecord. The loading hint is
            // shown only for completed, board-eligible runs, until FetchDailyRank stores its text.
            if (rankText == null && _timer.LastRunRecord != null
                && _timer.LastRunRecord.Result == RunResult.Completed
                && RunUploadService.IsBoardEligible(_timer.LastRunRecord.Mode))
            {
                rankText = Loc.T("rank.loading");
            }
            _rankLabel.text = rankText ?? string.Empty;
            RefreshDecisionRow();
        }

        // Zeigt die Entscheidungszeile, solange Zuschauen angeboten wird, die Welt gehalten wird
        // oder das Rennen im Level vorbei ist.
        private void RefreshDecisionRow()
        {
            // A pending decision needs a SpectatorService that is not actively watching, plus an
            // offer, a held world or a finished race. The race counts only when the player is not
            // a spectator and the scene name starts with "Level_".
            var spectator = SpectatorService.Instance;
            bool watching = spectator != null && spectator.Active;
            var raceService = RaceService.Instance;
            bool raceEnded = raceService != null && raceService.RaceIsOver && !raceService.IsSpectator
                             && SceneManager.GetActiveScene().name.StartsWith("Level_");
            bool decisionPending = spectator != null && !watching && (spectator.Offered || spectator.WorldHeld || raceEnded);
            // The row and the window height change only when the pending state flips, so the
            // layout is not touched every frame.
            if (decisionPending != _decisionVisible)
            {
                _decisionVisible = decisionPending;
                _decisionRow.gameObject.SetActive(decisionPending);
                SetTall(decisionPending);
            }
            if (!decisionPending)
                return;
            // Rennen vorbei, nichts angeboten: Hinweis und Endstand-Knopf.
            if (raceEnded && !spectator.Offered && !spectator.WorldHeld)
            {
                // A finished race with nothing offered or held shows the race-over hint and
                // relabels the watch pill to the final standings; OnWatchClicked then opens the
                // race window.
                _decisionLabel.text = Loc.T("summary.end.raceOver");
                _watchButton.gameObject.SetActive(true);
                if (_watchLabel != null)
                    _watchLabel.text = Loc.T("board.status.final");
                return;
            }
            // Gesperrtes Zuschauen: Knopf ausblenden und den Grund zeigen.
            string blocked = spectator.BlockedReason();
            // A non-null reason from BlockedReason hides the watch pill and shows that reason in
            // its place.
            _watchButton.gameObject.SetActive(blocked == null);
            if (blocked != null)
            {
                _decisionLabel.text = blocked;
                return;
            }
            // While anyone is still climbing, the hint shows the count and the pill offers
            // watching. At zero it switches to the done text and the final standings.
            int climbing = SpectatorService.StillClimbing();
            _decisionLabel.text = climbing > 0
                ? Loc.T("summary.end.open", climbing) : Loc.T("summary.end.done");
            if (_watchLabel != null)
                _watchLabel.text = climbing > 0
                    ? Loc.T("spectate.btn.watch") : Loc.T("board.status.final");
        }

        private void OnUploadSettled(string runId, string status)
        {
            // Settles for earlier runs are ignored, so a late answer cannot overwrite the current
            // card.
            if (runId != _shownRunId)
                return;
            // Any status not listed, including "rejected", shows the rejected text in danger
            // color.
            switch (status)
            {
                case "personal_best":
                    _uploadStatusText = Loc.T("summary.upload.pb");
                    _uploadStatusColor = PeakWindowStyle.Positive;
                    break;
                case "ok":
                    _uploadStatusText = Loc.T("summary.upload.ok");
                    _uploadStatusColor = PeakWindowStyle.Positive;
                    break;
                case "duplicate":
                    _uploadStatusText = Loc.T("summary.upload.duplicate");
                    _uploadStatusColor = PeakWindowStyle.TextMuted;
                    break;
                case "under_review":
                    _uploadStatusText = Loc.T("summary.upload.review");
                    _uploadStatusColor = PeakWindowStyle.Gold;
                    break;
                case "flagged":
                    _uploadStatusText = Loc.T("summary.upload.flagged");
                    _uploadStatusColor = PeakWindowStyle.Danger;
                    break;
                default:
                    _uploadStatusText = Loc.T("summary.upload.rejected");
                    _uploadStatusColor = PeakWindowStyle.Danger;
                    break;
            }
            // Once the duel result has arrived, its Elo line wins over whatever upload status came
            // in.
            if (_duelStatus != null)
                (_uploadStatusText, _uploadStatusColor) = _duelStatus.Value;
            // Only the literal statuses flagged, under_review and rejected skip the rank fetch.
            // Any other unlisted string shows the rejected text but still starts the fetch. The
            // fetch also needs the latest record to be completed.
            if (status != "flagged" && status != "under_review" && status != "rejected"
                && _timer.LastRunRecord != null && _timer.LastRunRecord.Result == RunResult.Completed)
            {
                StartCoroutine(FetchDailyRank(runId));
            }
        }

        private IEnumerator FetchDailyRank(string runId)
        {
            // The flag allows one fetch per shown run, however many settle events arrive.
            // ShowSummary clears it.
            if (_rankFetched)
                yield break;
            _rankFetched = true;
            RunRecord record = _timer.LastRunRecord;
            if (record == null)
                yield break;
            // The callback only stores the text. RefreshDynamicLines shows it on the next frame.
            yield return DailyRankService.FetchRankText(record, runId, text => _dailyRankText = text);
        }

        // Zu lange Namen (Duell-Gegner) werden sauber gekuerzt
        private static string Truncate(string value, int max)
        {
            // Null gives an empty string. A 20-character name with max 14 becomes its first 13
            // characters plus "…", 14 characters in all. Math.Max keeps at least one character
            // when max is 1 or less.
            if (string.IsNullOrEmpty(value) || value.Length <= max)
                return value ?? string.Empty;
            return value.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        // mm:ss.mmm - negative Werte mit einem Minus vor den Minuten
        private static string FormatTime(long ms)
        {
            // TotalMinutes is not wrapped at the hour: 3725123 ms gives "62:05.123". Because the
            // sign is applied to the absolute value, −1500 gives "-00:01.500".
            bool negative = ms < 0;
            TimeSpan span = TimeSpan.FromMilliseconds(Math.Abs(ms));
            string sign = negative ? "-" : string.Empty;
            return $"{sign}{(int)span.TotalMinutes:00}:{span.Seconds:00}.{span.Milliseconds:000}";
        }

        /// <summary>
        /// The custom format has a positive and a negative section, so 2500 gives "+2.500 s", −2500
        /// gives "-2.500 s", and zero uses the first section, "+0.000 s". The invariant culture
        /// keeps the dot as the decimal separator.
        /// </summary>
        private static string FormatDelta(long deltaMs)
            => (deltaMs / 1000.0).ToString("+0.000' s';-0.000' s'", CultureInfo.InvariantCulture);
    }
}
