/*
 * Builds and runs a full-screen leaderboard window. Awake lays out a profile box, a view box of
 * tab and filter pills, a ten-row table, a hall-of-fame podium and a pager entirely from code.
 * Each user action (tab, period, version, route, cup date, season, page) changes a few fields and
 * then calls LoadCurrentTab. LoadCurrentTab picks the column header, sets the paging geometry for
 * the tab and starts one coroutine that fetches JSON from the ranked API and writes rich-text
 * rows; the own-runs tab is drawn from local storage instead. Rows of the speedrun boards also
 * become ghost candidates, which drive the training and replay buttons, and a language change
 * re-labels everything and reloads the open tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Zorro.UI;
using Zorro.ControllerSupport;

namespace RankedPeak.Ui.Menu;

/// <summary>
/// Leaderboard-Fenster des RankedPeak-Menüs im PEAK-Stil: Vollbild-Fenster mit
/// Titelleiste, Profil- und Ansicht-Box, Ranglisten-Tabelle und Hall-of-Fame-Podium.
/// </summary>
public class RankedPeakMenuPage : UIPage, IHaveParentPage, INavigationPage
{
    /// <summary>
    /// Layout sizes in pixels. BuildUi derives every box from these: with a width of 1660 and a
    /// padding of 26 the inner width is 1608, and the table height comes from WindowHeight minus
    /// the title bar, the top boxes and the footer.
    /// </summary>
    private const float WindowWidth = 1660f;
    private const float WindowHeight = 900f;
    private const float TitleBarHeight = 82f;
    private const float WindowPadding = 26f;
    private const float BoxPadding = 24f;
    private const float RowHeight = 38f;

    /// <summary>
    /// The row arrays (_rowLabels, _rowButtons, _rowCandidates, _myRunRows, _rowHighlights) are
    /// sized by it.
    /// </summary>
    private const int RowsPerPage = 10;
    /// <summary>
    /// Matches the three stepper pills laid out in BuildStepper: "&lt;" at 0..38, the value pill at
    /// 42..212 and "&gt;" at 216..254.
    /// </summary>
    private const float StepperWidth = 254f;
    /// <summary>
    /// The podium is placed at y 96 with this height, so it covers 96..286 and hides the first five
    /// table rows (y 100 to 290 at 38 pixels each); that is why the hall of fame starts its list at
    /// row slot 5.
    /// </summary>
    private const float PodiumHeight = 190f;
    private const float CalendarWidth = 272f;
    private const float CalendarHeight = 258f;
    private const float CalendarCell = 37f;
    /// <summary>
    /// Six rows of seven cells cover the worst case: a month that starts on a Sunday (column 6) and
    /// has 31 days needs cells 6..36.
    /// </summary>
    private const int CalendarCells = 42; // 6 Wochen
    /// <summary>
    /// The most season buttons the season panel can show at once; OpenSeasonList scrolls the window
    /// of visible seasons so the selected one stays in view.
    /// </summary>
    private const int SeasonRows = 12;
    /// <summary>
    /// Y of the filter row inside the view box. PlacePickerPanel also uses it to drop the calendar
    /// or season panel just below that row.
    /// </summary>
    private const float SubFilterTop = 114f;

    /// <summary>
    /// Read again on every access, so each request uses whatever base URL RankedConfig holds at
    /// that moment.
    /// </summary>
    private static string LeaderboardApi => RankedConfig.ApiBaseUrl;
    private const string ApiKey = "YOUR_API_KEY";
    /// <summary>
    /// Passed to UnityWebRequest.timeout on every fetch; a request that runs longer ends with a
    /// non-success result and shows the "unreachable" row.
    /// </summary>
    private const int RequestTimeoutSeconds = 10;

    /// <summary>
    /// StaticDaily is further split by PeriodFilter into today's board and a past cup result; the
    /// other tabs ignore _currentPeriod.
    /// </summary>
    public enum TabType { EloRanking, StaticDaily, SpeedrunBoard, MyRuns, HallOfFame }
    public enum PeriodFilter { Daily, CupResult }

    private TabType _currentTab = TabType.EloRanking;
    private PeriodFilter _currentPeriod = PeriodFilter.Daily;
    /// <summary>
    /// Zero-based. Every filter, tab, date or season change resets it to 0 before reloading, so a
    /// page number never carries over to a list of a different length.
    /// </summary>
    private int _currentPage = 0;
    /// <summary>
    /// Feeds MaxPage and the meta line. The Elo and speedrun routines take it from the server's
    /// "total", while the cup, hall-of-fame and own-runs views use the length of the full list they
    /// hold.
    /// </summary>
    private int _totalEntries = 0;

    /// <summary>Verfuegbare Cup-Tage (UTC, "yyyy-MM-dd", neueste zuerst).</summary>
    private readonly List<string> _cupDates = new();

    /// <summary>Kalendermonat der Tag-Auswahl.</summary>
    private DateTime _calMonth = DateTime.UtcNow.Date;

    /// <summary>
    /// Weekday headers Monday..Sunday, kept so ApplyLanguage can re-label them.
    /// </summary>
    private readonly TextMeshProUGUI[] _calDayHeads = new TextMeshProUGUI[7];
    private readonly Button[] _calDayCells = new Button[CalendarCells];

    /// <summary>
    /// Index 0 is the large first-place card in the middle, 1 the second place on the left and 2
    /// the third place on the right.
    /// </summary>
    private readonly PodiumCard[] _podium = new PodiumCard[3];

    /* Fenster-Chrome */

    private PeakWindowStyle.WindowParts _window;

    private RectTransform _profileBox;   // Spieler-Karte (grosse Box)
    private RectTransform _viewBox;      // Ansicht (rechte Box)
    private RectTransform _tableBox;     // Tabellen-Box

    private Button _refreshButton;

    /* Spieler-Karte */

    private TextMeshProUGUI _playerCardLabel;
    private TextMeshProUGUI _playerStatsLabel;

    /* Ansicht (eine Reihe) */

    private Button _tabEloButton;
    private Button _tabStaticButton;
    private Button _tabSpeedrunButton;
    private RectTransform _subFilterContainer;
    private Button _periodDailyButton;
    private Button _periodCupButton;
    private Button _tabHallOfFameButton;
    private RectTransform _stepperContainer;
    private Button _stepPrevButton;
    private Button _stepNextButton;
    /// <summary>
    /// The middle stepper pill: it shows the current cup date or season and opens the matching
    /// picker.
    /// </summary>
    private Button _pickerButton;

    /// <summary>Kalender-Datumswahl (schwebend über dem Inhaltsbereich).</summary>
    private RectTransform _calendarPanel;
    private Button _calPrevMonth;
    private Button _calNextMonth;
    private TextMeshProUGUI _calMonthLabel;

    /// <summary>Hall-of-Fame-Podium: die drei vorderen Plätze als Medaillen-Kacheln.</summary>
    private RectTransform _hofPodium;

    /// <summary>Erste Tabellen-Zeile im Feld (HoF-Podium belegt die vorderen Zeilen).</summary>
    private int _firstRowSlot = 0;

    /// <summary>Offset der Hall-of-Fame-Liste: die vorderen drei stehen im Podium.</summary>
    private int _listOffset = 0;

    /// <summary>Saisonauswahl (schwebend, beschriftete Schaltflaechen).</summary>
    private RectTransform _seasonPanel;

    private readonly Button[] _seasonRows = new Button[SeasonRows];

    /// <summary>Erstes Listenelement des offenen Saisonmenues.</summary>
    private int _pickerFirst = 0;

    /// <summary>Sichtbare Seiten-Höhe: HoF-Podium belegt fünf Zeilen.</summary>
    private int _rowsPerView = RowsPerPage;

    /// <summary>
    /// Finished seasons only, filled by FetchHallOfFameSeasons in the order the server returns
    /// them; fetched only while the list is empty.
    /// </summary>
    private readonly List<string> _hofSeasons = new();
    /// <summary>Ursprung der Ansicht-Box (für die Picker-Ausrichtung).</summary>
    private Vector2 _viewBoxOrigin;

    /// <summary>Index in <see cref="_cupDates"/>; 0 = neuester Tag.</summary>
    private int _cupDateIndex = 0;

    /// <summary>Index in <see cref="_hofSeasons"/>; 0 = neueste Saison.</summary>
    private int _hofSeasonIndex = 0;

    /// <summary>Speedrun-Board-Versionsfilter: Aktuelle Version vs. alle Versionen.</summary>
    private Button _versionCurrentButton;
    private Button _versionAllButton;
    /// <summary>
    /// False limits the speedrun board to MapCatalog.GameVersion (when that is known); true sends
    /// no version parameter.
    /// </summary>
    private bool _speedrunAllVersions;

    /// <summary>Speedrun-Board-Routenfilter: null = ganzer Berg, sonst Biom-Name.</summary>
    private string _speedrunRouteBiome;
    private Button _routeFilterButton;

    /// <summary>Bekannte Routen (Biom-Name) des Versionsfilters - aus der Antwort gelernt.</summary>
    private readonly List<string> _knownRouteBiomes = new();

    /* Tabelle */

    private TextMeshProUGUI _metaInfoLabel;
    private TextMeshProUGUI _tableHeaderLabel;
    private readonly TextMeshProUGUI[] _rowLabels = new TextMeshProUGUI[RowsPerPage];
    /* Ghost-Kandidaten */

    private struct GhostCandidate
    {
        public string RunId;
        public string PlayerName;
        public long TotalMs;
        public int Seed;
        public int LevelIndex;
        public string MapSetHash;
        public int Route;
        /// <summary>Ghost vorhanden und Map dem Client bekannt.</summary>
        public bool Eligible;
    }

    /// <summary>
    /// Slot i belongs to table row i of the current page. A default entry (null RunId) means the
    /// row has no ghost.
    /// </summary>
    private readonly GhostCandidate[] _rowCandidates = new GhostCandidate[RowsPerPage];
    private readonly Button[] _rowButtons = new Button[RowsPerPage];
    /// <summary>
    /// The own runs shown on the current page, slot for slot with the row labels, so a row click
    /// can find its RunRecord.
    /// </summary>
    private readonly RunRecord[] _myRunRows = new RunRecord[RowsPerPage];
    private readonly Image[] _rowHighlights = new Image[RowsPerPage];
    /// <summary>
    /// Row index of the selected ghost, or -1 for none. RefreshGhostSelection, StartReplay and
    /// TrainAgainstTopGhost all read it.
    /// </summary>
    private int _selectedGhostRow = -1;

    /// <summary>Spaltenkoepfe der Ranglisten - aus der Live-Sprache gebaut.</summary>
    private static string EloColumns =>
        "<pos=0>#</pos>" +
        $"<pos=70>{Loc.T("menu.col.player")}</pos>" +
        $"<pos=470>{Loc.T("menu.col.tier")}</pos>" +
        "<pos=880>ELO</pos>" +
        $"<pos=1150>{Loc.T("menu.col.duels")}</pos>";

    /// <summary>
    /// The &lt;pos=N&gt; values are TextMeshPro horizontal offsets. Each row renderer writes its
    /// cells at the same offsets, so the cells line up under these headings; changing a header
    /// means changing the matching row string too.
    /// </summary>
    private static string SpeedrunColumns =>
        "<pos=0>#</pos>" +
        $"<pos=70>{Loc.T("menu.col.player")}</pos>" +
        $"<pos=470>{Loc.T("menu.col.time")}</pos>" +
        $"<pos=700>{Loc.T("menu.col.map")}</pos>" +
        $"<pos=950>{Loc.T("menu.col.seed")}</pos>" +
        $"<pos=1200>{Loc.T("menu.col.game")}</pos>" +
        $"<pos=1380>{Loc.T("menu.col.date")}</pos>";

    private static string MyRunsColumns =>
        "<pos=0>#</pos>" +
        $"<pos=70>{Loc.T("menu.col.time")}</pos>" +
        $"<pos=330>{Loc.T("menu.col.map")}</pos>" +
        $"<pos=560>{Loc.T("menu.col.route")}</pos>" +
        $"<pos=780>{Loc.T("menu.col.mode")}</pos>" +
        $"<pos=1010>{Loc.T("menu.col.seed")}</pos>" +
        $"<pos=1220>{Loc.T("menu.col.date")}</pos>";

    // Speedrun-Board: zusätzlich Route und Modus.
    private static string SpeedrunBoardColumns =>
        "<pos=0>#</pos>" +
        $"<pos=60>{Loc.T("menu.col.player")}</pos>" +
        $"<pos=370>{Loc.T("menu.col.time")}</pos>" +
        $"<pos=550>{Loc.T("menu.col.map")}</pos>" +
        $"<pos=760>{Loc.T("menu.col.route")}</pos>" +
        $"<pos=940>{Loc.T("menu.col.seed")}</pos>" +
        $"<pos=1090>{Loc.T("menu.col.game")}</pos>" +
        $"<pos=1190>{Loc.T("menu.col.mode")}</pos>" +
        $"<pos=1420>{Loc.T("menu.col.date")}</pos>";

    // Cup-Ergebnis: #, Spieler, Zeit, ELO-Änderung, ELO nach dem Cup.
    private static string CupColumns =>
        "<pos=0>#</pos>" +
        $"<pos=70>{Loc.T("menu.col.player")}</pos>" +
        $"<pos=560>{Loc.T("menu.col.time")}</pos>" +
        $"<pos=880>{Loc.T("menu.col.eloChange")}</pos>" +
        $"<pos=1180>{Loc.T("menu.col.eloAfter")}</pos>";

    // Hall of Fame: #, Spieler, Rang, ELO, Cup-Erfolge, Duelle.
    private static string HallOfFameColumns =>
        "<pos=0>#</pos>" +
        $"<pos=70>{Loc.T("menu.col.player")}</pos>" +
        $"<pos=440>{Loc.T("menu.col.tier")}</pos>" +
        "<pos=800>ELO</pos>" +
        $"<pos=1020>{Loc.T("menu.col.cups")}</pos>" +
        $"<pos=1330>{Loc.T("menu.col.duels")}</pos>";

    /// <summary>
    /// The own-run row last clicked. RenderMyRuns clears it when it is no longer on the shown page;
    /// StartReplay uses it in the own-runs tab.
    /// </summary>
    private RunRecord _selectedMyRun;

    private Button _tabMyRunsButton;

    /* Ghost-Steuerung */

    private bool _ghostSelectionActive;

    /// <summary>
    /// Footer button that starts ghost training against the selected row; it is hidden whenever no
    /// row is selected.
    /// </summary>
    private Button _trainGhostButton;
    private Button _replayButton;

    /* Pagination-Controls */

    private Button _prevPageButton;
    private Button _nextPageButton;
    private TextMeshProUGUI _pageIndicatorLabel;

    /// <summary>
    /// The single fetch coroutine that may be running. LoadCurrentTab stops it before starting
    /// another, so a slow reply for an old tab or page cannot overwrite newer rows; each routine
    /// sets it back to null once its request returns.
    /// </summary>
    private Coroutine _fetchRoutine;

    /// <summary>
    /// Stretches this page over its whole parent, builds all controls once and starts listening for
    /// language changes; OnDestroy removes that listener.
    /// </summary>
    private void Awake()
    {
        RectTransform rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        BuildUi();

        Loc.LanguageChanged += ApplyLanguage;
    }

    /// <summary>
    /// Removes the static event handler so the language service holds no reference to a destroyed
    /// page.
    /// </summary>
    private void OnDestroy()
    {
        Loc.LanguageChanged -= ApplyLanguage;
    }

    /// <summary>
    /// Sprach-Wechsel zur Laufzeit: statische Texte neu, Labels der gerade
    /// aktiven Ansicht (Refresh-Pille, Filter-Trios, Bereichsüberschriften)
    /// neu und die offene Kopfzeile samt aller Übersetzungen neu laden.
    /// </summary>
    private void ApplyLanguage()
    {
        // The null check covers the window not being built yet.
        if (_window?.Subtitle != null)
            _window.Subtitle.text = Loc.T("menu.subtitle");

        PeakWindowStyle.SetBoxHeading(_profileBox, Loc.T("menu.box.profile"));
        PeakWindowStyle.SetBoxHeading(_viewBox, Loc.T("menu.box.view"));
        PeakWindowStyle.SetBoxHeading(_tableBox, Loc.T("menu.box.table"));
        PeakWindowStyle.SetPillText(_refreshButton, Loc.T("menu.btn.refresh"));

        PeakWindowStyle.SetPillText(_tabEloButton, Loc.T("menu.tab.elo"));
        PeakWindowStyle.SetPillText(_tabStaticButton, Loc.T("mode.staticDaily"));
        PeakWindowStyle.SetPillText(_tabSpeedrunButton, Loc.T("mode.speedrun"));
        PeakWindowStyle.SetPillText(_tabMyRunsButton, Loc.T("menu.tab.myRuns"));
        PeakWindowStyle.SetPillText(_periodDailyButton, Loc.T("menu.period.today"));
        PeakWindowStyle.SetPillText(_periodCupButton, Loc.T("menu.period.cup"));
        PeakWindowStyle.SetPillText(_tabHallOfFameButton, Loc.T("menu.tab.hallOfFame"));

        PeakWindowStyle.SetPillText(_versionCurrentButton,
            Loc.T("menu.version.only", MapCatalog.GameVersion));
        PeakWindowStyle.SetPillText(_versionAllButton, Loc.T("menu.version.all"));

        PeakWindowStyle.SetPillText(_prevPageButton, Loc.T("menu.btn.prev"));
        PeakWindowStyle.SetPillText(_nextPageButton, Loc.T("menu.btn.next"));
        PeakWindowStyle.SetPillText(_replayButton, Loc.T("menu.btn.replay"));
        // Weekday keys run 1..7, so column d (0 = Monday) reads menu.cal.dow.{d+1}.
        for (int d = 0; d < 7; d++)
            _calDayHeads[d].text = Loc.T($"menu.cal.dow.{d + 1}");

        RefreshPlayerCard();
        RefreshTabButtons();

        // A coroutine cannot be started on an inactive object, so the table reloads only while the
        // page is shown; OnPageEnter reloads it anyway.
        if (isActiveAndEnabled)
            LoadCurrentTab();
    }

    /// <summary>
    /// Subscribes to rating updates, asks the rating service for fresh data and draws the card, tab
    /// states and table from the current state.
    /// </summary>
    public override void OnPageEnter()
    {
        base.OnPageEnter();
        RatingService.RatingUpdated += OnRatingUpdated;
        // The rating refresh answers through RatingUpdated, which OnRatingUpdated handles, so the
        // card first shows what is cached and then updates.
        RatingService.Instance?.RefreshRating();
        RefreshPlayerCard();
        RefreshTabButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Drops the rating subscription and stops a running fetch, so no reply lands on a hidden page.
    /// </summary>
    public override void OnPageExit()
    {
        base.OnPageExit();
        RatingService.RatingUpdated -= OnRatingUpdated;
        if (_fetchRoutine != null)
        {
            StopCoroutine(_fetchRoutine);
            _fetchRoutine = null;
        }
    }

    /// <summary>
    /// Only the Elo tab shows ratings, so the other tabs are not reloaded when the player's rating
    /// changes.
    /// </summary>
    private void OnRatingUpdated(PlayerRating rating)
    {
        RefreshPlayerCard();
        if (_currentTab == TabType.EloRanking) LoadCurrentTab();
    }

    /// <summary>
    /// The main menu page is the parent; the close button and the page handler both go back to it
    /// with a plain set-active transition.
    /// </summary>
    public (UIPage, PageTransistion) GetParentPage()
    {
        return (pageHandler.GetPage<MainMenuMainPage>(),
            new SetActivePageTransistion());
    }

    /// <summary>
    /// The Elo tab pill gets the first controller focus; before BuildUi has run this returns null.
    /// </summary>
    public GameObject GetFirstSelectedGameObject()
    {
        return _tabEloButton != null ? _tabEloButton.gameObject : null;
    }

    #region UI-Aufbau

    /// <summary>
    /// Builds the layout top to bottom, with y as the running top edge inside the window body:
    /// profile and view boxes side by side, then the table, then the footer.
    /// </summary>
    private void BuildUi()
    {
        PeakWindowStyle.WindowParts window = PeakWindowStyle.CreateWindow(
            transform, "RankedPeakLeaderboardWindow",
            WindowWidth, WindowHeight, TitleBarHeight,
            "PEAK RANKED", Loc.T("menu.subtitle"));
        _window = window;

        BuildTitleBarActions(window);

        RectTransform body = window.Body;
        // Worked out: 1660 - 2 * 26 = 1608 pixels between the side paddings.
        float innerWidth = WindowWidth - WindowPadding * 2f;
        float y = 8f;

        /* Oben: Spieler-Profil (grosse Box) + Ansicht (rechte Box) */

        const float topGap = 18f;
        // 55 percent for the profile (884.4) and the rest minus the gap for the view box: 1608 -
        // 884.4 - 18 = 705.6.
        float profileWidth = innerWidth * 0.55f;
        float viewWidth = innerWidth - profileWidth - topGap;

        /* === Profil-Box: Tier-Badge + Titel, darunter ELO + Duell-Bilanz === */

        RectTransform profileBox = PeakWindowStyle.CreateBox(body, "BoxProfile",
            Loc.T("menu.box.profile"), WindowPadding, y, profileWidth, 168f);
        _profileBox = profileBox;
        _playerCardLabel = PeakWindowStyle.CreateText(profileBox, "PlayerCard",
            Loc.T("menu.card.loading"), 32f, PeakWindowStyle.TextPrimary,
            TextAlignmentOptions.MidlineLeft, false, 2f);
        // The label width is the box width minus 48, one BoxPadding on each side.
        NativeUiFactory.Place((RectTransform)_playerCardLabel.transform, BoxPadding, 54f, profileWidth - 48f, 42f);
        _playerStatsLabel = PeakWindowStyle.CreateText(profileBox, "PlayerStats", "", 21f,
            PeakWindowStyle.TextMuted, TextAlignmentOptions.MidlineLeft);
        NativeUiFactory.Place((RectTransform)_playerStatsLabel.transform, BoxPadding, 100f, profileWidth - 48f, 56f);

        /* === Ansicht === */

        _viewBoxOrigin = new Vector2(WindowPadding + profileWidth + topGap, y);
        // Its x must equal _viewBoxOrigin.x, because PlacePickerPanel positions the pickers
        // relative to that origin.
        RectTransform viewBox = PeakWindowStyle.CreateBox(body, "BoxView",
            Loc.T("menu.box.view"), WindowPadding + profileWidth + topGap, y, viewWidth, 168f);
        _viewBox = viewBox;
        BuildViewControls(viewBox, viewWidth);

        // Moves y past the 168-high top boxes and an 18-pixel gap, to 194.
        y += 168f + 18f;

        /* === Tabelle === */

        float footerHeight = 46f + 20f;
        // Worked out: (900 - 82 - 14) - 194 - 66 - 18 - 8 = 518, which fits the 100-pixel table
        // head plus ten rows of 38 (480).
        float tableHeight = (WindowHeight - TitleBarHeight - 14f) - y - footerHeight - 18f - 8f;

        RectTransform tableBox = PeakWindowStyle.CreateBox(body, "BoxTable",
            Loc.T("menu.box.table"), WindowPadding, y, innerWidth, tableHeight);
        _tableBox = tableBox;
        BuildTable(tableBox, innerWidth);
        // The footer starts at 194 + 518 + 18 = 730.
        y += tableHeight + 18f;

        /* === Fuss: Pagination + Aktionen === */

        BuildFooter(body, y, innerWidth);
    }

    /// <summary>
    /// Titelleisten-Buttons: Refresh-Pille und X-Button zurück ins Hauptmenü,
    /// beide mit halbtransparenter heller Füllung.
    /// </summary>
    private void BuildTitleBarActions(PeakWindowStyle.WindowParts window)
    {
        // White at 22 percent opacity, applied to both title-bar pills after creation.
        Color circleFill = new Color(1f, 1f, 1f, 0.22f);

        _refreshButton = PeakWindowStyle.CreatePill(window.TitleBar, "BtnRefresh",
            Loc.T("menu.btn.refresh"), 1354f, 20f, 200f, 42f, 19f);
        // Refresh reloads both the rating (through the service event) and the open tab.
        _refreshButton.onClick.AddListener(() => { RatingService.Instance?.RefreshRating(); LoadCurrentTab(); });
        Image refreshImage = _refreshButton.GetComponent<Image>();
        if (refreshImage != null)
            refreshImage.color = circleFill;

        Button closeButton = PeakWindowStyle.CreatePill(window.TitleBar, "BtnClose",
            "X", 1574f, 20f, 48f, 42f, 24f);
        Image closeImage = closeButton.GetComponent<Image>();
        if (closeImage != null)
            closeImage.color = circleFill;
        closeButton.onClick.AddListener(CloseToMainMenu);
    }

    /// <summary>
    /// Hall-of-Fame-Button: goldene Farbgebung, voll deckend, wenn der Tab aktiv ist.
    /// </summary>
    private void RefreshHallOfFameButton()
    {
        // Safe to call before the view controls exist; BuildViewControls calls it right after
        // creating the button.
        if (_tabHallOfFameButton == null) return;
        Image bg = _tabHallOfFameButton.GetComponent<Image>();
        if (bg != null)
            bg.color = _currentTab == TabType.HallOfFame
                ? new Color(1f, 0.84f, 0.38f, 1f)
                : new Color(1f, 0.84f, 0.38f, 0.72f);
    }

    /// <summary>
    /// Ansicht-Box: Hall-of-Fame-Button, darunter die Reihe der Ranglisten-Typen
    /// und die Filterreihe.
    /// </summary>
    private void BuildViewControls(RectTransform viewBox, float viewWidth)
    {
        // Gap between the four tab pills in the second row.
        const float rowSpacing = 8f;

        float innerWidth = viewWidth - BoxPadding * 2f;
        // The four pills and their three gaps of 8 must fit the inner width; subtracting
        // BoxPadding (24) leaves room for the gaps. With a view width of 705.6 the inner width is
        // 657.6 and each pill is 158.4 wide, so the last pill ends exactly at 24 + 657.6.
        float row1Width = (innerWidth - BoxPadding) / 4f;
        // Centred horizontally in the first row: x = BoxPadding + (inner width - 230) / 2.
        _tabHallOfFameButton = PeakWindowStyle.CreatePill(viewBox, "BtnHallOfFame",
            Loc.T("menu.tab.hallOfFame"), BoxPadding + (innerWidth - 230f) / 2f, 8f, 230f, 34f, 16f);
        _tabHallOfFameButton.onClick.AddListener(() => SwitchTab(TabType.HallOfFame));
        TextMeshProUGUI hofLabel = _tabHallOfFameButton.GetComponentInChildren<TextMeshProUGUI>();
        if (hofLabel != null)
            hofLabel.color = PeakWindowStyle.Heading;
        // Sets the initial gold fill for the default Elo tab, where the button is not selected.
        RefreshHallOfFameButton();

        _tabEloButton = PeakWindowStyle.CreatePill(viewBox, "TabElo",
            Loc.T("menu.tab.elo"), BoxPadding, 52f, row1Width, 40f, 18f);
        _tabEloButton.onClick.AddListener(() => SwitchTab(TabType.EloRanking));

        _tabStaticButton = PeakWindowStyle.CreatePill(viewBox, "TabStatic",
            Loc.T("mode.staticDaily"), BoxPadding + row1Width + rowSpacing, 52f, row1Width, 40f, 18f);
        _tabStaticButton.onClick.AddListener(() => SwitchTab(TabType.StaticDaily));

        _tabSpeedrunButton = PeakWindowStyle.CreatePill(viewBox, "TabSpeedrun",
            Loc.T("mode.speedrun"), BoxPadding + (row1Width + rowSpacing) * 2f, 52f, row1Width, 40f, 18f);
        _tabSpeedrunButton.onClick.AddListener(() => SwitchTab(TabType.SpeedrunBoard));

        _tabMyRunsButton = PeakWindowStyle.CreatePill(viewBox, "TabMyRuns",
            Loc.T("menu.tab.myRuns"), BoxPadding + (row1Width + rowSpacing) * 3f, 52f, row1Width, 40f, 18f);
        _tabMyRunsButton.onClick.AddListener(() => SwitchTab(TabType.MyRuns));

        // Separates the tab row from the filter row at y 114.
        PeakWindowStyle.CreateSeparator(viewBox, "ViewSeparator", BoxPadding, 102f, innerWidth);

        // Zeitfilter-Reihe: leer (und ausgeblendet) in der Elo-Ansicht, wo kein
        // Zeitfilter gilt, sonst je nach Board der passende Teil: Stepper mit
        // Kalender-Datumsauswahl im Cup-Ergebnis, Versionsfilter im Speedrun.
        GameObject filterObj = new GameObject("SubFilterContainer", typeof(RectTransform));
        // Parented to the view box with worldPositionStays false, so Place works in the box's own
        // coordinates.
        filterObj.transform.SetParent(viewBox, false);
        _subFilterContainer = (RectTransform)filterObj.transform;
        NativeUiFactory.Place(_subFilterContainer, BoxPadding, SubFilterTop, innerWidth, 40f);

        _periodDailyButton = PeakWindowStyle.CreatePill(_subFilterContainer, "PeriodDaily",
            Loc.T("menu.period.today"), 0f, 0f, 150f, RowHeight, 18f);
        _periodDailyButton.onClick.AddListener(() => SwitchPeriod(PeriodFilter.Daily));

        // The daily pill spans 0..150 and the cup pill 158..368; RefreshStepper places the
        // cup-date stepper at 380, to the right of them.
        _periodCupButton = PeakWindowStyle.CreatePill(_subFilterContainer, "PeriodCup",
            Loc.T("menu.period.cup"), 158f, 0f, 210f, RowHeight, 18f);
        _periodCupButton.onClick.AddListener(() => SwitchPeriod(PeriodFilter.CupResult));

        // The version pills sit in the same slots as the period pills; RefreshPeriodButtons shows
        // only the set that fits the active tab.
        _versionCurrentButton = PeakWindowStyle.CreatePill(_subFilterContainer, "VersionCurrent",
            Loc.T("menu.version.only", MapCatalog.GameVersion), 0f, 0f, 180f, RowHeight, 17f);
        _versionCurrentButton.onClick.AddListener(() => SwitchVersionFilter(false));

        _versionAllButton = PeakWindowStyle.CreatePill(_subFilterContainer, "VersionAll",
            Loc.T("menu.version.all"), 188f, 0f, 210f, RowHeight, 17f);
        _versionAllButton.onClick.AddListener(() => SwitchVersionFilter(true));

        // Its text is set by RefreshPeriodButtons from _speedrunRouteBiome, so it starts empty.
        _routeFilterButton = PeakWindowStyle.CreatePill(_subFilterContainer, "RouteFilter",
            string.Empty, 406f, 0f, 250f, RowHeight, 17f);
        _routeFilterButton.onClick.AddListener(CycleRouteFilter);

        // The stepper and both picker panels must exist before the first RefreshPeriodButtons,
        // which sets their visibility.
        BuildStepper();
        BuildPicker();
    }

    /// <summary>Route-Filter durchschalten: ganzer Berg → Biom 1 → … → ganzer Berg.</summary>
    private void CycleRouteFilter()
    {
        // With no learned routes the filter always falls back to the whole mountain.
        if (_knownRouteBiomes.Count == 0)
        {
            _speedrunRouteBiome = null;
        }
        else if (_speedrunRouteBiome == null)
        {
            _speedrunRouteBiome = _knownRouteBiomes[0];
        }
        else
        {
            // Steps to the next learned biome and wraps to null after the last. With [A, B]: null
            // to A, A to B, B to null. A biome no longer in the list gives IndexOf -1, so it
            // restarts at A.
            int i = _knownRouteBiomes.IndexOf(_speedrunRouteBiome) + 1;
            _speedrunRouteBiome = i >= _knownRouteBiomes.Count ? null : _knownRouteBiomes[i];
        }
        // The route filter changes the list, so paging starts over.
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Null and empty both mean the whole mountain, matching the "&amp;route=0" branch of the
    /// speedrun request.
    /// </summary>
    private static string FormatRouteFilterLabel(string routeBiome)
        => string.IsNullOrEmpty(routeBiome) ? Loc.T("menu.route.whole") : Loc.T("menu.route.only", routeBiome);

    /// <summary>Versionsfilter umschalten: aktuelle Version vs. alle Versionen.</summary>
    private void SwitchVersionFilter(bool allVersions)
    {
        // The route filter is kept; only the version parameter of the next request changes.
        _speedrunAllVersions = allVersions;
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>Gemeinsamer Stepper für Cup-Datum und Hall-of-Fame-Saison.</summary>
    private void BuildStepper()
    {
        // One stepper serves both the cup dates and the hall-of-fame seasons; CurrentStepList
        // decides which list it steps through.
        GameObject stepperObj = new GameObject("Stepper", typeof(RectTransform));
        stepperObj.transform.SetParent(_subFilterContainer, false);
        _stepperContainer = (RectTransform)stepperObj.transform;
        NativeUiFactory.Place(_stepperContainer, 0f, 0f, StepperWidth, RowHeight);

        _stepPrevButton = PeakWindowStyle.CreatePill(_stepperContainer, "StepPrev",
            "<", 0f, 0f, RowHeight, RowHeight, 18f);
        // The lists are newest first, so "<" adds 1 to the index and moves to an older entry.
        _stepPrevButton.onClick.AddListener(() => Step(1));

        // Mittelknopf öffnet den Auswahl-Picker: im Cup-Ergebnis den Kalender,
        // in der Hall of Fame die Saisonliste.
        _pickerButton = PeakWindowStyle.CreatePill(_stepperContainer, "StepValue",
            "", 42f, 0f, 170f, RowHeight, 17f);
        // Clicking it while a picker is open closes that picker instead.
        _pickerButton.onClick.AddListener(TogglePicker);

        _stepNextButton = PeakWindowStyle.CreatePill(_stepperContainer, "StepNext",
            ">", 216f, 0f, RowHeight, RowHeight, 18f);
        // ">" moves toward index 0, the newest entry.
        _stepNextButton.onClick.AddListener(() => Step(-1));
    }

    /// <summary>
    /// Both panels are created once and hidden; TogglePicker shows one of them.
    /// </summary>
    private void BuildPicker()
    {
        BuildCalendar();
        BuildSeasonList();
    }

    /// <summary>Schwebendes Auswahl-Panel, standardmässig ausgeblendet.</summary>
    private RectTransform CreatePickerPanel(string name, float width, float height)
    {
        // The panel is a child of the window body rather than the view box, so it can hang below
        // the view box over the table.
        GameObject panelObj = new GameObject(name, typeof(RectTransform), typeof(Image));
        // The body must exist here, so this runs only after BuildUi has stored _window.
        panelObj.transform.SetParent(_window.Body, false);
        RectTransform panel = (RectTransform)panelObj.transform;

        panelObj.GetComponent<Image>().color = PeakWindowStyle.WindowFill;

        // The border surface extends 2 pixels past each panel edge to frame it.
        Component border = PeakWindowStyle.CreateSurface(panel, "PickerBorder",
            new Color(0.68f, 0.72f, 0.69f, 1f), 12);
        RectTransform borderRect = (RectTransform)border.transform;
        borderRect.anchorMin = Vector2.zero;
        borderRect.anchorMax = Vector2.one;
        borderRect.offsetMin = new Vector2(-2f, -2f);
        borderRect.offsetMax = new Vector2(2f, 2f);
        // First sibling, so the day cells and labels draw over the border.
        border.transform.SetAsFirstSibling();

        NativeUiFactory.Place(panel, 0f, 0f, width, height);
        // Hidden until PlacePickerPanel shows it.
        panel.gameObject.SetActive(false);
        return panel;
    }

    private void BuildCalendar()
    {
        // Built at its full size; OpenCalendar moves it under the stepper each time it opens.
        _calendarPanel = CreatePickerPanel("CalendarPanel", CalendarWidth, CalendarHeight);

        _calPrevMonth = PeakWindowStyle.CreatePill(_calendarPanel, "CalPrev",
            "<", 8f, 8f, 34f, 30f, 17f);
        // Month buttons only move the visible month; RefreshCalendar enables them only inside the
        // range of known cup dates.
        _calPrevMonth.onClick.AddListener(() => StepMonth(-1));

        _calMonthLabel = PeakWindowStyle.CreateText(_calendarPanel, "CalMonth", "",
            19f, PeakWindowStyle.Heading, TextAlignmentOptions.Center);
        NativeUiFactory.Place((RectTransform)_calMonthLabel.transform, 46f, 10f, CalendarWidth - 92f, 26f);

        _calNextMonth = PeakWindowStyle.CreatePill(_calendarPanel, "CalNext",
            ">", CalendarWidth - 8f - 34f, 8f, 34f, 30f, 17f);
        _calNextMonth.onClick.AddListener(() => StepMonth(1));

        // Wochentags-Kopfzeile
        for (int d = 0; d < 7; d++)
        {
            // Heads share the x grid of the day cells below (8 + column * 37).
            TextMeshProUGUI head = PeakWindowStyle.CreateText(_calendarPanel, $"CalDow{d}",
                Loc.T($"menu.cal.dow.{d + 1}"), 15f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Center);
            NativeUiFactory.Place((RectTransform)head.transform, 8f + d * CalendarCell, 44f, CalendarCell, 20f);
            _calDayHeads[d] = head;
        }

        // Each cell is created once. RefreshCalendar later hides the cells outside the month and
        // labels the rest with day numbers.
        for (int i = 0; i < CalendarCells; i++)
        {
            // Cell i sits in week row i / 7 and weekday column i % 7; for example cell 16 is row
            // 2, column 2 (Wednesday).
            int row = i / 7;
            int col = i % 7;
            Button cell = PeakWindowStyle.CreatePill(_calendarPanel, $"CalDay{i}",
                "", 8f + col * CalendarCell, 68f + row * 30f, 34f, 27f, 15f);
            // A per-iteration copy, so each listener keeps its own cell index rather than the
            // final loop value.
            int captured = i;
            cell.onClick.AddListener(() => PickCalendarDay(captured));
            _calDayCells[i] = cell;
        }
    }

    private void BuildSeasonList()
    {
        // Room for SeasonRows buttons at 34 pixels each plus 8 pixels of margin top and bottom;
        // OpenSeasonList shrinks it to the rows actually shown.
        _seasonPanel = CreatePickerPanel("SeasonPanel", 210f, SeasonRows * 34f + 16f);

        for (int i = 0; i < SeasonRows; i++)
        {
            Button row = PeakWindowStyle.CreatePill(_seasonPanel, $"SeasonRow{i}",
                "", 8f, 8f + i * 34f, 210f - 16f, 30f, 16f);
            int captured = i;
            // Passes the visible row; PickSeason adds _pickerFirst to turn it into a season index.
            row.onClick.AddListener(() => PickSeason(captured));
            _seasonRows[i] = row;
        }
    }

    /// <summary>
    /// Works as a toggle: clicking the value pill with the matching panel open closes it, otherwise
    /// it opens the calendar (cup) or the season list (hall of fame).
    /// </summary>
    private void TogglePicker()
    {
        // Only the panel that belongs to the active tab counts as open.
        bool open = _currentTab == TabType.HallOfFame
            ? _seasonPanel != null && _seasonPanel.gameObject.activeSelf
            : _calendarPanel != null && _calendarPanel.gameObject.activeSelf;
        if (open)
        {
            ClosePicker();
            return;
        }

        // Kein Picker ohne Einträge (leere Auswahl ODER noch keine Daten geladen -
        // sonst schwebt eine leere Box über der Tabelle).
        if (CurrentStepList().Count == 0)
            return;

        // Any tab other than the hall of fame opens the calendar, because the stepper shows only
        // for the hall of fame and for cup results.
        if (_currentTab == TabType.HallOfFame) OpenSeasonList(); else OpenCalendar();
    }

    /// <summary>
    /// Shows the month of the selected cup date. The caller guarantees _cupDates is not empty, so
    /// the clamped index is valid.
    /// </summary>
    private void OpenCalendar()
    {
        DateTime selected = ParseIsoDate(_cupDates[Mathf.Clamp(_cupDateIndex, 0, _cupDates.Count - 1)]);
        // Normalises to the first of the month; RefreshCalendar and PickCalendarDay rely on this,
        // because they take the weekday of _calMonth as the weekday of day 1.
        _calMonth = new DateTime(selected.Year, selected.Month, 1);
        RefreshCalendar();
        PlacePickerPanel(_calendarPanel, CalendarWidth, CalendarHeight);
    }

    /// <summary>
    /// Shows up to SeasonRows seasons around the selected one and marks that one as selected.
    /// </summary>
    private void OpenSeasonList()
    {
        List<string> list = _hofSeasons;
        int index = _hofSeasonIndex;
        // Keeps the selected season about six rows down while never scrolling past the end. With
        // 20 seasons: index 10 gives first 4 (rows show 4..15), index 2 gives 0, and index 19
        // gives min(13, 8) = 8 (rows show 8..19).
        _pickerFirst = Mathf.Clamp(index - 6, 0, Mathf.Max(0, list.Count - SeasonRows));

        // With fewer seasons than rows, only that many rows stay active and the panel is sized to
        // them.
        int count = Mathf.Min(SeasonRows, list.Count);
        for (int i = 0; i < SeasonRows; i++)
        {
            int idx = _pickerFirst + i;
            bool visible = i < count && idx < list.Count;
            _seasonRows[i].gameObject.SetActive(visible);
            if (visible)
            {
                PeakWindowStyle.SetPillText(_seasonRows[i],
                    Loc.T("menu.hof.season", list[idx]));
                PeakWindowStyle.SetPillSelected(_seasonRows[i], idx == index);
            }
        }

        // Height 16 + count * 34: the same margin as BuildSeasonList, but only for the visible
        // rows.
        PlacePickerPanel(_seasonPanel, 210f, 16f + count * 34f);
    }

    /// <summary>Picker unter den Stepper legen (bleibt im Fenster), über allem einblenden.</summary>
    private void PlacePickerPanel(RectTransform panel, float width, float height)
    {
        // Converts the stepper's position into body coordinates: the view box origin, the box
        // padding and the stepper's anchored x within the filter row.
        float stepperX = _viewBoxOrigin.x + BoxPadding + _stepperContainer.anchoredPosition.x;
        // Keeps the panel's right edge inside the body width of 1660 - 52 = 1608.
        stepperX = Mathf.Min(stepperX, WindowWidth - WindowPadding * 2f - width);
        // 44 puts the panel just below the 40-pixel-high filter row.
        float pickerY = _viewBoxOrigin.y + SubFilterTop + 44f;

        NativeUiFactory.Place(panel, stepperX, pickerY, width, height);
        // Last sibling draws the panel over the boxes and table that were created earlier in the
        // body.
        panel.SetAsLastSibling();
        panel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Closes both panels regardless of tab; every selection, step and tab switch calls it.
    /// </summary>
    private void ClosePicker()
    {
        if (_calendarPanel != null) _calendarPanel.gameObject.SetActive(false);
        if (_seasonPanel != null) _seasonPanel.gameObject.SetActive(false);
    }

    /* Kalender */

    private void RefreshCalendar()
    {
        // Month names come from the keys menu.cal.mon.1..12, using DateTime.Month directly.
        _calMonthLabel.text = $"{Loc.T($"menu.cal.mon.{_calMonth.Month}")} {_calMonth.Year}";

        // Turns .NET's Sunday-first DayOfWeek into a Monday-first column. Wednesday (3) gives (3 +
        // 6) % 7 = 2, Sunday (0) gives 6, Monday (1) gives 0.
        int firstCol = ((int)_calMonth.DayOfWeek + 6) % 7; // Montag = 0
        int daysInMonth = DateTime.DaysInMonth(_calMonth.Year, _calMonth.Month);
        string selectedIso = _cupDates.Count > 0
            ? _cupDates[Mathf.Clamp(_cupDateIndex, 0, _cupDates.Count - 1)]
            : null;

        for (int i = 0; i < CalendarCells; i++)
        {
            Button cell = _calDayCells[i];
            // Cell i shows day i - firstCol + 1; with firstCol 2, cells 0 and 1 stay hidden and
            // cell 2 is day 1.
            int day = i - firstCol + 1;
            if (day < 1 || day > daysInMonth)
            {
                cell.gameObject.SetActive(false);
                continue;
            }

            cell.gameObject.SetActive(true);
            string iso = $"{_calMonth.Year:D4}-{_calMonth.Month:D2}-{day:D2}";
            // The key is built in the same "yyyy-MM-dd" form as the server's dates, so only days
            // that have a cup result become clickable.
            bool available = _cupDates.Contains(iso);
            PeakWindowStyle.SetPillText(cell, day.ToString(CultureInfo.InvariantCulture));
            cell.interactable = available;
            PeakWindowStyle.SetPillSelected(cell, available && iso == selectedIso);
            Image background = cell.GetComponent<Image>();
            // Days with no cup get a transparent background so they read as plain text rather than
            // as pills.
            if (background != null && !available)
                background.color = new Color(1f, 1f, 1f, 0f);
            // Passing true also finds the label when it is inactive.
            TextMeshProUGUI label = cell.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
                label.color = available ? PeakWindowStyle.TextOnBar : PeakWindowStyle.TextMuted;
        }

        // Navigation nur innerhalb des Tage-Bereichs
        DateTime oldest = ParseIsoDate(_cupDates[_cupDates.Count - 1]);
        // _cupDates is newest first, so the last entry is the oldest month and the first entry the
        // newest.
        DateTime newest = ParseIsoDate(_cupDates[0]);
        // Compares first-of-month dates, so a month button is enabled only while another month
        // with cup dates lies in that direction.
        _calPrevMonth.interactable = _calMonth > new DateTime(oldest.Year, oldest.Month, 1);
        _calNextMonth.interactable = _calMonth < new DateTime(newest.Year, newest.Month, 1);
    }

    /// <summary>
    /// Moves by whole months; AddMonths keeps day 1, so the first-of-month rule holds.
    /// </summary>
    private void StepMonth(int delta)
    {
        _calMonth = _calMonth.AddMonths(delta);
        RefreshCalendar();
    }

    /// <summary>
    /// Repeats RefreshCalendar's cell-to-day mapping and then looks the date up among the cup
    /// dates.
    /// </summary>
    private void PickCalendarDay(int cellIndex)
    {
        int firstCol = ((int)_calMonth.DayOfWeek + 6) % 7;
        int day = cellIndex - firstCol + 1;
        string iso = $"{_calMonth.Year:D4}-{_calMonth.Month:D2}-{day:D2}";
        int index = _cupDates.IndexOf(iso);
        // Clicks on dates with no cup are ignored; those cells are also non-interactable.
        if (index < 0) return;

        _cupDateIndex = index;
        ClosePicker();
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Turns the clicked visible row back into a season index through the scroll offset from
    /// OpenSeasonList.
    /// </summary>
    private void PickSeason(int row)
    {
        int index = _pickerFirst + row;
        // Guards against a click on a row that belongs to an older, longer list.
        if (index < 0 || index >= _hofSeasons.Count) return;
        _hofSeasonIndex = index;
        ClosePicker();
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Falls back to today's UTC date when the text cannot be parsed, so the calendar still opens
    /// on some month.
    /// </summary>
    private static DateTime ParseIsoDate(string iso)
    {
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime parsed))
            return DateTime.UtcNow.Date;
        return parsed;
    }

    /// <summary>
    /// The stepper, pickers and Step all go through these two helpers, so they always work on the
    /// list that belongs to the active tab.
    /// </summary>
    private List<string> CurrentStepList() => _currentTab == TabType.HallOfFame ? _hofSeasons : _cupDates;
    private int CurrentStepIndex() => _currentTab == TabType.HallOfFame ? _hofSeasonIndex : _cupDateIndex;

    /// <summary>
    /// Changes the selection by delta on a newest-first list (+1 is older), closes any picker and
    /// reloads from page 0.
    /// </summary>
    private void Step(int delta)
    {
        List<string> list = CurrentStepList();
        if (list.Count == 0) return;

        // Clamped rather than wrapping: pressing "<" at the oldest entry keeps the same index but
        // still reloads.
        int next = Mathf.Clamp(CurrentStepIndex() + delta, 0, list.Count - 1);
        if (_currentTab == TabType.HallOfFame) _hofSeasonIndex = next; else _cupDateIndex = next;

        ClosePicker();
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Shows the stepper only for the hall of fame and for cup results, places it and fills its
    /// value and button states.
    /// </summary>
    private void RefreshStepper()
    {
        bool hof = _currentTab == TabType.HallOfFame;
        // Cup dates belong only to the daily tab in cup-result mode.
        bool cup = _currentTab == TabType.StaticDaily && _currentPeriod == PeriodFilter.CupResult;
        _stepperContainer.gameObject.SetActive(hof || cup);
        // A hidden stepper must not leave a picker open.
        if (!hof && !cup) ClosePicker();
        if (!hof && !cup) return;

        // Hall of Fame: Stepper links; Cup-Ergebnis: rechts neben den Zeitfilter-Pillen.
        NativeUiFactory.Place(_stepperContainer, hof ? 0f : 380f, 0f, StepperWidth, RowHeight);

        // Runs again after each fetch, so the label catches up once the dates or seasons arrive.
        List<string> list = CurrentStepList();
        int index = CurrentStepIndex();

        // Empty list (none loaded yet or none exist): show "-" and disable all three pills.
        if (list.Count == 0)
        {
            PeakWindowStyle.SetPillText(_pickerButton, "-");
            _pickerButton.interactable = false;
            _stepPrevButton.interactable = false;
            _stepNextButton.interactable = false;
            return;
        }

        // The clamp keeps the label valid if the index is stale after a shorter list was loaded.
        string label = list[Mathf.Clamp(index, 0, list.Count - 1)];
        PeakWindowStyle.SetPillText(_pickerButton, hof
            ? Loc.T("menu.hof.season", label)
            : FormatCupDate(label));
        // With a single entry there is nothing to pick, so the picker stays closed.
        _pickerButton.interactable = list.Count > 1;

        // Liste ist neueste-zuerst: "<" geht zu älteren Einträgen.
        _stepPrevButton.interactable = index < list.Count - 1;
        // Index 0 is the newest, so ">" works only above it.
        _stepNextButton.interactable = index > 0;
    }

    /// <summary>"yyyy-MM-dd" als "dd.MM.yyyy", sonst unverändert.</summary>
    private static string FormatCupDate(string isoDate)
    {
        // Returns the input unchanged when it cannot be parsed, so an unexpected server date
        // format still shows something.
        if (!DateTime.TryParse(isoDate, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime parsed))
            return isoDate;

        return parsed.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates the meta line, column header, separator and ten reusable rows; every tab rewrites
    /// these same objects instead of creating new ones.
    /// </summary>
    private void BuildTable(RectTransform tableBox, float innerWidth)
    {
        // Width between the table box paddings; for the 1608 table box this is 1560.
        float contentWidth = innerWidth - BoxPadding * 2f;

        _metaInfoLabel = PeakWindowStyle.CreateText(tableBox, "MetaInfo", "", 19f,
            PeakWindowStyle.TextMuted, TextAlignmentOptions.MidlineRight);
        NativeUiFactory.Place((RectTransform)_metaInfoLabel.transform, BoxPadding, 16f,
            contentWidth, 28f);

        _tableHeaderLabel = PeakWindowStyle.CreateText(tableBox, "TableHeader", "",
            21f, PeakWindowStyle.Heading, TextAlignmentOptions.MidlineLeft, false, 4f);
        NativeUiFactory.Place((RectTransform)_tableHeaderLabel.transform, BoxPadding, 54f,
            contentWidth, 30f);

        PeakWindowStyle.CreateSeparator(tableBox, "TableSeparator", BoxPadding, 88f, contentWidth);

        // The first row starts below the header (54..84) and the separator (88).
        const float columnsTop = 100f;
        for (int i = 0; i < RowsPerPage; i++)
        {
            // Row i spans columnsTop + i * 38, so row 9 ends at 100 + 380 = 480.
            float rowY = columnsTop + i * RowHeight;

            // The clickable row background, created before the label so the label draws on top of
            // it.
            GameObject rowHighlightObj = new GameObject($"RowButton{i}",
                typeof(RectTransform), typeof(Image), typeof(Button));
            rowHighlightObj.transform.SetParent(tableBox, false);
            NativeUiFactory.Place((RectTransform)rowHighlightObj.transform,
                BoxPadding - 8f, rowY, contentWidth + 16f, RowHeight);
            Image rowImage = rowHighlightObj.GetComponent<Image>();
            rowImage.color = Color.clear;
            _rowHighlights[i] = rowImage;
            int rowIndex = i;
            Button rowButton = rowHighlightObj.GetComponent<Button>();
            // No color transition, because RefreshGhostSelection and RenderMyRuns set the
            // background colors themselves.
            rowButton.transition = Selectable.Transition.None;
            rowButton.onClick.AddListener(() => SelectGhostRow(rowIndex));
            _rowButtons[i] = rowButton;

            TextMeshProUGUI label = PeakWindowStyle.CreateText(tableBox, $"Row{i}", "",
                23f, PeakWindowStyle.TextPrimary,
                TextAlignmentOptions.MidlineLeft);
            NativeUiFactory.Place((RectTransform)label.transform, BoxPadding, rowY, contentWidth, RowHeight);
            // The label does not take raycasts, so clicks on the text reach the row button
            // underneath.
            label.raycastTarget = false;
            _rowLabels[i] = label;
        }

        // Built after the rows, so it draws over the five rows it covers in the hall-of-fame tab.
        BuildPodium(tableBox, contentWidth);
    }

    /// <summary>
    /// Podium für den Hall-of-Fame-Tab: die drei Besten der Saison in Gold, Silber
    /// und Bronze. Die Tabelle darunter beginnt ab Rang 4.
    /// </summary>
    private void BuildPodium(RectTransform tableBox, float contentWidth)
    {
        // Lives inside the table box over rows 0..4; FillPodium and SetRowsLoading toggle it.
        GameObject podiumObj = new GameObject("HofPodium", typeof(RectTransform));
        podiumObj.transform.SetParent(tableBox, false);
        _hofPodium = (RectTransform)podiumObj.transform;
        NativeUiFactory.Place(_hofPodium, BoxPadding, 96f, contentWidth, PodiumHeight);

        // Centred around half the content width (780 for 1560): second place at 110..540, first at
        // 550..1010, third at 1020..1450, with 10-pixel gaps; the side cards start 46 pixels
        // lower.
        float half = contentWidth / 2f;
        _podium[1] = BuildPodiumCard("Second", half - 240f - 430f, 46f, 430f, 140f, false);
        _podium[0] = BuildPodiumCard("First", half - 230f, 0f, 460f, 186f, true);
        _podium[2] = BuildPodiumCard("Third", half + 240f, 46f, 430f, 140f, false);

        // Hidden until a hall-of-fame fetch fills it.
        _hofPodium.gameObject.SetActive(false);
    }

    /// <summary>
    /// Creates one card: tinted background, icon with the rank below it, and name, tier, Elo, duel
    /// line and caption to the right. The flag selects the larger sizes of the first-place card.
    /// </summary>
    private PodiumCard BuildPodiumCard(string name, float x, float y, float width, float height, bool gross)
    {
        PodiumCard card = new PodiumCard();

        GameObject rootObj = new GameObject("Podium" + name, typeof(RectTransform), typeof(Image));
        rootObj.transform.SetParent(_hofPodium, false);
        card.Root = (RectTransform)rootObj.transform;
        card.Fill = rootObj.GetComponent<Image>();
        NativeUiFactory.Place(card.Root, x, y, width, height);

        // The icon and the rank below it share this size, so the rank text is centred under the
        // icon.
        float iconSize = gross ? 72f : 54f;
        GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        iconObj.transform.SetParent(card.Root, false);
        card.Icon = iconObj.GetComponent<Image>();
        card.Icon.preserveAspect = true;
        NativeUiFactory.Place((RectTransform)iconObj.transform,
            gross ? 26f : 20f, gross ? 26f : 20f, iconSize, iconSize);

        // Text starts right of the icon; its width leaves a 20-pixel right margin.
        float textX = gross ? 118f : 88f;
        float textWidth = width - textX - 20f;

        card.Rank = PeakWindowStyle.CreateText(card.Root, "Rank", "", gross ? 34f : 26f,
            PeakWindowStyle.Gold, TextAlignmentOptions.Center, true);
        NativeUiFactory.Place((RectTransform)card.Rank.transform, gross ? 26f : 20f, gross ? 100f : 76f,
            iconSize, gross ? 44f : 34f);

        card.Name = PeakWindowStyle.CreateText(card.Root, "Name", "",
            gross ? 32f : 25f, PeakWindowStyle.Heading, TextAlignmentOptions.MidlineLeft, gross);
        NativeUiFactory.Place((RectTransform)card.Name.transform, textX, gross ? 18f : 14f,
            textWidth, gross ? 40f : 32f);

        card.Tier = PeakWindowStyle.CreateText(card.Root, "Tier", "", gross ? 21f : 18f,
            PeakWindowStyle.TextPrimary, TextAlignmentOptions.MidlineLeft, false, 4f);
        NativeUiFactory.Place((RectTransform)card.Tier.transform, textX, gross ? 62f : 48f,
            textWidth, 26f);

        card.Elo = PeakWindowStyle.CreateText(card.Root, "Elo", "",
            gross ? 38f : 29f, PeakWindowStyle.Heading, TextAlignmentOptions.MidlineLeft);
        NativeUiFactory.Place((RectTransform)card.Elo.transform, textX, gross ? 92f : 76f,
            textWidth, gross ? 44f : 34f);

        card.Duels = PeakWindowStyle.CreateText(card.Root, "Duels", "",
            gross ? 18f : 16f, PeakWindowStyle.TextMuted, TextAlignmentOptions.MidlineLeft);
        NativeUiFactory.Place((RectTransform)card.Duels.transform, textX, gross ? 142f : 112f,
            textWidth, 24f);

        card.Caption = PeakWindowStyle.CreateText(card.Root, "Caption", "", 17f,
            PeakWindowStyle.Gold, TextAlignmentOptions.MidlineRight, false, 8f);
        // The caption sits in the top-right corner, right-aligned, 20 pixels from the edge.
        NativeUiFactory.Place((RectTransform)card.Caption.transform, width - 190f, 16f, 170f, 24f);

        return card;
    }

    /// <summary>
    /// Hall-of-Fame-Daten in die drei Podiumskarten. Gibt die Anzahl gefüllter
    /// Karten zurück, damit die Tabelle darunter bei Rang 4 beginnt.
    /// </summary>
    private int FillPodium(JArray entries, string mySteamId)
    {
        // Always uses the first three entries of the full list, whatever the page, so the podium
        // stays the same while the table pages through rank 4 and below.
        int available = Mathf.Min(3, entries?.Count ?? 0);
        // With no entries the whole podium is hidden.
        _hofPodium.gameObject.SetActive(available > 0);
        if (available == 0)
            return 0;

        Color[] medalColors = { PeakWindowStyle.Gold, PeakWindowStyle.Silver, PeakWindowStyle.Bronze };
        for (int c = 0; c < 3; c++)
        {
            PodiumCard card = _podium[c];
            bool filled = c < available;
            card.Root.gameObject.SetActive(filled);
            if (!filled)
                continue;

            JToken entry = entries[c];
            // Falls back to the position when the server omits a rank.
            int rank = entry["rank"]?.Value<int>() ?? (c + 1);
            string name = PlayerNameSanitizer.Clean(entry["playerName"]?.ToString()) ?? Loc.T("common.anonymous");
            string steamId = entry["steamId"]?.ToString();
            int elo = entry["elo"]?.Value<int>() ?? 0;
            string tier = entry["tier"]?.ToString() ?? "UNRANKED";
            int wins = entry["duelWins"]?.Value<int>() ?? 0;
            int losses = entry["duelLosses"]?.Value<int>() ?? 0;

            // A missing own Steam id never matches, so an empty id on both sides does not mark a
            // card as "you".
            bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;
            Color medal = medalColors[c];

            // The medal colour is reused at low opacity: 20 percent for first place, 13 percent
            // for the others.
            card.Fill.color = new Color(medal.r, medal.g, medal.b, c == 0 ? 0.20f : 0.13f);
            // First place shows a crown; second and third show the icon of their tier.
            card.Icon.sprite = c == 0 ? RankedMenuIcons.GetCrownIcon() : RankedMenuIcons.GetTierIcon(tier);
            card.Icon.color = medal;

            card.Rank.text = $"#{rank}";
            card.Rank.color = medal;
            // The first-place name is cut at 16 characters because its font is larger; the others
            // at 18.
            card.Name.text = Truncate(name, c == 0 ? 16 : 18) + (isMe ? " " + Loc.T("common.you") : string.Empty);
            card.Name.color = isMe ? PeakWindowStyle.Pill : PeakWindowStyle.Heading;
            card.Tier.text = tier.ToUpperInvariant();
            card.Tier.color = RankedMenuIcons.GetTierColorOnLight(tier);
            card.Elo.text = elo.ToString("N0");
            card.Duels.text = $"{wins}W / {losses}L     {FormatCupRecord(entry)}";
            card.Caption.text = c == 0 ? Loc.T("menu.hof.champion") : string.Empty;
        }
        return available;
    }

    /// <summary>
    /// In the own-runs tab a click pins or unpins a comparison run, or selects a run for replay; in
    /// the other tabs it selects a ghost row if that row is eligible.
    /// </summary>
    private void SelectGhostRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= RowsPerPage) return;

        // The row is remembered even when not comparable, so RenderMyRuns can highlight it and the
        // replay button can use its local recording.
        if (_currentTab == TabType.MyRuns)
        {
            _selectedMyRun = _myRunRows[rowIndex];
            if (IsComparable(_selectedMyRun))
                PinComparisonRow(rowIndex);
            else
                RenderMyRuns();
            RefreshReplayButton();
            return;
        }

        GhostCandidate candidate = _rowCandidates[rowIndex];
        // Rows without a run id or without an eligible ghost cannot be selected.
        if (string.IsNullOrEmpty(candidate.RunId) || !candidate.Eligible) return;

        _selectedGhostRow = rowIndex;
        RefreshGhostSelection();
    }

    /// <summary>
    /// Applies ghost-selection state to every row and then updates the replay and training buttons.
    /// While selection is inactive all rows are cleared and disabled.
    /// </summary>
    private void RefreshGhostSelection()
    {
        for (int i = 0; i < RowsPerPage; i++)
        {
            GhostCandidate candidate = _rowCandidates[i];
            bool hasGhost = !string.IsNullOrEmpty(candidate.RunId);
            // A row is clickable only during an active ghost selection, with a run id and
            // eligible.
            bool eligible = _ghostSelectionActive && hasGhost && candidate.Eligible;

            // The selected row gets 20 percent blue, other eligible rows a faint 5 percent, and
            // everything else none.
            if (_rowHighlights[i] != null)
                _rowHighlights[i].color = i == _selectedGhostRow && eligible
                    ? new Color(0.24f, 0.45f, 0.78f, 0.20f)
                    : eligible
                        ? new Color(0.24f, 0.45f, 0.78f, 0.05f)
                        : Color.clear;

            // Dims rows that have a run but cannot be used as a ghost, for example because the map
            // is unknown to this client.
            if (_rowLabels[i] != null)
                _rowLabels[i].alpha = _ghostSelectionActive && hasGhost && !candidate.Eligible ? 0.42f : 1f;
            if (_rowButtons[i] != null)
                _rowButtons[i].interactable = eligible;
        }

        // The short-circuit keeps the array access away from index -1.
        bool hasSelection = _selectedGhostRow >= 0 && !string.IsNullOrEmpty(_rowCandidates[_selectedGhostRow].RunId);
        RefreshReplayButton();

        if (_trainGhostButton == null)
            return;

        _trainGhostButton.gameObject.SetActive(hasSelection);
        if (!hasSelection)
            return;

        // The button names the opponent, cut to 14 characters and upper-cased.
        string name = Truncate(_rowCandidates[_selectedGhostRow].PlayerName, 14);
        TextMeshProUGUI label = _trainGhostButton.GetComponentInChildren<TextMeshProUGUI>();
        label.text = Loc.T("menu.btn.trainVs", name.ToUpperInvariant());
    }

    /// <summary>
    /// Pager on the left (prev 26..216, page label 224..414, next 422..612); the training and
    /// replay buttons are right-aligned to the inner width.
    /// </summary>
    private void BuildFooter(RectTransform body, float y, float innerWidth)
    {
        _prevPageButton = PeakWindowStyle.CreatePill(body, "BtnPrev", Loc.T("menu.btn.prev"), WindowPadding, y, 190f, 46f, 19f);
        _prevPageButton.onClick.AddListener(PrevPage);

        _pageIndicatorLabel = PeakWindowStyle.CreateText(body, "PageIndicator", Loc.T("menu.page", 1, 1), 22f,
            PeakWindowStyle.TextPrimary, TextAlignmentOptions.Center);
        NativeUiFactory.Place((RectTransform)_pageIndicatorLabel.transform, 224f, y, 190f, 46f);

        _nextPageButton = PeakWindowStyle.CreatePill(body, "BtnNext", Loc.T("menu.btn.next"), 422f, y, 190f, 46f, 19f);
        _nextPageButton.onClick.AddListener(NextPage);

        // Right-aligned: x = 26 + 1608 - 330 = 1304.
        _trainGhostButton = PeakWindowStyle.CreatePill(body, "BtnTrainGhost", Loc.T("menu.btn.trainTop"),
            WindowPadding + innerWidth - 330f, y, 330f, 46f, 19f);
        _trainGhostButton.onClick.AddListener(TrainAgainstTopGhost);

        // Placed 12 pixels left of the training button.
        _replayButton = PeakWindowStyle.CreatePill(body, "BtnReplay", Loc.T("menu.btn.replay"),
            WindowPadding + innerWidth - 330f - 12f - 200f, y, 200f, 46f, 19f);
        _replayButton.onClick.AddListener(StartReplay);
        // Stays hidden until RefreshReplayButton finds something to replay.
        _replayButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Goes back through the same parent that GetParentPage reports to the page handler.
    /// </summary>
    private void CloseToMainMenu()
    {
        (UIPage parentPage, PageTransistion transition) = GetParentPage();
        if (parentPage != null)
            pageHandler.TransistionToPage(parentPage, transition);
    }

    #endregion

    #region Replays

    /// <summary>
    /// Starts a replay of the selected row: from a local recording in the own-runs tab, otherwise
    /// from the server using the ghost candidate's run data.
    /// </summary>
    private void StartReplay()
    {
        ReplayService replay = ReplayService.Instance;
        if (replay == null)
            return;

        // Failures are logged and also shown in the meta line above the table.
        void OnError(string error)
        {
            RankedLog.Warning("[Menu] Replay nicht startbar: " + error);
            if (_metaInfoLabel != null)
                _metaInfoLabel.text = error;
        }

        // In the own-runs tab only _selectedMyRun counts; the ghost selection is ignored.
        if (_currentTab == TabType.MyRuns)
        {
            if (_selectedMyRun == null)
                return;

            RankedLog.Info($"[Menu] Replay des eigenen Laufs {_selectedMyRun.Id}...");
            replay.StartFromLocal(_selectedMyRun, OnError);
            return;
        }

        // The same eligibility checks as in selection apply, so a stale index cannot start an
        // unusable replay.
        if (_selectedGhostRow < 0)
            return;

        GhostCandidate candidate = _rowCandidates[_selectedGhostRow];
        if (string.IsNullOrEmpty(candidate.RunId) || !candidate.Eligible)
            return;

        RankedLog.Info("[Menu] Replay von " + candidate.PlayerName + " (" + candidate.RunId + ")...");
        replay.StartFromServer(candidate.RunId, candidate.PlayerName, candidate.TotalMs,
            candidate.Seed, candidate.LevelIndex, candidate.MapSetHash, candidate.Route, OnError);
    }

    /// <summary>Replay für eigene Läufe mit lokaler Aufnahme oder eine wählbare Ghost-Zeile freigeben.</summary>
    private void RefreshReplayButton()
    {
        if (_replayButton == null)
            return;

        bool hasRecording;
        // Own runs need a local recording; leaderboard rows need a selected, eligible ghost.
        if (_currentTab == TabType.MyRuns)
        {
            hasRecording = _selectedMyRun != null && ReplayService.HasLocalRecording(_selectedMyRun);
        }
        else
        {
            hasRecording = _selectedGhostRow >= 0
                && !string.IsNullOrEmpty(_rowCandidates[_selectedGhostRow].RunId)
                && _rowCandidates[_selectedGhostRow].Eligible;
        }

        _replayButton.gameObject.SetActive(hasRecording);
    }

    #endregion

    #region Ghost-Rematch

    /// <summary>
    /// Starts a ghost race against the selected row. The candidate is a struct, so the values read
    /// here do not change if a later page load resets _rowCandidates.
    /// </summary>
    private void TrainAgainstTopGhost()
    {
        if (_selectedGhostRow < 0) return;

        GhostCandidate candidate = _rowCandidates[_selectedGhostRow];
        if (string.IsNullOrEmpty(candidate.RunId) || !candidate.Eligible) return;

        // These locals are captured by the success callback, which logs the player name after the
        // ghost has loaded.
        string runId = candidate.RunId;
        string playerName = candidate.PlayerName;
        long totalMs = candidate.TotalMs;
        int seed = candidate.Seed;
        int levelIndex = candidate.LevelIndex;
        string mapSetHash = candidate.MapSetHash;

        // Vor dem Ghost-Training die Ranked-Standardkonfiguration herstellen.
        RunConfigService.ResetToRankedDefaults();

        RankedLog.Info("[Menu] Starte Ghost-Training vs " + playerName + "...");
        // Does nothing when no DuelService instance exists. On success it launches straight to the
        // island; errors are only logged.
        DuelService.Instance?.StartGhostTraining(runId, playerName, totalMs, seed, levelIndex, mapSetHash,
            () =>
            {
                RankedLog.Info("[Menu] Ghost " + playerName + " geladen -> starte direkt ins Level!");
                RankedGameLauncher.LaunchDirectToIsland();
            },
            (string err) =>
            {
                RankedLog.Warning("[Menu] Ghost-Training Fehler: " + err);
            });
    }

    #endregion

    #region Ranking-Anzeige

    /// <summary>
    /// Shows tier and Elo for a ranked player, otherwise placement progress, plus the personal best
    /// for the static daily mode in both cases.
    /// </summary>
    private void RefreshPlayerCard()
    {
        if (_playerCardLabel == null) return;

        PlayerRating rating = RatingService.Instance?.CurrentRating;
        RunStorageService storage = Plugin.StorageService;
        // Without storage, or without a personal best ("--:--.---" from FormatPb), the card still
        // renders.
        string pbText = storage != null ? FormatPb(storage.GetPersonalBestMs(GameMode.StaticDaily)) : "-";

        // Hex yields RRGGBB without the '#', so every colour tag here adds it.
        string dim = Hex(PeakWindowStyle.TextMuted);

        // Treated as ranked only when the rating says so and the tier is not "UNRANKED" in any
        // letter case.
        if (rating != null && rating.Ranked && !string.Equals(rating.Tier, "UNRANKED", StringComparison.OrdinalIgnoreCase))
        {
            string tierHex = Hex(RankedMenuIcons.GetTierColorOnLight(rating.Tier));
            int duels = rating.DuelWins + rating.DuelLosses;
            // Integer percentage, rounded down: 7 wins and 3 losses give 700 / 10 = 70; with no
            // duels it stays 0.
            int winRate = duels > 0 ? rating.DuelWins * 100 / duels : 0;
            string primaryHex = Hex(PeakWindowStyle.TextPrimary);

            _playerCardLabel.text = $"<color=#{tierHex}>{rating.FormattedTierName}</color>   " +
                                    $"<color=#{Hex(PeakWindowStyle.Heading)}>{rating.Elo:N0} ELO</color>";

            _playerStatsLabel.text = $"<color=#{dim}>" + Loc.T("menu.card.duels", $"<color=#{primaryHex}>{rating.DuelWins}W / {rating.DuelLosses}L</color>", (object)winRate) + "</color>\n" +
                                     $"<color=#{dim}>" + Loc.T("menu.card.pb", (object)$"<color=#{primaryHex}>{pbText}</color>") + "</color>";
        }
        else
        {
            // Platzierungsphase: verbleibende Spiele bis zur Einstufung.
            int placementGames = rating?.PlacementGames ?? 0;
            // Placement text: the current count of placement games and, in the hint, how many
            // remain from three.
            string primaryHex = Hex(PeakWindowStyle.TextPrimary);

            _playerCardLabel.text = $"<color=#{Hex(PeakWindowStyle.Heading)}>" + Loc.T("menu.card.placement", (object)placementGames) + "</color>";

            // Remaining games are 3 minus the played count, never below 0: one game played shows
            // 2, four show 0.
            _playerStatsLabel.text = $"<color=#{dim}>" + Loc.T("menu.card.placementHint",
                (object)$"<color=#{primaryHex}>{Math.Max(0, 3 - placementGames)}</color>") + "</color>\n" +
                                  $"<color=#{dim}>" + Loc.T("menu.card.pb", (object)$"<color=#{primaryHex}>{pbText}</color>") + "</color>";
        }
    }

    /// <summary>
    /// Closes any picker, resets the page and reloads; the period, version, route, date and season
    /// choices are kept.
    /// </summary>
    private void SwitchTab(TabType tab)
    {
        // An open picker belongs to the previous tab's list.
        ClosePicker();
        _currentTab = tab;
        _currentPage = 0;
        RefreshTabButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// The period applies only to the daily tab; RefreshPeriodButtons also shows or hides the
    /// cup-date stepper.
    /// </summary>
    private void SwitchPeriod(PeriodFilter period)
    {
        _currentPeriod = period;
        _currentPage = 0;
        RefreshPeriodButtons();
        LoadCurrentTab();
    }

    /// <summary>
    /// Updates the tab pill states, the table heading and which filter row is visible, then the
    /// filter pills and stepper.
    /// </summary>
    private void RefreshTabButtons()
    {
        PeakWindowStyle.SetPillSelected(_tabEloButton, _currentTab == TabType.EloRanking);
        PeakWindowStyle.SetPillSelected(_tabStaticButton, _currentTab == TabType.StaticDaily);
        PeakWindowStyle.SetPillSelected(_tabSpeedrunButton, _currentTab == TabType.SpeedrunBoard);
        PeakWindowStyle.SetPillSelected(_tabMyRunsButton, _currentTab == TabType.MyRuns);

        // The hall-of-fame button marks its own selection through opacity, not SetPillSelected.
        RefreshHallOfFameButton();

        // Überschrift zum aktuellen Ranglisten-Typ; bei den eigenen Läufen die lokale Liste.
        PeakWindowStyle.SetBoxHeading(_tableBox, Loc.T(
            _currentTab == TabType.MyRuns ? "menu.box.myRuns"
            : _currentTab == TabType.HallOfFame ? "menu.box.hallOfFame"
            : "menu.box.table"));

        // Die Eigenen Läufe sind lokal + zeitgestempelt: kein Zeitfilter, keine Saison.
        _subFilterContainer.gameObject.SetActive(_currentTab != TabType.EloRanking && _currentTab != TabType.MyRuns);

        // Needed on every tab switch, because which filter pills and stepper show depends on the
        // tab.
        RefreshPeriodButtons();
    }

    /// <summary>
    /// Zeitfilter-/Stepper-Sichtbarkeit nach Board: Tagesranking → Daily/Cup +
    /// Datum-Stepper im Cup-Ergebnis; Speedrun → Versions- und Routenfilter; Eigene
    /// Läufe → nichts (kein Zeitfilter); Hall of Fame → nur der Saison-Stepper.
    /// </summary>
    private void RefreshPeriodButtons()
    {
        // Each pill set is shown only on its own tab; the selection states are set regardless, so
        // they are correct when the set appears.
        bool speedrun = _currentTab == TabType.SpeedrunBoard;
        bool daily = _currentTab == TabType.StaticDaily;

        _periodDailyButton.gameObject.SetActive(daily);
        _periodCupButton.gameObject.SetActive(daily);
        _versionCurrentButton.gameObject.SetActive(speedrun);
        _versionAllButton.gameObject.SetActive(speedrun);
        _routeFilterButton.gameObject.SetActive(speedrun);
        // Passing true finds the label even while the button is hidden outside the speedrun tab.
        _routeFilterButton.GetComponentInChildren<TextMeshProUGUI>(true).text = FormatRouteFilterLabel(_speedrunRouteBiome);
        PeakWindowStyle.SetPillSelected(_routeFilterButton, _speedrunRouteBiome != null);

        PeakWindowStyle.SetPillSelected(_periodDailyButton, _currentPeriod == PeriodFilter.Daily);
        PeakWindowStyle.SetPillSelected(_periodCupButton, _currentPeriod == PeriodFilter.CupResult);
        PeakWindowStyle.SetPillSelected(_versionCurrentButton, !_speedrunAllVersions);
        PeakWindowStyle.SetPillSelected(_versionAllButton, _speedrunAllVersions);

        // Runs last, so the stepper reflects the tab and period set above.
        RefreshStepper();
    }

    /// <summary>
    /// The lower bound is 0; the button's disabled state mirrors this.
    /// </summary>
    private void PrevPage()
    {
        if (_currentPage > 0)
        {
            _currentPage--;
            LoadCurrentTab();
        }
    }

    /// <summary>
    /// MaxPage uses the row count and list offset of the current tab, so the hall of fame pages by
    /// five.
    /// </summary>
    private void NextPage()
    {
        int maxPage = MaxPage();
        if (_currentPage < maxPage)
        {
            _currentPage++;
            LoadCurrentTab();
        }
    }

    /// <summary>
    /// The central reload: stops the previous fetch, shows a loading row, sets the paging geometry
    /// for the tab and starts the fetch or local render that fits the tab and period.
    /// </summary>
    private void LoadCurrentTab()
    {
        // Without this, the reply to an earlier tab or page could arrive last and overwrite the
        // rows.
        if (_fetchRoutine != null)
            StopCoroutine(_fetchRoutine);

        // Also clears the ghost candidates, so the train and replay buttons disappear until new
        // data arrives.
        SetRowsLoading();

        // The hall of fame shows five list rows in slots 5..9 below the podium and starts its list
        // at index 3 (rank 4); every other tab uses all ten rows from index 0.
        _rowsPerView = _currentTab == TabType.HallOfFame ? 5 : RowsPerPage;
        _firstRowSlot = _currentTab == TabType.HallOfFame ? 5 : 0;
        _listOffset = _currentTab == TabType.HallOfFame ? 3 : 0;

        if (_currentTab == TabType.EloRanking)
        {
            _tableHeaderLabel.text = EloColumns;
            // Server-side paging: page 2 requests offset 20 with limit 10.
            _fetchRoutine = StartCoroutine(FetchEloRatingsRoutine(_currentPage * RowsPerPage, RowsPerPage));
        }
        else if (_currentTab == TabType.SpeedrunBoard)
        {
            _tableHeaderLabel.text = SpeedrunBoardColumns;
            _fetchRoutine = StartCoroutine(FetchSpeedrunBoardRoutine(_currentPage * RowsPerPage, RowsPerPage));
        }
        else if (_currentTab == TabType.MyRuns)
        {
            _tableHeaderLabel.text = MyRunsColumns;
            RenderMyRuns();
        }
        else if (_currentTab == TabType.HallOfFame)
        {
            _tableHeaderLabel.text = HallOfFameColumns;
            _fetchRoutine = StartCoroutine(FetchHallOfFameRoutine());
        }
        else if (_currentPeriod == PeriodFilter.CupResult)
        {
            _tableHeaderLabel.text = CupColumns;
            // Cup results come as one full list, which the routine pages locally.
            _fetchRoutine = StartCoroutine(FetchCupResultRoutine());
        }
        else
        {
            _tableHeaderLabel.text = SpeedrunColumns;
            // The daily tab outside cup mode shows today's static daily board.
            _fetchRoutine = StartCoroutine(FetchSpeedrunLeaderboardRoutine(GameMode.StaticDaily, "daily", _currentPage * RowsPerPage, RowsPerPage));
        }
    }

    /* Eigene Läufe — lokal aus der RunStorage, kein Netzwerk. */

    private void RenderMyRuns()
    {
        // Own runs come from local storage and are never ghost candidates, so the candidates are
        // cleared before rendering.
        ClearGhostCandidates();
        // Clears the previous page's runs so empty slots stay null for SelectGhostRow and the
        // selection check.
        Array.Clear(_myRunRows, 0, _myRunRows.Length);

        RunStorageService storage = Plugin.StorageService;
        // With no storage service the tab shows an empty list.
        List<RunRecord> runs = storage != null ? storage.GetRecentRuns() : new List<RunRecord>();
        _totalEntries = runs.Count;
        // Must run before the row loop: it calls RefreshGhostSelection, which clears every row's
        // highlight and interactability, and the loop then sets them per run.
        UpdatePaginationDisplay();

        // Local paging: page 1 shows runs 10..19 of the recent-runs list.
        int startIdx = _currentPage * RowsPerPage;
        for (int i = 0; i < RowsPerPage; i++)
        {
            int runIndex = startIdx + i;
            if (runIndex >= runs.Count)
            {
                _rowLabels[i].text = string.Empty;
                _rowHighlights[i].color = Color.clear;
                _rowButtons[i].interactable = false;
                continue;
            }

            RunRecord run = runs[runIndex];
            // Storage is not null here, because runs can only be non-empty when storage returned
            // them.
            _myRunRows[i] = run;
            // Pro Kanal kann genau ein Lauf der Vergleich sein - den markieren wir.
            RunRecord pinned = storage.GetPinnedComparison(run.Mode, run.MapName, run.RouteIndex);
            // A run counts as pinned when the pinned run for its mode, map and route has the same
            // id.
            bool isPinned = pinned != null && pinned.Id == run.Id;
            string pinMark = isPinned ? $"  <color=#{Hex(PeakWindowStyle.Positive)}>{Loc.T("menu.myRuns.pinned")}</color>" : string.Empty;

            // Unfinished runs are marked DNF; finished runs with deaths show the death count;
            // clean runs show nothing.
            string status = run.Result != RunResult.Completed
                ? $" <size=75%><color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("state.dnf")}</color></size>"
                : run.Deaths > 0
                    ? $" <size=75%><color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("state.deaths", run.Deaths)}</color></size>"
                    : string.Empty;

            // Vollständige Läufe lassen sich als Vergleich anpinnen, andere nur
            // mit lokaler Aufnahme als Replay wählen.
            bool comparable = IsComparable(run);
            // Non-comparable runs can still be chosen for replay when a local recording exists.
            bool replayable = !comparable && ReplayService.HasLocalRecording(run);
            // Comparable rows show their highlight through the pin, so the plain selection
            // highlight applies only to the rest.
            bool selected = !comparable && ReferenceEquals(run, _selectedMyRun);

            // The position is the run's index in the whole list plus one, so numbering continues
            // across pages; a negative seed shows "-".
            _rowLabels[i].text =
                $"<pos=0>{runIndex + 1}</pos>" +
                $"<pos=70>{FormatTime(run.TotalMs)}{status}</pos>" +
                $"<pos=330>{run.MapName}</pos>" +
                $"<pos=560>{RunConfigService.GetRouteName(run.RouteIndex, run.LevelIndex)}</pos>" +
                $"<pos=780>{ModeShortName(run.Mode, run.RandomSeed)}</pos>" +
                $"<pos=1010>{(run.Seed >= 0 ? run.Seed.ToString() : "-")}</pos>" +
                $"<pos=1220>{run.StartTimeUtc.ToLocalTime():dd.MM.}</pos>{pinMark}";

            // Nicht wählbare Läufe sind ausgegraut.
            // Ausgewählt hellt die Zeile blau auf (wie bei den Läufertabellen).
            _rowLabels[i].alpha = comparable || replayable ? 1f : 0.42f;
            // Rows with nothing to pin or replay cannot be clicked.
            _rowButtons[i].interactable = comparable || replayable;
            _rowHighlights[i].color = isPinned || selected
                ? new Color(0.24f, 0.45f, 0.78f, 0.20f)
                : comparable || replayable
                    ? new Color(0.24f, 0.45f, 0.78f, 0.05f)
                    : Color.clear;
        }

        // Replaces the meta line that UpdatePaginationDisplay just wrote with an empty-list
        // message or a usage hint.
        _metaInfoLabel.text = runs.Count == 0
            ? Loc.T("menu.myRuns.empty")
            : Loc.T("menu.myRuns.hint");

        // A selected run that is no longer on this page is dropped, so the replay button cannot
        // refer to an unseen row.
        if (_selectedMyRun != null && Array.IndexOf(_myRunRows, _selectedMyRun) < 0)
            _selectedMyRun = null;

        RefreshReplayButton();
    }

    /// <summary>
    /// Als Vergleich taugt nur ein vollständiger Lauf: Abschluss, ohne Tod,
    /// mit Splits.
    /// </summary>
    private static bool IsComparable(RunRecord run)
        => run != null
        && run.Result == RunResult.Completed
        && run.Deaths == 0
        && run.Splits.Count > 0;

    /// <summary>Vergleich für die Runde des Laufs anpinnen bzw. wieder lösen.</summary>
    private void PinComparisonRow(int rowIndex)
    {
        // Toggles the pin for the run's mode, map and route: a click on the pinned run removes the
        // pin, any other comparable run replaces it.
        RunRecord run = _myRunRows[rowIndex];
        RunStorageService storage = Plugin.StorageService;
        if (run == null || storage == null)
            return;

        // Schlüssel = Modus, Map und Runde des Laufs (sein RouteIndex).
        RunRecord pinned = storage.GetPinnedComparison(run.Mode, run.MapName, run.RouteIndex);
        bool alreadyPinned = pinned != null && pinned.Id == run.Id;
        // Null removes the pin.
        storage.SetPinnedComparison(run.Mode, run.MapName, run.RouteIndex, alreadyPinned ? null : run);

        // Anpinnen schaltet die Vergleichswahl auf manuell.
        if (!alreadyPinned && !Plugin.ComparisonManual.Value)
        {
            Plugin.ComparisonManual.Value = true;
            RankedLog.Info("[Menu] Vergleich auf manuell gestellt - es wurde ein Lauf gewaehlt.");
        }

        // Re-renders so the pin marker and highlights move to the new state.
        RenderMyRuns();
    }

    /// <summary>
    /// Short label for a local run's mode enum; FormatModeShort does the same for the mode strings
    /// of server entries.
    /// </summary>
    private static string ModeShortName(GameMode mode, bool randomSeed = false)
    {
        return mode switch
        {
            GameMode.StaticDaily => Loc.T("mode.short.staticDaily"),
            GameMode.RankedDuel => Loc.T("mode.short.rankedDuel"),
            GameMode.Speedrun => Loc.T(randomSeed ? "mode.short.speedrunRandom" : "mode.short.speedrunSet"),
            GameMode.LiveRace => Loc.T("mode.short.liveRace"),
            GameMode.GhostTraining => Loc.T("mode.ghostTraining"),
            GameMode.Vanilla => "Vanilla",
            _ => mode.ToString()
        };
    }
    /// <summary>
    /// Clears the ghost state and shows a loading line in row 0 with the other rows empty, until
    /// the fetch fills them.
    /// </summary>
    private void SetRowsLoading()
    {
        ClearGhostCandidates();
        // Das Podium gehört nur zur Hall of Fame.
        if (_hofPodium != null && _currentTab != TabType.HallOfFame)
            _hofPodium.gameObject.SetActive(false);
        // The podium stays visible while the hall of fame reloads, so switching seasons does not
        // flicker it.
        _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>" + Loc.T("menu.loading") + "</color>";
        for (int i = 1; i < RowsPerPage; i++)
            _rowLabels[i].text = string.Empty;
    }

    /* Tabellen-Felder: Route (0 = Ganzer Berg, ≥1 = Segment),
       Map mit Biom-Signatur, Mode als Kürzel. */

    private static string FormatRoute(int route, string biomeName)
    {
        // Route 0 or below is the whole mountain. A segment with a biome name shows "Biome · 2",
        // without one a generic segment label with its number.
        if (route <= 0)
            return $"<color=#{Hex(PeakWindowStyle.TextMuted)}>" + Loc.T("menu.cell.wholeMountain") + "</color>";
        if (!string.IsNullOrEmpty(biomeName))
            return $"{biomeName} <color=#{Hex(PeakWindowStyle.TextMuted)}>· {route}</color>";
        return $"<color=#{Hex(PeakWindowStyle.TextMuted)}>" + Loc.T("menu.cell.segment", (object)route) + "</color>";
    }

    /// <summary>
    /// Unknown mode strings are shown as they came from the server.
    /// </summary>
    private static string FormatModeShort(string mode, bool randomSeed) => mode switch
    {
        "StaticDaily" => Loc.T("mode.short.staticDaily"),
        "RankedDuel" => Loc.T("mode.short.rankedDuel"),
        "Speedrun" => Loc.T(randomSeed ? "mode.short.speedrunRandom" : "mode.short.speedrunSet"),
        "LiveRace" => Loc.T("mode.short.liveRace"),
        _ => mode
    };

    /// <summary>
    /// Ghost-Kandidaten der aktuellen Ranglistenseite; die erste wählbare Zeile
    /// wird vorausgewählt.
    /// </summary>
    private void FillGhostCandidates(JArray entries)
    {
        // Rebuilds candidate slot i from entries[i] of the current page and preselects the first
        // eligible row; the rows marked ineligible are counted for the meta line.
        _selectedGhostRow = -1;
        _ghostSelectionActive = true;

        int blocked = 0;
        for (int i = 0; i < RowsPerPage; i++)
        {
            // Each slot is reset first, so rows beyond the entries or without a run id end up with
            // no candidate.
            _rowCandidates[i] = default;

            if (entries == null || i >= entries.Count)
                continue;

            JToken entry = entries[i];
            string runId = entry["runId"]?.ToString();
            // Entries without a run id cannot be replayed or raced and are skipped without
            // counting as blocked.
            if (string.IsNullOrEmpty(runId))
                continue;
            string mapSetHash = entry["mapSetHash"]?.ToString();

            // Wählbar nur mit Ghost-Aufnahme (fehlt das Feld, gilt sie als vorhanden)
            // und einer dem Client bekannten Map.
            bool eligible = (entry["hasGhost"]?.Value<bool>() ?? true) &&
                MapCatalog.HasMountain(entry["mapName"]?.ToString(), entry["biomeId"]?.ToString(), entry["gameVersion"]?.ToString());

            // Missing numeric fields become 0 and a name that cleans to null becomes "Ghost".
            _rowCandidates[i] = new GhostCandidate
            {
                RunId = runId,
                PlayerName = PlayerNameSanitizer.Clean(entry["playerName"]?.ToString()) ?? "Ghost",
                TotalMs = entry["totalMs"]?.Value<long>() ?? 0L,
                Seed = entry["seed"]?.Value<int?>() ?? 0,
                LevelIndex = entry["levelIndex"]?.Value<int?>() ?? 0,
                MapSetHash = mapSetHash,
                Route = entry["route"]?.Value<int?>() ?? 0,
                Eligible = eligible
            };

            if (!eligible)
            {
                blocked++;
                continue;
            }

            // Only the first eligible row is preselected.
            if (_selectedGhostRow < 0)
                _selectedGhostRow = i;
        }

        // Runs before the blocked count is stored, so the routines call UpdatePaginationDisplay
        // again after this to show the count.
        RefreshGhostSelection();
        _blockedGhostCount = blocked;
    }

    /// <summary>
    /// Number of ghost rows on the current page that cannot be used; while above 0 it replaces the
    /// normal meta line.
    /// </summary>
    private int _blockedGhostCount;

    /// <summary>
    /// Empties every candidate slot and switches ghost selection off, which also hides the train
    /// and replay buttons.
    /// </summary>
    private void ClearGhostCandidates()
    {
        for (int i = 0; i < RowsPerPage; i++)
            _rowCandidates[i] = default;
        _selectedGhostRow = -1;
        _blockedGhostCount = 0;
        // With selection inactive, RefreshGhostSelection clears all highlights and disables every
        // row button.
        _ghostSelectionActive = false;
        RefreshGhostSelection();
    }

    /// <summary>
    /// Highest zero-based page for the current tab, after removing the entries shown elsewhere (the
    /// podium's three).
    /// </summary>
    private int MaxPage()
    {
        int total = Math.Max(0, _totalEntries - _listOffset);
        // C# integer division truncates toward zero. Hall of fame with 20 entries: (17 - 1) / 5 =
        // 3, four pages. Elo with 25: 24 / 10 = 2, three pages. With 0 entries (-1) / 5 is 0, so
        // there is always one page.
        return Math.Max(0, (total - 1) / Math.Max(1, _rowsPerView));
    }

    /// <summary>
    /// Writes the page label, enables the pager pills and picks the meta line; the cup,
    /// hall-of-fame and own-runs views overwrite that line afterwards.
    /// </summary>
    private void UpdatePaginationDisplay()
    {
        int maxPage = MaxPage();
        _pageIndicatorLabel.text = Loc.T("menu.page", _currentPage + 1, maxPage + 1);
        SetPillEnabled(_prevPageButton, _currentPage > 0);
        SetPillEnabled(_nextPageButton, _currentPage < maxPage);
        // Also resets the row highlights, which is why RenderMyRuns calls this before its row
        // loop.
        RefreshGhostSelection();

        if (_metaInfoLabel != null)
        {
            string primaryHex = Hex(PeakWindowStyle.TextPrimary);

            // A blocked-ghost notice takes precedence over the board-specific and total lines.
            if (_blockedGhostCount > 0)
            {
                _metaInfoLabel.text = Loc.T("menu.meta.blocked", $"<color=#{primaryHex}>{_totalEntries}</color>", $"<color=#{Hex(PeakWindowStyle.Danger)}>{_blockedGhostCount}</color>");
            }
            else if (_currentTab == TabType.SpeedrunBoard)
            {
                _metaInfoLabel.text = Loc.T("menu.meta.speedrun", $"<color=#{primaryHex}>{_totalEntries}</color>", $"<color=#{primaryHex}>{MapCatalog.GameVersion}</color>", MapCatalog.MapSetHash, MapCatalog.SlotCount);
            }
            else
            {
                _metaInfoLabel.text = Loc.T("menu.meta.total", $"<color=#{primaryHex}>{_totalEntries}</color>");
            }
        }
    }

    /// <summary>
    /// Also marks enabled pills as selected, so the active pager buttons stand out visually.
    /// </summary>
    private static void SetPillEnabled(Button button, bool enabled)
    {
        if (button == null) return;
        button.interactable = enabled;
        PeakWindowStyle.SetPillSelected(button, enabled);
    }

    /// <summary>
    /// Own names are cut shorter (18 instead of 24) to leave room for the "you" suffix and are
    /// tinted in the pill colour.
    /// </summary>
    private static string FormatName(string name, bool isMe)
    {
        string display = PlayerNameSanitizer.Clean(name) ?? Loc.T("common.anonymous");
        if (!isMe) return Truncate(display, 24);
        return $"<color=#{Hex(PeakWindowStyle.Pill)}>" + Truncate(display, 18) + $" {Loc.T("common.you")}</color>";
    }

    /// <summary>
    /// Renders gold / silver / bronze counts followed by the total cup count. No cups gives a
    /// single dash; cups without medals give a dash for the medals and then the cup count.
    /// </summary>
    private static string FormatCupRecord(JToken entry)
    {
        int cups = entry["cups"]?.Value<int>() ?? 0;
        int gold = entry["cupGold"]?.Value<int>() ?? 0;
        int silver = entry["cupSilver"]?.Value<int>() ?? 0;
        int bronze = entry["cupBronze"]?.Value<int>() ?? 0;

        string muted = Hex(PeakWindowStyle.TextMuted);
        if (cups == 0) return $"<color=#{muted}>-</color>";

        string medals = gold + silver + bronze == 0
            ? $"<color=#{muted}>-</color>"
            : $"<color=#{Hex(PeakWindowStyle.Gold)}>{gold}</color>" +
              $"<color=#{muted}> / </color>" +
              $"<color=#{Hex(PeakWindowStyle.Silver)}>{silver}</color>" +
              $"<color=#{muted}> / </color>" +
              $"<color=#{Hex(PeakWindowStyle.Bronze)}>{bronze}</color>";

        return $"{medals}   <color=#{muted}>" + Loc.T("menu.hof.cupsOf", (object)cups) + "</color>";
    }

    /// <summary>
    /// Ranks 1 to 3 are tinted with their medal colour; all other ranks, including 0 or negatives,
    /// are muted.
    /// </summary>
    private static string FormatMedal(int rank)
    {
        // Top-3 mit goldenem/silbernem/bronzenem Rang-Text, sonst neutral.
        return rank switch
        {
            1 => $"<color=#{Hex(PeakWindowStyle.Gold)}>#1</color>",
            2 => $"<color=#{Hex(PeakWindowStyle.Silver)}>#2</color>",
            3 => $"<color=#{Hex(PeakWindowStyle.Bronze)}>#3</color>",
            _ => $"<color=#{Hex(PeakWindowStyle.TextMuted)}>#{rank}</color>",
        };
    }

    /// <summary>
    /// ToHtmlStringRGB returns six hex digits without alpha and without '#'; callers add the '#' in
    /// their colour tags.
    /// </summary>
    private static string Hex(Color color)
    {
        return ColorUtility.ToHtmlStringRGB(color);
    }

    /// <summary>
    /// Upper-cases the tier and adds a Roman division for sub 1 to 3: ("gold", 2) gives "GOLD II",
    /// while a null or other sub gives "GOLD". An empty tier shows "UNRANKED".
    /// </summary>
    private static string FormatTierShort(string tier, int? sub)
    {
        if (string.IsNullOrEmpty(tier) || string.Equals(tier, "UNRANKED", StringComparison.OrdinalIgnoreCase))
            return "UNRANKED";

        string division = sub switch
        {
            1 => "I",
            2 => "II",
            3 => "III",
            _ => "",
        };
        return string.IsNullOrEmpty(division) ? tier.ToUpperInvariant() : tier.ToUpperInvariant() + " " + division;
    }

    /// <summary>
    /// Returns "-" for null or empty text.
    /// </summary>
    private static string Truncate(string str, int maxLen)
    {
        if (string.IsNullOrEmpty(str)) return "-";
        // Keeps the total at maxLen, counting the ellipsis: a 14-character name with maxLen 10
        // keeps 9 characters plus "…".
        return str.Length > maxLen ? str.Substring(0, maxLen - 1) + "…" : str;
    }

    /// <summary>
    /// Null means no personal best yet and gives a placeholder with the same shape as FormatTime's
    /// output.
    /// </summary>
    private static string FormatPb(long? ms)
    {
        if (ms == null) return "--:--.---";
        return FormatTime(ms.Value);
    }

    /// <summary>
    /// Minutes are not capped at 59: 3,725,004 ms gives "62:05.004".
    /// </summary>
    private static string FormatTime(long ms)
    {
        TimeSpan ts = TimeSpan.FromMilliseconds(ms);
        return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    /// <summary>
    /// ISO-Zeitstempel als kurzes Datum in Client-Ortszeit (Format aus der
    /// Lokalisierung). Leer, wenn der Zeitstempel nicht lesbar ist.
    /// </summary>
    private static string FormatDateShort(string isoDate)
    {
        // Parsed with the current culture and shown in local time using the format from Loc;
        // unparseable text gives an empty cell.
        if (DateTime.TryParse(isoDate, out DateTime dt))
            return dt.ToLocalTime().ToString(RankedPeak.Localization.Loc.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
        return string.Empty;
    }

    #endregion

    #region Datenabfrage

    /// <summary>
    /// Loads the list of days that have a cup result (up to 90, newest first) and resets the
    /// selection to the newest. On a failed request the old list stays untouched.
    /// </summary>
    private IEnumerator FetchCupDates()
    {
        string url = LeaderboardApi + "/ranked/daily/dates?limit=90";
        using UnityWebRequest req = UnityWebRequest.Get(url);
        // Every request carries the same key header and timeout; the routines below repeat this
        // setup.
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            RankedLog.Warning("[Leaderboard] Cup-Tage nicht abrufbar: " + req.error);
            yield break;
        }

        try
        {
            JArray dates = JObject.Parse(req.downloadHandler.text)["dates"] as JArray;
            // Cleared only after a successful parse of the response, so a malformed body leaves
            // the previous list unchanged.
            _cupDates.Clear();
            if (dates != null)
            {
                foreach (JToken entry in dates)
                {
                    string date = entry["date"]?.ToString();
                    if (!string.IsNullOrEmpty(date))
                        _cupDates.Add(date);
                }
            }
            _cupDateIndex = 0; // neuester Tag
        }
        catch (Exception ex)
        {
            // A parse failure leaves _cupDates empty, which FetchCupResultRoutine reports as "no
            // cups".
            RankedLog.Error("[Leaderboard] Cup-Tage-Parse-Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows the cup result for the selected date and loads the list of dates first if needed. The
    /// server returns the full ranking, which is paged locally.
    /// </summary>
    private IEnumerator FetchCupResultRoutine()
    {
        // The dates are fetched only while the list is empty; once loaded they are reused until
        // the page object is destroyed.
        if (_cupDates.Count == 0)
        {
            yield return FetchCupDates();
        }

        // Still empty after loading: show the "no cup" message, a single page and a disabled
        // stepper.
        if (_cupDates.Count == 0)
        {
            _fetchRoutine = null;
            _totalEntries = 0;
            UpdatePaginationDisplay();
            RefreshStepper();
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>{Loc.T("menu.cup.empty")}</color>";
            for (int i = 1; i < RowsPerPage; i++)
                _rowLabels[i].text = string.Empty;
            yield break;
        }

        // The clamp keeps the index valid if a fresh dates list is shorter than the one the index
        // was chosen from.
        string date = _cupDates[Mathf.Clamp(_cupDateIndex, 0, _cupDates.Count - 1)];
        string url = LeaderboardApi + "/ranked/daily/results?date=" + UnityWebRequest.EscapeURL(date);
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;
        yield return req.SendWebRequest();

        // Cleared once the request returns; a later LoadCurrentTab then has nothing to stop.
        _fetchRoutine = null;

        if (req.result != UnityWebRequest.Result.Success)
        {
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.unreachable")}</color>";
            yield break;
        }

        try
        {
            JObject json = JObject.Parse(req.downloadHandler.text);
            JArray entries = json["entries"] as JArray;
            // The total is the full list length, since this endpoint does not page on the server.
            _totalEntries = entries?.Count ?? 0;
            UpdatePaginationDisplay();
            RefreshStepper();

            string mySteamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            string dim = Hex(PeakWindowStyle.TextMuted);
            string headingHex = Hex(PeakWindowStyle.Heading);
            string greenHex = Hex(PeakWindowStyle.Positive);
            string redHex = Hex(PeakWindowStyle.Danger);

            // Local paging: page 1 shows entries 10..19.
            int startIdx = _currentPage * RowsPerPage;
            // Replaces the generic total from UpdatePaginationDisplay with the date and
            // participant count; nothing is shown for an empty cup.
            _metaInfoLabel.text = _totalEntries == 0 ? string.Empty : Loc.T("menu.cup.meta", FormatCupDate(date), _totalEntries);

            for (int i = 0; i < RowsPerPage; i++)
            {
                int entryIdx = startIdx + i;
                if (entries == null || entryIdx >= entries.Count)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                JToken entry = entries[entryIdx];
                // A missing rank falls back to the entry's position in the full list.
                int rank = entry["rank"]?.Value<int>() ?? (entryIdx + 1);
                string name = entry["playerName"]?.ToString() ?? Loc.T("common.anonymous");
                string steamId = entry["steamId"]?.ToString();
                long ms = entry["totalMs"]?.Value<long>() ?? 0;
                int delta = entry["eloDelta"]?.Value<int>() ?? 0;
                int? eloAfter = entry["eloAfter"]?.Value<int?>();
                bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;
                string deltaText = delta > 0 ? $"+{delta}" : delta.ToString(CultureInfo.InvariantCulture);
                string deltaColor = delta > 0 ? greenHex : delta < 0 ? redHex : dim;

                string eloAfterText = eloAfter.HasValue ? eloAfter.Value.ToString("N0", CultureInfo.InvariantCulture) : "-";

                _rowLabels[i].text =
                    $"<pos=0>{FormatMedal(rank)}</pos>" +
                    $"<pos=70>{FormatName(name, isMe)}</pos>" +
                    $"<pos=560>{FormatTime(ms)}</pos>" +
                    $"<pos=880><color=#{deltaColor}>{deltaText}</color></pos>" +
                    $"<pos=1180><color=#{headingHex}>{eloAfterText}</color></pos>";
            }
        }
        catch (Exception err)
        {
            RankedLog.Error("[Leaderboard] Cup-Parse-Fehler: " + err.Message);
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.cup")}</color>";
        }
    }

    /// <summary>
    /// Fetches one server-side page of Elo ratings; the server's "total" drives the pager.
    /// </summary>
    private IEnumerator FetchEloRatingsRoutine(int offset, int limit)
    {
        string url = $"{LeaderboardApi}/ranked/ratings?limit={limit}&offset={offset}";
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;

        yield return req.SendWebRequest();
        // From here on a new LoadCurrentTab will not stop this routine, though it could still be
        // parsing; the parse runs without further yields, so it finishes in this frame.
        _fetchRoutine = null;

        if (req.result != UnityWebRequest.Result.Success)
        {
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.unreachable")}</color>";
            yield break;
        }

        try
        {
            JObject json = JObject.Parse(req.downloadHandler.text);
            JArray entries = json["entries"] as JArray;
            // The pager is updated before rows are drawn, so it is correct even on the empty-list
            // path.
            _totalEntries = json["total"]?.Value<int>() ?? 0;
            string mySteamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            UpdatePaginationDisplay();

            // Row 0 gets the empty message; SetRowsLoading already cleared rows 1..9.
            if (entries == null || entries.Count == 0)
            {
                _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>" + Loc.T("menu.empty.elo") + "</color>";
                yield break;
            }

            string dim = Hex(PeakWindowStyle.TextMuted);
            string headingHex = Hex(PeakWindowStyle.Heading);

            for (int i = 0; i < RowsPerPage; i++)
            {
                if (i >= entries.Count)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                JToken entry = entries[i];
                // Without a server rank the position comes from offset + row + 1, which continues
                // across pages.
                int rank = entry["rank"]?.Value<int>() ?? (offset + i + 1);
                string name = entry["playerName"]?.ToString() ?? Loc.T("common.anonymous");
                string steamId = entry["steamId"]?.ToString();
                // A missing Elo shows as 1000 here, unlike the hall of fame, which uses 0.
                int elo = entry["elo"]?.Value<int>() ?? 1000;
                string tier = entry["tier"]?.ToString() ?? "UNRANKED";
                int? sub = entry["sub"]?.Value<int?>();
                int wins = entry["duelWins"]?.Value<int>() ?? 0;
                int losses = entry["duelLosses"]?.Value<int>() ?? 0;

                bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;

                string medal = FormatMedal(rank);
                string tierHex = Hex(RankedMenuIcons.GetTierColorOnLight(tier));
                string tierLabel = FormatTierShort(tier, sub);
                string nameText = FormatName(name, isMe);

                _rowLabels[i].text =
                    $"<pos=0>{medal}</pos>" +
                    $"<pos=70>{nameText}</pos>" +
                    $"<pos=470><color=#{tierHex}>{tierLabel}</color></pos>" +
                    $"<pos=880><color=#{headingHex}>{elo:N0}</color></pos>" +
                    $"<pos=1150><color=#{dim}>{wins}W / {losses}L</color></pos>";
            }
        }
        catch (Exception ex)
        {
            RankedLog.Error("[Leaderboard] ELO-Parse-Fehler: " + ex.Message);
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.elo")}</color>";
        }
    }

    /// <summary>
    /// Hall of Fame: Top der gewählten Saison mit Rang, Titel/ELO, Duellbilanz
    /// und Cup-Erfolgen.
    /// </summary>
    private IEnumerator FetchHallOfFameRoutine()
    {
        if (_hofSeasons.Count == 0)
        {
            yield return FetchHallOfFameSeasons();
        }

        // No finished season available: empty state with the podium hidden and no meta line.
        if (_hofSeasons.Count == 0)
        {
            _fetchRoutine = null;
            _totalEntries = 0;
            UpdatePaginationDisplay();
            RefreshStepper();
            _hofPodium.gameObject.SetActive(false);
            _metaInfoLabel.text = string.Empty;
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>{Loc.T("menu.hof.empty")}</color>";
            for (int i = 1; i < RowsPerPage; i++)
                _rowLabels[i].text = string.Empty;
            yield break;
        }

        // The clamp keeps the index valid after the season list has changed length.
        string season = _hofSeasons[Mathf.Clamp(_hofSeasonIndex, 0, _hofSeasons.Count - 1)];
        // Up to 200 entries are requested at once; the podium and table page through them locally.
        string url = LeaderboardApi + "/ranked/halloffame?limit=200&season=" + UnityWebRequest.EscapeURL(season);
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;

        yield return req.SendWebRequest();
        _fetchRoutine = null;

        if (req.result != UnityWebRequest.Result.Success)
        {
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.unreachable")}</color>";
            yield break;
        }

        try
        {
            JObject json = JObject.Parse(req.downloadHandler.text);
            JArray entries = json["entries"] as JArray;
            // The full list length counts the podium entries too; MaxPage subtracts _listOffset
            // from it.
            _totalEntries = entries?.Count ?? 0;
            UpdatePaginationDisplay();
            RefreshStepper();

            string mySteamId = SteamIdentity.GetSteamId64();
            string dim = Hex(PeakWindowStyle.TextMuted);
            string headingHex = Hex(PeakWindowStyle.Heading);

            // Tabelle ab Rang 4, da das Podium die Plaetze 1-3 zeigt.
            int startIdx = _listOffset + _currentPage * _rowsPerView;

            _metaInfoLabel.text = Loc.T("menu.hof.meta", season, _totalEntries);

            // The return value is not used; the table offset comes from _listOffset instead.
            FillPodium(entries, mySteamId);

            for (int i = 0; i < RowsPerPage; i++)
            {
                // Slots under the podium stay empty.
                if (i < _firstRowSlot)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                // Slot 5 on page 0 reads entry 3 (rank 4). On page 1, startIdx is 3 + 5 = 8, so
                // slots 5..9 read entries 8..12.
                int entryIdx = startIdx + (i - _firstRowSlot);
                if (entries == null || entryIdx >= entries.Count)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                JToken entry = entries[entryIdx];
                int rank = entry["rank"]?.Value<int>() ?? (entryIdx + 1);
                string name = entry["playerName"]?.ToString() ?? Loc.T("common.anonymous");
                string steamId = entry["steamId"]?.ToString();
                int elo = entry["elo"]?.Value<int>() ?? 0;
                string tier = entry["tier"]?.ToString() ?? "UNRANKED";
                int wins = entry["duelWins"]?.Value<int>() ?? 0;
                int losses = entry["duelLosses"]?.Value<int>() ?? 0;

                bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;
                string tierHex = Hex(RankedMenuIcons.GetTierColorOnLight(tier));
                string medal = FormatMedal(rank);

                _rowLabels[i].text =
                    $"<pos=0>{medal}</pos>" +
                    $"<pos=70>{FormatName(name, isMe)}</pos>" +
                    $"<pos=440><color=#{tierHex}>{tier}</color></pos>" +
                    $"<pos=800><color=#{headingHex}>{elo:N0}</color></pos>" +
                    $"<pos=1020>{FormatCupRecord(entry)}</pos>" +
                    $"<pos=1330><color=#{dim}>{wins}W / {losses}L</color></pos>";
            }
        }
        catch (Exception ex)
        {
            RankedLog.Error("[Leaderboard] Hall-of-Fame-Parse-Fehler: " + ex.Message);
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.hof")}</color>";
        }
    }

    /// <summary>
    /// Loads the season list and keeps only finished seasons; the selection goes back to index 0. A
    /// failed request leaves the old list.
    /// </summary>
    private IEnumerator FetchHallOfFameSeasons()
    {
        string url = LeaderboardApi + "/ranked/seasons";
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            RankedLog.Warning("[Leaderboard] Saisonliste nicht abrufbar: " + req.error);
            yield break;
        }

        try
        {
            // Cleared only after a successful parse, like the cup dates.
            JArray seasons = JObject.Parse(req.downloadHandler.text)["seasons"] as JArray;
            _hofSeasons.Clear();
            if (seasons != null)
            {
                foreach (JToken entry in seasons)
                {
                    string season = entry["season"]?.ToString();
                    // A missing is_active counts as 0, so such a season is listed.
                    int isActive = entry["is_active"]?.Value<int>() ?? 0;
                    // Eine laufende Saison ist noch nicht gewertet.
                    if (!string.IsNullOrEmpty(season) && isActive == 0)
                        _hofSeasons.Add(season);
                }
            }
            _hofSeasonIndex = 0;
        }
        catch (Exception ex)
        {
            RankedLog.Error("[Leaderboard] Saison-Parse-Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches one server page of the speedrun board with the version and route filters, fills the
    /// rows and ghost candidates and learns the routes offered by the route filter.
    /// </summary>
    private IEnumerator FetchSpeedrunBoardRoutine(int offset, int limit)
    {
        string url = $"{LeaderboardApi}/ranked/speedrun?limit={limit}&offset={offset}";
        // "All versions" or an unknown game version sends no version parameter.
        if (!_speedrunAllVersions && !string.IsNullOrEmpty(MapCatalog.GameVersion))
            url += "&gameVersion=" + UnityWebRequest.EscapeURL(MapCatalog.GameVersion);
        // The two route filters exclude each other: a chosen biome is sent by name, otherwise
        // route=0 asks for whole-mountain runs.
        url += !string.IsNullOrEmpty(_speedrunRouteBiome)
            ? "&routeBiome=" + UnityWebRequest.EscapeURL(_speedrunRouteBiome)
            : "&route=0";
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;

        yield return req.SendWebRequest();
        // Cleared as soon as the request returns, so only parsing remains.
        _fetchRoutine = null;

        if (req.result != UnityWebRequest.Result.Success)
        {
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.unreachable")}</color>";
            yield break;
        }

        try
        {
            JObject json = JObject.Parse(req.downloadHandler.text);
            JArray entries = json["entries"] as JArray;
            // The pager is updated before the empty check, so even an empty board shows "1 / 1".
            _totalEntries = json["total"]?.Value<int>() ?? 0;
            string mySteamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            UpdatePaginationDisplay();

            if (entries == null || entries.Count == 0)
            {
                string emptyText = _speedrunAllVersions
                    ? Loc.T("menu.empty.speedrun")
                    : Loc.T("menu.empty.speedrunVersion", MapCatalog.GameVersion);
                _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>{emptyText}</color>";
                yield break;
            }

            string dim = Hex(PeakWindowStyle.TextMuted);
            string greenHex = Hex(PeakWindowStyle.Positive);
            string headingHex = Hex(PeakWindowStyle.Heading);

            for (int i = 0; i < RowsPerPage; i++)
            {
                if (i >= entries.Count)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                JToken entry = entries[i];
                int rank = entry["rank"]?.Value<int>() ?? (offset + i + 1);
                string name = entry["playerName"]?.ToString() ?? Loc.T("common.anonymous");
                string steamId = entry["steamId"]?.ToString();
                long ms = entry["totalMs"]?.Value<long>() ?? 0;
                int seed = entry["seed"]?.Value<int?>() ?? 0;
                string createdAt = entry["createdAt"]?.ToString() ?? string.Empty;
                string mapName = entry["mapName"]?.ToString() ?? "?";
                string biomeId = entry["biomeId"]?.ToString();
                string gameVersion = entry["gameVersion"]?.ToString();
                string mode = entry["mode"]?.ToString() ?? "?";
                bool randomSeed = entry["randomSeed"]?.Value<bool?>() ?? false;
                int route = entry["route"]?.Value<int?>() ?? 0;
                string routeBiome = entry["routeBiomeName"]?.ToString();
                bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;

                string medal = FormatMedal(rank);
                string time = FormatTime(ms);
                string date = FormatDateShort(createdAt);
                string nameText = FormatName(name, isMe);
                string mapText = !string.IsNullOrEmpty(biomeId)
                    ? $"{mapName} <size=80%>{MapCatalog.ToDisplaySignature(biomeId)}</size>"
                    : mapName;
                // The version is dimmed when this client knows the map for that version and shown
                // in the danger colour otherwise; a missing version shows "?".
                string versionText = MapCatalog.HasMountain(mapName, biomeId, gameVersion)
                    ? $"<color=#{dim}>{gameVersion}</color>"
                    : $"<color=#{Hex(PeakWindowStyle.Danger)}>{(string.IsNullOrEmpty(gameVersion) ? "?" : gameVersion)}</color>";

                _rowLabels[i].text =
                    $"<pos=0>{medal}</pos>" +
                    $"<pos=60>{nameText}</pos>" +
                    $"<pos=370><color=#{greenHex}>{time}</color></pos>" +
                    $"<pos=550><color=#{headingHex}>{mapText}</color></pos>" +
                    $"<pos=760><size=85%>{FormatRoute(route, routeBiome)}</size></pos>" +
                    $"<pos=940><color=#{dim}><size=85%>{seed}</size></color></pos>" +
                    $"<pos=1090>{versionText}</pos>" +
                    $"<pos=1190><color=#{dim}><size=85%>{FormatModeShort(mode, randomSeed)}</size></color></pos>" +
                    $"<pos=1420><color=#{dim}><size=85%>{date}</size></color></pos>";
            }

            // Needs the same entries array as the rows, so candidate slot i matches row i.
            FillGhostCandidates(entries);

            // Bekannte Routen (Biom-Namen) des aktuellen Versionsfilters für den Filter-Button
            _knownRouteBiomes.Clear();
            // The route list is relearned on every successful load, so CycleRouteFilter always
            // cycles through the routes of the latest response.
            if (json["routes"] is JArray routeList)
            {
                foreach (JToken r in routeList)
                {
                    string biomeName = r["biomeName"]?.ToString();
                    if (!string.IsNullOrEmpty(biomeName) && !_knownRouteBiomes.Contains(biomeName))
                        _knownRouteBiomes.Add(biomeName);
                }
            }

            // A second call so the meta line picks up the blocked-ghost count that
            // FillGhostCandidates has just stored.
            UpdatePaginationDisplay();
        }
        catch (Exception err)
        {
            RankedLog.Error("[Leaderboard] Speedrun-Board-Parse-Fehler: " + err.Message);
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.speedrunBoard")}</color>";
        }
    }

    /// <summary>
    /// Fetches today's single-player board for the given mode and period with server paging; it
    /// uses the same row and ghost setup as the speedrun board, without route and mode columns.
    /// </summary>
    private IEnumerator FetchSpeedrunLeaderboardRoutine(GameMode mode, string period, int offset, int limit)
    {
        // The mode enum is written by its name into the query.
        string url = $"{LeaderboardApi}/ranked/leaderboards?mode={mode}&playerCount=1&period={period}&limit={limit}&offset={offset}";
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("X-API-Key", ApiKey);
        req.timeout = RequestTimeoutSeconds;

        yield return req.SendWebRequest();
        _fetchRoutine = null;

        if (req.result != UnityWebRequest.Result.Success)
        {
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.unreachable")}</color>";
            yield break;
        }

        try
        {
            JObject json = JObject.Parse(req.downloadHandler.text);
            JArray entries = json["entries"] as JArray;
            // As with the Elo board, the pager relies on the server's "total" rather than on the
            // length of the page.
            _totalEntries = json["total"]?.Value<int>() ?? 0;
            string mySteamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            UpdatePaginationDisplay();

            if (entries == null || entries.Count == 0)
            {
                string emptyText = Loc.T("menu.empty.dailyToday");
                _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.TextMuted)}>{emptyText}</color>";
                yield break;
            }

            string dim = Hex(PeakWindowStyle.TextMuted);
            string greenHex = Hex(PeakWindowStyle.Positive);

            for (int i = 0; i < RowsPerPage; i++)
            {
                if (i >= entries.Count)
                {
                    _rowLabels[i].text = string.Empty;
                    continue;
                }

                JToken entry = entries[i];
                int rank = entry["rank"]?.Value<int>() ?? (offset + i + 1);
                string name = entry["playerName"]?.ToString() ?? Loc.T("common.anonymous");
                string steamId = entry["steamId"]?.ToString();
                long ms = entry["totalMs"]?.Value<long>() ?? 0;
                int seed = entry["seed"]?.Value<int?>() ?? 0;
                string createdAt = entry["createdAt"]?.ToString() ?? string.Empty;
                string mapName = entry["mapName"]?.ToString() ?? "?";
                string mapGameVersion = entry["gameVersion"]?.ToString();
                string biomeId = entry["biomeId"]?.ToString();
                bool isMe = !string.IsNullOrEmpty(mySteamId) && steamId == mySteamId;

                string medal = FormatMedal(rank);
                string time = FormatTime(ms);
                string date = FormatDateShort(createdAt);
                string nameText = FormatName(name, isMe);
                // The same version colouring as the speedrun board: danger colour when this client
                // does not know the map.
                string versionText = MapCatalog.HasMountain(mapName, biomeId, mapGameVersion)
                    ? $"<color=#{dim}>{mapGameVersion}</color>"
                    : $"<color=#{Hex(PeakWindowStyle.Danger)}>{(string.IsNullOrEmpty(mapGameVersion) ? "?" : mapGameVersion)}</color>";

                _rowLabels[i].text =
                    $"<pos=0>{medal}</pos>" +
                    $"<pos=70>{nameText}</pos>" +
                    $"<pos=470><color=#{greenHex}>{time}</color></pos>" +
                    $"<pos=700><color=#{Hex(PeakWindowStyle.Heading)}>{mapName}</color></pos>" +
                    $"<pos=950><color=#{dim}>{seed}</color></pos>" +
                    "<pos=1200>" + versionText + "</pos>" +
                    $"<pos=1380><color=#{dim}>{date}</color></pos>";
            }

            // Ghost candidates are filled only on the success path; on errors the state from
            // SetRowsLoading (no candidates) remains.
            FillGhostCandidates(entries);
            // Repeated after FillGhostCandidates so the blocked count reaches the meta line.
            UpdatePaginationDisplay();
        }
        catch (Exception err)
        {
            RankedLog.Error("[Leaderboard] Speedrun-Parse-Fehler: " + err.Message);
            _rowLabels[0].text = $"<color=#{Hex(PeakWindowStyle.Danger)}>{Loc.T("menu.error.leaderboard")}</color>";
        }
    }
    #endregion

    #region Nested types

    /// <summary>
    /// References to one podium card's objects, filled by BuildPodiumCard and written by
    /// FillPodium.
    /// </summary>
    private struct PodiumCard { public RectTransform Root; public Image Fill, Icon; public TextMeshProUGUI Rank, Name, Tier, Elo, Duels, Caption; }

    #endregion
}
