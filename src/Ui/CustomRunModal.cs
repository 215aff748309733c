/*
 * Builds and drives one in-game window for setting up either a solo speedrun or a live race: fixed
 * seed or random mode, map slot, ascent and route, plus race-only options, invite codes and a
 * shared race board. Two instances are created on demand and kept in static fields, one per mode,
 * and opening one closes the other; while RaceService holds a race, a speedrun request opens the
 * race window instead. Controls are built once at fixed coordinates. RefreshDisplay then copies
 * server race settings into the local fields and sets which controls are selected and usable, and
 * RefreshLayout stacks the visible boxes and resizes the window. A lobby host's changes go out
 * through PushRaceConfig, and the RaceService.RaceUpdated event brings race data back through
 * RefreshDisplay.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Ui;
using RankedPeak.Ui.Native;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace RankedPeak.Ui;

public class CustomRunModal : MenuWindow
{
    /// <summary>
    /// Window width; with WindowPadding on both sides it leaves an inner width of 1180 - 2 * 26 =
    /// 1128 px, and each box keeps BoxPadding per side on top of that, leaving 1080 px of content
    /// width.
    /// </summary>
    private const float WindowWidth = 1180f;
    private const float TitleBarHeight = 82f;
    private const float WindowPadding = 26f;
    private const float BoxPadding = 24f;
    private const float BoxGap = 14f;
    private const float BodyBottomPadding = 18f;
    /// <summary>
    /// Range for generated seeds; UnityEngine.Random.Range with ints excludes the maximum, so rolls
    /// land in 100000000..999999998. Nine digits matches the seed field's limit of 9 characters;
    /// typed seeds are not clamped to this range.
    /// </summary>
    private const int MinSeed = 100000000;
    private const int MaxSeed = 999999999;
    /// <summary>
    /// Participant text slots are built once and laid out four per line; 32 equals the largest
    /// PlayerSteps entry, so a full lobby at the top size gets a row for every runner.
    /// </summary>
    private const int MaxParticipantRows = 32;
    private const int ParticipantColumns = 4;
    private const float ParticipantRowHeight = 22f;
    private const float ModeRowY = 8f;
    private const float ModeRowHeight = 44f;
    private const float MountainBoxHeight = 194f;
    private const float RandomBoxHeight = 96f;
    private const float AscentBoxHeight = 128f;
    private const float RouteBoxHeight = 146f;
    private const float RaceBoxHeight = 300f;
    private const float RoleBoxHeight = 170f;
    private const float FooterHeight = 52f;
    /// <summary>
    /// Vertical offsets inside a box: the first control row and the map row of the mountain box;
    /// the race box reuses SeedRowY for its first row.
    /// </summary>
    private const float SeedRowY = 50f;
    private const float MapRowY = 112f;

    /// <summary>
    /// Lobby sizes that StepPlayers moves between; the order must stay ascending because
    /// StepPlayers gets the next larger or smaller size by moving one index.
    /// </summary>
    private static readonly int[] PlayerSteps = { 2, 3, 4, 6, 8, 12, 16, 24, 32 };
    /// <summary>
    /// Auto-end options in milliseconds, cycled by NextAutoEnd; 0 means off, and the cycle wraps
    /// back to 0 after the last entry of 600000 ms (10 minutes).
    /// </summary>
    private static readonly int[] AutoEndStepsMs = { 0, 30000, 60000, 120000, 180000, 300000, 600000 };

    /// <summary>
    /// One cached window per mode; OpenModal creates each on first use and reuses it afterwards,
    /// and CloseAll checks both.
    /// </summary>
    private static CustomRunModal _speedrunInstance;
    private static CustomRunModal _raceInstance;

    // Welcher Einstieg gerade ansteht. Das Modul ist eins für alles - Speedrun,
    // Race-Modus und Zuschauer - aber nie alles gleichzeitig zu sehen.
    private RaceView _view;

    /// <summary>
    /// Full-screen container built by BuildUi; it is null before the first build and again after a
    /// language change destroys it, which panel and Update both check.
    /// </summary>
    private RectTransform _root;
    private PeakWindowStyle.WindowParts _window;

    private TMP_InputField _seedInput;
    private TMP_InputField _codeInput;

    private TextMeshProUGUI _ascentDescriptionLabel;
    private TextMeshProUGUI _routeDescriptionLabel;
    private TextMeshProUGUI _summaryLabel;
    private TextMeshProUGUI _levelLabel;
    private TextMeshProUGUI _levelDescriptionLabel;
    private TextMeshProUGUI _playersLabel;
    private TextMeshProUGUI _codeLabel;
    private TextMeshProUGUI _modeHintLabel;
    private TextMeshProUGUI _joinHintLabel;

    private RectTransform _mountainBox;
    private RectTransform _randomBox;
    private RectTransform _ascentBox;
    private RectTransform _routeBox;
    private RectTransform _raceBox;
    private RectTransform _roleBox;
    private Button _staticModeButton;
    private Button _randomModeButton;
    private Button _dailyButton;
    private Button _rollSeedButton;
    private Button _copySeedButton;
    private Button _levelPrevButton;
    private Button _levelNextButton;
    private Button _todayButton;
    private Button _playersPrevButton;
    private Button _playersNextButton;
    private Button _autoStartButton;
    private Button _rivalsButton;
    private Button _startButton;
    private Button _cancelButton;
    private Button _backButton;
    private Button _createButton;
    private Button _hostStartButton;
    private Button _leaveButton;
    private Button _copyCodeButton;
    private Button _joinButton;
    private Button _spectateButton;
    private Button _spectatorsButton;
    private Button _autoEndButton;
    private Button _voiceButton;
    private Button _rulesButton;

    private PeakWindowStyle.ScrollArea _participantArea;
    private RaceBoardPanel _boardPanel;
    /// <summary>
    /// The pill lists are index-aligned with values: _ascentPills[i] stands for ascent i - 1 (the
    /// first pill is ascent -1), and _routePills[i] stands for route i. OnLanguageChanged clears
    /// them before a rebuild so they never hold destroyed buttons.
    /// </summary>
    private readonly List<Button> _ascentPills = new List<Button>();
    private readonly List<Button> _routePills = new List<Button>();
    private readonly List<TextMeshProUGUI> _participantRows = new List<TextMeshProUGUI>();
    /// <summary>
    /// Scratch list reused by RefreshRaceSection to sort the runners for display without reordering
    /// race.Runners itself.
    /// </summary>
    private readonly List<RaceParticipant> _standings = new List<RaceParticipant>();

    /// <summary>
    /// Gates RefreshDisplay and the language rebuild; BuildUi sets it, and it is cleared again when
    /// the root is destroyed.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Records whether ModalGuard has been told this window is open, so repeated OnOpen or OnClose
    /// calls each count only once.
    /// </summary>
    private bool _registeredOpen;
    /// <summary>
    /// Fixed when OpenModal creates the instance; it decides whether the role box, race box and
    /// board are built at all.
    /// </summary>
    private bool _raceMode;
    private bool _randomMode;
    /// <summary>
    /// Local copy of the run settings. In the race window, while a race exists, RefreshDisplay
    /// overwrites all of them from the race data on every refresh, so a local edit only lasts if
    /// PushRaceConfig sends it to the server.
    /// </summary>
    private int _seed = MinSeed;
    private int _ascent;
    private int _routeIndex;
    private int _levelSlot;
    private int _maxPlayers = 4;
    private bool _autoStart = true;
    private bool _showRivals = true;
    private bool _spectatorsAllowed = true;
    private int _autoEndMs;
    private bool _voiceChat;
    /// <summary>
    /// The same RaceRules object is handed to RaceRulesModal and sent with create and config calls;
    /// RefreshDisplay empties it and refills it from the race's rules.
    /// </summary>
    private readonly RaceRules _rules = new RaceRules();
    // Frame, in dem das Fenster aufging - die ESC, die es geoeffnet hat, darf es nicht auch schliessen.
    private int _openedFrame = -1;
    /// <summary>
    /// Inactive object that panel returns whenever _root is null, for example after
    /// OnLanguageChanged destroys the root of a closed window.
    /// </summary>
    private GameObject _panelPlaceholder;

    public override bool openOnStart => false;
    public override bool selectOnOpen => false;
    public override GameObject panel => _root != null ? _root.gameObject : _panelPlaceholder;

    private void Awake()
    {
        // Every instance starts with its own random seed in MinSeed..MaxSeed - 1, so the seed
        // field never opens empty.
        _seed = Random.Range(MinSeed, MaxSeed);
    }

    public override void Start()
    {
        // Kept under this component's own object, which is separate from the root built on the
        // canvas, so destroying the root leaves it in place for panel to return.
        _panelPlaceholder = new GameObject("PanelPlaceholder");
        _panelPlaceholder.transform.SetParent(transform, false);
        _panelPlaceholder.SetActive(false);
    }

    public static void OpenSpeedrun()
    {
        OpenModal(raceMode: false);
    }

    public static void OpenRace()
    {
        OpenModal(raceMode: true);
    }

    private static void OpenModal(bool raceMode)
    {
        // A live race always takes the race window: while RaceService holds a race, a speedrun
        // request is switched to race mode here.
        if (RankedPeak.Services.RaceService.Instance?.CurrentRace != null)
        {
            raceMode = true;
        }

        // Looks up the cached window for the chosen mode; a new one is placed under the shared
        // canvas, and its _raceMode is set right after AddComponent, before ShowModal builds any
        // controls.
        var module = raceMode ? _raceInstance : _speedrunInstance;
        if (module == null)
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            var go = new GameObject(raceMode ? "RankedPeak_RaceModal" : "RankedPeak_SpeedrunModal");
            go.transform.SetParent(canvas.transform, false);
            module = go.AddComponent<CustomRunModal>();
            module._raceMode = raceMode;
            if (raceMode)
            {
                _raceInstance = module;
            }
            else
            {
                _speedrunInstance = module;
            }
        }

        // Immer nur ein Fenster offen.
        var other = raceMode ? _speedrunInstance : _raceInstance;
        if (other != null && other != module)
        {
            other.CloseModal();
        }

        module.ShowModal();
    }

    public void ShowModal()
    {
        // Stored so that Update ignores an Escape press in the same frame that opened the window.
        _openedFrame = Time.frameCount;
        // Builds on the first show, and again after a language change has cleared _built and
        // _root.
        if (!_built || _root == null)
        {
            BuildUi();
        }

        if (_raceMode && RankedPeak.Services.RaceService.Instance?.CurrentRace == null)
        {
            // Ohne offenes Rennen gibt es nichts zu bearbeiten.
            _view = RaceView.RoleSelect;
        }
        else if (_raceMode && (ForcedBoardView() || _view != RaceView.HostSetup))
        {
            // With a race, the board is shown unless the host is editing settings; HostSetup
            // survives only while the race is still in the lobby, because ForcedBoardView
            // overrides it after that.
            _view = RaceView.Board;
        }

        // Every show resets the map choice to the slot of the game's current level; inside a race,
        // RefreshDisplay then replaces it with the race's LevelIndex.
        _levelSlot = RankedPeak.Services.MapCatalog.SlotOf(RankedPeak.Services.MapCatalog.CurrentLevelIndex);
        RefreshDisplay();
        Open();
        NativeUiFactory.EnsureTopMost();
    }

    public void CloseModal()
    {
        Close();
    }

    /// <summary>
    /// The window counts as open in ModalGuard, as the sidebar windows do; the flag keeps Opened
    /// and Closed paired.
    /// </summary>
    public override void OnOpen()
    {
        if (_registeredOpen) return;
        _registeredOpen = true;
        ModalGuard.Opened();
    }

    public override void OnClose()
    {
        // An unpaired close, such as closing a window that is already closed, returns here without
        // telling ModalGuard.
        if (!_registeredOpen) return;
        _registeredOpen = false;
        ModalGuard.Closed();
    }

    /// <summary>
    /// Closes whichever cached windows are open; an instance that was never created is skipped.
    /// </summary>
    public static void CloseAll()
    {
        if (_raceInstance != null && _raceInstance.isOpen)
        {
            _raceInstance.CloseModal();
        }

        if (_speedrunInstance != null && _speedrunInstance.isOpen)
        {
            _speedrunInstance.CloseModal();
        }
    }

    private void OnEnable()
    {
        // The handlers are tied to the component's enabled state; OnRaceUpdated and
        // OnLanguageChanged check _raceMode and _built themselves instead of whether the window is
        // open.
        RankedPeak.Services.RaceService.RaceUpdated += OnRaceUpdated;
        Loc.LanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        RankedPeak.Services.RaceService.RaceUpdated -= OnRaceUpdated;
        Loc.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Rebuilds every control in the new language: it remembers whether the window was open,
    /// destroys the root, forgets the cached controls, and calls ShowModal to rebuild if the window
    /// was open. A closed window stays unbuilt until its next ShowModal.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (!_built)
        {
            return;
        }

        bool wasOpen = isOpen;
        if (wasOpen)
        {
            CloseModal();
        }

        if (_root != null)
        {
            // Deactivated first because Object.Destroy only takes effect at the end of the frame;
            // otherwise the old root would stay visible and clickable until then.
            _root.gameObject.SetActive(false);
            Object.Destroy(_root.gameObject);
            _root = null;
        }

        _built = false;
        // Cleared because BuildUi appends to these lists; stale entries would break the index
        // mapping to ascents and routes and leave RefreshDisplay looping over destroyed buttons.
        _ascentPills.Clear();
        _routePills.Clear();
        _participantRows.Clear();
        // Nulled so that Update and RefreshDisplay skip the destroyed board until BuildBoard
        // creates a new one.
        _boardPanel = null;

        if (wasOpen)
        {
            ShowModal();
        }
    }

    /// <summary>
    /// RaceService callback. The speedrun window ignores it; the race window redraws from the
    /// current race data and closes itself once the race enters loading or countdown.
    /// </summary>
    private void OnRaceUpdated(RankedPeak.Services.RaceInfo race)
    {
        if (!_raceMode)
        {
            return;
        }

        RefreshDisplay();

        // race can be null, for example when no race is held any longer; then only the redraw
        // happens.
        if (race != null && (race.Status == "loading" || race.Status == "countdown"))
        {
            CloseModal();
        }
    }

    /// <summary>
    /// True once a race exists and has left the lobby, that is, during loading, countdown or any
    /// later status.
    /// </summary>
    private static bool ForcedBoardView()
    {
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        // Erst mit dem Rennlauf bekommt der Host das Board statt des Einladungsfensters.
        return race != null && race.Status != "lobby";
    }

    /// <summary>
    /// Runs every frame while the window is open: closes on Escape, moves a host out of HostSetup
    /// once the race has started, and keeps the board in sync.
    /// </summary>
    public override void Update()
    {
        if (!isOpen)
        {
            return;
        }

        // Sicherung wie beim HUD: ein offener Zustand ohne Anzeige waere unbedienbar.
        if (_root == null)
        {
            RankedLog.Warning("[Custom] Fenster offen, aber ohne Anzeige - wird geschlossen.");
            Close();
            return;
        }

        // ESC schliesst das Fenster wie der X-Button - solange nicht gerade ein Textfeld fokussiert ist.
        bool typingIn = (_seedInput != null && _seedInput.isFocused)
                        || (_codeInput != null && _codeInput.isFocused);
        // Time.frameCount > _openedFrame skips the frame that opened the window, and Escape is
        // ignored here while a RaceRulesModal is open.
        if (Input.GetKeyDown(KeyCode.Escape) && !typingIn && Time.frameCount > _openedFrame
            && !RaceRulesModal.IsAnyOpen)
        {
            CloseModal();
        }

        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        // Laeuft das Rennen schon, hat die Aufstellung nichts mehr zu suchen - das Board muss kommen.
        if (_view == RaceView.HostSetup && ForcedBoardView())
        {
            _view = RaceView.Board;
            RefreshDisplay();
        }

        // The board is redrawn from the race every frame, independent of RaceUpdated; the host
        // flag falls back to false when RaceService is missing.
        if (_boardPanel != null && race != null && _view != RaceView.HostSetup)
        {
            _boardPanel.Refresh(race, RankedPeak.Services.RaceService.Instance?.IsHost ?? false);
        }
    }

    /// <summary>
    /// Creates every control once at fixed sizes. Boxes are created at y 0 and get their final
    /// position only from RefreshLayout, and ResizeWindow there replaces the initial 900 px window
    /// height.
    /// </summary>
    private void BuildUi()
    {
        _built = true;

        Canvas canvas = NativeUiFactory.GetCanvas();
        var rootObject = new GameObject("CustomModalRoot", typeof(RectTransform));
        rootObject.transform.SetParent(canvas.transform, false);
        _root = (RectTransform)rootObject.transform;
        _root.anchorMin = Vector2.zero;
        _root.anchorMax = Vector2.one;
        _root.offsetMin = Vector2.zero;
        _root.offsetMax = Vector2.zero;

        PeakWindowStyle.CreateBackdrop(_root, "Backdrop");
        _window = PeakWindowStyle.CreateWindow(_root, "CustomWindow",
            WindowWidth, 900f, TitleBarHeight,
            Loc.T(_raceMode ? "mode.liveRace" : "mode.speedrun"),
            Loc.T(_raceMode ? "run.race.subtitle" : "run.speedrun.subtitle"));

        // Close button at x 1094 with a width of 48 ends at 1142, inside the 1180 px title bar.
        Button close = PeakWindowStyle.CreatePill(_window.TitleBar, "BtnClose", "X",
            1094f, 20f, 48f, 42f, BoxPadding);
        Image closeBackground = close.GetComponent<Image>();
        if (closeBackground != null)
        {
            closeBackground.color = new Color(1f, 1f, 1f, 0.22f);
        }
        close.onClick.AddListener(CloseModal);

        RectTransform body = _window.Body;
        // 1180 - 2 * 26 = 1128, the width shared by every box and by the board.
        float innerWidth = WindowWidth - WindowPadding * 2f;
        // Erster Einstieg ist die Rollenwahl - sie liegt über der gewählten Art.
        if (_raceMode)
        {
            // The role box, race box and board exist only in race mode; in the speedrun window
            // those fields stay null, and RefreshLayout null-checks _roleBox and _raceBox for that
            // reason.
            BuildRoleBox(body, innerWidth);
        }

        BuildModeRow(body, innerWidth);
        BuildMountainBox(body, innerWidth);
        BuildRandomBox(body, innerWidth);
        BuildAscentBox(body, innerWidth);
        BuildRouteBox(body, innerWidth);
        if (_raceMode)
        {
            BuildRaceBox(body, innerWidth);
            BuildBoard(body, innerWidth);
        }

        BuildFooter(body, innerWidth);
    }

    private void BuildRoleBox(RectTransform body, float innerWidth)
    {
        _roleBox = PeakWindowStyle.CreateBox(body, "BoxRole", Loc.T("race.role.box"), WindowPadding, 0f, innerWidth, RoleBoxHeight);
        // Two buttons of contentWidth/2 - 7 leave a 14
        // px gap: 1080 px wide gives 533 each, with the second starting at x 571.
        float contentWidth = innerWidth - BoxPadding * 2f;
        // Both role buttons only switch _view and redraw; nothing is sent to the server until
        // Create, Join or Spectate is pressed.
        PeakWindowStyle.CreatePill(_roleBox, "BtnRoleHost", Loc.T("race.role.host"),
                BoxPadding, FooterHeight, contentWidth / 2f - 7f, 56f, 21f)
            .onClick.AddListener(() => { _view = RaceView.HostSetup; RefreshDisplay(); });
        Button asJoin = PeakWindowStyle.CreatePill(_roleBox, "BtnRoleJoin", Loc.T("race.role.join"),
            BoxPadding + contentWidth / 2f + 7f, FooterHeight, contentWidth / 2f - 7f, 56f, 21f);
        PeakWindowStyle.SetPillSelected(asJoin, false);
        asJoin.onClick.AddListener(() => { _view = RaceView.JoinEntry; RefreshDisplay(); });
        NativeUiFactory.Place(
            PeakWindowStyle.CreateText(_roleBox, "RoleHint", Loc.T("race.role.hint"), 19f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left).rectTransform,
            BoxPadding, 120f, contentWidth, 34f);
    }

    /// <summary>
    /// The mode row sits directly in the window body, not in a box: static at x 26, random at 254
    /// (26 + 220 + 8), and the hint from 494 with a width of 1128 - 468 = 660, ending at 1154, the
    /// body's right edge.
    /// </summary>
    private void BuildModeRow(RectTransform body, float innerWidth)
    {
        _staticModeButton = PeakWindowStyle.CreatePill(body, "ModeStatic", Loc.T("run.mode.static"),
            WindowPadding, ModeRowY, 220f, ModeRowHeight, 20f);
        _staticModeButton.onClick.AddListener(() => SetRandomMode(false));

        _randomModeButton = PeakWindowStyle.CreatePill(body, "ModeRandom", Loc.T("run.mode.random"),
            254f, ModeRowY, 220f, ModeRowHeight, 20f);
        _randomModeButton.onClick.AddListener(() => SetRandomMode(true));

        _modeHintLabel = PeakWindowStyle.CreateText(body, "ModeHint",
            Loc.T("run.mode.hint"), 19f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        NativeUiFactory.Place(_modeHintLabel.rectTransform,
            494f, ModeRowY, innerWidth - 468f, ModeRowHeight);
    }

    private void BuildMountainBox(RectTransform body, float innerWidth)
    {
        _mountainBox = PeakWindowStyle.CreateBox(body, "BoxMountain", Loc.T("run.box.mountain"),
            WindowPadding, 0f, innerWidth, MountainBoxHeight);
        float contentWidth = innerWidth - BoxPadding * 2f;

        _seedInput = PeakWindowStyle.CreateInputField(_mountainBox, "SeedInput", _seed.ToString(),
            BoxPadding, SeedRowY, 300f, FooterHeight, 30f);
        // Nine characters is enough for any seed between MinSeed and MaxSeed.
        _seedInput.characterLimit = 9;
        // Each keystroke updates _seed and the summary; a lobby host's server only receives the
        // seed when editing ends.
        _seedInput.onValueChanged.AddListener(OnSeedTyped);
        _seedInput.onEndEdit.AddListener(_ => PushRaceConfig());

        _dailyButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnDailySeed", Loc.T("run.btn.daily"),
            336f, SeedRowY, 130f, FooterHeight, 19f);
        _dailyButton.onClick.AddListener(UseDailySeed);

        _rollSeedButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnRollSeed", Loc.T("run.btn.rollSeed"),
            476f, SeedRowY, 150f, FooterHeight, 19f);
        _rollSeedButton.onClick.AddListener(RollSeed);

        _copySeedButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnCopySeed", Loc.T("run.btn.copySeed"),
            636f, SeedRowY, 150f, FooterHeight, 19f);
        _copySeedButton.onClick.AddListener(CopySeed);

        TextMeshProUGUI hint = PeakWindowStyle.CreateText(_mountainBox, "SeedHint",
            Loc.T("run.seed.hint"), 16f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        // The hint fills the rest of the row: it starts at 800 and is 1080 - 776 = 304 wide,
        // ending at 1104, the content's right edge.
        NativeUiFactory.Place(hint.rectTransform,
            800f, SeedRowY, contentWidth - 776f, FooterHeight);

        _levelPrevButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnLevelPrev", "<",
            BoxPadding, MapRowY, 52f, 42f, 20f);
        _levelPrevButton.onClick.AddListener(() => StepLevel(-1));

        _levelLabel = PeakWindowStyle.CreateText(_mountainBox, "LevelLabel", string.Empty,
            20f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Center);
        NativeUiFactory.Place(_levelLabel.rectTransform,
            82f, MapRowY, 200f, 42f);

        _levelNextButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnLevelNext", ">",
            288f, MapRowY, 52f, 42f, 20f);
        _levelNextButton.onClick.AddListener(() => StepLevel(+1));

        _todayButton = PeakWindowStyle.CreatePill(_mountainBox, "BtnLevelToday", Loc.T("run.btn.today"),
            348f, MapRowY, 120f, 42f, BodyBottomPadding);
        // Jumps back to the slot that ShowModal picks on open, the slot of MapCatalog's current
        // level.
        _todayButton.onClick.AddListener(() =>
        {
            _levelSlot = RankedPeak.Services.MapCatalog.SlotOf(RankedPeak.Services.MapCatalog.CurrentLevelIndex);
            PushRaceConfig();
            RefreshDisplay();
        });

        _levelDescriptionLabel = PeakWindowStyle.CreateText(_mountainBox, "LevelDescription", string.Empty,
            19f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        // MapHintY is one of the constants declared further down, next to the race row offsets.
        NativeUiFactory.Place(_levelDescriptionLabel.rectTransform,
            BoxPadding, MapHintY, contentWidth, BoxPadding);
    }

    /// <summary>
    /// Text only; RefreshLayout shows it instead of the mountain box while random mode hides the
    /// seed and map.
    /// </summary>
    private void BuildRandomBox(RectTransform body, float innerWidth)
    {
        _randomBox = PeakWindowStyle.CreateBox(body, "BoxRandom", Loc.T("run.box.random"),
            WindowPadding, 0f, innerWidth, RandomBoxHeight);
        float contentWidth = innerWidth - BoxPadding * 2f;

        TextMeshProUGUI info = PeakWindowStyle.CreateText(_randomBox, "RandomHint",
            Loc.T(_raceMode ? "run.random.hint.race" : "run.random.hint.solo"),
            21f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
        NativeUiFactory.Place(info.rectTransform, BoxPadding, FooterHeight, contentWidth, 34f);
    }

    private void BuildAscentBox(RectTransform body, float innerWidth)
    {
        _ascentBox = PeakWindowStyle.CreateBox(body, "BoxAscent", Loc.T("run.box.ascent"),
            WindowPadding, 0f, innerWidth, AscentBoxHeight);
        float contentWidth = innerWidth - BoxPadding * 2f;

        // Max(1, ...) keeps the width division below from dividing by zero when MaxAscent is 0 or
        // less; the loop itself still uses the raw MaxAscent.
        int ascentCount = Mathf.Max(1, RankedPeak.Services.RunConfigService.MaxAscent);
        int pillCount = ascentCount + 2;
        float gap = 8f;
        // The first two pills are fixed at 140 and 110 px, and the rest share what remains.
        // Example with MaxAscent 7: nine pills, (1080 - 250 - 8 * 8) / 7 = 766 / 7 ≈ 109.4 px,
        // inside the 44..110 clamp.
        float pillWidth = Mathf.Clamp((contentWidth - 140f - 110f - gap * (pillCount - 1)) / ascentCount, 44f, 110f);
        float x = BoxPadding;
        // Covers ascent -1 through MaxAscent, so pill i stands for ascent i - 1, the mapping
        // RefreshDisplay relies on when selecting.
        for (int ascent = -1; ascent <= RankedPeak.Services.RunConfigService.MaxAscent; ascent++)
        {
            float width = ascent == -1 ? 140f
                : ascent == 0 ? 110f
                : pillWidth;
            // Copied on each pass because a C# for-loop variable is shared across iterations;
            // without the copy every listener would see the final value.
            int captured = ascent;
            Button pill = PeakWindowStyle.CreatePill(_ascentBox, $"Ascent{ascent}",
                RankedPeak.Services.RunConfigService.GetAscentShortName(ascent),
                x, 46f, width, ModeRowHeight, 19f);
            pill.onClick.AddListener(() =>
            {
                _ascent = captured;
                PushRaceConfig();
                RefreshDisplay();
            });
            _ascentPills.Add(pill);
            x += width + gap;
        }

        _ascentDescriptionLabel = PeakWindowStyle.CreateText(_ascentBox, "AscentDescription", string.Empty,
            20f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        // RandomBoxHeight (96) is used here only as the y offset of the description line.
        NativeUiFactory.Place(_ascentDescriptionLabel.rectTransform,
            BoxPadding, RandomBoxHeight, contentWidth, 28f);
    }

    private void BuildRouteBox(RectTransform body, float innerWidth)
    {
        _routeBox = PeakWindowStyle.CreateBox(body, "BoxRoute", Loc.T("run.box.route"),
            WindowPadding, 0f, innerWidth, RouteBoxHeight);
        float contentWidth = innerWidth - BoxPadding * 2f;

        float x = BoxPadding;
        for (int route = 0; route < RankedPeak.Services.RunConfigService.RouteCount; route++)
        {
            // The first route pill is 220 px wide and the others 145, each followed by an 8 px
            // gap; route 1 starts at 252 and route 2 at 405.
            float width = route == 0
                ? 220f
                : 145f;
            int captured = route;
            Button pill = PeakWindowStyle.CreatePill(_routeBox, $"Route{route}",
                RankedPeak.Services.RunConfigService.GetRouteName(route),
                x, 46f, width, ModeRowHeight, 19f);
            pill.onClick.AddListener(() =>
            {
                _routeIndex = captured;
                PushRaceConfig();
                RefreshDisplay();
            });
            _routePills.Add(pill);
            x += width + 8f;
        }

        _routeDescriptionLabel = PeakWindowStyle.CreateText(_routeBox, "RouteDescription", string.Empty,
            20f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        NativeUiFactory.Place(_routeDescriptionLabel.rectTransform,
            BoxPadding, 94f, contentWidth, WindowPadding);

        // The limit hint gets MiniRunBiomeCount filled into its localized text.
        NativeUiFactory.Place(
            PeakWindowStyle.CreateText(_routeBox, "RouteLimitHint", Loc.T("run.route.limitHint", RankedPeak.Services.RunConfigService.MiniRunBiomeCount),
                BodyBottomPadding, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left).rectTransform,
            BoxPadding, 118f, contentWidth, BoxPadding);
    }

    /// <summary>
    /// Holds the controls of all three race views in one box, and several share coordinates: the
    /// join hint lies over the players row, and the code field, the spectators toggle and the
    /// copy-code button all start at x 24 on the second row. RefreshRaceSection shows only one of
    /// each overlapping set per view.
    /// </summary>
    private void BuildRaceBox(RectTransform body, float innerWidth)
    {
        _raceBox = PeakWindowStyle.CreateBox(body, "BoxRace", Loc.T("run.box.race"),
            WindowPadding, 0f, innerWidth, RaceBoxHeight);
        float contentWidth = innerWidth - BoxPadding * 2f;

        _playersPrevButton = PeakWindowStyle.CreatePill(_raceBox, "BtnPlayersPrev", "-",
            BoxPadding, SeedRowY, 52f, 42f, 20f);
        // Every option here follows the same order: change the local field, call PushRaceConfig
        // (which sends only for a lobby host), then RefreshDisplay. Inside a race, RefreshDisplay
        // reloads the fields from CurrentRace, so the control shows whatever value the race holds
        // at that moment.
        _playersPrevButton.onClick.AddListener(() =>
        {
            _maxPlayers = StepPlayers(_maxPlayers, -1);
            PushRaceConfig();
            RefreshDisplay();
        });

        _playersLabel = PeakWindowStyle.CreateText(_raceBox, "PlayersLabel", string.Empty,
            20f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Center);
        NativeUiFactory.Place(_playersLabel.rectTransform,
            82f, SeedRowY, 150f, 42f);

        _playersNextButton = PeakWindowStyle.CreatePill(_raceBox, "BtnPlayersNext", "+",
            238f, SeedRowY, 52f, 42f, 20f);
        _playersNextButton.onClick.AddListener(() =>
        {
            _maxPlayers = StepPlayers(_maxPlayers, +1);
            PushRaceConfig();
            RefreshDisplay();
        });

        _autoStartButton = PeakWindowStyle.CreatePill(_raceBox, "BtnAutoStart", Loc.T("run.btn.autoStart"),
            314f, SeedRowY, 180f, 42f, BodyBottomPadding);
        _autoStartButton.onClick.AddListener(() =>
        {
            _autoStart = !_autoStart;
            PushRaceConfig();
            RefreshDisplay();
        });

        _rivalsButton = PeakWindowStyle.CreatePill(_raceBox, "BtnRivals", Loc.T("run.btn.rivals"),
            504f, SeedRowY, 240f, 42f, 16f);
        _rivalsButton.onClick.AddListener(() =>
        {
            _showRivals = !_showRivals;
            PushRaceConfig();
            RefreshDisplay();
        });

        _voiceButton = PeakWindowStyle.CreatePill(_raceBox, "BtnVoice", Loc.T("run.btn.voice"),
            754f, SeedRowY, 140f, 42f, 16f);
        _voiceButton.onClick.AddListener(() =>
        {
            _voiceChat = !_voiceChat;
            PushRaceConfig();
            RefreshDisplay();
        });

        _spectatorsButton = PeakWindowStyle.CreatePill(_raceBox, "BtnSpectators", Loc.T("run.btn.spectators"),
            BoxPadding, RaceRow2Y, 260f, 46f, 16f);
        _spectatorsButton.onClick.AddListener(() =>
        {
            _spectatorsAllowed = !_spectatorsAllowed;
            PushRaceConfig();
            RefreshDisplay();
        });

        _autoEndButton = PeakWindowStyle.CreatePill(_raceBox, "BtnAutoEnd", string.Empty,
            296f, RaceRow2Y, 230f, 46f, 16f);
        _autoEndButton.onClick.AddListener(() =>
        {
            _autoEndMs = NextAutoEnd(_autoEndMs);
            PushRaceConfig();
            RefreshDisplay();
        });

        _rulesButton = PeakWindowStyle.CreatePill(_raceBox, "BtnRules", Loc.T("run.btn.rules"),
            538f, RaceRow2Y, 200f, 46f, 16f);
        _rulesButton.onClick.AddListener(OpenRulesWindow);

        _codeLabel = PeakWindowStyle.CreateText(_raceBox, "CodeLabel", string.Empty,
            30f, PeakWindowStyle.Heading, TextAlignmentOptions.Right, false, 8f);
        // Right-aligned invite code at x 24 + 1080 - 200 = 904, shown only inside a race.
        NativeUiFactory.Place(_codeLabel.rectTransform,
            BoxPadding + contentWidth - 200f, SeedRowY, 200f, 42f);

        _joinHintLabel = PeakWindowStyle.CreateText(_raceBox, "JoinHint",
            Loc.T("race.join.hint"), 19f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
        NativeUiFactory.Place(_joinHintLabel.rectTransform,
            BoxPadding, SeedRowY, contentWidth, 42f);

        _codeInput = PeakWindowStyle.CreateInputField(_raceBox, "CodeInput", string.Empty,
            BoxPadding, RaceRow2Y, 200f, 46f, BoxPadding);
        // Invite codes are at most six letters or digits; JoinRace and SpectateRace also require
        // at least four.
        _codeInput.characterLimit = 6;
        _codeInput.contentType = TMP_InputField.ContentType.Alphanumeric;

        _joinButton = PeakWindowStyle.CreatePill(_raceBox, "BtnJoin", Loc.T("run.btn.join"),
            236f, RaceRow2Y, 190f, 46f, 19f);
        _joinButton.onClick.AddListener(JoinRace);

        _spectateButton = PeakWindowStyle.CreatePill(_raceBox, "BtnSpectate", Loc.T("run.btn.spectate"),
            438f, RaceRow2Y, 190f, 46f, 19f);
        _spectateButton.onClick.AddListener(SpectateRace);

        // Create sits at the right edge: x = 24 + 1080 - 300 = 804, with the RaceBoxHeight value
        // of 300 serving as its width.
        _createButton = PeakWindowStyle.CreatePill(_raceBox, "BtnCreateRace", Loc.T("run.btn.create"),
            BoxPadding + contentWidth - RaceBoxHeight, RaceRow2Y, RaceBoxHeight, 46f, 19f);
        _createButton.onClick.AddListener(CreateRace);

        _copyCodeButton = PeakWindowStyle.CreatePill(_raceBox, "BtnCopyCode", Loc.T("run.btn.copyCode"),
            BoxPadding, RaceRow2Y, 190f, 46f, 16f);
        _copyCodeButton.onClick.AddListener(CopyInviteCode);

        _hostStartButton = PeakWindowStyle.CreatePill(_raceBox, "BtnHostStart", Loc.T("run.btn.startRace"),
            224f, RaceRow2Y, 230f, 46f, BodyBottomPadding);
        _hostStartButton.onClick.AddListener(() =>
        {
            RankedPeak.Services.RaceService.Instance?.StartRace(err => SetSummary(Loc.T("run.msg.startFailed", err)));
        });

        // Leave ends at 914 + 190 = 1104, the content's right edge.
        _leaveButton = PeakWindowStyle.CreatePill(_raceBox, "BtnLeaveRace", Loc.T("run.btn.leave"),
            914f, RaceRow2Y, 190f, 46f, BodyBottomPadding);
        PeakWindowStyle.SetPillSelected(_leaveButton, false);
        _leaveButton.onClick.AddListener(() =>
        {
            // Leaves the race first; LeaveMountain then returns to the main menu only if a Level_
            // scene is loaded.
            RankedPeak.Services.RaceService.Instance?.LeaveRace();
            SetSummary(Loc.T("run.msg.left"));
            LeaveMountain();
        });

        // The viewport is 128 px tall (the AscentBoxHeight value) and the content ceil(32 / 4) *
        // 22 = 176 px, so a full 32-runner list scrolls; 160 + 128 = 288 stays inside the 300 px
        // box.
        float participantHeight = AscentBoxHeight;
        float participantContentHeight = Mathf.Ceil(MaxParticipantRows / (float)ParticipantColumns) * ParticipantRowHeight;
        _participantArea = PeakWindowStyle.CreateScrollArea(_raceBox, "Participants",
            BoxPadding, RaceRow3Y, contentWidth, participantHeight, participantContentHeight);
        // Row i goes to column i % 4 and line i / 4; for example, row 5 sits in column 1 at y 22.
        float columnWidth = _participantArea.ContentWidth / ParticipantColumns;
        for (int i = 0; i < MaxParticipantRows; i++)
        {
            TextMeshProUGUI row = PeakWindowStyle.CreateText(_participantArea.Content, $"Participant{i}", string.Empty,
                BodyBottomPadding, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place(row.rectTransform,
                (i % ParticipantColumns) * columnWidth, (i / ParticipantColumns) * ParticipantRowHeight, columnWidth, ParticipantRowHeight);
            row.textWrappingMode = TextWrappingModes.NoWrap;
            // Hidden until RefreshRaceSection fills it with a runner.
            row.gameObject.SetActive(false);
            _participantRows.Add(row);
        }
    }

    private static int StepPlayers(int current, int direction)
    {
        // Feste Stufen statt freier Wert: 2-32 jede in Einer-Schritten durchzuklicken
        // haette dreissig Klicks gekostet und die kleinen Lobbies unsichtbar gemacht.
        int best = 0;
        // Finds the step nearest to current; the strict < keeps the lower step on a tie, so 5
        // resolves to 4, not 6.
        for (int i = 1; i < PlayerSteps.Length; i++)
        {
            if (Mathf.Abs(PlayerSteps[i] - current) < Mathf.Abs(PlayerSteps[best] - current))
            {
                best = i;
            }
        }

        // On a step, move one index and clamp at both ends: 4 with +1 gives 6, and 32 with +1
        // stays 32. Off the list, the nearest step counts as the move if it already lies in the
        // wanted direction, otherwise it moves one index further: 5 with -1 gives 4, and 5 with +1
        // goes from 4 on to 6.
        if (PlayerSteps[best] == current)
        {
            best = Mathf.Clamp(best + direction, 0, PlayerSteps.Length - 1);
        }
        else if (direction > 0 && PlayerSteps[best] < current)
        {
            best = Mathf.Min(best + 1, PlayerSteps.Length - 1);
        }
        else if (direction < 0 && PlayerSteps[best] > current)
        {
            best = Mathf.Max(best - 1, 0);
        }

        return PlayerSteps[best];
    }

    /// <summary>
    /// Moves to the next auto-end option and wraps after the last one to 0 (off): 600000 gives 0. A
    /// value not in the list, such as 45000, jumps to the next larger option, 60000, and anything
    /// above 600000 becomes 0.
    /// </summary>
    private static int NextAutoEnd(int current)
    {
        int index = System.Array.IndexOf(AutoEndStepsMs, current);
        if (index < 0)
        {
            for (int i = 0; i < AutoEndStepsMs.Length; i++)
            {
                if (AutoEndStepsMs[i] > current)
                {
                    return AutoEndStepsMs[i];
                }
            }

            return 0;
        }

        return AutoEndStepsMs[(index + 1) % AutoEndStepsMs.Length];
    }

    /// <summary>
    /// Without a race, the rules are editable only in HostSetup; in a race, only by the host while
    /// it is in the lobby. The rules window receives the same RaceRules object, and the ascent
    /// through a getter that reads the current value on each call.
    /// </summary>
    private void OpenRulesWindow()
    {
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        bool editable = race == null
            ? _view == RaceView.HostSetup
            : RankedPeak.Services.RaceService.Instance.IsHost && race.Status == "lobby";
        RaceRulesModal.OpenWindow(_rules, editable, () => _ascent, () =>
        {
            PushRaceConfig();
            // In a race the server's answer refreshes the window; refreshing now would copy the
            // old rules back over the window's change.
            if (!_raceMode || RankedPeak.Services.RaceService.Instance?.CurrentRace == null)
                RefreshDisplay();
        });
    }

    /// <summary>
    /// Wraps in both directions; the double modulo keeps the result non-negative: with 5 slots,
    /// slot 0 and -1 give ((-1 % 5) + 5) % 5 = 4. Without a catalog it does nothing.
    /// </summary>
    private void StepLevel(int direction)
    {
        int slots = RankedPeak.Services.MapCatalog.SlotCount;
        if (slots <= 0)
        {
            return;
        }

        _levelSlot = ((_levelSlot + direction) % slots + slots) % slots;
        PushRaceConfig();
        RefreshDisplay();
    }

    /// <summary>
    /// Das gemeinsame Rennboard - Host, Mitspieler und Zuschauer sehen hier denselben Stand.
    /// </summary>
    private void BuildBoard(RectTransform body, float innerWidth)
    {
        // The board only receives its callbacks here; its visibility and position come from
        // RefreshLayout, and its contents from Refresh in Update and RefreshDisplay.
        _boardPanel = RaceBoardPanel.Create(body, "BoxBoard", WindowPadding, 0f, innerWidth);
        _boardPanel.CopyCode = CopyInviteCode;
        _boardPanel.HostStart = () => RankedPeak.Services.RaceService.Instance?.StartRace(err => SetSummary(Loc.T("run.msg.startFailed", err)));
        _boardPanel.EditSettings = () =>
        {
            _view = RaceView.HostSetup;
            RefreshDisplay();
        };
        // Three exits are checked in order: a spectator closes the window, leaves the race and
        // goes to the main menu through SpectatorService; otherwise a held spectator world is left
        // the same way; a runner or host leaves the race and leaves the level only if one is
        // loaded.
        _boardPanel.Leave = () =>
        {
            var spectatorService = RankedPeak.Live.SpectatorService.Instance;
            if (RankedPeak.Services.RaceService.Instance?.IsSpectator ?? false)
            {
                CloseModal();
                RankedPeak.Services.RaceService.Instance.LeaveRace();
                spectatorService?.LeaveToMainMenu("Zuschauer verlaesst das Rennen");
                return;
            }

            if (spectatorService != null && spectatorService.WorldHeld)
            {
                CloseModal();
                spectatorService.LeaveToMainMenu("Knopf im Board");
                return;
            }

            RankedPeak.Services.RaceService.Instance?.LeaveRace();
            SetSummary(Loc.T("run.msg.left"));
            LeaveMountain();
        };
        // Passes the chosen participant's Steam ID to SpectatorService, then closes the window.
        _boardPanel.FollowParticipant = steamId =>
        {
            RankedPeak.Live.SpectatorService.Instance?.JumpTo(steamId);
            CloseModal();
        };
        _boardPanel.Spectate = () =>
        {
            CloseModal();
            RankedPeak.Live.SpectatorService.Instance?.Begin();
        };
        _boardPanel.Forfeit = () =>
        {
            RankedPeak.Services.RaceService.Instance?.Forfeit();
            SetSummary(Loc.T("board.msg.forfeited"));
        };
    }

    /// <summary>
    /// Acts only inside a scene whose name starts with Level_; in the menu the window stays open so
    /// the summary can show the leave message. A failure from LeaveCurrentGame is logged rather
    /// than thrown, and the window is already closed by then.
    /// </summary>
    private void LeaveMountain()
    {
        if (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.StartsWith("Level_"))
        {
            return;
        }

        CloseModal();
        try
        {
            RankedLog.Info("[Custom] Rennen verlassen - zurueck ins Hauptmenue.");
            Player.LeaveCurrentGame();
        }
        catch (System.Exception e)
        {
            RankedLog.Error("[Custom] Rueckweg ins Hauptmenue fehlgeschlagen: " + e.Message);
        }
    }

    /// <summary>
    /// Footer controls are created at y 0; RefreshLayout places them below the last visible box and
    /// decides which of them show.
    /// </summary>
    private void BuildFooter(RectTransform body, float innerWidth)
    {
        _summaryLabel = PeakWindowStyle.CreateText(body, "Summary", string.Empty,
            21f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);

        _backButton = PeakWindowStyle.CreatePill(body, "BtnBack", Loc.T("run.btn.back"),
            WindowPadding, 0f, 200f, FooterHeight, 20f);
        PeakWindowStyle.SetPillSelected(_backButton, false);
        // Back returns to the board while a race exists, and otherwise to the role choice.
        _backButton.onClick.AddListener(() =>
        {
            _view = RankedPeak.Services.RaceService.Instance?.CurrentRace != null ? RaceView.Board : RaceView.RoleSelect;
            RefreshDisplay();
        });

        _cancelButton = PeakWindowStyle.CreatePill(body, "BtnCancel", Loc.T("run.btn.cancel"),
            WindowPadding, 0f, 220f, FooterHeight, 20f);
        PeakWindowStyle.SetPillSelected(_cancelButton, false);
        _cancelButton.onClick.AddListener(CloseModal);

        _startButton = PeakWindowStyle.CreatePill(body, "BtnStart", Loc.T("run.btn.start"),
            WindowPadding, 0f, 270f, FooterHeight, ParticipantRowHeight);
        // Only the speedrun window shows this button; RefreshDisplay hides it in race mode.
        _startButton.onClick.AddListener(StartSoloRun);
    }

    /// <summary>
    /// Switching to random mode as a lobby host draws a new seed and map at once, so the pushed
    /// config already carries hidden values; outside a race the draw waits until StartSoloRun or
    /// CreateRace.
    /// </summary>
    private void SetRandomMode(bool randomMode)
    {
        _randomMode = randomMode;
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;

        // Beim Umschalten gleich einen Wert ziehen - der Klick soll man sehen,
        // dass aus fest etwas zufaelliges wurde.
        if (randomMode && race != null && (RankedPeak.Services.RaceService.Instance?.IsHost ?? false)
            && race.Status == "lobby")
        {
            RollRandomIfNeeded();
        }

        PushRaceConfig();
        RefreshDisplay();
    }

    /// <summary>
    /// Text that does not parse, such as an empty field, keeps the previous seed; parsed values are
    /// taken as they are, so typing 42 sets the seed to 42. Nothing is pushed here, because
    /// onEndEdit does that.
    /// </summary>
    private void OnSeedTyped(string value)
    {
        if (int.TryParse(value, out int typed))
        {
            _seed = typed;
            RefreshSummary();
        }
    }

    /// <summary>
    /// SetTextWithoutNotify keeps OnSeedTyped from firing again for a value that is already stored.
    /// </summary>
    private void SetSeed(int seed)
    {
        _seed = seed;
        if (_seedInput != null)
        {
            _seedInput.SetTextWithoutNotify(_seed.ToString());
        }

        RefreshSummary();
    }

    /// <summary>
    /// Uses the server seed only when DailySeedService reports a valid one; otherwise the summary
    /// says none is available and nothing changes. Only the seed is replaced, and the map slot
    /// stays as chosen.
    /// </summary>
    private void UseDailySeed()
    {
        if (DailySeedService.Instance != null && DailySeedService.Instance.HasValidServerSeed)
        {
            SetSeed(DailySeedService.Instance.ServerSeed);
            PushRaceConfig();
        }
        else
        {
            SetSummary(Loc.T("run.msg.noDailySeed"));
        }
    }

    /// <summary>
    /// Rolls in MinSeed..MaxSeed - 1, pushes the result for a lobby host, and reports the new seed.
    /// </summary>
    private void RollSeed()
    {
        SetSeed(UnityEngine.Random.Range(MinSeed, MaxSeed));
        PushRaceConfig();
        SetSummary(Loc.T("run.msg.seedRolled", _seed));
    }

    private void CopySeed()
    {
        GUIUtility.systemCopyBuffer = _seed.ToString();
        SetSummary(Loc.T("run.msg.seedCopied", _seed));
    }

    /// <summary>
    /// Acts only in random mode: it picks a new seed and a map slot in 0..SlotCount - 1, or slot 0
    /// without a catalog. It writes the fields directly, so the seed field shows the new value only
    /// after a RefreshDisplay.
    /// </summary>
    private void RollRandomIfNeeded()
    {
        if (!_randomMode)
        {
            return;
        }

        _seed = UnityEngine.Random.Range(MinSeed, MaxSeed);
        int slots = RankedPeak.Services.MapCatalog.SlotCount;
        _levelSlot = slots > 0 ? UnityEngine.Random.Range(0, slots) : 0;
    }

    private void PushRaceConfig()
    {
        // Nur der Host schickt Einstellungen, und nur solange das Rennen in der Lobby steht.
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        if (!_raceMode || RankedPeak.Services.RaceService.Instance == null || race == null
            || !RankedPeak.Services.RaceService.Instance.IsHost || race.Status != "lobby")
        {
            return;
        }

        // The full set of settings is sent on every call, not only the changed value; errors land
        // in the summary.
        RankedPeak.Services.RaceService.Instance.UpdateRaceConfig(_seed, _levelSlot, _ascent, _routeIndex, _maxPlayers, _autoStart, _showRivals, _randomMode,
            _spectatorsAllowed, _autoEndMs, _rules, _voiceChat,
            err => SetSummary(Loc.T("run.msg.configFailed", err)));
    }

    /// <summary>
    /// The order of steps matters. Random values are drawn before logging, so the log records the
    /// seed actually used. The override seed is set before the gate check and cleared again if the
    /// gate refuses, so a refused start leaves no override behind. Config and level index are
    /// applied only after the gate passes; then the window closes and the launch starts.
    /// </summary>
    private void StartSoloRun()
    {
        RollRandomIfNeeded();
        string mapName = RankedPeak.Services.MapCatalog.GetSceneName(_levelSlot);
        RankedLog.Info("[CustomRun] Starte Speedrun (" + (_randomMode ? "RANDOM" : "STATIC") + ") - "
            + $"Seed {_seed}, Karte {mapName} "
            + $"(Slot {_levelSlot}, Spiel {RankedPeak.Services.MapCatalog.GameVersion}), "
            + $"{RankedPeak.Services.RunConfigService.GetAscentName(_ascent)}, {RankedPeak.Services.RunConfigService.GetRouteName(_routeIndex)}");

        RankedPeak.Seeds.SeedService.Instance?.SetOverrideSeed(_seed);
        // A false result from Select aborts the start and shows RankedRunGate.LastRefusal under
        // the map-altered title.
        if (!RankedPeak.Services.RankedRunGate.Select(RankedPeak.Models.GameMode.Speedrun, _levelSlot, _randomMode))
        {
            RankedPeak.Seeds.SeedService.Instance?.ClearOverrideSeed();
            RankedNoticeModal.Show(Loc.T("gate.mapAltered.title"), RankedPeak.Services.RankedRunGate.LastRefusal);
            return;
        }

        RankedPeak.Services.RunConfigService.ApplyCustomRun(_ascent, _routeIndex);
        RankedPeak.Services.RankedGameLauncher.ForceLevelIndex(_levelSlot);
        RankedPeak.Tracking.GhostPlaybackService.Instance?.ClearExternalGhost();
        CloseModal();
        RankedPeak.Services.RankedGameLauncher.LaunchDirectToIsland();
    }

    /// <summary>
    /// In random mode, values are drawn first so the server receives a concrete seed and slot. The
    /// summary shows the creating message until the created code or the error replaces it.
    /// </summary>
    private void CreateRace()
    {
        RollRandomIfNeeded();
        SetSummary(Loc.T("run.msg.creating"));
        RankedPeak.Services.RaceService.Instance?.CreateRace(_seed, _levelSlot, _ascent, _routeIndex, _maxPlayers, _autoStart, _showRivals, _randomMode,
            _spectatorsAllowed, _autoEndMs, _rules, _voiceChat,
            race => SetSummary(Loc.T("run.msg.created", race.InviteCode)),
            err => SetSummary(Loc.T("run.msg.createFailed", err)));
    }

    /// <summary>
    /// Codes shorter than four characters after trimming are refused locally; the summary shows the
    /// code in upper case, while the trimmed text is sent as typed.
    /// </summary>
    private void JoinRace()
    {
        string code = _codeInput != null ? _codeInput.text.Trim() : string.Empty;
        if (code.Length < 4)
        {
            SetSummary(Loc.T("run.msg.codeTooShort"));
            return;
        }

        SetSummary(Loc.T("run.msg.joining", code.ToUpperInvariant()));
        RankedPeak.Services.RaceService.Instance?.JoinRace(code,
            race => SetSummary(Loc.T("run.msg.joined", race.RunnerCount, race.MaxPlayers)),
            err => SetSummary(Loc.T("run.msg.joinFailed", err)));
    }

    /// <summary>
    /// Uses the same code check as JoinRace. On success the window stays open while the race is
    /// still in the lobby, and closes once the race is past it.
    /// </summary>
    private void SpectateRace()
    {
        string code = _codeInput != null ? _codeInput.text.Trim() : string.Empty;
        if (code.Length < 4)
        {
            SetSummary(Loc.T("run.msg.codeTooShort"));
            return;
        }

        SetSummary(Loc.T("run.msg.spectating", code.ToUpperInvariant()));
        RankedPeak.Services.RaceService.Instance?.SpectateRace(code,
            race =>
            {
                SetSummary(Loc.T("run.msg.spectateOk", race.SpectatorCount));
                if (race.Status != "lobby")
                {
                    CloseModal();
                }
            },
            err => SetSummary(Loc.T("run.msg.spectateFailed", err)));
    }

    /// <summary>
    /// Does nothing without a race; the race box button and the board both use it.
    /// </summary>
    private void CopyInviteCode()
    {
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        if (race == null)
        {
            return;
        }

        GUIUtility.systemCopyBuffer = race.InviteCode;
        SetSummary(Loc.T("run.msg.codeCopied", race.InviteCode));
    }

    /// <summary>
    /// Central redraw after every change. In race mode with a race, it first replaces the local
    /// settings with the race's; then it works out whether settings may be edited, lays out the
    /// boxes, updates selections and labels, the race section and the board, and finally the
    /// summary. Does nothing before BuildUi.
    /// </summary>
    private void RefreshDisplay()
    {
        if (!_built)
        {
            return;
        }

        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;
        bool inRace = race != null;
        bool isHost = RankedPeak.Services.RaceService.Instance?.IsHost ?? false;

        if (_raceMode && inRace)
        {
            // Geteilte Einstellungen kommen vom Server.
            _seed = race.Seed;
            _levelSlot = race.LevelIndex;
            _ascent = race.Ascent;
            _routeIndex = race.Route;
            _maxPlayers = race.MaxPlayers;
            _autoStart = race.AutoStart;
            _showRivals = race.GhostsVisible;
            _randomMode = race.SecretSeed;
            _autoEndMs = race.AutoEndMs;
            _voiceChat = race.VoiceChat;
            // The rules are rebuilt from scratch, so entries removed on the server disappear
            // locally too; with no CustomRules, only ReviveDead carries a value.
            _rules.Items.Clear();
            _rules.Settings.Clear();
            _rules.ReviveDead = race.ReviveDead;
            if (race.CustomRules != null)
            {
                foreach (KeyValuePair<string, int> entry in race.CustomRules.Items)
                {
                    _rules.Items[entry.Key] = entry.Value;
                }

                foreach (KeyValuePair<string, int> entry in race.CustomRules.Settings)
                {
                    _rules.Settings[entry.Key] = entry.Value;
                }
            }
        }

        // The speedrun window is always configurable; the race window is configurable while
        // setting up a race not yet created, or for the host of a race still in the lobby.
        // Joiners, spectators and started races get read-only controls.
        bool configurable = _raceMode ? (!inRace && _view == RaceView.HostSetup) || (inRace && isHost && race.Status == "lobby") : true;
        PeakWindowStyle.SetPillSelected(_staticModeButton, !_randomMode, null);
        PeakWindowStyle.SetPillSelected(_randomModeButton, _randomMode, PeakWindowStyle.PillAccent);
        _staticModeButton.interactable = configurable;
        _randomModeButton.interactable = configurable;
        // Runs before the start button's visibility is set below; in race mode that line always
        // hides it, matching what the board layout does.
        RefreshLayout();

        _startButton.gameObject.SetActive(!_raceMode);

        if (_seedInput != null)
        {
            _seedInput.interactable = configurable;
            // A focused field keeps what the user is typing instead of being overwritten by the
            // stored seed.
            if (!_seedInput.isFocused)
            {
                _seedInput.SetTextWithoutNotify(_seed.ToString());
            }
        }

        for (int i = 0; i < _ascentPills.Count; i++)
        {
            // Pill i stands for ascent i - 1, so ascent 0 selects the second pill.
            PeakWindowStyle.SetPillSelected(_ascentPills[i], i - 1 == _ascent);
            _ascentPills[i].interactable = configurable;
        }

        // Die Bioms gelten je nach Karte anders - der Schalter zeigt, was diese Karte darin aendert.
        int scanSlot = _randomMode ? -1 : _levelSlot;
        for (int i = 0; i < _routePills.Count; i++)
        {
            PeakWindowStyle.SetPillSelected(_routePills[i], i == _routeIndex);
            _routePills[i].interactable = configurable;
            PeakWindowStyle.SetPillText(_routePills[i], RankedPeak.Services.RunConfigService.GetRouteName(i, scanSlot));
        }

        _levelPrevButton.interactable = configurable;
        _levelNextButton.interactable = configurable;
        _todayButton.interactable = configurable;
        _dailyButton.interactable = configurable;
        _rollSeedButton.interactable = configurable;
        _copySeedButton.interactable = configurable;
        // Ascent-Name in Peak-Gelb, der beschreibende Satz dahinter in dunklem Grau.
        _ascentDescriptionLabel.text =
            "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Heading) + ">" +
                RankedPeak.Services.RunConfigService.GetAscentName(_ascent) +
            "</color>   " + RankedPeak.Services.RunConfigService.GetAscentDescription(_ascent);
        _routeDescriptionLabel.text = RankedPeak.Services.RunConfigService.GetRouteDescription(_routeIndex, scanSlot);
        RefreshLevelDisplay();

        if (_raceMode)
        {
            RefreshRaceSection(race, inRace, isHost);
            if (_boardPanel != null && inRace)
            {
                _boardPanel.Refresh(race, isHost);
            }
        }

        RefreshSummary();
    }

    /// <summary>
    /// Offsets inside the race box: the second row at 104 and the participant list at 160. MapHintY
    /// shares the 160 offset for the mountain box's description line.
    /// </summary>
    private const float RaceRow1Y = 50f;
    private const float RaceRow2Y = 104f;
    private const float MapHintY = 160f;
    private const float RaceRow3Y = 160f;

    /// <summary>
    /// Decides which boxes are visible for the current mode and view, stacks them from y 8 downward
    /// with BoxGap between them, puts the footer under the last one, and resizes the window to fit.
    /// </summary>
    private void RefreshLayout()
    {
        float innerWidth = WindowWidth - WindowPadding * 2f;
        var race = RankedPeak.Services.RaceService.Instance?.CurrentRace;

        bool inRace = race != null;
        bool selectionMode = _raceMode && !inRace && _view == RaceView.RoleSelect;
        bool entryMode = _raceMode && !inRace && _view == RaceView.JoinEntry;
        // The board view applies in race mode when a race exists and the host is not editing
        // settings; it hides everything except the board, the summary and the cancel button.
        bool boardView = _raceMode && inRace && _view != RaceView.HostSetup;

        if (_boardPanel != null)
        {
            _boardPanel.SetActive(boardView);
        }

        if (boardView)
        {
            _staticModeButton.gameObject.SetActive(false);
            _randomModeButton.gameObject.SetActive(false);
            _modeHintLabel.gameObject.SetActive(false);
            if (_roleBox != null) _roleBox.gameObject.SetActive(false);
            _mountainBox.gameObject.SetActive(false);
            _randomBox.gameObject.SetActive(false);
            _ascentBox.gameObject.SetActive(false);
            _routeBox.gameObject.SetActive(false);
            if (_raceBox != null) _raceBox.gameObject.SetActive(false);

            float y = 8f;
            NativeUiFactory.Place(_boardPanel.Root,
                WindowPadding, y, innerWidth, RaceBoardPanel.HeightFor());
            y += RaceBoardPanel.HeightFor() + BoxGap;
            _backButton.gameObject.SetActive(false);
            _startButton.gameObject.SetActive(false);
            _summaryLabel.gameObject.SetActive(true);
            NativeUiFactory.Place(_summaryLabel.rectTransform,
                WindowPadding, y, innerWidth - 260f, FooterHeight);
            NativeUiFactory.Place(_cancelButton.transform as RectTransform,
                WindowPadding + innerWidth - 240f, y, 240f, FooterHeight);
            // Window height is the footer's bottom (y + 52 + 18) plus the 82 px title bar plus one
            // more BoxGap, the same formula as the settings layout below.
            PeakWindowStyle.ResizeWindow(_window, WindowWidth,
                y + FooterHeight + BodyBottomPadding + TitleBarHeight + BoxGap,
                TitleBarHeight);
            return;
        }

        _summaryLabel.gameObject.SetActive(true);
        // The mode buttons appear in speedrun, inside a race, or while setting up a new race; role
        // choice and join entry hide them.
        bool settingsVisible = !_raceMode || inRace || _view == RaceView.HostSetup;
        _staticModeButton.gameObject.SetActive(settingsVisible);
        _randomModeButton.gameObject.SetActive(settingsVisible);
        _modeHintLabel.gameObject.SetActive(settingsVisible);

        if (_roleBox != null) _roleBox.gameObject.SetActive(selectionMode);
        // settingsMode covers the speedrun window, HostSetup, and a race being viewed outside the
        // board; only one of the mountain and random boxes shows, depending on _randomMode.
        bool settingsMode = !selectionMode && !entryMode;
        _mountainBox.gameObject.SetActive(settingsMode && !_randomMode);
        _randomBox.gameObject.SetActive(settingsMode && _randomMode);
        _ascentBox.gameObject.SetActive(settingsMode);
        _routeBox.gameObject.SetActive(settingsMode);
        // The race box appears in join entry and in every race-mode settings view, but not during
        // role choice.
        if (_raceBox != null) _raceBox.gameObject.SetActive(_raceMode && !selectionMode);

        float cursorY = 8f;
        if (selectionMode)
        {
            NativeUiFactory.Place(_roleBox, WindowPadding, cursorY, innerWidth, RoleBoxHeight);
            cursorY += RoleBoxHeight + BoxGap;
        }
        else if (entryMode)
        {
            NativeUiFactory.Place(_raceBox, WindowPadding, cursorY, innerWidth, RaceBoxHeight);
            cursorY += RaceBoxHeight + BoxGap;
        }
        else
        {
            // Skips the mode row's 44 px plus the gap when it is visible; the mode buttons
            // themselves keep their fixed y of 8 from BuildModeRow.
            if (settingsVisible) cursorY += ModeRowHeight + BoxGap;
            if (_randomMode)
            {
                NativeUiFactory.Place(_randomBox, WindowPadding, cursorY, innerWidth, RandomBoxHeight);
                cursorY += RandomBoxHeight + BoxGap;
            }
            else
            {
                NativeUiFactory.Place(_mountainBox, WindowPadding, cursorY, innerWidth, MountainBoxHeight);
                cursorY += MountainBoxHeight + BoxGap;
            }
            NativeUiFactory.Place(_ascentBox, WindowPadding, cursorY, innerWidth, AscentBoxHeight);
            cursorY += AscentBoxHeight + BoxGap;
            NativeUiFactory.Place(_routeBox, WindowPadding, cursorY, innerWidth, RouteBoxHeight);
            cursorY += RouteBoxHeight + BoxGap;
            if (_raceMode && _raceBox != null)
            {
                NativeUiFactory.Place(_raceBox, WindowPadding, cursorY, innerWidth, RaceBoxHeight);
                cursorY += RaceBoxHeight + BoxGap;
            }
        }

        // Back appears in race mode outside role choice, either before a race exists or while a
        // host edits settings in one.
        bool showBack = _raceMode && _view != RaceView.RoleSelect && (!inRace || _view == RaceView.HostSetup);
        if (_backButton != null)
        {
            _backButton.gameObject.SetActive(showBack);
            if (showBack)
            {
                // Back sits at 26 + 1128 - 730 = 424 and is 200 wide, ending 30 px before Cancel
                // at 654; the summary then shrinks from 608 to 368 px so it ends before Back.
                NativeUiFactory.Place(_backButton.transform as RectTransform,
                    WindowPadding + innerWidth - 730f, cursorY, 200f, FooterHeight);
            }
        }

        NativeUiFactory.Place(_summaryLabel.rectTransform,
            WindowPadding, cursorY, innerWidth - (showBack ? 760f : 520f), FooterHeight);
        NativeUiFactory.Place(_cancelButton.transform as RectTransform,
            WindowPadding + innerWidth - 500f, cursorY, 220f, FooterHeight);
        NativeUiFactory.Place(_startButton.transform as RectTransform,
            WindowPadding + innerWidth - 270f, cursorY, 270f, FooterHeight);

        // Example, speedrun with a fixed seed: 8 + 58 (mode row) + 208 + 142 + 160 puts the footer
        // at y 576; contentBottom is 576 + 52 + 18 = 646, and the window 646 + 82 + 14 = 742 px
        // tall.
        float contentBottom = cursorY + FooterHeight + BodyBottomPadding;
        PeakWindowStyle.ResizeWindow(_window, WindowWidth, contentBottom + TitleBarHeight + BoxGap, TitleBarHeight);
    }

    /// <summary>
    /// The level label falls back to a numbered slot text when the catalog has no scene name for
    /// the slot.
    /// </summary>
    private void RefreshLevelDisplay()
    {
        if (_levelLabel == null)
        {
            return;
        }

        string sceneName = RankedPeak.Services.MapCatalog.GetSceneName(_levelSlot);
        _levelLabel.text = string.IsNullOrEmpty(sceneName)
            ? Loc.T("run.level.slot", _levelSlot)
            : sceneName;

        if (_levelDescriptionLabel == null)
        {
            return;
        }

        int slots = RankedPeak.Services.MapCatalog.SlotCount;
        if (slots <= 0)
        {
            _levelDescriptionLabel.text = Loc.T("run.level.noCatalog");
            return;
        }

        string mutedHex = ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted);
        // The today marker compares against the same slot that ShowModal and the Today button
        // select.
        bool isToday = _levelSlot == RankedPeak.Services.MapCatalog.SlotOf(
            RankedPeak.Services.MapCatalog.CurrentLevelIndex);

        // Eine ausgetauschte Karte wird deutlich markiert.
        string suffix = RankedPeak.Services.MapCatalog.IsSlotAuthentic(_levelSlot)
            ? string.Empty
            : "   <color=#" + mutedHex + ">·</color>   "
              + "<color=#" + ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger) + ">"
              + Loc.T("run.level.swapped", RankedPeak.Services.MapCatalog.ExpectedSceneName(_levelSlot))
              + "</color>";
        // The slot is shown one-based, so slot 0 of 5 reads as map 1 of 5; the today marker and
        // the swapped-map warning are appended only when they apply.
        _levelDescriptionLabel.text =
            Loc.T("run.level.map", _levelSlot + 1, slots)
            + "   <color=#" + mutedHex + ">·</color>   "
            + Loc.T("run.level.biomes", RankedPeak.Services.MapCatalog.GetBiomeLabel(_levelSlot))
            + "   <color=#" + mutedHex + ">·</color>   "
            + Loc.T("run.level.version", RankedPeak.Services.MapCatalog.GameVersion, RankedPeak.Services.MapCatalog.MapSetHash)
            + (isToday ? "   <color=#" + mutedHex + ">·</color>   " + Loc.T("run.level.today") : string.Empty)
            + suffix;
    }

    /// <summary>
    /// Shows the race controls that fit the view: join entry gets the code field and the join and
    /// spectate buttons; host setup gets the editable options and Create; a joined race gets the
    /// code and the copy and leave buttons, with start for the host only. Values come from the race
    /// when in one, and from the local fields otherwise.
    /// </summary>
    private void RefreshRaceSection(RankedPeak.Services.RaceInfo race, bool inRace, bool isHost)
    {
        bool joinEntry = !inRace && _view == RaceView.JoinEntry;
        bool hostSetup = !inRace && _view == RaceView.HostSetup;
        // Unlike RefreshDisplay, this leaves out the HostSetup case; each control adds hostSetup
        // itself where that applies.
        bool configurable = inRace && isHost && race.Status == "lobby";

        _playersLabel.text = Loc.T("run.players", inRace ? race.MaxPlayers : _maxPlayers);
        _playersLabel.gameObject.SetActive(!joinEntry);
        _playersPrevButton.gameObject.SetActive(hostSetup || configurable);
        _playersNextButton.gameObject.SetActive(hostSetup || configurable);
        _autoStartButton.gameObject.SetActive(hostSetup || inRace);
        _autoStartButton.interactable = hostSetup || configurable;
        PeakWindowStyle.SetPillSelected(_autoStartButton, inRace ? race.AutoStart : _autoStart);
        _rivalsButton.gameObject.SetActive(hostSetup || inRace);
        _rivalsButton.interactable = hostSetup || configurable;
        PeakWindowStyle.SetPillSelected(_rivalsButton, inRace ? race.GhostsVisible : _showRivals);
        _voiceButton.gameObject.SetActive(hostSetup || inRace);
        _voiceButton.interactable = hostSetup || configurable;
        PeakWindowStyle.SetPillSelected(_voiceButton, inRace ? race.VoiceChat : _voiceChat);
        PeakWindowStyle.SetPillSelected(_spectatorsButton, inRace ? race.SpectatorsAllowed : _spectatorsAllowed);
        _joinHintLabel.gameObject.SetActive(joinEntry);
        _codeLabel.text = inRace ? race.InviteCode : string.Empty;

        _codeLabel.gameObject.SetActive(inRace);
        _codeInput.gameObject.SetActive(joinEntry);
        _joinButton.gameObject.SetActive(joinEntry);
        _spectateButton.gameObject.SetActive(joinEntry);
        _createButton.gameObject.SetActive(hostSetup);
        _spectatorsButton.gameObject.SetActive(hostSetup);
        _copyCodeButton.gameObject.SetActive(inRace);
        _hostStartButton.gameObject.SetActive(inRace && isHost);
        _leaveButton.gameObject.SetActive(inRace);

        bool autoEndVisible = hostSetup || inRace;
        _autoEndButton.gameObject.SetActive(autoEndVisible);
        _autoEndButton.interactable = hostSetup || configurable;
        int autoEndMs = inRace ? race.AutoEndMs : _autoEndMs;
        PeakWindowStyle.SetPillText(_autoEndButton, autoEndMs > 0
            ? Loc.T("run.btn.autoEnd", RaceBoardPanel.FormatWait(autoEndMs))
            : Loc.T("run.btn.autoEnd.off"));
        PeakWindowStyle.SetPillSelected(_autoEndButton, autoEndMs > 0);
        _rulesButton.gameObject.SetActive(autoEndVisible);
        int custom = inRace ? (race.CustomRules?.Count ?? 0) : _rules.Count;
        PeakWindowStyle.SetPillText(_rulesButton, custom > 0
            ? Loc.T("run.btn.rules.custom", custom)
            : Loc.T("run.btn.rules"));
        PeakWindowStyle.SetPillSelected(_rulesButton, custom > 0, PeakWindowStyle.PillAccent);

        // In a race the spectators toggle is hidden and copy code (24..214) and host start
        // (224..454) take the row's left part, so auto end and rules move right to 464 and 704.
        if (inRace)
        {
            NativeUiFactory.Place(_autoEndButton.transform as RectTransform, 464f, RaceRow2Y, 230f, 46f);
            NativeUiFactory.Place(_rulesButton.transform as RectTransform, 704f, RaceRow2Y, 200f, 46f);
        }
        else
        {
            NativeUiFactory.Place(_autoEndButton.transform as RectTransform, 296f, RaceRow2Y, 230f, 46f);
            NativeUiFactory.Place(_rulesButton.transform as RectTransform, 538f, RaceRow2Y, 200f, 46f);
        }

        _standings.Clear();
        if (inRace)
        {
            _standings.AddRange(race.Runners);
            _standings.Sort(RaceParticipant.CompareByStanding);
        }

        for (int i = 0; i < _participantRows.Count; i++)
        {
            // Only the first 32 runners get a row. race.HostSteamId is read only for visible rows,
            // and those exist only in a race because _standings stays empty otherwise.
            bool visible = i < _standings.Count;
            _participantRows[i].gameObject.SetActive(visible);
            if (visible)
            {
                RaceParticipant entry = _standings[i];
                bool isEntryHost = entry.SteamId == race.HostSteamId;
                _participantRows[i].text = $"{i + 1}. {entry.PlayerName}{(isEntryHost ? " (" + Loc.T("common.host") + ")" : string.Empty)}";
            }
        }

        if (_participantArea.Content != null)
        {
            // Content height follows the runner count with at least one line: 9 runners need
            // ceil(9 / 4) = 3 lines, 66 px.
            float rows = Mathf.Ceil(Mathf.Max(1, _standings.Count) / (float)ParticipantColumns);
            _participantArea.Content.sizeDelta = new Vector2(0f, rows * ParticipantRowHeight);
        }
    }

    /// <summary>
    /// Every message is also logged, including those sent before the label exists.
    /// </summary>
    private void SetSummary(string text)
    {
        if (_summaryLabel != null)
        {
            _summaryLabel.text = text;
        }

        RankedLog.Info("[Custom] " + text);
    }

    /// <summary>
    /// Builds the one-line description of the current choice. Random mode hides the seed and map as
    /// ???, and looks up the route name without a map slot (-1).
    /// </summary>
    private void RefreshSummary()
    {
        if (_summaryLabel == null)
        {
            return;
        }

        // Die Zusammenfassung ist die Anzeige der Auswahl - sobald das Rennboard liegt,
        // hat sie dort nichts verloren.
        if (_boardPanel != null && _boardPanel.Root != null && _boardPanel.Root.gameObject.activeSelf)
        {
            return;
        }

        string mutedHex = ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted);
        string header = $"<color=#{mutedHex}>{Loc.T("run.summary.seed")}</color>";
        string seedPart = _randomMode
            ? $"{header} ???   <color=#{mutedHex}>·</color>   ???"
            : $"{header} {_seed}   "
              + $"<color=#{mutedHex}>·</color>   "
              + RankedPeak.Services.MapCatalog.GetSceneName(_levelSlot);
        string details = seedPart
            + $"   <color=#{mutedHex}>·</color>   " + RankedPeak.Services.RunConfigService.GetAscentName(_ascent)
            + $"   <color=#{mutedHex}>·</color>   " + RankedPeak.Services.RunConfigService.GetRouteName(_routeIndex, _randomMode ? -1 : _levelSlot);
        if (_raceMode && _rules.Count > 0)
        {
            // Die Sonderregeln auch hier zeigen, nicht nur am Knopf.
            details += $"   <color=#{mutedHex}>·</color>   <color=#{ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger)}>{Loc.T("run.summary.customRules")}</color>";
        }

        _summaryLabel.text = details;
    }

    /// <summary>
    /// Views of the race window: role choice, setup of a new race, code entry, and the shared
    /// board. The speedrun window keeps the default RoleSelect, and its paths all combine _view
    /// with _raceMode.
    /// </summary>
    private enum RaceView
    {
        RoleSelect = 0,
        HostSetup = 1,
        JoinEntry = 2,
        Board = 3,
    }
}
