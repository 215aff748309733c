/*
 * End-to-end tests drive the running game through GameFixture text commands (scene loads, clicks,
 * keys, campfire, summit, die). They then check the visible screen text, the RaceTimer singleton,
 * files in the plugin's data folder and the Store of the in-process server. StartDaily,
 * FirstInput, FinishDaily and CloseResults chain into the standard run: Title, the DAILY CUP sign,
 * a waiting clock, a first key, the summit and Escape. All tests share one game, so each test that
 * changes a Plugin setting, a server rating or a data file restores it in a finally block. Most
 * tests also end on Title, so the next test starts from a known place. Every read or write of the
 * Store is done under Server.Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using Stubs.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RankedPeak.Tests;

/// <summary>
/// The "game" collection makes xUnit share the injected GameFixture and run these tests one at a
/// time rather than in parallel.
/// </summary>
[Collection("game")]
public class RunTests
{
    private readonly GameFixture _game;

    public RunTests(GameFixture game) => _game = game;

    /// <summary>
    /// Assertions search this text dump as one string, so the regexes below depend on its spacing.
    /// </summary>
    private static string Screen() => GameFixture.Run("screen");

    /// <summary>
    /// Formats milliseconds the way the results show them: 83456 ms gives "01:23.456"; mm is only
    /// the minutes component, so 61 minutes shows as "01".
    /// </summary>
    private static string Time(long ms) => TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss\.fff");

    private static RaceTimer Timer => RaceTimer.Instance;

    /// <summary>
    /// DataFile("") yields the folder itself, which the backup checks pass to Directory.GetFiles.
    /// </summary>
    private string DataFile(string name) => Path.Combine(_game.GameDir, "BepInEx", "plugins", "RankedPeak_Data", name);

    /// <summary>
    /// Resolved from the server's container on every use; GetRequiredService throws if Store is not
    /// registered.
    /// </summary>
    private Store Server => _game.Server.Services.GetRequiredService<Store>();

    /// <summary>From the menu's DAILY CUP sign to the island, the clock waiting for the first input.</summary>
    private static void StartDaily()
    {
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
        // Both must hold, a Level_ scene active and the clock armed for input, before a run can
        // start.
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && Timer.State == TimerState.WaitingForInput));
    }

    private static void FirstInput()
    {
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
    }

    private static RunRecord FinishDaily()
    {
        StartDaily();
        FirstInput();
        // Twenty frames give the run a nonzero time before the summit.
        GameFixture.Frames(20);
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        // The record captured when the timer reached Finished.
        return Timer.LastRunRecord;
    }

    private static void CloseResults()
    {
        GameFixture.Run("key Escape");
        // Two frames let the results window close before the next command.
        GameFixture.Frames(2);
    }

    [Fact]
    public void MainMenuShowsSignpostLogoSeasonSignAndUpdateBubble()
    {
        GameFixture.Run("scene Title");
        // Polled because the rating header and the update bubble appear later than the static
        // signs.
        Assert.True(GameFixture.Until(() => Screen().Contains("RANKED  • ") && Screen().Contains("is out")));
        string screen = Screen();
        foreach (var sign in new[] { "DAILY CUP", "GHOST DUEL", "SPEEDRUN", "LIVE RACE", "SETTINGS", "NEXT MAP" })
            Assert.Contains(sign, screen);
        // The season number comes from the same Store helpers the server uses, so the check
        // follows the current rotation date.
        Assert.Matches($@"SEASON {Store.SeasonOf(Store.RotationDate(DateTime.UtcNow))} ENDS\s+\d+[dhm]", screen);
        Assert.Matches(@"NEXT MAP\s+\d\d:\d\d:\d\d", screen);
        Assert.Contains("RankedPeak 9.9.9 is out (you have 1.5.0).", screen);
        // Single fails if there is no Logo under RankedLogo or more than one.
        var logo = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None)
            .Single(i => i.name == "Logo" && i.transform.parent.name == "RankedLogo");
        Assert.True(logo.gameObject.activeInHierarchy && logo.sprite != null);

        // The header sign follows the server's rating.
        string season = Store.SeasonOf(Store.RotationDate(DateTime.UtcNow)), me = GameFixture.SteamId.ToString();
        Rating rating;
        (bool had, int elo, int games) old;
        // old.had records whether the player had a rating row before RatingOf was called, so the
        // finally block can either restore the numbers or remove the row.
        lock (Server.Lock)
        {
            old.had = Server.Ratings.TryGetValue(season, out var table) && table.ContainsKey(me);
            rating = Server.RatingOf(season, me);
            (old.elo, old.games, rating.Elo, rating.Games) = (rating.Elo, rating.Games, 1234, 3);
        }
        try
        {
            GameFixture.Run("scene Title");
            // 1234 is shown with a thousands separator.
            Assert.True(GameFixture.Until(() => Screen().Contains("• 1,234 ELO]")));
        }
        finally
        {
            lock (Server.Lock)
                if (old.had) (rating.Elo, rating.Games) = (old.elo, old.games);
                else Server.Ratings[season].Remove(me);
        }
        // Reloading Title checks that the header falls back once the rating is restored.
        GameFixture.Run("scene Title");
        Assert.True(GameFixture.Until(() => !Screen().Contains("1,234 ELO")));
    }

    [Fact]
    public void DailyCupRunsFromTheSignToResultsStorageAndServerAndASecondRunCompares()
    {
        // Records every scene loaded during StartDaily. The handler is removed in finally even if
        // StartDaily fails.
        var loaded = new System.Collections.Generic.List<string>();
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> onLoaded = (scene, _) => loaded.Add(scene.name);
        SceneManager.sceneLoaded += onLoaded;
        try { StartDaily(); } finally { SceneManager.sceneLoaded -= onLoaded; }
        // Exactly two loads, Title and then a Level_ scene, with nothing in between.
        Assert.Collection(loaded, s => Assert.Equal("Title", s), s => Assert.StartsWith("Level_", s));
        // The daily seed is derived from today's rotation date, as on the server.
        Assert.Equal(Store.DailySeed(Store.RotationDate(DateTime.UtcNow)), Timer.CurrentSeed);
        GameFixture.Frames(30);
        // Thirty frames without input must leave the clock at zero.
        Assert.Equal(0, Timer.CurrentElapsedMs);
        Assert.Contains("Ready - first input starts the clock", Screen());
        FirstInput();
        GameFixture.Frames(30);
        GameFixture.Run("campfire");
        // The campfire adds the first split and the summit adds the second, giving the two checked
        // below.
        Assert.Single(Timer.Splits);
        GameFixture.Frames(30);
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Screen().Contains("Upload: OK") && Screen().Contains("Daily board: #")));
        var first = Timer.LastRunRecord;
        Assert.Equal(RunResult.Completed, first.Result);
        Assert.Equal(2, first.Splits.Count);
        string screen = Screen();
        // The split row is expected as "1", the segment name and its time with nothing between
        // them.
        foreach (var text in new[] { "DAILY CUP", "FINISHED", Time(first.TotalMs), "MADE IT", "1" + first.Splits[0].SegmentName + Time(first.Splits[0].ElapsedMs) })
            Assert.Contains(text, screen);
        Assert.Contains(first.Id.ToString(), File.ReadAllText(DataFile("runs.json")));
        // A runs file cut short by an interrupted write is copied aside before a restarted store saves over it.
        string runs = DataFile("runs.json"), whole = File.ReadAllText(runs), cut = whole[..(whole.Length / 2)];
        try
        {
            File.WriteAllText(runs, cut);
            // A new RunStorageService loads the cut file; saving through it must first copy the
            // cut content aside.
            new RunStorageService().AddRun(first, out _);
            // Exactly one runs.json.*.bak must exist, and its text must equal the cut content.
            Assert.Equal(cut, File.ReadAllText(Assert.Single(Directory.GetFiles(DataFile(""), "runs.json.*.bak"))));
        }
        finally
        {
            // Restores the full file and deletes every backup, so later tests read intact runs and
            // find no stray .bak.
            File.WriteAllText(runs, whole);
            foreach (var copy in Directory.GetFiles(DataFile(""), "runs.json.*.bak")) File.Delete(copy);
        }
        lock (Server.Lock)
        {
            // The indexer throws if the run is missing; "Upload: OK" was already seen above.
            var run = Server.Runs[first.Id.ToString()];
            Assert.Equal(first.TotalMs, run.totalMs);
            Assert.Contains(run.climbId, Server.Climbs.Keys);
            Assert.Contains(run.climbId, File.ReadAllText(DataFile("climbs.json")));
        }

        // A second run on the same map compares against the first; the fastest yet is the server's personal best.
        StartDaily();
        Assert.Matches(@"Compare \(PB\)\d\d:\d\d\.\d{3}", Screen());
        Assert.Matches(@"Best possible time\d\d:\d\d\.\d{3}", Screen());
        FirstInput();
        GameFixture.Run("campfire");
        GameFixture.Frames(1);
        // The split row: segment, the delta against the first run (ahead), its time.
        Assert.Matches($@"{first.Splits[0].SegmentName}\s+-\d+\.\d+\s+{Time(Timer.Splits[0].ElapsedMs)}", Screen());
        GameFixture.Run("summit");
        // With no frames before the summit, this total beats the first run and is reported as a
        // personal best.
        Assert.True(GameFixture.Until(() => Screen().Contains("Upload: OK (personal best!)")));
        CloseResults();
    }

    [Fact]
    public void DeathSceneChangeDiscardKeyAndVanillaRuns()
    {
        StartDaily();
        FirstInput();
        GameFixture.Run("die");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished && Screen().Contains("DIED")));
        Assert.Equal(RunResult.Died, Timer.LastRunRecord.Result);
        CloseResults();

        StartDaily();
        FirstInput();
        // Leaving for Title mid-run ends the run as Aborted rather than Died.
        GameFixture.Run("scene Title");
        Assert.Equal(RunResult.Aborted, Timer.LastRunRecord.Result);
        CloseResults();

        // The reset key is off by default, and finally puts it back to None. With R bound, the key
        // returns the clock to Armed at zero.
        Plugin.RunResetKey.Value = KeyCode.R;
        try
        {
            StartDaily();
            FirstInput();
            GameFixture.Frames(20);
            GameFixture.Run("key R");
            GameFixture.Frames(2);
            Assert.Equal(TimerState.Armed, Timer.State);
            Assert.Equal(0, Timer.CurrentElapsedMs);
        }
        finally { Plugin.RunResetKey.Value = KeyCode.None; }

        // With TrackVanillaRuns off, loading Level_0 directly must not arm the clock. With it on,
        // the clock must wait for input in Vanilla mode. Each pass resets the setting to false.
        foreach (bool track in new[] { false, true })
        {
            Plugin.TrackVanillaRuns.Value = track;
            try
            {
                GameFixture.Run("scene Title");
                GameFixture.Frames(3);
                GameFixture.Run("scene Level_0");
                GameFixture.Frames(3);
                Assert.Equal(track, Timer.State == TimerState.WaitingForInput && Timer.CurrentMode == GameMode.Vanilla);
            }
            finally { Plugin.TrackVanillaRuns.Value = false; }
        }
        GameFixture.Run("scene Title");
    }

    [Fact]
    public void SpeedrunWindowStartsTheChosenRunAndCancels()
    {
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        GameFixture.Run("click SPEEDRUN");
        GameFixture.Run("click RANDOM");
        GameFixture.Run("click START RUN");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.WaitingForInput));
        Assert.True(Timer.CurrentSeedWasRandom);

        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        GameFixture.Run("click SPEEDRUN");
        GameFixture.Run("click STATIC");
        // "abc" and the empty text follow 12345, yet the check below expects seed 12345, so
        // neither may replace it.
        GameFixture.Run("set SeedInput 12345");
        GameFixture.Run("set SeedInput abc");
        GameFixture.Run("set SeedInput ");
        GameFixture.Run("click BtnLevelNext");
        GameFixture.Run("click Ascent1");
        GameFixture.Run("click Route2");
        GameFixture.Frames(2);
        // Takes the map name after the seed label up to the next space. It is null if the label is
        // missing, which makes StartsWith fail.
        string slot = Screen().Split("Seed 12345   ·   ").Skip(1).FirstOrDefault()?.Split(' ')[0];
        Assert.StartsWith("Level_", slot);
        Assert.StartsWith("clicked", GameFixture.Run("click START RUN"));
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.WaitingForInput));
        // Ascent1 and Route2 must give ascent level 1 and route index 2, with the typed seed
        // marked as not random.
        Assert.Equal((GameMode.Speedrun, 12345, false, slot, 1, 2),
            (Timer.CurrentMode, Timer.CurrentSeed, Timer.CurrentSeedWasRandom, Timer.CurrentMapName, Timer.CurrentAscentLevel, Timer.CurrentRouteIndex));

        // The route run ends at its own campfire and is stored and uploaded under its biome.
        string biome = RunConfigService.GetRouteName(2, Timer.CurrentLevelIndex);
        // Marks the log length so that only lines written after this point are searched.
        int mark = GameFixture.Log.Length;
        FirstInput();
        GameFixture.Run("campfire");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        Assert.Contains("Mini-Run-Ziel", GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark));
        RunRecord run = Timer.LastRunRecord;
        Assert.Equal((RunResult.Completed, biome), (run.Result, run.RouteBiomeName));
        // Polled under the lock, because GetValueOrDefault returns null until the upload arrives.
        Assert.True(GameFixture.Until(() => { lock (Server.Lock) return Server.Runs.GetValueOrDefault(run.Id.ToString())?.routeBiomeName == biome; }));
        CloseResults();

        // CANCEL and Esc close the window; the first puts the defaults back for the other tests.
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        foreach (var close in new[] { "click CANCEL", "key Escape" })
        {
            GameFixture.Run("click SPEEDRUN");
            GameFixture.Frames(2);
            Assert.Contains("Alone against the clock", Screen());
            GameFixture.Run("click Ascent0");
            GameFixture.Run("click Route0");
            GameFixture.Run("click TODAY");
            GameFixture.Run(close);
            GameFixture.Frames(2);
            Assert.DoesNotContain("Alone against the clock", Screen());
        }
    }

    [Fact]
    public void ClassicTimerShowsWithNativeTimerOffAndTheToggleKeyHidesIt()
    {
        // With the native timer off, the classic overlay draws through GUI, and its text is read
        // from GUI.HostLastFrame instead of Screen.
        Plugin.UseNativeTimer.Value = false;
        try
        {
            StartDaily();
            FirstInput();
            GameFixture.Run("campfire");
            GameFixture.Frames(2);
            Assert.Contains("Mode: DAILY CUP", GUI.HostLastFrame);
            Assert.Contains(GUI.HostLastFrame, t => t.StartsWith(Timer.Splits[0].SegmentName + "  " + Time(Timer.Splits[0].ElapsedMs)));
            Assert.DoesNotContain("Best possible time", Screen());
            // F8 toggles the overlay: the first press hides it and the second shows it again.
            GameFixture.Run("key F8");
            GameFixture.Frames(2);
            Assert.DoesNotContain("Mode: DAILY CUP", GUI.HostLastFrame);
            GameFixture.Run("key F8");
            GameFixture.Frames(2);
            Assert.Contains("Mode: DAILY CUP", GUI.HostLastFrame);
        }
        finally { Plugin.UseNativeTimer.Value = true; }
        GameFixture.Run("scene Title");
        CloseResults();
    }

    [Fact]
    public void ResultsWindowCollapsesExpandsAndClosesOnXEscapeAndToggleKey()
    {
        FinishDaily();
        Assert.True(GameFixture.Until(() => Screen().Contains("[COLLAPSE]")));
        GameFixture.Run("click COLLAPSE");
        GameFixture.Frames(2);
        Assert.True(Plugin.SummaryMinimized.Value);
        // The collapsed state must already be written to the plugin's config file, not only held
        // in memory.
        Assert.Contains("SummaryMinimized = true", File.ReadAllText(Path.Combine(_game.GameDir, "BepInEx", "config", Plugin.PluginGuid + ".cfg")));
        Assert.Contains("[EXPAND]", Screen());
        Assert.DoesNotContain("[COLLAPSE]", Screen());
        GameFixture.Run("click EXPAND");
        GameFixture.Frames(2);
        Assert.False(Plugin.SummaryMinimized.Value);

        // The first pass closes the window still open from the first run. The other passes finish
        // a new run before closing.
        foreach (var close in new[] { "click X", "key Escape", "key F8" })
        {
            if (close != "click X") FinishDaily();
            Assert.True(GameFixture.Until(() => Screen().Contains("[COLLAPSE]")));
            GameFixture.Run(close);
            GameFixture.Frames(2);
            Assert.DoesNotContain("[COLLAPSE]", Screen());
        }
        GameFixture.Run("scene Title");
    }

    /// <summary>
    /// Counts failure lines across the whole log, so callers compare counts before and after rather
    /// than absolute values.
    /// </summary>
    private static int Failures() => System.Text.RegularExpressions.Regex.Matches(GameFixture.Log.ToString(), @"\[RunUpload\] (Climb-)?Upload fehlgeschlagen").Count;

    [Fact]
    public void UploadsWaitWhileTheServerIsAwayThenGoUpOnRetryOrUploadNow()
    {
        // The server address setting; its Value is swapped below and put back to the fixture's
        // address in finally.
        var url = Plugin.ConfigFile.Bind("Server", "ApiBaseUrl", "");
        foreach (bool uploadNow in new[] { false, true })
        {
            // Points uploads at an address where the test expects them to fail.
            url.Value = "http://127.0.0.1:9";
            int failed = Failures();
            RunRecord run;
            try
            {
                run = FinishDaily();
                // Waits until the run is queued in pending_uploads.json and a new failure has been
                // logged, then exactly one upload must be pending.
                Assert.True(GameFixture.Until(() => File.ReadAllText(DataFile("pending_uploads.json")).Contains(run.Id.ToString())
                    && Failures() > failed));
                Assert.Equal(1, RunUploadService.Instance.PendingCount);
            }
            finally { url.Value = _game.BaseUrl; }
            CloseResults();
            if (uploadNow)
            {
                GameFixture.Run("scene Title");
                GameFixture.Frames(3);
                // This path sends the queued upload from the settings DIAGNOSTICS page instead of
                // waiting for a retry.
                GameFixture.Run("click RankedSign_Settings");
                GameFixture.Run("click DIAGNOSTICS");
                GameFixture.Frames(2);
                Assert.Contains("Pending uploads   1", Screen());
                GameFixture.Run("click BtnUpload");
                Assert.True(GameFixture.Until(() => RunUploadService.Instance.PendingCount == 0, 5));
                GameFixture.Run("key Escape");
                GameFixture.Frames(2);
                // Escape must close the settings window; its SECTIONS text is gone.
                Assert.DoesNotContain("SECTIONS", Screen());
            }
            else
                GameFixture.Frames(31 * 60);
            // On either path, the queue must drain, the server must hold the run, and the pending
            // file must no longer list it.
            Assert.True(GameFixture.Until(() => RunUploadService.Instance.PendingCount == 0, 5));
            lock (Server.Lock) Assert.True(Server.Runs.ContainsKey(run.Id.ToString()));
            Assert.DoesNotContain(run.Id.ToString(), File.ReadAllText(DataFile("pending_uploads.json")));
        }
        GameFixture.Run("scene Title");
    }
}
