/*
 * Runs end-to-end race tests between two game hosts: the shared in-process game from GameFixture
 * and a second host (RacePeer) started as a child process that reads commands on standard input
 * and prints its output. Tests drive the local game with GameFixture.Run, send command lines to
 * the peer, and wait with GameFixture.Until, which keeps local frames running so server answers
 * and live messages are applied while waiting. ServerRequests counts request paths on the
 * in-process server by listening to ASP.NET Core's diagnostics events. The peer is started once
 * per class fixture, and each test's constructor and Dispose bring both hosts back to the title
 * with no race open. Each test calls Detach first so the live socket's async void loop does not
 * hold the test open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Photon.Pun;
using Photon.Voice.PUN;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RankedPeak.Tests;

/// <summary>The paths of the requests the in-process server takes (ASP.NET Core's hosting diagnostics).</summary>
internal sealed class ServerRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    /// <summary>
    /// Paths of every request start seen so far, shared by all instances; locked because the events
    /// arrive on server threads.
    /// </summary>
    private static readonly List<string> Paths = new List<string>();
    /// <summary>
    /// Set by the first Count call, so only requests made after that call are recorded; a
    /// before/after count around an action needs the first call to come before the action.
    /// </summary>
    private static IDisposable _subscription;

    /// <summary>
    /// Subscribes lazily, then counts exact path matches; for example, after two POSTs to
    /// "/ranked/races/ABC123/finish" it returns 2 for that path.
    /// </summary>
    public static int Count(string path)
    {
        _subscription ??= DiagnosticListener.AllListeners.Subscribe(new ServerRequests());
        lock (Paths) return Paths.Count(p => p == path);
    }

    /// <summary>
    /// Called for each diagnostic listener, existing and new; only the "Microsoft.AspNetCore"
    /// listener gets this same object as its event observer.
    /// </summary>
    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "Microsoft.AspNetCore") listener.Subscribe(this);
    }

    /// <summary>
    /// Hosting raises an event whose key ends in "HttpRequestIn.Start" with the HttpContext as
    /// payload; the recorded path leaves out the query string.
    /// </summary>
    public void OnNext(KeyValuePair<string, object> e)
    {
        if (e.Key.EndsWith("HttpRequestIn.Start") && e.Value is HttpContext context) lock (Paths) Paths.Add(context.Request.Path.Value);
    }

    public void OnCompleted() { }
    public void OnError(Exception error) { }
}

/// <summary>The second host: the built Host.dll in a child process with its own game dir, Steam ID and name.</summary>
public sealed class RacePeer : IDisposable
{
    /// <summary>
    /// The peer host is started with these, and tests find the rival by them in the race's
    /// participants, in ghost names and on screen.
    /// </summary>
    public const string SteamId = "76561190000000077", Name = "Rival";
    /// <summary>
    /// All peer output lines, appended on the process's output thread; every read and write locks
    /// it, and marks are character offsets into it.
    /// </summary>
    private readonly StringBuilder _out = new StringBuilder();
    private Process _process;
    private string _dir;

    /// <summary>
    /// Returns at once on later calls, because each test's constructor calls Start on the same
    /// class fixture.
    /// </summary>
    public void Start(string baseUrl)
    {
        if (_process != null) return;
        _dir = Path.Combine(Path.GetTempPath(), "rankedpeak-peer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(_dir, "BepInEx", "config"));
        // The peer's config sets only ApiBaseUrl, so both hosts talk to the same in-process
        // server.
        File.WriteAllText(Path.Combine(_dir, "BepInEx", "config", "com.rankedpeak.mod.cfg"), $"[Server]\nApiBaseUrl = {baseUrl}\n");
        // UseShellExecute must be false for standard input and output to be redirected.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each value as one argument, so a temp path with spaces needs no
        // quoting.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game-dir", _dir, "--steam-id", SteamId, "--name", Name })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info);
        // The handler is attached before reading begins so no line is lost; the last event carries
        // null data, which appends an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        // Awaits from mark 0, the whole output, for up to 30 seconds of local frames until the
        // peer prints its startup line.
        Assert.True(Await(0, "Schildermast erfolgreich erstellt", 30), "the peer host did not start");
    }

    /// <summary>Feeds the peer's standard input; returns the output mark to await from.</summary>
    public int Send(params string[] lines)
    {
        // The mark is taken before writing, so all output caused by these lines lands after it;
        // Send() with no lines only returns a mark for a local action that follows.
        int mark;
        lock (_out) mark = _out.Length;
        // Without the flush the commands could sit in the writer's buffer and the peer would never
        // see them.
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
        return mark;
    }

    /// <summary>
    /// Valid for any mark taken earlier, because the buffer only grows.
    /// </summary>
    public string Since(int mark) { lock (_out) return _out.ToString(mark, _out.Length - mark); }

    /// <summary>Runs the test's own game until the peer printed the text after the mark.</summary>
    public bool Await(int mark, string text, double seconds = 15)
        => GameFixture.Until(() => Since(mark).Contains(text), seconds);

    /// <summary>Back to the main menu, out of any race.</summary>
    public void Reset() => Await(Send("scene Title", "wait 0.3", "click LIVE RACE", "click BtnBoardLeave", "click BtnLeaveRace", "click BtnClose", "screen"), "> screen", 10);

    /// <summary>
    /// Asks the peer to quit, gives it five seconds, then kills its whole process tree; the game
    /// dir is deleted last, ignoring files still held.
    /// </summary>
    public void Dispose()
    {
        // Start never ran, so there is no process or dir to clean up.
        if (_process == null) return;
        try { _process.StandardInput.WriteLine("quit"); _process.StandardInput.Flush(); } catch (IOException) { }
        if (!_process.WaitForExit(5000)) _process.Kill(true);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// The "game" collection hands this class the single GameFixture and runs it serially with every
/// other test using that game.
/// </summary>
[Collection("game")]
public class RaceTests : IClassFixture<RacePeer>, IDisposable
{
    private readonly GameFixture _game;
    private readonly RacePeer _peer;

    /// <summary>
    /// Runs before every test: the peer starts only the first time, then both hosts are brought to
    /// the main menu with no race.
    /// </summary>
    public RaceTests(GameFixture game, RacePeer peer)
    {
        _game = game;
        _peer = peer;
        _peer.Start(game.BaseUrl);
        GameFixture.Run("scene Title");
        // Clears a race or window left behind by an earlier test that failed midway.
        Dispose();
        _peer.Reset();
    }

    /// <summary>No race (and no live socket) stays open behind a test.</summary>
    public void Dispose()
    {
        // Windows close first, then the race is left and a finished one dismissed; three frames
        // let the UI and scene changes take effect.
        CustomRunModal.CloseAll();
        RaceRulesModal.CloseWindow();
        RaceService.Instance.LeaveRace();
        RaceService.Instance.DismissFinishedRace();
        GameFixture.Frames(3);
    }

    /// <summary>
    /// The live socket's receive loop is an async void that lasts as long as the race; under xunit's
    /// test context the test would wait for it to end.
    /// </summary>
    private static void Detach() => System.Threading.SynchronizationContext.SetSynchronizationContext(null);

    /// <summary>
    /// Read fresh on every poll; null while this game is in no race.
    /// </summary>
    private static RaceInfo Race => RaceService.Instance.CurrentRace;
    private static string Screen() => GameFixture.Run("screen");
    /// <summary>
    /// Polls the screen dump with frames running until it holds the text or the time runs out.
    /// </summary>
    private static bool Shows(string text, double seconds = 10) => GameFixture.Until(() => Screen().Contains(text), seconds);
    /// <summary>
    /// Null until the race copy held by this game lists the peer's Steam ID.
    /// </summary>
    private static RaceParticipant Rival => Race?.Participants.FirstOrDefault(p => p.SteamId == RacePeer.SteamId);
    /// <summary>
    /// Offsets into the shared log; LogSince locks it because TeeWriter appends under the same lock
    /// from other threads.
    /// </summary>
    private static int LogMark => GameFixture.Log.Length;
    private static string LogSince(int mark) { lock (GameFixture.Log) return GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark); }

    /// <summary>In the lobby the host clicks a setup button until the server's race holds the wanted value.</summary>
    private static void Ensure<T>(Func<RaceInfo, T> read, T wanted, string button)
    {
        // At most eight clicks; a toggle needs one, a cycling button such as auto-end is clicked
        // until, say, 30000 comes round.
        for (int i = 0; i < 8 && !Equals(read(Race), wanted); i++)
        {
            // The value before the click lets the wait detect the server's answer rather than
            // return at once.
            T before = read(Race);
            GameFixture.Run("click " + button);
            // Each click must change the server's value within three seconds, otherwise the test
            // fails there.
            Assert.True(GameFixture.Until(() => !Equals(read(Race), before), 3));
        }
        // Fails if eight clicks never reached the wanted value.
        Assert.Equal(wanted, read(Race));
    }

    /// <summary>The test's game hosts a race from the LIVE RACE sign; the peer joins it with the code, typed in lower case.</summary>
    private string HostAndJoin()
    {
        GameFixture.Run("click LIVE RACE");
        GameFixture.Run("click HOST A RACE");
        GameFixture.Run("click CREATE RACE");
        // The race appears only once the server has answered the create request.
        Assert.True(GameFixture.Until(() => Race != null));
        string code = Race.InviteCode;
        Assert.True(Shows("Code " + code));
        // Ghosts are switched on so the tests that track the peer's ghost see it.
        Ensure(r => r.GhostsVisible, true, "BtnRivals");
        // The code is typed in lower case to check that joining accepts it.
        int mark = _peer.Send("click LIVE RACE", "click JOIN A RACE", "set CodeInput " + code.ToLowerInvariant(), "click BtnJoin");
        // Matches "Joined (2/" without the maximum, which depends on the race setup.
        Assert.True(_peer.Await(mark, "Joined (2/"));
        // Waits until this game's copy of the race also lists the peer.
        Assert.True(GameFixture.Until(() => Rival != null));
        return code;
    }

    /// <summary>Host START: both load, report race-ready, and the server's clock opens the run.</summary>
    private void StartAndRun()
    {
        // Mark taken before the click so the peer's race-ready line is found after it.
        int mark = _peer.Send();
        Assert.StartsWith("clicked", GameFixture.Run("click START RACE"));
        Assert.True(_peer.Await(mark, "race-ready gemeldet"));
        // Both the server's status and the local timer must be running.
        Assert.True(GameFixture.Until(() => Race.Status == "running" && RaceTimer.Instance.State == TimerState.Running, 10));
    }

    [Fact]
    public void TwoHostsRaceFromInviteToStandings()
    {
        Detach();
        string code = HostAndJoin();
        // Auto-end is set so that after the rival's finish the race shows its end countdown.
        Ensure(r => r.AutoEndMs, 30000, "BtnAutoEnd");

        // Marks are taken before START so the log checks at the end cover the whole race.
        int peerMark = _peer.Send(), mark = LogMark;
        GameFixture.Run("click START RACE");
        Assert.True(GameFixture.Until(() => Race.Status == "countdown"));
        // The level is loaded by the time the countdown starts.
        Assert.StartsWith("Level_", SceneManager.GetActiveScene().name);
        Assert.True(_peer.Await(peerMark, "Status: loading -> countdown"));
        Assert.True(Shows("RACE STARTS IN"));
        Assert.Contains("PEAK   The standard difficulty", Screen());
        // While the timer waits for input, the held key must not reach the character.
        GameFixture.Run("hold E");
        GameFixture.Frames(2);
        Assert.False(Character.localCharacter.input.interactIsPressed);
        Assert.Equal(TimerState.WaitingForInput, RaceTimer.Instance.State);
        // Once the timer runs, the still-held key does reach the character.
        Assert.True(GameFixture.Until(() => RaceTimer.Instance.State == TimerState.Running, 8));
        GameFixture.Frames(2);
        Assert.True(Character.localCharacter.input.interactIsPressed);
        GameFixture.Run("release E");

        // The peer moves; its ghost must show up here with a z above 5.
        _peer.Send("move 0 60 125");
        var ghosts = LiveGhostManager.Instance;
        Assert.True(GameFixture.Until(() => ghosts.TrackedSlots().Count == 1 && ghosts.PositionOf(ghosts.TrackedSlots()[0])?.z > 5f));
        Assert.Equal(RacePeer.Name, ghosts.NameOf(ghosts.TrackedSlots()[0]));
        Assert.True(GameFixture.Until(() => Rival.Progress > 0.01f));
        Assert.Contains("RACE  " + code, Screen());
        // The rival's name must appear in the last "== GAME" part of the screen dump.
        Assert.Contains(RacePeer.Name, Screen().Split("== GAME").Last());

        var items = Character.localCharacter.refs.items;
        // Takes the first item in the database with a spike component so the hammer call has one
        // to place.
        items.currentClimbingSpikeComponent = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
            .Select(i => i.GetComponent<ClimbingSpikeComponent>()).First(s => s != null);
        peerMark = _peer.Send();
        items.HammerClimbingSpike(new RaycastHit { point = new Vector3(0f, 8f, 20f), normal = Vector3.back });
        // The hammered spike must reach the peer as a placed event.
        Assert.True(_peer.Await(peerMark, "[Placed] ClimbingSpikeHammered von Slot"));

        _peer.Send("summit");
        // The peer finishes first and the server ranks it 1.
        Assert.True(GameFixture.Until(() => Rival.State == "finished" && Rival.Rank == 1));
        Assert.True(Shows("RACE ENDS IN"));
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => RaceService.Instance.RaceIsOver));
        Assert.True(Shows("RACE FINISHED"));
        // The banner takes the place once the server's rank has come.
        Assert.True(Shows("PLACE 2"));
        string end = Screen();
        // Standings rows put rank and name with no space between.
        Assert.Contains("#1" + RacePeer.Name, end);
        Assert.Contains("#2Tester", end);
        Assert.Contains("[FINAL STANDINGS]", end);
        Assert.StartsWith("clicked", GameFixture.Run("click TO THE MAIN MENU"));
        // Leaving the finished race returns to the title and clears the race.
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name == "Title" && Race == null));
        string log = LogSince(mark);
        // The whole race loads the island level exactly once.
        Assert.Single(Regex.Matches(log, "Lade Insel-Level"));
        // After the race turned finished, no new connection to the race is logged.
        Assert.DoesNotContain("Verbinde mit Race", log.Split("Status: running -> finished").Last());
    }

    [Fact]
    public void RaceWindowRefusesBadCodesCreatesWithTheSetupCopiesAndLeaves()
    {
        Detach();
        GameFixture.Run("click LIVE RACE");
        GameFixture.Run("click JOIN A RACE");
        // Two characters are refused before any request.
        GameFixture.Run("set CodeInput AB");
        GameFixture.Run("click BtnJoin");
        Assert.True(Shows("Please enter the six-character code."));
        // A well-formed code that no race has is refused by the server.
        GameFixture.Run("set CodeInput ZZZZZZ");
        GameFixture.Run("click BtnJoin");
        Assert.True(Shows("Joining failed: no race with this code"));
        Assert.Null(Race);

        GameFixture.Run("click BACK");
        GameFixture.Run("click HOST A RACE");
        GameFixture.Run("click CREATE RACE");
        Assert.True(GameFixture.Until(() => Race != null));
        // Keeps the default setup to compare the next race against.
        var first = Race;
        // A setup change still on its way when the host leaves must not bring the race back.
        GameFixture.Run("click BtnRivals");
        GameFixture.Run("click LEAVE");
        Assert.True(GameFixture.Until(() => Race == null && Screen().Contains("Race left.")));
        // Waits a full second for a late answer to bring the race back; the result is ignored and
        // the next line checks it.
        GameFixture.Until(() => Race != null, 1);
        Assert.Null(Race);

        GameFixture.Run("click BACK");
        GameFixture.Run("click HOST A RACE");
        // Each setup button is clicked once, flipping or stepping its value.
        foreach (var button in new[] { "BtnPlayersNext", "BtnAutoStart", "BtnRivals", "BtnVoice", "BtnSpectators", "BtnAutoEnd" })
            Assert.StartsWith("clicked", GameFixture.Run("click " + button));
        GameFixture.Run("click CREATE RACE");
        Assert.True(GameFixture.Until(() => Race != null));
        string code = Race.InviteCode;
        // The player limit must rise unless the defaults were already at 32.
        Assert.True(Race.MaxPlayers > first.MaxPlayers || first.MaxPlayers == 32);
        Assert.Equal(!first.AutoStart, Race.AutoStart);
        Assert.Equal(!first.GhostsVisible, Race.GhostsVisible);
        Assert.Equal(!first.VoiceChat, Race.VoiceChat);
        Assert.Equal(!first.SpectatorsAllowed, Race.SpectatorsAllowed);
        Assert.NotEqual(first.AutoEndMs, Race.AutoEndMs);

        GameFixture.Run("click COPY CODE");
        // The code must be on the clipboard as well as announced.
        Assert.Equal(code, GUIUtility.systemCopyBuffer);
        Assert.True(Shows($"Code {code} copied."));

        int mark = _peer.Send("click LIVE RACE", "click JOIN A RACE", "set CodeInput " + code, "click WATCH");
        // The peer's answer depends on whether the toggled setup allows spectators.
        Assert.True(_peer.Await(mark, Race.SpectatorsAllowed ? "You are watching." : "Watching failed: the host turned spectators off"));

        // The server's store is read under its own lock.
        var store = (Stubs.Server.Store)_game.Server.Services.GetService(typeof(Stubs.Server.Store));
        GameFixture.Run("click LEAVE");
        Assert.True(GameFixture.Until(() => Race == null));
        // The server must drop this host's membership, not only the local race.
        Assert.True(GameFixture.Until(() => { lock (store.Lock) return store.Races[code].Members.All(m => m.SteamId != GameFixture.SteamId.ToString()); }));
    }

    /// <summary>
    /// Posts straight to the server as another Steam ID, a third racer with no game; the default
    /// body carries only Slowpoke's ID, and a failed status fails the test.
    /// </summary>
    private void PostAs(string code, string what, string body = "{\"steamId\":\"" + Slowpoke + "\"}")
        => Assert.True(new HttpClient().PostAsync($"{_game.BaseUrl}/ranked/races/{code}/{what}", new StringContent(body, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);

    /// <summary>
    /// The third participant, who joins and reports only through PostAs.
    /// </summary>
    private const string Slowpoke = "76561190000000099";

    [Fact]
    public void RulesWindowCyclesTabsKeepsPresetsAndSendsTheRulesWithTheRace()
    {
        Detach();
        GameFixture.Run("click LIVE RACE");
        GameFixture.Run("click HOST A RACE");
        GameFixture.Run("click BtnRules");
        // Starts from vanilla, where stamina shows as 2 of 3.
        GameFixture.Run("click BACK TO VANILLA");
        Assert.True(Shows("Everything is at vanilla"));
        Assert.Contains("[STAMINA · 2/3]", Screen());
        // Stamina cycles 2, 3, then wraps to 0, which counts as one change.
        GameFixture.Run("click Rule_Stamina");
        Assert.True(Shows("[STAMINA · 3/3]"));
        GameFixture.Run("click Rule_Stamina");
        Assert.True(Shows("[STAMINA · 0/3]"));
        Assert.Contains("1 change(s) from vanilla", Screen());
        GameFixture.Run("click HAZARDS");
        GameFixture.Run("click Rule_Hazard_Wind");
        Assert.True(Shows("[WIND · OFF]"));
        GameFixture.Run("click ITEMS");
        Assert.True(Shows("[ROPE SPOOL · ON]"));
        GameFixture.Run("click MYSTICAL ITEMS");
        GameFixture.Run("click Rule_Magic Bean");
        Assert.True(Shows("[MAGIC BEAN · OFF]"));
        Assert.Contains("3 change(s) from vanilla", Screen());

        GameFixture.Run("click PRESETS");
        GameFixture.Run("set PresetName RaceTest");
        GameFixture.Run("click BtnPresetSave");
        Assert.True(Shows("Saved as \"RaceTest\"."));
        GameFixture.Run("click BACK TO VANILLA");
        Assert.True(Shows("Everything is at vanilla"));
        // Finds the preset's row by the text object named "PresetName" plus its row suffix showing
        // "RaceTest"; the suffix names its load and delete buttons.
        string row = UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
            .First(t => t.gameObject.name.StartsWith("PresetName") && t.text == "RaceTest").gameObject.name.Substring("PresetName".Length);
        GameFixture.Run("click BtnPresetLoad" + row);
        Assert.True(Shows("\"RaceTest\" loaded."));
        Assert.Contains("3 change(s) from vanilla", Screen());

        // Escape closes the rules window before CREATE RACE.
        GameFixture.Run("key Escape");
        GameFixture.Frames(2);
        GameFixture.Run("click CREATE RACE");
        Assert.True(GameFixture.Until(() => Race != null));
        // The loaded preset's three changes travel with the new race.
        Assert.Equal(0, Race.CustomRules.Settings["Stamina"]);
        Assert.Equal(0, Race.CustomRules.Settings["Hazard_Wind"]);
        Assert.Equal(0, Race.CustomRules.Items["Magic Bean"]);

        GameFixture.Run("click BtnRules");
        // In the lobby a tap shows at once and reaches the server, and the next one keeps it.
        GameFixture.Run("click HAZARDS");
        GameFixture.Run("click Rule_Hazard_Wind");
        // One frame is enough for the tap to show before any server answer.
        GameFixture.Frames(1);
        Assert.Contains("[WIND · ON]", Screen());
        // A missing key counts as 1 here, so the rule reset to vanilla also passes.
        Assert.True(GameFixture.Until(() => Race.CustomRules.Settings.GetValueOrDefault("Hazard_Wind", 1) == 1));
        GameFixture.Run("click Rule_Hazard_Tornado");
        // The second tap must not undo the first on the server.
        Assert.True(GameFixture.Until(() => Race.CustomRules.Settings.GetValueOrDefault("Hazard_Wind", 1) == 1
            && Race.CustomRules.Settings.GetValueOrDefault("Hazard_Tornado", 1) == 0));
        GameFixture.Run("click PRESETS");
        GameFixture.Run("click BtnPresetDelete" + row);
        // Delete takes two taps; the first only asks.
        Assert.True(Shows("[SURE?]"));
        GameFixture.Run("click BtnPresetDelete" + row);
        Assert.True(Shows("\"RaceTest\" deleted."));
        GameFixture.Run("click BACK TO VANILLA");
        // Back to vanilla leaves the race with no rules or empty ones.
        Assert.True(GameFixture.Until(() => Race.CustomRules == null || Race.CustomRules.IsEmpty));
    }

    [Fact]
    public void ChatReachesTheOtherHostEscCancelsAndTheToggleHidesIt()
    {
        Detach();
        HostAndJoin();
        CustomRunModal.CloseAll();
        // The peer closes its window and both go to the Airport, where the chat shows in a race.
        int peerMark = _peer.Send("click BtnClose", "scene Airport"), mark = LogMark;
        GameFixture.Run("scene Airport");
        Assert.True(_peer.Await(peerMark, "[LiveChat] Sichtbar."));
        Assert.True(GameFixture.Until(() => LogSince(mark).Contains("[LiveChat] Sichtbar.")));

        // Y opens typing; the text is sent only on Return.
        GameFixture.Run("key Y");
        Assert.True(GameFixture.Until(() => LiveChatOverlay.TypingActive));
        GameFixture.Run("type hello rival");
        GameFixture.Frames(2);
        GameFixture.Run("key Return");
        // The line must reach the peer with this host's name in front.
        Assert.True(_peer.Await(peerMark, "Zeile empfangen (Player): Tester hello rival"));
        Assert.True(Shows("Tester  hello rival"));

        GameFixture.Run("key Y");
        GameFixture.Frames(2);
        GameFixture.Run("type nope");
        GameFixture.Frames(2);
        // Escape cancels the typing; the checks below show it did not open the pause menu or send
        // the text.
        GameFixture.Run("key Escape");
        Assert.True(GameFixture.Until(() => !LiveChatOverlay.TypingActive));
        GameFixture.Frames(5);
        Assert.False(GUIManager.InPauseMenu);
        Assert.DoesNotContain("Sende: nope", LogSince(mark));

        mark = LogMark;
        // F9 hides the chat and a second F9 brings it back with its history.
        GameFixture.Run("key F9");
        Assert.True(GameFixture.Until(() => LogSince(mark).Contains("Verborgen: per Toggle (F9)") && !Screen().Contains("hello rival")));
        GameFixture.Run("key F9");
        Assert.True(GameFixture.Until(() => LogSince(mark).Contains("Sichtbar.") && Screen().Contains("hello rival")));

        mark = LogMark;
        // Leaving the race hides the chat; the ChatOutsideRace setting shows it again.
        RaceService.Instance.LeaveRace();
        Assert.True(GameFixture.Until(() => LogSince(mark).Contains("Verborgen: kein Live Race aktiv")));
        Plugin.ChatOutsideRace.Value = true;
        // The setting is restored even on failure so later tests see the chat hidden outside
        // races.
        try { Assert.True(GameFixture.Until(() => LogSince(mark).Contains("Sichtbar."))); }
        finally { Plugin.ChatOutsideRace.Value = false; }
    }

    [Fact]
    public void BoardingPassShowsTheRaceRoomAndStartsOnlyForTheHost()
    {
        Detach();
        string code = HostAndJoin();
        CustomRunModal.CloseAll();
        GameFixture.Run("scene Airport");
        // The peer opens the boarding pass at the kiosk and prints its screen.
        int peerMark = _peer.Send("click BtnClose", "scene Airport", "wait 0.3", "key E", "wait 0.3", "screen");
        Assert.True(_peer.Await(peerMark, "Waiting for the host."));
        Assert.Contains("RACE " + code, _peer.Since(peerMark));
        GameFixture.Run("key E");
        Assert.True(Shows("START begins the race for everyone."));
        Assert.Contains("RACE " + code, Screen());
        // The host is listed first, marked as host, then the rival.
        Assert.Contains("Tester (Host)   Rival", Screen());
        Assert.DoesNotContain("[CUSTOM RUN]", Screen());

        // The peer's START is refused; ten frames show the race stayed in the lobby.
        peerMark = _peer.Send("click START");
        Assert.True(_peer.Await(peerMark, "Nur der Host startet das Rennen."));
        GameFixture.Frames(10);
        Assert.Equal("lobby", Race.Status);
        // The host's START does begin the race and loads a level.
        Assert.StartsWith("clicked StartGame", GameFixture.Run("click START"));
        Assert.True(GameFixture.Until(() => Race.Status != "lobby" && SceneManager.GetActiveScene().name.StartsWith("Level_")));
        Assert.Contains("Start aus dem Flughafen ueber den Check-in-Kiosk", GameFixture.Log.ToString());
    }

    [Fact]
    public void AfterTheOwnFinishTheRacerWatchesTheOtherOne()
    {
        Detach();
        HostAndJoin();
        StartAndRun();
        // This host finishes alone; spectating is offered because the rival still climbs.
        GameFixture.Run("summit");
        var spectator = SpectatorService.Instance;
        Assert.True(GameFixture.Until(() => RaceService.Instance.SelfIsOut && spectator.Offered));
        GameFixture.Run("key F8");
        Assert.True(GameFixture.Until(() => spectator.Active));
        // While spectating every map segment is active.
        Assert.True(GameFixture.Until(() => MapHandler.Instance.segments.All(s => s.segmentParent == null || s.segmentParent.activeSelf)));
        // Tab moves to the next racer, and F attaches to it.
        GameFixture.Run("key Tab");
        Assert.True(GameFixture.Until(() => spectator.FollowName == RacePeer.Name));
        GameFixture.Run("key F");
        Assert.True(GameFixture.Until(() => spectator.Attached));
        GameFixture.Run("key Escape");
        Assert.True(Shows("SCOUT"));

        // The rival's finish ends the race for everyone.
        _peer.Send("summit");
        Assert.True(GameFixture.Until(() => RaceService.Instance.RaceIsOver));
        Assert.True(Shows("FINAL STANDINGS"));
        Assert.StartsWith("clicked", GameFixture.Run("click BtnBoardLeave"));
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name == "Title"));
    }

    [Fact]
    public void APureSpectatorJoinsALoadingRaceOnceAndStaysOffTheStandings()
    {
        Detach();
        // This time the peer hosts and this game only watches.
        int peerMark = _peer.Send("click LIVE RACE", "click HOST A RACE", "click CREATE RACE");
        Assert.True(_peer.Await(peerMark, "share it"));
        // The invite code is read from the peer's printed message.
        string code = Regex.Match(_peer.Since(peerMark), @"Code ([A-Z0-9]{6}) - share").Groups[1].Value;
        // Slowpoke joins by HTTP and does not report race-ready, so the race stays loading until
        // the later PostAs.
        PostAs(code, "join", "{\"steamId\":\"" + Slowpoke + "\",\"playerName\":\"Slowpoke\"}");
        peerMark = _peer.Send("click START RACE");
        Assert.True(_peer.Await(peerMark, "race-ready gemeldet"));

        int mark = LogMark;
        GameFixture.Run("click LIVE RACE");
        GameFixture.Run("click JOIN A RACE");
        GameFixture.Run("set CodeInput " + code);
        GameFixture.Run("click WATCH");
        // Watching a loading race may take a level load, hence 20 seconds.
        Assert.True(GameFixture.Until(() => SpectatorService.Instance.Active, 20));
        Assert.Equal("loading", Race.Status);
        Assert.True(RaceService.Instance.IsSpectator);
        // The PUN room is closed by the time the spectator is in.
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.Single(Regex.Matches(LogSince(mark), "Lade Insel-Level"));
        // No ranked run is noted for a pure spectator.
        Assert.DoesNotContain("Gewerteter Lauf vorgemerkt", LogSince(mark));

        PostAs(code, "race-ready");
        Assert.True(GameFixture.Until(() => Race.Status == "running", 10));
        _peer.Send("move 0 20 40");
        // The rival becomes watchable once its first live frame arrives; Tab picks the next one then.
        Assert.True(Enumerable.Range(0, 10).Any(_ => GameFixture.Run("key Tab") != null
            && GameFixture.Until(() => SpectatorService.Instance.FollowName == RacePeer.Name, 1)));
        // The final board waits for the race's end; Esc opens the race board and closes it again.
        Assert.DoesNotContain("Endstand aufgeblendet", LogSince(mark));
        GameFixture.Run("key Escape");
        // Escape opens the race board, showing the rival as still climbing; a second Escape closes
        // it.
        Assert.True(Shows("still climbing"));
        GameFixture.Run("key Escape");
        GameFixture.Frames(3);
        Assert.DoesNotContain("still climbing", Screen());

        // Slowpoke leaves, so the peer's summit ends the race.
        PostAs(code, "leave");
        peerMark = _peer.Send("summit", "wait 1", "screen");
        Assert.True(_peer.Await(peerMark, "#2Slowpoke"));
        // Only the last screen dump after the mark is checked.
        string shown = _peer.Since(peerMark).Split("> screen").Last();
        Assert.Contains("#1" + RacePeer.Name, shown);
        // The spectator is absent from the standings.
        Assert.DoesNotContain("Tester", shown);
        Assert.True(GameFixture.Until(() => RaceService.Instance.RaceIsOver));
        Assert.True(Shows("FINAL STANDINGS"));
        // The final board is shown exactly once.
        Assert.Single(Regex.Matches(LogSince(mark), "Endstand aufgeblendet"));
    }

    [Fact]
    public void VoiceFollowsTheRaceRoomAndThePauseMixerSetsLevelAndMute()
    {
        Detach();
        string code = HostAndJoin();
        // Voice is turned on before the start so the voice client joins the race's room.
        Ensure(r => r.VoiceChat, true, "BtnVoice");
        StartAndRun();
        var voice = PunVoiceClient.Instance.Client;
        // The voice room is the PUN room name plus "_voice_", so the PUN room is "rp_" plus the
        // code.
        Assert.True(GameFixture.Until(() => voice.CurrentRoom?.Name == "rp_" + code + "_voice_"));
        // The voice client uses the race's voice region, or PUN's region when the race gives none.
        Assert.Equal(Race.VoiceRegion ?? PhotonNetwork.CloudRegion, voice.CloudRegion);

        GameFixture.Run("key Escape");
        Assert.True(Shows("VOICE"));
        Assert.Contains(RacePeer.Name, Screen().Split("VOICE").Last());
        // The slider value 0.25 is stored per Steam ID and shown as the screen's percentage.
        GameFixture.Run("set Level 0.25");
        Assert.True(Shows("50 %"));
        Assert.Equal(0.25f, RaceVoiceService.GetLevel(RacePeer.SteamId));
        // MUTE toggles, so a second click unmutes.
        GameFixture.Run("click MUTE");
        Assert.True(Shows("MUTED"));
        Assert.True(RaceVoiceService.IsMuted(RacePeer.SteamId));
        GameFixture.Run("click MUTE");
        Assert.False(RaceVoiceService.IsMuted(RacePeer.SteamId));
        // Level put back to 0.5 so later tests start from it.
        RaceVoiceService.SetLevel(RacePeer.SteamId, 0.5f);
        GameFixture.Run("key Escape");
    }

    [Fact]
    public void ForfeitNeedsTwoTapsPostsOneFinishAndLeaveGoesToTheMenu()
    {
        Detach();
        string code = HostAndJoin();
        StartAndRun();
        // F6 opens the race board with a give-up button.
        GameFixture.Run("key F6");
        Assert.True(Shows("[GIVE UP]"));
        string finish = $"/ranked/races/{code}/finish";
        // Counted before the first tap, which also starts the request recording.
        int before = ServerRequests.Count(finish);
        GameFixture.Run("click BtnBoardLeave");
        // The first tap only asks; the race keeps running.
        Assert.True(Shows("[REALLY?]"));
        Assert.Equal("running", Race.Status);
        GameFixture.Run("click BtnBoardLeave");
        Assert.True(GameFixture.Until(() => RaceService.Instance.Self.State == "dnf"));
        // A full second with a condition that never holds, so a second finish post would be
        // counted.
        GameFixture.Until(() => false, 1);
        // Exactly one finish request for the forfeit.
        Assert.Equal(before + 1, ServerRequests.Count(finish));

        Assert.True(Shows("[LEAVE]"));
        // After the forfeit the same button leaves to the title.
        GameFixture.Run("click BtnBoardLeave");
        Assert.True(GameFixture.Until(() => Race == null && SceneManager.GetActiveScene().name == "Title"));
    }
}
