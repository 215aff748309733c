/*
 * Plays whole runs in the live game against the fixture's stub server to check that a seed fixes
 * what a run meets. Item spawns and the temple seed must match between two Daily Cups and between
 * a speedrun and its replay. Sun, wind and tornadoes must follow that seed on race time. Helpers
 * start runs from Title signs and wait until a level is loaded with the timer waiting for input; a
 * first key press starts the race clock, and Seconds steps game time one second per frame. The
 * last two tests check that a ranked run turns off non-allowlisted plugins and blocked items only
 * while it lasts, and that the item catalog is reported only when it changes.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Photon.Pun;
using RankedPeak.Replay;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Timer;
using Stubs.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace RankedPeak.Tests;

/// <summary>Seeds, weather, the mod quarantine and the item blocklist.</summary>
[Collection("game")]
public class WorldTests
{
    private readonly GameFixture _game;

    public WorldTests(GameFixture game) => _game = game;

    /// <summary>
    /// The stub server's Store is resolved from its service container; its collections are shared
    /// with the server and are read or changed only under Server.Lock.
    /// </summary>
    private Store Server => _game.Server.Services.GetRequiredService<Store>();

    private static RaceTimer Timer => RaceTimer.Instance;

    private static void Title()
    {
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
    }

    /// <summary>
    /// A level scene being active is not enough on its own: the timer must also wait for input,
    /// which means the race clock has not started yet.
    /// </summary>
    private static void Launched()
        => Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && Timer.State == TimerState.WaitingForInput));

    private static void FirstInput()
    {
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
    }

    /// <summary>The SPEEDRUN sign's window: a typed seed, the map of the slot, START RUN.</summary>
    private static void StartSpeedrun(int seed, int slot)
    {
        Title();
        Assert.StartsWith("clicked", GameFixture.Run("click SPEEDRUN"));
        GameFixture.Run($"set SeedInput {seed}");
        // Pages through the maps with ">" at most ten times until the screen lists the wanted
        // level on a line of its own; the trailing line break keeps " Level_1" from matching "
        // Level_10".
        for (int i = 0; i < 10 && !GameFixture.Run("screen").Contains($" Level_{slot}\n"); i++) GameFixture.Run("click >");
        Assert.StartsWith("clicked", GameFixture.Run("click START RUN"));
        Launched();
    }

    /// <summary>Game time in whole seconds, one frame each (the race clock runs on game time).</summary>
    private static void Seconds(int count)
    {
        // One frame of one second per step, so 90 calls move game time on by 90 seconds.
        for (int i = 0; i < count; i++) HostLoop.Frame(1f);
    }

    private static float RaceSeconds => Timer.CurrentElapsedMs / 1000f;

    /// <summary>
    /// The seed service and the timer must both hold the seed; the timer's copy is what the run's
    /// record gets.
    /// </summary>
    private static void SeedIsPlayed(int seed)
    {
        Assert.Equal(seed, SeedService.Instance.CurrentSeed);
        Assert.Equal(seed, Timer.CurrentSeed);
    }

    [Fact]
    public void DailyCupPlaysTheServersSeedWithTheSameSpawnsAndTempleEachTime()
    {
        // Computes the seed the stub server hands out for today's rotation date, and then waits
        // until the plugin has accepted a seed from the server.
        int daily = Store.DailySeed(Store.RotationDate(System.DateTime.UtcNow));
        Assert.True(GameFixture.Until(() => DailySeedService.Instance.HasValidServerSeed));
        // With spawn logging on, every spawn writes a "[SpawnLog] seed=..." line, which SpawnLines
        // collects.
        Plugin.DebugSpawnLogging.Value = true;
        try
        {
            (string spawns, int temple) Play()
            {
                // Each round starts from Title and marks the log, so only this round's spawn lines
                // are returned with the temple seed.
                Title();
                int mark = GameFixture.Log.Length;
                Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
                Launched();
                SeedIsPlayed(daily);
                // The seed must also be set in the Photon room's custom properties under the seed
                // service's key.
                Assert.Equal(daily, PhotonNetwork.CurrentRoom.CustomProperties[SeedService.SeedRoomPropertyKey]);
                return (SpawnLines(mark, daily), Object.FindAnyObjectByType<TempleConfig>().templeSeed);
            }
            var first = Play();
            Assert.Contains("TrySpawnItems spawner=Luggage", first.spawns);
            Assert.Contains("GroundPlaceSpawner.SpawnItems spawner=GroundSpawner", first.spawns);
            Assert.Equal(SeedService.Instance.GetTempleSeed(), first.temple);
            // The temple seed comes from the seed service and must differ from the daily seed
            // itself.
            Assert.NotEqual(daily, first.temple);
            // The second Daily Cup must give the same spawn lines and the same temple seed, tuple
            // for tuple.
            Assert.Equal(first, Play());
        }
        finally
        {
            Plugin.DebugSpawnLogging.Value = false;
            Title();
        }
    }

    /// <summary>
    /// Keeps only lines written after the mark that carry this seed's spawn tag, joined back with
    /// line breaks.
    /// </summary>
    private static string SpawnLines(int mark, int seed)
        => string.Join("\n", GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark).Split('\n').Where(l => l.Contains("[SpawnLog] seed=" + seed)));

    [Fact]
    public void ReplayOfASpeedrunPlaysItsSeedAgainWithTheSameSpawns()
    {
        Plugin.DebugSpawnLogging.Value = true;
        try
        {
            int mark = GameFixture.Log.Length;
            StartSpeedrun(5151, 1);
            string spawns = SpawnLines(mark, 5151);
            Assert.Contains("spawner=Luggage", spawns);
            FirstInput();
            // A short move and two seconds of frames before the summit give the run something to
            // record before it finishes.
            GameFixture.Run("move 3 2 5");
            GameFixture.Frames(120);
            GameFixture.Run("summit");
            Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
            var record = Timer.LastRunRecord;
            // The recording is written after the finish, so the test waits for it rather than
            // checking once.
            Assert.True(GameFixture.Until(() => ReplayService.HasLocalRecording(record)));

            Title();
            mark = GameFixture.Log.Length;
            // The replay starts from the local record and must load the same level with the replay
            // active.
            Assert.True(ReplayService.Instance.StartFromLocal(record, null));
            Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name == "Level_1" && ReplayService.Active));
            SeedIsPlayed(5151);
            // The replay's spawn lines must equal those of the original run, line for line.
            Assert.Equal(spawns, SpawnLines(mark, 5151));
        }
        finally
        {
            Plugin.DebugSpawnLogging.Value = false;
            Title();
        }
    }

    [Fact]
    public void SpeedrunSeedOverridesTheDailyAndTheRaceClockDrivesDayAndWind()
    {
        // Level_0 (STAV): the third segment, ALPINE, holds a wind zone.
        StartSpeedrun(4242, 0);
        SeedIsPlayed(4242);
        var day = Object.FindAnyObjectByType<DayNightManager>();
        // Two campfires bring the run to the third segment named in the comment above, and one
        // more second lets its wind zone appear.
        GameFixture.Run("campfire");
        GameFixture.Run("campfire");
        Seconds(1);
        var zone = Object.FindAnyObjectByType<WindChillZone>();
        // The zone's time until its first switch, taken before the race clock starts, is when the
        // first storm should come.
        float calm = zone.untilSwitch;

        // Before the first input the race clock stands at zero, and so do the sun and the wind.
        Seconds(90);
        Assert.Equal(day.startingTimeOfDay, day.timeOfDay, 3);
        Assert.False(zone.windActive);
        Assert.Equal(calm, zone.untilSwitch, 2);

        FirstInput();
        while (RaceSeconds < calm - 1f) Seconds(1);
        Assert.False(zone.windActive);
        Seconds(2);
        Assert.True(zone.windActive);
        // The weather log line gives the zone's key, the seed and the first storm time rounded to
        // whole seconds.
        Assert.Contains($"[Weather] Zone {WeatherSync.ZoneKey(zone)}: Wetter aus Seed 4242, erster Sturm bei {calm:0} s", GameFixture.Log.ToString());
        // Hours of day per race second: a 20-minute day gives 24 / 1200 = 0.02, so 60 race seconds
        // move timeOfDay on by 1.2 from its start.
        float rate = 24f / (day.dayLengthInMinutes * 60f);
        Assert.Equal(day.startingTimeOfDay + RaceSeconds * rate, day.timeOfDay, 2);
        Title();
    }

    [Fact]
    public void TornadosComeOnTheSeedsScheduleOfRaceTime()
    {
        // Level_2 (STMV): the third segment, MESA, holds a tornado spawner.
        StartSpeedrun(777, 2);
        // As in the wind test, two campfires bring the run to the third segment, which here holds
        // the tornado spawner.
        GameFixture.Run("campfire");
        GameFixture.Run("campfire");
        int mark = GameFixture.Log.Length;
        // 150 seconds of game time before the first input must not bring a tornado, because the
        // schedule runs on race time.
        Seconds(150);
        Assert.Null(Object.FindAnyObjectByType<Tornado>());

        FirstInput();
        string planned = GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark);
        // Reads the first tornado time from the weather line written when the race clock starts,
        // e.g. "... erster bei 87 s" gives 87.
        int first = int.Parse(planned.Split("[Weather] Tornados aus Seed 777: erster bei ")[1].Split(' ')[0]);
        Assert.InRange(first, 60, 120);
        while (RaceSeconds < first - 1f) Seconds(1);
        Assert.Null(Object.FindAnyObjectByType<Tornado>());
        Seconds(2);
        var tornado = Object.FindAnyObjectByType<Tornado>();
        GameFixture.Frames(1);
        // One frame after it appears, the tornado's lifetime lies between the spawner's limits
        // (with 0.1 s slack at the low end), it has a target, and it is the only one.
        Assert.InRange(tornado.lifeTime, tornado.tornadoLifetimeMin - 0.1f, tornado.tornadoLifetimeMax);
        Assert.NotNull(tornado.target);
        Assert.Single(Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None));
        Title();
    }

    [Fact]
    public void RankedRunQuarantinesTheForeignModUntilTheGateIsReleased()
    {
        Title();
        // The allowlist comes from the server, so the test waits until the allowed test plugin is
        // on it.
        Assert.True(GameFixture.Until(() => ModAllowlistService.IsAllowed("com.example.allowed")));
        var foreign = Chainloader.PluginInfos["com.example.foreign"].Instance;
        var allowed = Chainloader.PluginInfos["com.example.allowed"].Instance;
        var update = AccessTools.Method(typeof(DayNightManager), "Update");
        // Looks for a postfix on DayNightManager.Update by its method name, to tell which plugins'
        // patches are in place.
        bool Patched(string postfix) => Harmony.GetPatchInfo(update).Postfixes.Any(p => p.PatchMethod.Name == postfix);
        Assert.True(foreign.enabled && Patched("ForeignPostfix") && Patched("AllowedPostfix"));

        Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
        Launched();
        // During the ranked run the foreign plugin is disabled and its postfix removed, while the
        // allowlisted plugin keeps both.
        Assert.False(foreign.enabled);
        Assert.False(Patched("ForeignPostfix"));
        Assert.True(allowed.enabled);
        Assert.True(Patched("AllowedPostfix"));

        Title();
        // Back on Title the foreign plugin is enabled again and its postfix is reapplied.
        Assert.True(foreign.enabled);
        Assert.True(Patched("ForeignPostfix"));
        Assert.True(allowed.enabled && Patched("AllowedPostfix"));

        // A replay chosen after a ranked selection is no ranked run: back in the menu, the foreign mod is on again.
        Assert.True(RankedRunGate.Select(Models.GameMode.Speedrun, Timer.CurrentLevelIndex));
        Assert.False(foreign.enabled);
        // Turning the selection into a replay makes it a non-ranked run, so the return to Title
        // brings the foreign plugin back with its patch.
        Assert.True(RankedRunGate.SelectForReplay(Timer.CurrentLevelIndex));
        Title();
        Assert.True(foreign.enabled && Patched("ForeignPostfix"));
    }

    [Fact]
    public void BlockedItemsAreOffInRankedRunsOnlyAndTheCatalogIsReportedOncePerChange()
    {
        var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
        Item extra = null;
        // The plug-in's start as the game's next start: a fresh blocklist service fetches and reports.
        void Restart()
        {
            // A fresh service on a new object that survives scene loads then fetches the blocklist
            // again, the way a new start of the game would.
            Object.Destroy(ItemBlocklistService.Instance.gameObject);
            var go = new GameObject("RankedPeak_ItemBlocklist");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<ItemBlocklistService>().RefreshIfStale();
        }
        bool Reported(int count)
        {
            // The catalog counts as reported only when the server holds one for this Steam ID with
            // exactly this many items; the lock guards against the server writing at the same
            // time.
            lock (Server.Lock) return Server.Catalogs.TryGetValue(GameFixture.SteamId.ToString(), out var items) && items.AsArray().Count == count;
        }
        try
        {
            // The plug-in keeps the catalog's hash once the server's answer is in: only then is it reported.
            Assert.True(GameFixture.Until(() => Reported(db.itemLookup.Count) && GameFixture.Log.ToString().Contains("Item-Katalog gemeldet")));
            // The server now blocks one item and forgets every catalog, so any later report would
            // show up again.
            lock (Server.Lock) { Server.Blocklist = new() { ("Magic Bean", "too strong") }; Server.Catalogs.Clear(); }
            Restart();
            Assert.True(GameFixture.Until(() => ItemBlocklistService.IsBlocked("Magic Bean")));
            GameFixture.Frames(3);
            // The catalog is unchanged, so the restarted service must not report it again even
            // though the server forgot it.
            Assert.False(Reported(db.itemLookup.Count));

            Title();
            Assert.StartsWith("clicked", GameFixture.Run("click DAILY CUP"));
            Launched();
            // In a ranked run the blocked item is off and other items stay on.
            Assert.False(RunSettings.IsItemEnabled("Magic Bean"));
            Assert.True(RunSettings.IsItemEnabled("Rope Spool"));
            Title();
            GameFixture.Run("scene Level_0");
            // Loading a level straight from the command is no ranked run, so the blocked item is
            // on again.
            Assert.True(RunSettings.IsItemEnabled("Magic Bean"));

            extra = new GameObject("Trail Mix").AddComponent<Item>();
            extra.itemID = 200;
            // Adding an item with ID 200 changes the catalog, so the next restart must report it
            // with the new count.
            db.Add(extra);
            Restart();
            Assert.True(GameFixture.Until(() => Reported(db.itemLookup.Count)));
        }
        finally
        {
            // Removes the extra item from both the object list and the lookup by its ID, so the
            // database matches the game's own items again.
            db.Objects.Remove(extra);
            db.itemLookup.Remove(200);
            lock (Server.Lock) Server.Blocklist.Clear();
            Restart();
            // The restarted service must fetch the emptied blocklist before later tests run.
            Assert.True(GameFixture.Until(() => ItemBlocklistService.BlockedCount == 0));
            Title();
        }
    }
}
