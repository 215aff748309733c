/*
 * Drives the game through GameFixture commands to check what a ranked run records and guards: the
 * integrity report uploaded with a Daily Cup run, the closed and hidden room of a ranked run
 * compared with a replay and a vanilla visit, and the revive rule of a live race up to its final
 * death. Every test starts and ends through Reset, which leaves any race, closes the results
 * window and returns to the title. That keeps RaceService and RaceTimer state from carrying into
 * the next test of the "game" collection. Game seconds are stepped with HostLoop.Frame, and real
 * frames with GameFixture.Frames and Until.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Photon.Pun;
using RankedPeak.Models;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using Stubs.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RankedPeak.Tests;

/// <summary>The integrity report, revives, the room guard and the map catalog's identity of a run.</summary>
[Collection("game")]
public class GuardTests : System.IDisposable
{
    /// <summary>
    /// Harmony id under which the test patches a game method as if it were another mod; the
    /// report's census must name it as the owner of that patch.
    /// </summary>
    private const string ForeignId = "test.foreign.mod";
    private readonly GameFixture _game;

    public GuardTests(GameFixture game)
    {
        _game = game;
        // Reset runs here and again in Dispose, so a test begins at the title even when the test
        // before it stopped halfway.
        Reset();
    }

    public void Dispose() => Reset();

    /// <summary>Out of any race, the results window closed, back at the main menu.</summary>
    private static void Reset()
    {
        // E is released first because the give-up test holds it, and a held interact would keep
        // acting in the next test.
        GameFixture.Run("release E");
        LeaveRace();
        GameFixture.Run("key Escape");
        GameFixture.Frames(3);
    }

    /// <summary>
    /// Inside the test method: the live socket's receive loop is an async void that xunit waits for,
    /// so the race must be left (the socket closed) before the method returns.
    /// </summary>
    private static void LeaveRace()
    {
        Title();
        // Leaving ends the membership, and dismissing clears a finished race that is still shown;
        // only after both does CurrentRace become null.
        RaceService.Instance.LeaveRace();
        RaceService.Instance.DismissFinishedRace();
        // If the race never clears, the test fails here rather than returning with the socket
        // still open.
        Assert.True(GameFixture.Until(() => RaceService.Instance.CurrentRace == null));
        GameFixture.Frames(3);
    }

    private static RaceTimer Timer => RaceTimer.Instance;
    private static Character Local => Character.localCharacter;
    private static string Screen() => GameFixture.Run("screen");
    /// <summary>
    /// The in-process server's store, taken from its service container; uploaded runs are read from
    /// it under its Lock.
    /// </summary>
    private Store Server => _game.Server.Services.GetRequiredService<Store>();

    private static void Title()
    {
        // The report test raises the time scale, so it is put back to 1 before any scene load; a
        // leftover scale would skew the next test's timing.
        Time.timeScale = 1f;
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
    }

    private static void Launched()
        => Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && Timer.State == TimerState.WaitingForInput));

    private static RunRecord Summit()
    {
        GameFixture.Run("summit");
        // LastRunRecord is read only after the timer reaches Finished, so it holds this run and
        // not the previous one.
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        return Timer.LastRunRecord;
    }

    /// <summary>Game time in whole seconds, one frame each.</summary>
    private static void Seconds(int count)
    {
        // Each HostLoop.Frame call advances one second of game time, so Seconds(10) is ten frames
        // of one second each.
        for (int i = 0; i < count; i++) HostLoop.Frame(1f);
    }

    /// <summary>
    /// Empty on purpose: its only job is to show up as a foreign postfix in the patch census.
    /// </summary>
    private static void ForeignPostfix() { }

    /// <summary>
    /// The log is read under its own lock because it is appended while frames run; LogMark and
    /// LogSince together give the text written after a point.
    /// </summary>
    private static int LogMark() { lock (GameFixture.Log) return GameFixture.Log.Length; }

    private static string LogSince(int mark) { lock (GameFixture.Log) return GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark); }

    [Fact]
    public void RankedRunCarriesTheSentinelsReportToTheServer()
    {
        int mark = LogMark();
        Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
        Launched();
        string scene = SceneManager.GetActiveScene().name;
        // On launch the map catalog logs the active scene with the description of
        // CurrentLevelIndex, which ties the log line to the catalog's level index.
        Assert.Contains($"[MapCatalog] Szene '{scene}': {MapCatalog.Describe(MapCatalog.CurrentLevelIndex)}", LogSince(mark));
        var foreign = new Harmony(ForeignId);
        try
        {
            // Another mod patches the climber after the quarantine has swept: the census names it.
            foreign.Patch(AccessTools.Method(typeof(Character), nameof(Character.GetCameraPos)), postfix: new HarmonyMethod(typeof(GuardTests), nameof(ForeignPostfix)));
            // The first W press moves the timer from WaitingForInput to Running, which is when the
            // sentinel starts watching.
            GameFixture.Run("key W");
            Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
            // The report must list this warp with the target printed to one decimal, "(1.0, 2.0,
            // 30.0)".
            Local.WarpPlayer(new Vector3(1f, 2f, 30f), true);
            CharacterItems.SpawnItem("Bandages");
            // Five frames at scale 2 must come back as maxTimeScale 2 and timeScaleFrames 5.
            Time.timeScale = 2f;
            GameFixture.Frames(5);
            Time.timeScale = 1f;
            GameFixture.Frames(30);
            // Frames in real time for longer than the clock check needs.
            GameFixture.Until(() => false, 2.5);
        }
        finally { foreign.UnpatchAll(ForeignId); }
        // The foreign patch is already removed when the run ends, so its census entry must have
        // been taken while it was still active.
        RunRecord record = Summit();

        IntegrityReport report = record.Integrity;
        Assert.NotNull(report);
        Assert.True(report.sampleCount > 0 && report.motion != null && report.ascent != null);
        Assert.Equal(2f, report.maxTimeScale);
        Assert.Equal(5, report.timeScaleFrames);
        // The run ran its frames in real time at scale 1, so game clock and wall clock agree
        // within 2%, and no CLOCK_MISMATCH event is raised.
        Assert.InRange(report.clockRatio, 0.98, 1.02);
        Assert.DoesNotContain(report.events, e => e.detail.StartsWith("CLOCK_MISMATCH"));
        Assert.Contains(report.events, e => e.type == "warp" && e.detail == "(1.0, 2.0, 30.0)");
        Assert.Contains(report.events, e => e.type == "console" && e.detail == "CharacterItems.SpawnItem");
        Assert.Contains(report.events, e => e.type == "itemSpawn" && e.detail == "Bandages (rpc)");
        var patch = Assert.Single(report.census, p => p.owner == ForeignId);
        Assert.Equal(("Character.GetCameraPos", ForeignId, "post", false), (patch.target, patch.owner, patch.kind, patch.self));
        // The stored censusHash must equal the hash of the reported census, so the list and its
        // hash belong together.
        Assert.Equal(IntegrityReport.HashCensus(report.census), report.censusHash);
        Assert.Empty(report.missingAnchors);
        Assert.Equal(MapCatalog.MapSetHash, record.MapSetHash);
        Assert.Equal(scene, MapCatalog.GetSceneName(record.LevelIndex));

        Run uploaded = null;
        // The upload is asynchronous, so the test polls the server's runs until one is stored
        // under the record's id string.
        Assert.True(GameFixture.Until(() => { lock (Server.Lock) return Server.Runs.TryGetValue(record.Id.ToString(), out uploaded); }));
        var events = uploaded.integrityData["events"].AsArray().Select(e => (string)e["type"]).ToList();
        Assert.Contains("warp", events);
        Assert.Contains("console", events);
        Assert.Contains(uploaded.integrityData["census"].AsArray(), p => (string)p["owner"] == ForeignId);

        // An unranked run is not watched: no report.
        Plugin.TrackVanillaRuns.Value = true;
        // TrackVanillaRuns lets an unranked level start the timer at all; the finally block turns
        // it off again for the other tests.
        try
        {
            Title();
            GameFixture.Run("scene Level_2");
            Assert.True(GameFixture.Until(() => Timer.State == TimerState.WaitingForInput));
            GameFixture.Run("key W");
            Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
            // A vanilla run is timed but not watched, so the summit that follows yields no
            // integrity report.
            Assert.False(RunSentinel.Watching);
            Assert.Null(Summit().Integrity);
        }
        finally { Plugin.TrackVanillaRuns.Value = false; }
    }

    [Fact]
    public void RankedRoomIsClosedAndHiddenReplayClosesItOthersStayOpen()
    {
        int mark = LogMark();
        Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
        Launched();
        // A ranked run closes its room and hides it, and the privacy log line confirms the lobby
        // was switched to private.
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.False(HostState.HostRoomOptions().IsVisible);
        Assert.Contains("[RoomPrivacy] Gewerteter Lauf - Lobby privat statt k_ELobbyTypeFriendsOnly.", LogSince(mark));
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
        // The climber moves and frames run so that the run has motion to record; the replay below
        // needs that local recording.
        GameFixture.Run("move 3 2 5");
        GameFixture.Frames(120);
        RunRecord record = Summit();
        // The recording is written after the finish, so the test waits for it before asking for
        // the replay.
        Assert.True(GameFixture.Until(() => ReplayService.HasLocalRecording(record)));

        Title();
        string error = null;
        // StartFromLocal answers at once with true and reports later failures only through the
        // callback, which is why error is checked after the level has loaded.
        Assert.True(ReplayService.Instance.StartFromLocal(record, e => error = e));
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && PhotonNetwork.InRoom));
        Assert.Null(error);
        Assert.True(RankedRunGate.Replaying);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        // A replay room is closed like a ranked one but stays visible.
        Assert.True(HostState.HostRoomOptions().IsVisible);

        // A vanilla visit keeps its room open.
        Title();
        // The airport is a vanilla scene, so the room is open again.
        GameFixture.Run("scene Airport");
        Assert.True(PhotonNetwork.InRoom);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
    }

    /// <summary>LIVE RACE, host, ITEMS &amp; HAZARDS back to vanilla, then the given host commands in the rules window.</summary>
    private static void OpenRules(params string[] commands)
    {
        // The rules first go back to vanilla, so only the commands given here differ from the
        // defaults.
        foreach (var command in new[] { "click LIVE RACE", "click HOST A RACE", "click ITEMS & HAZARDS", "click BtnVanilla", "click RULES" }.Concat(commands))
        {
            string r = GameFixture.Run(command);
            // Only click commands are checked, because they must answer "clicked"; on failure the
            // message shows the command, its answer and the whole screen.
            Assert.True(!command.StartsWith("click") || r.StartsWith("clicked"), command + " -> " + r + "\n" + Screen());
        }
    }

    /// <summary>
    /// This hint is on screen only while REVIVE is on, so the tests use it to read the toggle's
    /// state.
    /// </summary>
    private const string ReviveHint = "Revive: dying does not end the run";

    /// <summary>With REVIVE on: create the race and start it alone.</summary>
    private static void CreateAndStart()
    {
        Assert.Contains(ReviveHint, Screen());
        GameFixture.Run("click CREATE RACE");
        Assert.True(GameFixture.Until(() => RaceService.Instance.CurrentRace != null));
        Assert.True(RaceService.Instance.CurrentRace.ReviveDead);
        Assert.StartsWith("clicked", GameFixture.Run("click START RACE"));
        // The start passes through a countdown, so this wait is longer than Until's default; the
        // race counts as started when the server says "running" and the local timer runs.
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running && RaceService.Instance.CurrentRace.Status == "running", 15));
        Assert.True(RankedRunGate.ReviveDead);
    }

    /// <summary>
    /// Each caught death adds curse to the climber, and this reads its current amount.
    /// </summary>
    private static float Curse => Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);

    [Fact]
    public void ReviveRaceTakesOverDeathsWithCurseAndTheFifthDeathEndsIt()
    {
        // LeaveRace sits in finally because the socket's receive loop must end before the test
        // method returns, even on a failed assertion.
        try { ReviveToTheFifthDeath(); }
        finally { LeaveRace(); }
    }

    private void ReviveToTheFifthDeath()
    {
        OpenRules("click Rule___ReviveDead");
        CreateAndStart();
        Seconds(3);
        // The first four deaths are caught by the revive, and the fifth one after the loop ends
        // the run.
        for (int death = 1; death <= 4; death++)
        {
            Vector3 safe = Local.Center;
            // The second death is a fall into the void, which bypasses the die command and tests
            // the evacuation path.
            if (death == 2)
            {
                // Into the void: an instant death gets up at the last safe stand.
                Local.transform.position += new Vector3(0f, -60f, 40f);
                Local.DieInstantly();
            }
            else Assert.Equal("the death was caught", GameFixture.Run("die"));
            Assert.True(ReviveController.KnockedOut && Local.data.passedOut && !Local.data.dead);
            GameFixture.Frames(2);
            Assert.Contains("REVIVE IN", Screen());
            // The game seconds waited before checking that the climber is up again grow with the
            // death count: 10, 20, 30, then 30.
            Seconds(new[] { 10, 20, 30, 30 }[death - 1]);
            Assert.False(ReviveController.KnockedOut || Local.data.passedOut || Local.data.dead);
            Assert.Equal(death, Timer.Deaths);
            // Curse is 0.1 per death up to 0.3, so deaths 1 to 4 give 0.1, 0.2, 0.3 and 0.3,
            // compared to three decimals.
            Assert.Equal(System.Math.Min(0.3f, 0.1f * death), Curse, 3);
            // The void death gets up one metre above the position held just before the fall.
            if (death == 2) Assert.Equal(safe.y + 1f, Local.Center.y, 1);
            Assert.Equal(TimerState.Running, Timer.State);
            // 21 seconds pass before the next death, so the deaths do not follow one another at
            // once.
            Seconds(21);
        }
        // The server must have counted the four deaths before the fifth, so the final record can
        // be compared with it.
        Assert.True(GameFixture.Until(() => RaceService.Instance.CurrentRace.Participants.Single().Deaths == 4));
        GameFixture.Run("die");
        Assert.True(Local.data.dead);
        // The fifth death is not caught: the climber stays dead and the run finishes as Died, with
        // the record still showing 4 deaths.
        Assert.Equal(TimerState.Finished, Timer.State);
        Assert.Equal(RunResult.Died, Timer.LastRunRecord.Result);
        Assert.Equal(4, Timer.LastRunRecord.Deaths);
        // The void death of the loop's second pass is logged in the integrity events as evacuation
        // number 2.
        Assert.Contains(Timer.LastRunRecord.Integrity.events, e => e.type == "revive" && e.detail.StartsWith("evac #2"));
        Assert.True(GameFixture.Until(() => RaceService.Instance.CurrentRace.Participants.Single().State == "dnf"));
    }

    [Fact]
    public void RulePresetKeepsReviveAndHoldingInteractGivesUp()
    {
        // The presets file is deleted before and after the test, so the saved preset is always the
        // first entry.
        string presets = Path.Combine(BepInEx.Paths.ConfigPath, "RankedPeak_RulePresets.json");
        File.Delete(presets);
        try
        {
            // Revive alone is worth a preset; the file keeps it beside the (empty) rules.
            OpenRules("click Rule___ReviveDead", "click BtnPresets", "set PresetName Revive night");
            Assert.StartsWith("clicked", GameFixture.Run("click BtnPresetSave"));
            // The preset keeps reviveDead beside its name, even though no other rule differs from
            // vanilla.
            var saved = JsonNode.Parse(File.ReadAllText(presets))["presets"][0];
            Assert.Equal(("Revive night", true), ((string)saved["name"], (bool)saved["reviveDead"]));
            // BtnVanilla clears revive, so the hint disappears; loading preset 0 must bring it
            // back before the race is created.
            GameFixture.Run("click BtnVanilla");
            Assert.DoesNotContain(ReviveHint, Screen());
            Assert.StartsWith("clicked", GameFixture.Run("click BtnPresetLoad0"));
            CreateAndStart();

            GameFixture.Run("die");
            Assert.True(ReviveController.KnockedOut);
            GameFixture.Frames(2);
            // Holding interact for three game seconds while knocked out gives up: the knockout
            // ends in a real death and the run's result is Died.
            GameFixture.Run("hold E");
            Seconds(3);
            GameFixture.Run("release E");
            Assert.False(ReviveController.KnockedOut);
            Assert.True(Local.data.dead);
            Assert.Equal(RunResult.Died, Timer.LastRunRecord.Result);
        }
        finally
        {
            File.Delete(presets);
            // E is released here as well, in case an assertion failed while it was held.
            GameFixture.Run("release E");
            LeaveRace();
        }
    }
}
