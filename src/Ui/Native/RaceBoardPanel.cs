/*
 * Draws and updates a race standings board inside a fixed-size box: a status and invite-code
 * header, an info line of race settings, a scrolling list of participant rows, and a footer of up
 * to five buttons. Create builds every widget once, including 32 reusable rows. After that,
 * Refresh is called with the current race and rebuilds only text, colors and visibility. Refresh
 * reads shared state from the race and spectator services on every call and runs header, rows and
 * buttons in that order. The buttons do nothing themselves. They call public action fields that
 * the caller assigns, and Leave adds a two-click forfeit confirmation.
 */
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Live;
using RankedPeak.Localization;
using RankedPeak.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native;

/// The race board shared by every race member, lobby host included: host and race
/// info up top, one row per participant below it, and for the host the run controls
/// (copy code, settings, start).
public class RaceBoardPanel
{
    // Column widths; the state column takes up what is left over.
    private const float ColRank = 62f;
    /// <summary>
    /// The five fixed columns add up to 62 + 250 + 330 + 66 + 190 = 898 units.
    /// </summary>
    private const float ColName = 250f;
    private const float ColBar = 330f;
    private const float ColPercent = 66f;
    private const float ColSegments = 190f;
    // Room kept clear for the list's scrollbar.
    private const float ScrollbarInset = 20f;
    private const float Pad = 22f;
    private const float RowHeight = 34f;
    private const float BarHeight = 10f;
    private const float HeaderHeight = 58f;
    private const float InfoHeight = 24f;
    private const float ColumnHeaderHeight = 24f;
    private const float ButtonHeight = 46f;
    private const float ButtonRowHeight = 60f;
    /// <summary>
    /// Sets both the viewport height of the list and the minimum height of its scroll content.
    /// </summary>
    private const int VisibleRows = 10;
    /// The participant list is ten rows tall and scrolls past that.
    private const float ListHeight = VisibleRows * RowHeight;
    /// <summary>
    /// For example, a width of 1100 leaves 1100 - 44 - 20 = 1036 for the row columns.
    /// </summary>
    private float ContentWidth => _width - 2 * Pad - ScrollbarInset;
    /// <summary>
    /// With a width of 1100 this is 1036 - 898 = 138. The board needs a width of at least 962 to
    /// keep this column positive.
    /// </summary>
    private float ColState => ContentWidth - ColRank - ColName - ColBar - ColPercent - ColSegments;
    /// <summary>
    /// Your own bar gets the blue BarFillSelf, and everyone else gets BarFill.
    /// </summary>
    private static readonly Color BarTrack = new(0.78f, 0.82f, 0.8f);
    private static readonly Color BarFill = new(0.2f, 0.66f, 0.33f);
    private static readonly Color BarFillSelf = new(0.16f, 0.42f, 0.86f);
    private static readonly Color RowSelf = new(0.82f, 0.87f, 0.96f);
    private static readonly Color RowEven = new(0.94f, 0.96f, 0.94f);
    /// <summary>
    /// Odd rows are fully transparent, so only even rows carry a stripe.
    /// </summary>
    private static readonly Color RowOdd = new(0, 0, 0, 0);
    private static readonly Color RowFollowed = new(0.78f, 0.9f, 0.78f);

    /// <summary>
    /// Holds the widgets of one prebuilt list slot. Slots are rebound to whichever participant
    /// sorts into that position on each refresh.
    /// </summary>
    private sealed class Row
    {
        public Image Background;
        public Button Click;
        /// <summary>
        /// The participant currently shown in this slot. The click handler reads it when clicked,
        /// so it always refers to the current occupant.
        /// </summary>
        public string SteamId;
        public TextMeshProUGUI Rank;
        public TextMeshProUGUI Name;
        public RectTransform BarTrackRect;
        public RectTransform BarFillRect;
        public Image BarFillImage;
        public TextMeshProUGUI Percent;
        public SegmentTrack Segments;
        public TextMeshProUGUI State;
    }

    private readonly RectTransform _root;
    private readonly float _width;
    /// <summary>
    /// Always holds exactly 32 rows, built once in Build.
    /// </summary>
    private readonly List<Row> _rows = [];
    /// <summary>
    /// A working copy of the runners, reused and re-sorted on every refresh; row index i shows
    /// _sorted[i].
    /// </summary>
    private readonly List<RaceParticipant> _sorted = new();
    private TextMeshProUGUI _statusLabel;
    private TextMeshProUGUI _codeLabel;
    private TextMeshProUGUI _infoLabel;
    private PeakWindowStyle.ScrollArea _list;
    private Button _copyButton;
    private Button _settingsButton;
    private Button _startButton;
    private Button _spectateButton;
    private Button _leaveButton;
    private TextMeshProUGUI _leaveLabel;

    /// Wired by the caller; each button invokes one of these.
    public System.Action CopyCode;
    public System.Action EditSettings;
    public System.Action HostStart;
    public System.Action Leave;
    public System.Action Forfeit;
    /// Whether a running race still offers the forfeit behind the Leave button:
    /// you are still in it and not only watching.
    private bool CanForfeit { get; set; }
    /// Whether the race service already counts you out of the race.
    private bool SelfIsOut { get; set; }
    /// The first click on Leave arms the forfeit; a second one before
    /// _forfeitArmedUntil confirms it.
    private bool _forfeitArmed;
    /// <summary>
    /// Measured in Time.unscaledTime, so the window still runs out while the game's time scale is
    /// paused.
    /// </summary>
    private float _forfeitArmedUntil;
    /// <summary>
    /// Receives the SteamId of the clicked row while spectating.
    /// </summary>
    public System.Action<string> FollowParticipant;
    public System.Action Spectate;

    public RectTransform Root => _root;

    /// <summary>
    /// Private, so boards only come from Create, which also runs Build.
    /// </summary>
    private RaceBoardPanel(RectTransform root, float width)
    {
        _root = root;
        _width = width;
    }

    /// Fixed block height, sized for a full participant list so the board's frame never
    /// changes while the host is still waiting for players.
    public static float HeightFor() => 12f + HeaderHeight - 16f + InfoHeight + 6f + ColumnHeaderHeight + ListHeight + BarHeight + ButtonRowHeight + 12f;

    public static RaceBoardPanel Create(Transform parent, string name, float x, float y, float width)
    {
        // HeightFor gives 12 + 42 + 24 + 6 + 24 + 340 + 10 + 60 + 12 = 530 for every board.
        var panel = new RaceBoardPanel(PeakWindowStyle.CreateBox(parent, name, string.Empty, x, y, width, HeightFor()), width);
        // Build must run before Refresh, because Refresh writes to the labels, rows and buttons
        // that Build creates.
        panel.Build();
        return panel;
    }

    private void Build()
    {
        // The usable width between the side paddings; the scrollbar inset is not taken off here.
        var inner = _width - 2 * Pad;
        // The running vertical cursor starts at the same 12 that HeightFor begins with. It then
        // reaches 54 for the info line, 84 for the column titles and 108 for the list.
        var top = 12f;

        _statusLabel = PeakWindowStyle.CreateText(_root, "Status", string.Empty, 30, PeakWindowStyle.Heading, TextAlignmentOptions.Left, false, 2f);
        // The status takes the left 62% of the header and the invite code takes the remaining 38%
        // on the right.
        NativeUiFactory.Place(_statusLabel.transform, Pad, top, inner * 0.62f, 36);
        _codeLabel = PeakWindowStyle.CreateText(_root, "Code", string.Empty, 30, PeakWindowStyle.Heading, TextAlignmentOptions.Right, false, 4f);
        NativeUiFactory.Place(_codeLabel.transform, Pad + inner * 0.62f, top, inner * 0.38f, 36);
        top += HeaderHeight - 16f;

        _infoLabel = PeakWindowStyle.CreateText(_root, "Info", string.Empty, 18, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left, false, 0f);
        NativeUiFactory.Place(_infoLabel.transform, Pad, top, inner, InfoHeight);
        top += InfoHeight + 6f;

        // The columns never change, so they are titled once instead of in every one
        // of the rows: Progress spans both the bar and the percent column.
        BuildColumnHeader(Pad, top);
        top += ColumnHeaderHeight;

        // The scroll content starts 32 rows tall (1088) to hold every prebuilt row. RefreshRows
        // later shrinks it to fit the runners.
        _list = PeakWindowStyle.CreateScrollArea(_root, "Standings", Pad, top, inner, ListHeight, RowHeight * 32);
        for (var index = 0; index < 32; index++)
        {
            _rows.Add(BuildRow(index));
        }
        // With top at 108, the buttons go at 108 + 340 + 10 = 458.
        BuildButtons(Pad, top + ListHeight + BarHeight, inner);
    }

    private void BuildColumnHeader(float pad, float top)
    {
        var x = pad;
        // Each call places one title at the shared x and then advances x by its width, so the
        // calls must run in column order.
        void Head(string key, float width, TextAlignmentOptions align)
        {
            var label = PeakWindowStyle.CreateText(_root, $"Head_{key}", Loc.T(key), 15, PeakWindowStyle.TextMuted, align, false, 3f);
            NativeUiFactory.Place(label.transform, x, top, width, ColumnHeaderHeight);
            x += width;
        }

        Head("board.col.rank", ColRank, TextAlignmentOptions.Left);
        Head("board.col.name", ColName, TextAlignmentOptions.Left);
        Head("board.col.progress", ColBar + ColPercent, TextAlignmentOptions.Left);
        Head("board.col.segments", ColSegments, TextAlignmentOptions.Left);
        // The State title is right-aligned over the leftover width, matching the right-aligned
        // state text in the rows.
        Head("board.col.state", ColState, TextAlignmentOptions.Right);
    }

    private Row BuildRow(int index)
    {
        // Rows are stacked in list-content space, so row 3 starts at 102.
        var rowTop = index * RowHeight;
        var row = new Row();

        // The row background is built first so it sits behind the row's text and bar,
        // and doubles as the button that follows a racer while spectating.
        row.Background = PeakWindowStyle.CreateSurface(_list.Content, $"Row{index}", RowOdd, radius: 6);
        // Each background is 2 shorter than RowHeight, which leaves a small gap between stripes.
        NativeUiFactory.Place(row.Background.transform, 0, rowTop, _list.ContentWidth, RowHeight - 2);
        // The background takes the raycasts for the button on it.
        row.Background.raycastTarget = true;
        row.Click = row.Background.gameObject.AddComponent<Button>();
        row.Click.transition = Selectable.Transition.None;
        // The row stays unclickable until RefreshRows enables it for a spectator on a racer who is
        // still climbing.
        row.Click.interactable = false;
        // The closure captures the Row object rather than a SteamId, so a click follows whoever
        // holds the slot at that moment.
        var captured = row;
        row.Click.onClick.AddListener(() =>
        {
            if (!string.IsNullOrEmpty(captured.SteamId)) FollowParticipant?.Invoke(captured.SteamId);
        });

        var x = 0f;
        row.Rank = PeakWindowStyle.CreateText(_list.Content, $"Row{index}_Rank", string.Empty, 19, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left, false, 0f);
        NativeUiFactory.Place(row.Rank.transform, x + 8, rowTop + 4, ColRank, 24);
        x += ColRank;
        row.Name = PeakWindowStyle.CreateText(_list.Content, $"Row{index}_Name", string.Empty, 20, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left, false, 0f);
        row.Name.textWrappingMode = TextWrappingModes.NoWrap;
        // The name box is 10 narrower than its column so long names stop short of the bar.
        NativeUiFactory.Place(row.Name.transform, x, rowTop + 4, ColName - 10, 24);
        x += ColName;

        // One bar that fills as the run goes on.
        var track = PeakWindowStyle.CreateSurface(_list.Content, $"Row{index}_BarTrack", BarTrack, radius: Mathf.RoundToInt(BarHeight / 2f));
        row.BarTrackRect = track.transform as RectTransform;
        // The bar sits from rowTop + 11 to rowTop + 21, around the middle of the 32-tall
        // background.
        NativeUiFactory.Place(row.BarTrackRect, x, rowTop + 12 - 1, ColBar, BarHeight);
        var fill = PeakWindowStyle.CreateSurface(row.BarTrackRect, "Fill", BarFill, radius: Mathf.RoundToInt(BarHeight / 2f));
        row.BarFillImage = fill;
        row.BarFillRect = fill.transform as RectTransform;
        // The fill is anchored to the track's left edge and stretched over its full height. Its
        // width then comes only from sizeDelta.x, which RefreshRows sets.
        row.BarFillRect.anchorMin = new Vector2(0, 0);
        row.BarFillRect.anchorMax = new Vector2(0, 1);
        row.BarFillRect.pivot = new Vector2(0, 0.5f);
        row.BarFillRect.offsetMin = Vector2.zero;
        row.BarFillRect.offsetMax = Vector2.zero;
        x += ColBar;
        row.Percent = PeakWindowStyle.CreateText(_list.Content, $"Row{index}_Percent", string.Empty, 18, PeakWindowStyle.TextMuted, TextAlignmentOptions.Right, false, 0f);
        // The percent text is right-aligned in a box 12 narrower than its column, leaving a gap
        // before the segment ticks.
        NativeUiFactory.Place(row.Percent.transform, x, rowTop + 5, ColPercent - 12, 22);
        x += ColPercent;

        // The rest points this racer has reached along the route.
        row.Segments = SegmentTrack.Create(_list.Content, $"Row{index}_Segments", x, rowTop + 8, ColSegments - 12, 16f, SegmentTrack.Style.Ticks, new Color(0.62f, 0.66f, 0.65f, 0.55f));
        x += ColSegments;

        row.State = PeakWindowStyle.CreateText(_list.Content, $"Row{index}_State", string.Empty, 19, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Right, false, 0f);
        NativeUiFactory.Place(row.State.transform, x, rowTop + 4, ColState, 24);

        // Every row starts hidden; RefreshRows shows one per participant.
        SetRowActive(row, false);
        return row;
    }

    private void BuildButtons(float pad, float top, float inner)
    {
        // Five buttons share the width with four 12-wide gaps, so an inner width of 1056 gives
        // (1056 - 48) / 5 = 201.6 each. LayoutButtons redoes this for whichever buttons are
        // visible.
        var width = (inner - 4 * 12f) / 5;
        float x = pad;
        Button Button(string name, string text, System.Action click, Color? tint = null)
        {
            var button = PeakWindowStyle.CreatePill(_root, name, text, x, top, width, ButtonHeight, 18);
            // Every pill starts unselected, and a tint only re-selects it in that color.
            PeakWindowStyle.SetPillSelected(button, false);
            if (tint is { } color) PeakWindowStyle.SetPillSelected(button, true, color);
            button.onClick.AddListener(() => click?.Invoke());
            x += width + 12f;
            return button;
        }

        // Each lambda reads its action field when clicked, so the caller can assign CopyCode and
        // the others after Create.
        _copyButton = Button("BtnBoardCopy", Loc.T("run.btn.copyCode"), () => CopyCode?.Invoke());
        _settingsButton = Button("BtnBoardSettings", Loc.T("board.btn.settings"), () => EditSettings?.Invoke());
        _startButton = Button("BtnBoardStart", Loc.T("run.btn.startRace"), () => HostStart?.Invoke(), PeakWindowStyle.PillAccent);
        _spectateButton = Button("BtnBoardSpectate", Loc.T("spectate.btn.watch"), () => Spectate?.Invoke(), PeakWindowStyle.PillAccent);
        _leaveButton = Button("BtnBoardLeave", Loc.T("run.btn.leave"), OnLeaveClicked);
        // Cached so RefreshButtons can relabel Leave as forfeit, confirm or back to menu.
        _leaveLabel = _leaveButton.GetComponentInChildren<TextMeshProUGUI>();
    }

    /// Leaves outright unless a forfeit is on offer; then the first click arms the
    /// forfeit for four seconds and a second click within that window confirms it.
    private void OnLeaveClicked()
    {
        // Outside a running race, or for someone out or only watching, Leave acts on the first
        // click.
        if (!CanForfeit)
        {
            Leave?.Invoke();
            return;
        }

        if (!_forfeitArmed)
        {
            _forfeitArmed = true;
            // The click itself never checks this deadline. Refresh disarms once unscaled time
            // passes it.
            _forfeitArmedUntil = Time.unscaledTime + 4f;
            return;
        }

        // Disarming before invoking means any later click starts a new two-click cycle.
        _forfeitArmed = false;
        Forfeit?.Invoke();
    }

    /// Whether the spectate cam is running.
    private static bool Spectating => SpectatorService.Instance != null && SpectatorService.Instance.Active;
    /// The steam id the spectate cam is on, for the row shade.
    private static string FollowedSteamId => SpectatorService.Instance != null ? SpectatorService.Instance.FollowSteamId : null;

    /// <summary>
    /// Does nothing for a null race. The forfeit flags are recomputed first because both
    /// RefreshHeader and RefreshButtons read them.
    /// </summary>
    public void Refresh(RaceInfo race, bool isHost)
    {
        if (race == null) return;
        SelfIsOut = RaceService.Instance?.SelfIsOut ?? false;
        // The pattern "is not { IsSpectator: true }" also holds when there is no race service
        // instance, so that case counts as not spectating.
        CanForfeit = race.Status == "running" && !SelfIsOut && RaceService.Instance is not { IsSpectator: true };
        if (!CanForfeit) _forfeitArmed = false;
        // An armed forfeit left idle past its four seconds is dropped here, and the Leave label
        // reverts on this same refresh.
        if (_forfeitArmed && Time.unscaledTime > _forfeitArmedUntil) _forfeitArmed = false;
        RefreshHeader(race);
        RefreshRows(race);
        RefreshButtons(race, isHost);
    }

    private void RefreshHeader(RaceInfo race)
    {
        // A countdown shows the seconds left before the start; otherwise the status
        // follows the race state and your own result.
        var raceService = RaceService.Instance;
        // Seconds are rounded up, so 2300 ms left shows 3 and the count never shows 0 while time
        // remains.
        if (race.Status == "countdown" && raceService?.MsUntilStart is { } to && to > 0)
        {
            _statusLabel.text = Loc.T("board.status.countdown", Mathf.CeilToInt(to / 1000f).ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            var self = RaceService.Instance?.Self;
            // An unknown status falls through to its raw text in upper case.
            _statusLabel.text = race.Status switch
            {
                "lobby" => Loc.T("board.status.lobby", race.RunnerCount, race.MaxPlayers),
                "loading" => Loc.T("board.status.loading"),
                "finished" => Loc.T("board.status.finished"),
                // Once your own result is in, the status says so while the others
                // race on.
                "running" when self?.State == "dnf" => Loc.T("board.status.ownDnf"),
                "running" when self?.State == "finished" => Loc.T("board.status.ownDone"),
                "running" => Loc.T("board.status.running"),
                _ => race.Status.ToUpperInvariant(),
            };
        }

        // A finished race reads final; a spectator sees how many are still climbing.
        if (race.Status == "finished") _statusLabel.text = Loc.T("board.status.final");
        else if (raceService?.IsSpectator is true)
        {
            // The title gets the number still climbing when there are any, and the plain title
            // when none are left.
            var climbing = RankedPeak.Live.SpectatorService.StillClimbing();
            _statusLabel.text = climbing > 0 ? Loc.T("spectate.board.titleN", climbing) : Loc.T("spectate.board.title");
        }
        else if (Spectating)
        {
            var climbing = RankedPeak.Live.SpectatorService.StillClimbing();
            _statusLabel.text = climbing > 0 ? Loc.T("spectate.board.titleN", climbing) : Loc.T("spectate.board.title");
        }
        // For example, 252000 ms until the end shows as "4:12".
        if (raceService?.MsUntilEnd is { } end && race.Status != "finished" && end > 0)
            _statusLabel.text = Loc.T("board.status.endsIn", FormatCountdown(end));
        _codeLabel.text = race.InviteCode;
        // The invite code reads larger in the lobby, where members still need it.
        _codeLabel.fontSize = race.Status == "lobby" ? RowHeight : 24;

        // The seed and map stay hidden only while a secret-seed race is still in the lobby. Once
        // it leaves the lobby they are shown.
        var seedRevealed = !(race.SecretSeed && race.Status == "lobby");
        var seed = seedRevealed ? race.Seed.ToString(CultureInfo.InvariantCulture) : Loc.T("board.info.secret");
        // With the seed hidden, the route name is also given level index -1 below, so it cannot
        // reveal the map.
        var map = seedRevealed ? MapCatalog.GetBiomeLabel(race.LevelIndex) : "?";
        var parts = new[]
        {
            Loc.T("board.info.seed", seed),
            Loc.T("board.info.map", map),
            RunConfigService.GetAscentName(race.Ascent),
            RunConfigService.GetRouteName(race.Route, seedRevealed ? race.LevelIndex : -1),
            race.GhostsVisible ? Loc.T("board.info.rivalsOn") : Loc.T("board.info.rivalsOff"),
        };
        // Extras are appended in a fixed order and only when set. FormatWait turns 120000 into two
        // minutes and 90000 into 90 seconds.
        _infoLabel.text = string.Join("   ·   ", parts);
        if (race.AutoEndMs > 0) _infoLabel.text += "   ·   " + Loc.T("board.info.autoEnd", FormatWait(race.AutoEndMs));
        if (race.VoiceChat) _infoLabel.text += "   ·   " + Loc.T("board.info.voice");
        if (race.ReviveDead) _infoLabel.text += "   ·   " + Loc.T("board.info.revive");
        // The custom-rules note is wrapped in a rich-text color tag using the Danger color.
        if (race.HasCustomRules) _infoLabel.text += $"   ·   <color=#{ColorUtility.ToHtmlStringRGB(PeakWindowStyle.Danger)}>{Loc.T("board.info.customRules")}</color>";
        if (race.SpectatorCount > 0) _infoLabel.text += "   ·   " + Loc.T("board.info.spectators", race.SpectatorCount);
    }

    /// "12 s" right at the start, "4:12" once there is a real minute left.
    public static string FormatCountdown(long ms)
    {
        // Rounding up means 11200 ms shows "12 s", 60000 shows "1:00", and 252000 shows "4:12".
        var seconds = Mathf.CeilToInt(ms / 1000f);
        return seconds >= 60 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds.ToString(CultureInfo.InvariantCulture)} s";
    }

    /// Minutes for anything a whole minute divides, seconds otherwise.
    public static string FormatWait(int ms) => ms % 60000 == 0 ? Loc.T("common.minutes", ms / 60000) : Loc.T("common.seconds", ms / 1000);

    /// <summary>
    /// Binds each sorted participant to the row with the same index and hides the rest. It then
    /// sizes the scroll content to the runner count.
    /// </summary>
    private void RefreshRows(RaceInfo race)
    {
        _sorted.Clear();
        _sorted.AddRange(race.Runners);
        // Sorting the copy leaves race.Runners in its own order.
        _sorted.Sort(RaceParticipant.CompareByStanding);

        // Must run before the loop, which checks _routeSegments to decide whether to show the
        // ticks.
        EnsureRouteSegments(race);
        var ownSteamId = SteamIdentity.GetSteamId64();
        // Your own progress can be hidden from your own board.
        var ownProgressHidden = RaceProgress.OwnDisplayHidden();

        // All 32 rows are visited so that rows left over from a larger field are hidden.
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var active = i < _sorted.Count;
            SetRowActive(row, active);
            if (!active) continue;

            var participant = _sorted[i];
            var ownRow = participant.SteamId == ownSteamId;
            row.SteamId = participant.SteamId;
            // Only a spectator can click a row, and never on their own row or on a racer who has
            // finished or is out.
            var clickable = Spectating && !ownRow && participant.State != "finished" && participant.State != "dnf";
            row.Click.interactable = clickable;
            // Priority goes followed racer first, then your own row, then striping by sorted
            // position: even indexes are tinted and odd ones are transparent.
            row.Background.color = clickable && participant.SteamId == FollowedSteamId ? RowFollowed : ownRow ? RowSelf : i % 2 == 0 ? RowEven : RowOdd;
            // When there is no rank, the position in the sorted list is shown instead, for example
            // "3." for index 2. It is muted in the lobby or when unranked.
            row.Rank.text = (participant.Rank ?? (i + 1)).ToString(CultureInfo.InvariantCulture) + ".";
            row.Rank.color = race.Status == "lobby" || participant.Rank is null ? PeakWindowStyle.TextMuted : PeakWindowStyle.Heading;
            row.Name.text = participant.PlayerName + (participant.SteamId == race.HostSteamId ? $"  <size=70%><color=#{ColorUtility.ToHtmlStringRGB(PeakWindowStyle.TextMuted)}>{Loc.T("common.host")}</color></size>" : string.Empty);
            // The death tag follows the name only while both the race and this racer are still
            // going. Finished and dnf rows show it in the state column instead.
            if (race.Status != "finished" && participant.State is not ("finished" or "dnf")) row.Name.text += participant.DeathTag;
            row.Name.color = participant.State == "dnf" ? PeakWindowStyle.TextMuted : PeakWindowStyle.TextPrimary;

            var finished = race.Status == "finished";
            var progress = Mathf.Clamp01(participant.Progress);
            // The bar only appears once the race has left the lobby and before it is finished, and
            // never for a dnf racer.
            var showBar = !finished && race.Status != "lobby" && participant.State != "dnf";
            var dnf = participant.State == "dnf";
            var hideOwnProgress = showBar && ownRow && ownProgressHidden;
            row.BarTrackRect.gameObject.SetActive(showBar && !hideOwnProgress);
            // The percent column also stays visible for finished races (showing the gap) and for
            // dnf racers (showing how far they got).
            row.Percent.gameObject.SetActive(showBar || finished || dnf);
            if (hideOwnProgress)
            {
                row.Percent.text = Loc.T("state.hiddenProgress");
                row.Percent.color = PeakWindowStyle.TextMuted;
            }
            else if (showBar)
            {
                // A progress of 0.42 gives a fill width of 0.42 × 330 = 138.6.
                row.BarFillRect.sizeDelta = new Vector2(progress * ColBar, 0);
                // The fill is hidden below 0.1% progress.
                row.BarFillRect.gameObject.SetActive(progress > 0.001f);
                row.BarFillImage.color = ownRow ? BarFillSelf : BarFill;
                // A downed racer shows the down label in Danger instead of a number. Otherwise
                // 0.426 rounds to "43 %".
                row.Percent.text = participant.Down ? Loc.T("state.down") : Mathf.RoundToInt(progress * 100f).ToString(CultureInfo.InvariantCulture) + " %";
                row.Percent.color = participant.Down ? PeakWindowStyle.Danger : PeakWindowStyle.TextPrimary;
            }
            else if (dnf)
            {
                row.Percent.text = Mathf.RoundToInt(progress * 100f).ToString(CultureInfo.InvariantCulture) + " %";
                row.Percent.color = PeakWindowStyle.TextMuted;
            }
            else if (finished)
            {
                // The time the leaderboard was ranked on, as a gap to the winner
                // (the leader shows nothing).
                row.Percent.text = GapText(participant, _sorted);
                row.Percent.color = PeakWindowStyle.TextMuted;
            }

            // The ticks only show for routes with more than one segment, in the same phases as the
            // bar or once the race has finished.
            var showSegments = (showBar || finished) && _routeSegments > 1;
            row.Segments.SetActive(showSegments);
            // The reached value is Flags shifted right by four bits. A finished racer is flagged
            // so the track can show completion.
            if (showSegments) row.Segments.SetReached(participant.Flags >> 4, PeakWindowStyle.Heading, participant.State == "finished");

            row.State.text = DescribeState(participant);
            row.State.color = participant.State switch
            {
                "finished" => PeakWindowStyle.Heading,
                "dnf" => PeakWindowStyle.TextMuted,
                _ => PeakWindowStyle.TextPrimary,
            };
        }

        if (_list.Content != null)
        {
            // Content height is at least ten rows, so 4 runners give 340, the same as the
            // viewport, and there is no scrolling. 15 runners give 510.
            _list.Content.sizeDelta = new Vector2(0, Mathf.Max(VisibleRows, _sorted.Count) * RowHeight);
        }
    }

    /// The time the leaderboard was ranked on, as a gap from the winner. Nothing
    /// for the winner itself, so no "+0:00" sits under the first place.
    private static string GapText(RaceParticipant p, List<RaceParticipant> sorted)
    {
        // A participant without a total time shows "-".
        if (p.TotalMs is not { } ms) return "-";
        long? best = null;
        // Finds the lowest TotalMs among finished participants only.
        foreach (var other in sorted)
        {
            if (other.State != "finished" || other.TotalMs is not { } time) continue;
            if (best is not null && time >= best.Value) continue;
            best = time;
        }
        // Ties with the best time and the best time itself show nothing. A winner at 600000 and a
        // time of 645300 give "+0:45.3".
        return best is not { } winner || ms <= winner ? string.Empty : "+" + FormatTime(ms - winner);
    }

    /// <summary>
    /// The -1 start differs from any count, so the first refresh always pushes a route into every
    /// row.
    /// </summary>
    private int _routeSegments = -1;
    private void EnsureRouteSegments(RaceInfo race)
    {
        // The segment count depends on map and route; the rows only rebuild their
        // ticks when it changes.
        var segments = SegmentTrack.SegmentCountFor(race.LevelIndex, race.Route);
        if (segments == _routeSegments) return;
        _routeSegments = segments;
        // All 32 rows get the new count at once, hidden ones included, so a row is ready when it
        // becomes active.
        foreach (var row in _rows) row.Segments.SetRoute(segments, null, race.Route > 0);
    }

    /// <summary>
    /// An unknown state is shown as its raw text. Finished and dnf states carry the death tag here.
    /// </summary>
    private static string DescribeState(RaceParticipant p) => p.State switch
    {
        "joined" => Loc.T("state.joined"),
        "loading" => Loc.T("state.loading"),
        "race_ready" => Loc.T("state.ready"),
        "running" => Loc.T("state.running"),
        "finished" => (p.TotalMs is { } ms ? FormatTime(ms) : Loc.T("state.finished")) + p.DeathTag,
        "dnf" => Loc.T("state.dnf") + p.DeathTag,
        "disconnected" => Loc.T("state.disconnected"),
        _ => p.State,
    };

    /// H:MM:SS from one hour up, M:SS.t below that.
    private static string FormatTime(long ms)
    {
        var span = System.TimeSpan.FromMilliseconds(ms);
        // 3723000 ms gives "1:02:03". 45300 ms gives "0:45.3", with tenths truncated from the
        // milliseconds.
        return span.TotalHours >= 1
            ? string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds)
            : $"{span.Minutes}:{span.Seconds:00}.{span.Milliseconds / 100}";
    }

    private void RefreshButtons(RaceInfo race, bool isHost)
    {
        // Copy is shown to anyone in the lobby, while settings and start are for the host there
        // only.
        var lobby = race.Status == "lobby";
        _copyButton.gameObject.SetActive(lobby);
        _settingsButton.gameObject.SetActive(lobby && isHost);
        _startButton.gameObject.SetActive(lobby && isHost);

        // A spectator overrides the lobby choices above and hides copy, settings and start.
        var spectator = RaceService.Instance?.IsSpectator == true;
        // A spectator has nothing to copy, configure or start.
        if (spectator)
        {
            _copyButton.gameObject.SetActive(false);
            _settingsButton.gameObject.SetActive(false);
            _startButton.gameObject.SetActive(false);
        }

        var spectate = SpectatorService.Instance;
        // Spectators see Watch only while the spectate cam is off. Other members see it whenever
        // the spectator service offers it.
        _spectateButton.gameObject.SetActive(spectator
            ? spectate != null && !spectate.Active
            : spectate != null && spectate.Offered);
        _leaveButton.gameObject.SetActive(true);
        // Label priority: back to menu for a spectator or when WorldHeld is set, then forfeit or
        // forfeit-confirm while a forfeit is possible, otherwise plain leave.
        if (_leaveLabel != null)
            _leaveLabel.text = spectator || (spectate != null && spectate.WorldHeld)
                ? Loc.T("spectate.btn.toMenu")
                : CanForfeit
                    ? _forfeitArmed ? Loc.T("board.btn.forfeitConfirm") : Loc.T("board.btn.forfeit")
                    : Loc.T("run.btn.leave");
        // The Leave pill is drawn selected in red only while a forfeit is armed.
        PeakWindowStyle.SetPillSelected(_leaveButton, _forfeitArmed, new Color(0.85f, 0.24f, 0.24f));

        // Must run after every SetActive above, because layout counts only the buttons now active.
        LayoutButtons();
    }

    /// The footer stays centered however few of the five buttons are visible, so
    /// each visible button always sits in an even-width slot of the full row.
    private void LayoutButtons()
    {
        var inner = _width - 2 * Pad;
        // With HeightFor at 530, the row top is 530 - 60 - 10 = 460.
        var top = HeightFor() - ButtonRowHeight - BarHeight;
        var visible = new List<Button>();
        foreach (var button in new[] { _copyButton, _settingsButton, _startButton, _spectateButton, _leaveButton })
        {
            // activeSelf is used rather than activeInHierarchy, so layout still counts the buttons
            // correctly while the whole board is hidden.
            if (button != null && button.gameObject.activeSelf) visible.Add(button);
        }
        if (visible.Count == 0) return;
        // Three visible buttons on an inner width of 1056 each get (1056 - 24) / 3 = 344.
        var width = (inner - (visible.Count - 1) * 12f) / visible.Count;
        for (var i = 0; i < visible.Count; i++)
            NativeUiFactory.Place(visible[i].transform, Pad + i * (width + 12f), top, width, ButtonHeight);
    }

    private static void SetRowActive(Row row, bool active)
    {
        // The bar fill is not toggled here; it is a child of the track, so hiding the track hides
        // the fill too.
        row.Background.gameObject.SetActive(active);
        row.Rank.gameObject.SetActive(active);
        row.Name.gameObject.SetActive(active);
        row.BarTrackRect.gameObject.SetActive(active);
        row.Percent.gameObject.SetActive(active);
        row.State.gameObject.SetActive(active);
        row.Segments.SetActive(active);
    }

    public void SetActive(bool active)
    {
        // The panel only calls SetActive when the state actually changes.
        if (_root.gameObject.activeSelf != active) _root.gameObject.SetActive(active);
    }
}
