/*
 * Checks the leaderboard page opened from the title's rating header against boards put into the
 * in-process server's store: the profile card, the Elo ranking, the Daily Cup board with its day
 * stepper and calendar, the speedrun filters, the local My Runs list and the hall of fame, plus
 * the language switch. Boards writes twelve rated players, their runs and ghosts, four cup players
 * and the local player's rating into the store under its lock. On Dispose it removes them all and
 * refreshes the plug-in's rating until it matches the earlier value. Each test opens the page
 * through Open and reads it back from the fixture's screen text or from the page's named objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui.Native;
using Stubs.Server;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RankedPeak.Tests;

/// <summary>The leaderboard page behind the signpost's rating header, on boards of several players.</summary>
[Collection("game")]
public class LeaderboardTests
{
    private readonly GameFixture _game;

    public LeaderboardTests(GameFixture game) => _game = game;

    /// <summary>
    /// Index order is rank order: Alpha gets the highest Elo and the fastest times, and Lima the
    /// lowest.
    /// </summary>
    private static readonly string[] Names = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliet", "Kilo", "Lima" };
    private static readonly string[] CupNames = { "Oscar", "Papa", "Quebec", "Romeo" };
    /// <summary>
    /// Steam ids are consecutive from a fixed base; indexes 0 to 11 are the board players and 20 to
    /// 23 the cup players, and Dispose removes 0 to 23.
    /// </summary>
    private static string Sid(int i) => (76561190000000300UL + (ulong)i).ToString();
    private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Today is the server's rotation date for the current UTC time, so day-based boards use the
    /// server's idea of today rather than the local date.
    /// </summary>
    private static DateTime Today => DateTime.ParseExact(Store.RotationDate(DateTime.UtcNow), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>A cup day in the month before (so in the season before).</summary>
    private static DateTime LastMonthDay => new DateTime(Today.Year, Today.Month, 1).AddDays(-10);

    /// <summary>
    /// Other players' runs, ghosts and ratings put into the server's store, and the local player's
    /// rating set; all taken out again on Dispose so other tests see the server as before.
    /// </summary>
    private sealed class Boards : IDisposable
    {
        private readonly Store _store;
        private readonly List<string> _runs = new();
        private readonly Rating _myBefore;
        /// <summary>
        /// The season that today's date falls in, into which the local player's rating goes.
        /// </summary>
        private readonly string _season = Store.SeasonOf(Iso(Today));

        public Boards(Store store, int myGames = 3)
        {
            _store = store;
            lock (store.Lock)
            {
                var now = DateTime.UtcNow;
                for (int i = 0; i < Names.Length; i++)
                {
                    // In the current season player i gets Elo 1400 - 20i, 12 - i wins and i % 3
                    // losses; Lima (i = 11) gets 1180, 1W and 2L, as the second Elo page expects.
                    Rate(_season, i, 1400 - 20 * i, 12 - i, i % 3);
                    // Last season uses 1300 - 15i with i % 4 losses: Delta (i = 3) gets 1255 with
                    // 9W and 3L, and India (i = 8) gets 1180 with 4W and 0L.
                    Rate(Store.SeasonOf(Iso(LastMonthDay)), i, 1300 - 15 * i, 12 - i, i % 4);
                    // The season before that rates only the first three players at 1100 + 30i,
                    // which gives Charlie 1160 at the top of a three-climber table.
                    if (i < 3) Rate(Store.SeasonOf(Iso(LastMonthDay.AddMonths(-1))), i, 1100 + 30 * i, 3, 0);
                    // Each player's daily run takes 30 s plus 0.1 s per index, so Alpha's row
                    // reads 00:30.000.
                    Run(Names[i], Sid(i), "StaticDaily", 30000 + 100 * i, now);
                }
                // The six speedruns take 100 + 10i ms; Bravo (i = 1) gets no ghost, so its row
                // offers no training or replay.
                for (int i = 0; i < 6; i++) Run(Names[i], Sid(i), "Speedrun", 100 + 10 * i, now, ghost: i != 1);
                // Golf's run carries game version 0.9, so only the all-versions filter shows it.
                Run(Names[6], Sid(6), "Speedrun", 105, now, version: "0.9");
                // Two runs on named routes give the route pill a shore and a tropics entry.
                Run(Names[2], Sid(2), "Speedrun", 50, now, route: 1, biome: "BoardShore");
                Run(Names[3], Sid(3), "Speedrun", 60, now, route: 2, biome: "BoardTropics");
                for (int i = 0; i < CupNames.Length; i++)
                {
                    // Each cup player runs yesterday and on the day last month at 18:00; Oscar's
                    // times are 40.000 and 41.000, and each later player is 0.5 s slower.
                    Run(CupNames[i], Sid(20 + i), "StaticDaily", 40000 + 500 * i, Today.AddDays(-1).AddHours(18));
                    Run(CupNames[i], Sid(20 + i), "StaticDaily", 41000 + 500 * i, LastMonthDay.AddHours(18));
                }
                // The current-season table exists because Rate added entries to it above; the
                // local entry found there is kept to be restored.
                var mine = store.Ratings[_season];
                mine.TryGetValue(Me, out _myBefore);
                // myGames below 3 leaves the local player in placement, and the profile test uses
                // 1 for that.
                mine[Me] = new Rating { SteamId = Me, PlayerName = "Tester", Elo = 1500, Games = myGames, DuelWins = 7, DuelLosses = 2 };
            }
        }

        private void Rate(string season, int i, int elo, int wins, int losses)
        {
            // The store's rating for this player and season is fetched, and its values are then
            // overwritten, with Games fixed at 3.
            Rating r = _store.RatingOf(season, Sid(i), Names[i]);
            (r.Elo, r.Games, r.DuelWins, r.DuelLosses) = (elo, 3, wins, losses);
        }

        private void Run(string name, string sid, string mode, long ms, DateTime at, string version = null, int route = 0, string biome = null, bool ghost = true)
        {
            // Ids are numbered by the list count, so they are unique within this Boards and each
            // is remembered for removal.
            string id = "board-" + _runs.Count;
            _runs.Add(id);
            _store.Runs[id] = new Run
            {
                id = id, playerName = name, steamId = sid, mode = mode, mapName = "Level_0", gameVersion = version ?? MapCatalog.GameVersion, seed = 77,
                totalMs = ms, result = "Completed", playerCount = 1, route = route, routeBiomeName = biome, CreatedAt = at, climbId = ghost ? "c" + id : null,
            };
            // The ghost is stored under "c" plus the run id, the same key as the run's climbId.
            if (ghost) _store.Climbs["c" + id] = new Climb { id = "c" + id, pointData = "AAAA", playerName = name };
        }

        public void Dispose()
        {
            // The page is closed before the data goes, so it does not reload from a half-cleaned
            // store.
            GameFixture.Run("click BtnClose");
            lock (_store.Lock)
            {
                foreach (string id in _runs) { _store.Runs.Remove(id); _store.Climbs.Remove("c" + id); }
                var players = Enumerable.Range(0, 24).Select(Sid).ToHashSet();
                // ToList takes a copy, so seasons left empty can be removed while the loop runs.
                foreach (var (season, table) in _store.Ratings.ToList())
                {
                    table.Keys.Where(players.Contains).ToList().ForEach(p => table.Remove(p));
                    if (table.Count == 0) _store.Ratings.Remove(season);
                }
                // Settlement entries for the seeded players are removed per date, and a date with
                // none left is removed as well.
                foreach (var (date, done) in _store.Settled.ToList())
                {
                    done.Keys.Where(players.Contains).ToList().ForEach(p => done.Remove(p));
                    if (done.Count == 0) _store.Settled.Remove(date);
                }
                // The local player's earlier rating is put back, or the entry is removed if there
                // was none.
                if (_myBefore != null) _store.Ratings[_season][Me] = _myBefore; else _store.Ratings[_season].Remove(Me);
            }
            // Back to the rating as it was, asked for again until the plug-in holds it.
            RatingService service = RatingService.Instance;
            GameFixture.Until(() =>
            {
                // The rating counts as restored once its Ranked flag matches the saved one and, if
                // a rating had been saved, its Elo matches as well.
                bool back = service.CurrentRating?.Ranked == (_myBefore?.Ranked ?? false) && (_myBefore == null || service.CurrentRating.Elo == _myBefore.Elo);
                // A refresh is started only while none is loading, so requests do not pile up
                // during polling.
                if (!back && !service.IsLoading) service.RefreshRating();
                return back;
            });
        }
    }

    [Fact]
    public void ProfileCardShowsThePlacementThenTierEloDuelsAndTheCupBestAfterRefresh()
    {
        using var boards = new Boards(Server, myGames: 1);
        Open();
        // With one game of three the card shows the placement and the two runs that are still
        // missing.
        Assert.True(Shows("PLACEMENT (1/3 RUNS)"));
        Assert.Contains("2 more run(s) until your first climber rank", Screen());
        // Giving the server three games ends placement; the page shows it only after a refresh.
        lock (Server.Lock) Server.Ratings[Store.SeasonOf(Iso(Today))][Me].Games = 3;
        Assert.True(GameFixture.Until(() => !RatingService.Instance.IsLoading));
        Click("BtnRefresh");
        Assert.True(Shows("CLIMBER III   1,500 ELO"));
        long? best = Plugin.StorageService.GetPersonalBestMs(GameMode.StaticDaily);
        // Seven wins of nine duels are shown as 77%.
        Assert.Contains("Duels: 7W / 2L (77% wins)", Screen());
        // The cup best comes from local storage and is shown as --:--.--- when there is none.
        Assert.Contains("Daily Cup (best time): " + (best == null ? "--:--.---" : TimeSpan.FromMilliseconds(best.Value).ToString(@"mm\:ss\.fff")), Screen());
    }

    [Fact]
    public void EloTabListsRanksYouTierEloAndDuelsInPages()
    {
        using var boards = new Boards(Server);
        Open();
        // At 1500 the local player ranks above Alpha's 1400; thirteen rows make two pages, with
        // Lima thirteenth on the second.
        Assert.True(Shows("#1Tester (You)CLIMBER III1,5007W / 2L"));
        Assert.Contains("#2AlphaCLIMBER II1,40012W / 0L", Screen());
        Assert.Contains("Page 1 / 2", Screen());
        Click("BtnNext");
        Assert.True(Shows("#13LimaHIKER III1,1801W / 2L"));
        Assert.Contains("Page 2 / 2", Screen());
    }

    [Fact]
    public void DailyTabShowsTodaysBoardAndTheCupResultsByStepperAndCalendar()
    {
        using var boards = new Boards(Server);
        Open("TabStatic");
        // A row joins name, time, map, seed and version with no separators in the screen text.
        Assert.True(Shows("Alpha00:30.000Level_077" + MapCatalog.GameVersion));
        Click("PeriodCup");
        // The cup period opens on today's date.
        Assert.True(Shows($"[{Today:dd.MM.yyyy}]"));
        Assert.True(Shows("Alpha00:30.000+"));
        Click("StepPrev");
        // Stepping back by one day reaches yesterday's cup with its four seeded players.
        Assert.True(Shows($"Daily Cup of {Today.AddDays(-1):dd.MM.yyyy} - 4 climbers"));
        Assert.Contains("#1Oscar00:40.000+", Screen());
        Click("StepNext");

        // The calendar opens on the newest cup day: only cup days are selectable, the months end with them.
        Click("StepValue");
        // The calendar starts its weeks on Monday: Sunday (0) goes to column 6, and a month
        // starting on a Wednesday (3) starts in column 2, putting day 5 in cell 6.
        int firstCol = ((int)new DateTime(Today.Year, Today.Month, 1).DayOfWeek + 6) % 7;
        // A day among the 1st to 3rd that is neither today nor yesterday has no cup, so its cell
        // must be disabled and muted.
        int free = Enumerable.Range(1, 3).First(d => d != Today.Day && d != Today.AddDays(-1).Day);
        Assert.True(Interactable($"CalDay{firstCol + Today.Day - 1}"));
        Assert.False(Interactable($"CalDay{firstCol + free - 1}"));
        Assert.Equal(PeakWindowStyle.TextMuted, Find($"CalDay{firstCol + free - 1}").GetComponentInChildren<TMP_Text>().color);
        // The calendar opens on the newest month, so there is no next month.
        Assert.False(Interactable("CalNext"));
        Click("CalPrev");
        // Last month is the oldest month with cup days, so the previous button is disabled there.
        Assert.False(Interactable("CalPrev"));
        var month = new DateTime(LastMonthDay.Year, LastMonthDay.Month, 1);
        // LastMonthDay lies ten days before the 1st, so the day after it falls in the same month
        // and, having no cup, cannot be picked.
        int cell = ((int)month.DayOfWeek + 6) % 7 + LastMonthDay.Day - 1;
        Assert.False(Interactable($"CalDay{cell + 1}"));
        Click($"CalDay{cell}");
        Assert.True(Shows($"Daily Cup of {LastMonthDay:dd.MM.yyyy} - 4 climbers"));
        Assert.Contains("#1Oscar00:41.000+", Screen());
        // Choosing a day closes the calendar panel.
        Assert.False(Find("CalendarPanel").activeSelf);
    }

    [Fact]
    public void SpeedrunBoardFiltersByVersionAndRouteAndOffersTrainingAndReplayForGhostRows()
    {
        using var boards = new Boards(Server);
        Open("TabSpeedrun");
        Assert.True(Shows("Alpha00:00.100Level_0Whole mountain77" + MapCatalog.GameVersion));
        Assert.DoesNotContain("Golf00:00.105", Screen());
        // Golf's 0.9 run is hidden by the default current-version filter.
        Assert.False(Interactable("RowButton" + Row("Bravo00:00.110")));
        // Row finds Delta's row index by text, and selecting a row with a ghost shows the replay
        // button and the training button named after that player.
        Click("RowButton" + Row("Delta00:00.130"));
        Assert.True(Find("BtnReplay").activeInHierarchy);
        Assert.Equal("TRAIN VS. DELTA", Label("BtnTrainGhost"));

        Click("VersionAll");
        Assert.True(Shows("Golf00:00.105Level_0Whole mountain770.9"));
        Click("VersionCurrent");
        Assert.True(GameFixture.Until(() => !Screen().Contains("Golf00:00.105")));

        // The route pill cycles through the routes the server names, then back to the whole mountain.
        var seen = new List<string>();
        // The pill is clicked until it reads WHOLE MOUNTAIN again, at most 20 times, so a cycle
        // that never returns fails instead of looping forever.
        do
        {
            Click("RouteFilter");
            seen.Add(Label("RouteFilter"));
            Assert.True(GameFixture.Until(() => !Screen().Contains("Loading data")));
            // The shore filter shows Charlie's 50 ms route run with its biome and route number.
            if (seen.Last() == "BoardShore ONLY") Assert.Contains("Charlie00:00.050Level_0BoardShore · 1", Screen());
        } while (seen.Last() != "WHOLE MOUNTAIN" && seen.Count < 20);
        Assert.True(seen.IndexOf("BoardShore ONLY") >= 0 && seen.IndexOf("BoardShore ONLY") < seen.IndexOf("BoardTropics ONLY"));
        Assert.Equal("WHOLE MOUNTAIN", seen.Last());
    }

    [Fact]
    public void MyRunsPagesTheLocalRunsAndPinsAndUnpinsAComparableRun()
    {
        RunStorageService storage = Plugin.StorageService;
        // Cups are played until at least 11 local runs exist, so My Runs has a second page.
        do PlayDailyCup(); while (storage.GetRecentRuns().Count < 11);
        List<RunRecord> runs = storage.GetRecentRuns();
        // The pinned comparison and the manual flag are saved before the test, and the finally
        // block restores them.
        RunRecord newest = runs[0], pinnedBefore = storage.GetPinnedComparison(newest.Mode, newest.MapName, newest.RouteIndex);
        bool manualBefore = Plugin.ComparisonManual.Value;
        try
        {
            Open("TabMyRuns");
            // Page count is rounded up at ten per page: 11 runs give (11 + 9) / 10 = 2.
            Assert.Contains($"Page 1 / {(runs.Count + 9) / 10}", Screen());
            // Clicking the newest row pins it as the comparison for its mode, map and route, and
            // marks the choice as manual.
            Click("RowButton0");
            Assert.Equal(newest.Id, storage.GetPinnedComparison(newest.Mode, newest.MapName, newest.RouteIndex)?.Id);
            Assert.True(Plugin.ComparisonManual.Value);
            Assert.Contains("COMPARISON", Label("Row0"));
            // A second click on the pinned row unpins it.
            Click("RowButton0");
            Assert.Null(storage.GetPinnedComparison(newest.Mode, newest.MapName, newest.RouteIndex));
            Assert.DoesNotContain("COMPARISON", Label("Row0"));
            Click("BtnNext");
            Assert.Contains($"Page 2 / {(runs.Count + 9) / 10}", Screen());
            // Page 2 starts with run number 11.
            Assert.StartsWith("<pos=0>11</pos>", Label("Row0"));
        }
        finally
        {
            storage.SetPinnedComparison(newest.Mode, newest.MapName, newest.RouteIndex, pinnedBefore);
            Plugin.ComparisonManual.Value = manualBefore;
            GameFixture.Run("click BtnClose");
        }
    }

    [Fact]
    public void HallOfFameShowsTheSeasonsPodiumAndTableInPages()
    {
        using var boards = new Boards(Server);
        string season = Store.SeasonOf(Iso(LastMonthDay)), older = Store.SeasonOf(Iso(LastMonthDay.AddMonths(-1)));
        Open("BtnHallOfFame");
        // The hall of fame opens on the last finished season, which holds the twelve players rated
        // last month.
        Assert.True(Shows($"Final standings of season {season} - 12 climbers"));
        Assert.Contains($"[SEASON {season}]", Screen());
        // Card joins the podium's texts with "|" after stripping rich-text tags.
        Assert.Contains("Alpha|CLIMBER|1,300|12W / 0L", Card("First"));
        Assert.Contains("CHAMPION", Card("First"));
        Assert.Contains("Bravo", Card("Second"));
        Assert.Contains("Charlie", Card("Third"));
        Assert.Contains("#4DeltaClimber1,255-9W / 3L", Screen());
        Assert.Contains("Page 1 / 2", Screen());
        Click("BtnNext");
        Assert.True(Shows("#9IndiaHiker1,180-4W / 0L"));
        // StepPrev moves to the older season, which has three climbers and fits one page.
        Click("StepPrev");
        Assert.True(Shows($"Final standings of season {older} - 3 climbers"));
        Assert.Contains("Charlie|HIKER|1,160", Card("First"));
        Assert.Contains("Page 1 / 1", Screen());
        // StepValue opens the season list, whose first row is the newest finished season.
        Click("StepValue");
        Assert.Equal($"SEASON {season}", Label("SeasonRow0"));
        Click("SeasonRow0");
        Assert.True(Shows($"Final standings of season {season} - 12 climbers"));
    }

    [Fact]
    public void LanguageSwitchRelabelsThePageAndCloseGoesBackToTheMenu()
    {
        using var boards = new Boards(Server);
        try
        {
            GameFixture.Run("scene Title");
            GameFixture.Frames(3);
            Click("Button_Settings");
            // Korean is picked in the game's own settings, and the page must follow that language.
            Click("Korean");
            Click("Back");
            Open();
            Assert.True(Shows("[내 런]"));
            Assert.Equal("리플레이", Label("BtnReplay"));
            Assert.Equal("화", Label("CalDow1"));
        }
        finally
        {
            // English is restored in finally, so a failure here does not leave the other tests in
            // Korean.
            LocalizedText.SetLanguage(LocalizedText.Language.English);
        }
        Assert.True(Shows("[MY RUNS]"));
        Assert.Equal("TU", Label("CalDow1"));
        Click("BtnClose");
        // After closing, the page's objects are inactive and the title sign's header is visible
        // again.
        Assert.False(Find("BtnClose").activeInHierarchy);
        Assert.Contains("[ELO  DAILY CUP]", Screen());
    }

    private static readonly string Me = GameFixture.SteamId.ToString();
    private Store Server => _game.Server.Services.GetRequiredService<Store>();

    private static string Screen() => GameFixture.Run("screen");
    /// <summary>
    /// Shows polls the screen until the text appears, which lets the page finish loading its data.
    /// </summary>
    private static bool Shows(string text) => GameFixture.Until(() => Screen().Contains(text));
    private static void Click(string what) => Assert.StartsWith("clicked", GameFixture.Run("click " + what));

    /// <summary>From the title: the rating header opens the page, then the given clicks.</summary>
    private static void Open(params string[] clicks)
    {
        // Open always starts from the title, so the header click finds the sign.
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        Click("RankedSign_Header");
        foreach (string click in clicks) Click(click);
    }

    /// <summary>A Daily Cup from the sign to the summit; the results window closed again.</summary>
    private static void PlayDailyCup()
    {
        // The run count is taken before the run, so the wait below notices the new stored run.
        int before = Plugin.StorageService.GetRecentRuns().Count;
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        Click("RankedSign_DailyCup");
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && RaceTimer.Instance.State == TimerState.WaitingForInput));
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => RaceTimer.Instance.State == TimerState.Running));
        GameFixture.Frames(20);
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Plugin.StorageService.GetRecentRuns().Count > before));
        // Escape closes the results window, so the next cup starts from a clear title.
        GameFixture.Run("key Escape");
        GameFixture.Frames(2);
    }

    /// <summary>An object of the open leaderboard page, active or not.</summary>
    private static GameObject Find(string name)
        => UnityEngine.Object.FindAnyObjectByType<RankedPeak.Ui.Menu.RankedPeakMenuPage>(FindObjectsInactive.Include).GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

    /// <summary>
    /// The first text under the object, including inactive ones.
    /// </summary>
    private static string Label(string name) => Find(name).GetComponentInChildren<TMP_Text>(true).text;
    /// <summary>
    /// Only the first ten rows are scanned, with rich-text tags stripped; First throws if no row
    /// contains the text.
    /// </summary>
    private static int Row(string text) => Enumerable.Range(0, 10).First(i => Regex.Replace(Label("Row" + i), "<[^>]*>", "").Contains(text));
    private static string Card(string place) => string.Join("|", Find("Podium" + place).GetComponentsInChildren<TMP_Text>(true).Select(t => Regex.Replace(t.text, "<[^>]*>", "")));
    /// <summary>
    /// The object's Button component decides whether it can be clicked.
    /// </summary>
    private static bool Interactable(string name) => Find(name).GetComponent<Button>().interactable;
}
