/*
 * Drives a running game through GameFixture's text commands (scene changes, clicks, key presses,
 * moves, summit, screen dumps) and frame stepping, then checks what the ghost and replay code
 * produced, both in storage and on screen. The helpers chain: StartFromSign goes from the title to
 * a running timer, ClimbToPeak then climbs and waits for the stored climb, OpenMyRun finds a
 * stored run's row in the menu, and PostRival puts another player's run on the fixture's stub
 * server over HTTP for the duel and training cases. All cases share one game, its static
 * singletons and settings such as GhostOpacity and ComparisonManual, so several put those back and
 * return to the title before they end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;
using RankedPeak.Models;
using RankedPeak.Replay;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RankedPeak.Tests;

/// <summary>
/// The "game" collection makes xUnit run these cases one at a time with the other classes in it,
/// which they need because they all drive the same game instance and its static singletons.
/// </summary>
[Collection("game")]
public class GhostTests
{
    /// <summary>
    /// Gives the stub server's services (its Store) and the BaseUrl that PostRival posts to.
    /// </summary>
    private readonly GameFixture _game;

    public GhostTests(GameFixture game) => _game = game;

    /// <summary>
    /// Read through the singleton on every access, so each case sees the current timer even after a
    /// scene change.
    /// </summary>
    private static RaceTimer Timer => RaceTimer.Instance;
    private static GhostPlaybackService Ghost => GhostPlaybackService.Instance;

    /// <summary>A live (not destroyed) object of that name, active or not.</summary>
    internal static GameObject Find(string name)
        => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    /// <summary>From the title: the sign, its START button, the level, the first key press.</summary>
    internal static void StartFromSign(string sign, params string[] clicks)
    {
        // Reloading the title first means every start goes through the same menu, whatever scene
        // the previous case left behind.
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        // A command that hit a button answers with text starting "clicked", so this fails at once
        // when the sign is missing rather than timing out later.
        Assert.StartsWith("clicked", GameFixture.Run("click " + sign));
        foreach (string click in clicks)
        {
            // Two frames let the page opened by the previous click appear before the next button
            // is looked up.
            GameFixture.Frames(2);
            Assert.StartsWith("clicked", GameFixture.Run("click " + click));
        }
        // The run only counts as started once a Level_ scene is active and the timer waits for
        // input; a key pressed before that state would not start the timer.
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name.StartsWith("Level_") && Timer.State == TimerState.WaitingForInput));
        // The first movement key is what starts the timer, which the next wait checks.
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Running));
    }

    /// <summary>Climbs for the given seconds of game time, then reaches the peak; returns the stored climb.</summary>
    internal static ClimbRecord ClimbToPeak(float seconds, Action halfway = null)
    {
        // The count taken before the climb lets the wait below tell a newly stored climb from
        // older ones left by earlier cases.
        int before = Plugin.ClimbStorage.GetClimbs().Count;
        GameFixture.Run("move 0 3 12");
        // The cast truncates: 2 s gives 60 frames on each leg, 1.5 s gives 45.
        GameFixture.Frames((int)(seconds * 30));
        halfway?.Invoke();
        // The second target lies higher and farther along z than the first, so the recorded path
        // climbs; the first case checks a z gain of more than 5.
        GameFixture.Run("move 2 6 20");
        GameFixture.Frames((int)(seconds * 30));
        GameFixture.Run("summit");
        // Both conditions are needed, because the timer reaches Finished before the climb record
        // is stored.
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished && Plugin.ClimbStorage.GetClimbs().Count > before));
        // The newest climb is taken to be the last one GetClimbs returns.
        return Plugin.ClimbStorage.GetClimbs().Last();
    }

    [Fact]
    public void RecordingIsSavedUploadedAndReadBackUnchanged()
    {
        StartFromSign("SPEEDRUN", "START RUN");
        Character me = Character.localCharacter;
        // Whatever item comes first in the database stands in as the rope; only its itemID is
        // compared later.
        Item rope = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.First();
        ClimbRecord climb = ClimbToPeak(2f, () =>
        {
            // Belt slot 1 and the hand both get the item, which the inventory checks below read
            // back as Belt[1] and Hand.
            me.player.itemSlots[1].prefab = rope;
            me.data.currentItem = rope;
            me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Hunger] = 0.5f;
            var spike = me.gameObject.AddComponent<ClimbingSpikeComponent>();
            // The name given to the hammered prefab is the text the placed track records, checked
            // below as "ClimbingSpikeHammered|1,2,3" together with the hit point.
            spike.hammeredVersionPrefab = new GameObject("ClimbingSpikeHammered");
            me.refs.items.currentClimbingSpikeComponent = spike;
            me.refs.items.HammerClimbingSpike(new RaycastHit { point = new Vector3(1f, 2f, 3f), normal = Vector3.back });
            // Placements are scanned every 0.5 s of real time.
            GameFixture.Until(() => false, 0.6);
        });

        // climbs.json and the replay file, read by a fresh storage as after a restart.
        ClimbRecord back = new ClimbStorageService().GetClimbs().Single(c => c.Id == climb.Id);
        // A climb read from disk comes without its motion track until LoadReplay loads it, so this
        // checks that the list alone does not carry it.
        Assert.Null(back.MotionData);
        Plugin.ClimbStorage.LoadReplay(back);
        // Every public property of the reloaded record must Equal the original's, so the whole
        // save and load round trip loses nothing.
        foreach (var property in typeof(ClimbRecord).GetProperties())
            Assert.Equal(property.GetValue(climb), property.GetValue(back));
        Assert.True(back.HasReplay);

        // The upload carries the same tracks.
        var store = _game.Server.Services.GetRequiredService<Stubs.Server.Store>();
        // The server stores uploads on its own thread, so the dictionary is only read under
        // store.Lock while polling; the upload finishes some time after the run.
        Assert.True(GameFixture.Until(() => { lock (store.Lock) return store.Climbs.ContainsKey(climb.Id.ToString()); }));
        var up = store.Climbs[climb.Id.ToString()];
        // The uploaded record uses lower-case field names; the eight tracks are compared in the
        // same order on both sides.
        Assert.Equal(new[] { back.PointData, back.AnimData, back.ItemData, back.StateData, back.InventoryData, back.MotionData, back.LookData, back.PlacedData },
            new[] { up.pointData, up.animData, up.itemData, up.stateData, up.inventoryData, up.motionData, up.lookData, up.placedData });

        // Decoded, each track holds what happened, and the lossless ones encode back to the same text.
        var points = ClimbDataCrusher.ReadClimbData(Convert.FromBase64String(back.PointData));
        using (var again = new MemoryStream())
        {
            ClimbDataCrusher.WriteClimbData(again, points);
            Assert.Equal(back.PointData, Convert.ToBase64String(again.ToArray()));
        }
        // The climb moved to z 12 and then z 20, so a gain of more than 5 along z shows the path
        // really went up the slope.
        Assert.True(points.Count >= 4 && points.Last().z > points.First().z + 5f);
        Assert.Contains(rope.itemID, GhostItemTrack.DecodeSamples(back.ItemData));
        var bars = GhostStateTrack.DecodeBars(back.StateData);
        // The state track holds one bar sample per recorded point.
        Assert.Equal(points.Count, bars.Count);
        // Hunger was set to 0.5 halfway, so the last sample must read it back within two decimals.
        Assert.Equal(0.5f, GhostStateTrack.StatusFrom(bars.Last(), CharacterAfflictions.STATUSTYPE.Hunger), 2);
        Assert.True(GhostStateTrack.SegmentsFrom(bars.Last()) >= GhostStateTrack.SegmentsFrom(bars.First()));
        var inventory = GhostStateTrack.DecodeInventory(back.InventoryData);
        // long.MaxValue picks the last snapshot, taken after the halfway callback; time 0 picks
        // the first, before anything was held.
        Assert.Equal(rope.itemID, GhostStateTrack.InventoryAt(inventory, long.MaxValue).Belt[1]);
        Assert.Equal(rope.itemID, GhostStateTrack.InventoryAt(inventory, long.MaxValue).Hand);
        Assert.Equal(GhostItemTrack.NoItem, GhostStateTrack.InventoryAt(inventory, 0).Hand);
        // Inventory, bars, motion and appearance must each encode back to exactly the stored text,
        // so these tracks are lossless too.
        Assert.Equal(back.InventoryData, GhostStateTrack.EncodeInventory(inventory));
        Assert.Equal(back.StateData, GhostStateTrack.EncodeBars(bars));
        var motion = GhostMotionTrack.Decode(back.MotionData);
        Assert.Equal(back.MotionData, GhostMotionTrack.Encode(motion));
        Assert.NotNull(motion.Last().PoseFrame);
        Assert.Equal(back.LookData, GhostAppearance.Decode(back.LookData).Encode());
        // Spaces are removed first, so the check holds however the coordinates are spaced in the
        // stored text.
        Assert.Contains("ClimbingSpikeHammered|1,2,3", back.PlacedData.Replace(" ", ""));
    }

    [Fact]
    public void PersonalBestGhostPlaysTheEarlierClimbWithItsItemAndPoseUntilTheRunEnds()
    {
        StartFromSign("SPEEDRUN", "ROLL", "START RUN");
        Character me = Character.localCharacter;
        Item item = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.Last();
        // A 30 degree tilt of the torso bone is set while recording; the second run's ghost must
        // show the same bone rotation.
        Quaternion bent = Quaternion.Euler(30f, 0f, 0f);
        ClimbRecord pb = ClimbToPeak(3f, () =>
        {
            me.data.currentItem = item;
            me.refs.animator.transform.Find("Armature/Hip/Mid/Torso").rotation = bent;
        });
        // Only a completed climb becomes the personal best that the next run's ghost plays.
        Assert.Equal(RunResult.Completed, pb.Result);

        // The same mode without ROLL starts the next run, and the earlier climb's ghost must start
        // playing in it.
        StartFromSign("SPEEDRUN", "START RUN");
        Assert.True(GameFixture.Until(() => Ghost.IsGhostRunning));
        GameObject ghost = Find("RankedPeak_Ghost");
        var path = ClimbDataCrusher.ReadClimbData(Convert.FromBase64String(pb.PointData));
        Vector3 start = ghost.transform.position;
        GameFixture.Frames(120);
        // After 120 frames the ghost must have moved more than 3 units and must lie within 2 units
        // of some recorded point, so it is following the path and not standing still.
        Assert.True(Vector3.Distance(start, ghost.transform.position) > 3f);
        Assert.True(path.Min(p => Vector3.Distance(p, ghost.transform.position)) < 2f);
        // The absolute dot product is used because q and -q describe the same rotation; above
        // 0.999 means the ghost's Torso matches the recorded pose.
        Assert.True(Mathf.Abs(Quaternion.Dot(bent, ghost.GetComponentsInChildren<Transform>(true).First(t => t.name == "Torso").rotation)) > 0.999f);
        Assert.NotNull(Find("RankedPeak_GhostItem"));

        // The material is fetched before the setting changes, so the opacity check reads the same
        // shared material the ghost keeps using.
        Material skin = ghost.GetComponentInChildren<Renderer>().sharedMaterial;
        Plugin.GhostOpacity.Value = 0.3f;
        Plugin.GhostItemsEnabled.Value = false;
        // Two frames are enough for both setting changes to reach the live ghost: the material's
        // _Opacity follows the value, and turning items off removes the held item object.
        GameFixture.Frames(2);
        Assert.Equal(0.3f, skin.GetFloat("_Opacity"), 3);
        Assert.Null(Find("RankedPeak_GhostItem"));
        // The settings are set to these values again before the run ends, so later cases still see
        // the ghost's item.
        Plugin.GhostOpacity.Value = 0.6f;
        Plugin.GhostItemsEnabled.Value = true;

        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        GameFixture.Frames(2);
        // The ghost object is destroyed once the run finishes, not only hidden: Find also returns
        // inactive objects.
        Assert.Null(Find("RankedPeak_Ghost"));
        GameFixture.Run("scene Title");
    }

    /// <summary>
    /// Another player's finished run with its recording, posted as that player's plug-in posts it, made by the
    /// plug-in's own encoders: 5 s straight up the slope, a rope in hand from 2 s, a SHORE split at 2 s,
    /// no motion track (as older recordings and server ghosts).
    /// </summary>
    internal static string PostRival(GameFixture game, string name, string steamId, long totalMs = 5000)
    {
        // Eleven points, y rising from 0.1 to 5.1 and z from -1.5 to 18.5 in steps of 0.5 and 2.
        var points = Enumerable.Range(0, 11).Select(i => new Vector3(0f, 0.1f + i * 0.5f, -1.5f + i * 2f)).ToList();
        using var raw = new MemoryStream();
        ClimbDataCrusher.WriteClimbData(raw, points);
        // Every point gets the same bar bytes, except byte 17, whose upper four bits become 1 from
        // point 4 on; the duel case reads status 1 back as 0.25 and one segment reached from these
        // bars.
        var bars = points.Select((_, i) => { var b = new byte[GhostStateTrack.BarCount]; b[0] = 200; b[3] = 64; b[17] = (byte)((i >= 4 ? 1 : 0) << 4); return b; }).ToList();
        // Two snapshots: an empty one at 0 ms, and one at 2000 ms with item 1 in hand and, set
        // below, in belt slot 0.
        var inventory = new List<InventorySnapshot> { new InventorySnapshot(), new InventorySnapshot { ElapsedMs = 2000, Hand = 1 } };
        inventory[1].Belt[0] = 1;
        // New ids on each call keep repeated posts from colliding on the server.
        string runId = Guid.NewGuid().ToString(), climbId = Guid.NewGuid().ToString();
        // Newtonsoft writes the anonymous object's property names unchanged, so the spelling here
        // is the JSON the server receives; the item track is NoItem for the first four points and
        // item 1 after.
        var body = new
        {
            id = runId, playerName = name, steamId, mode = "Speedrun", mapName = "Level_3", levelIndex = 3, seed = 4242, totalMs,
            result = "Completed", gameVersion = MapCatalog.GameVersion, mapSetHash = MapCatalog.MapSetHash, climbId,
            splits = new[] { new { SegmentName = "SHORE", ElapsedMs = 2000L } },
            climbPayload = new
            {
                id = climbId, levelId = "Level_3", playerName = name, duration = totalMs / 1000f, compressionVersion = 1, isSuccessful = true,
                pointData = Convert.ToBase64String(raw.ToArray()), stateData = GhostStateTrack.EncodeBars(bars),
                inventoryData = GhostStateTrack.EncodeInventory(inventory), itemData = GhostItemTrack.EncodeSamples(points.Select((_, i) => i >= 4 ? (ushort)1 : GhostItemTrack.NoItem).ToList()),
            },
        };
        using var http = new HttpClient();
        // Blocking on Result keeps the helper synchronous like the rest of the cases; a failed
        // post ends the case at the assert.
        var answer = http.PostAsync(game.BaseUrl + "/ranked/runs", new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        Assert.True(answer.IsSuccessStatusCode);
        return runId;
    }

    /// <summary>The texts shown under the named object of the plug-in's canvas.</summary>
    internal static string Texts(string root)
    {
        // Only texts active in the hierarchy count, so hidden panels don't match; the texts are
        // joined with " | " into one string for Contains checks.
        return string.Join(" | ", UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && Under(t.transform, root)).Select(t => t.text));
    }

    /// <summary>
    /// Walks up the parents until one has the name; reaching the root's null parent gives false.
    /// </summary>
    private static bool Under(Transform t, string name) => t != null && (t.name == name || Under(t.parent, name));

    [Fact]
    public void GhostDuelRunsAgainstTheRivalsGhostWithItsPanelAndEndsWithTheEloChange()
    {
        PostRival(_game, "Rival", "76561190000000077");
        // The duel sign needs no further click before the level loads.
        StartFromSign("RankedSign_GhostDuell");
        Assert.True(GameFixture.Until(() => Ghost.IsGhostRunning));
        Assert.True(Ghost.IsDuelActive);
        Assert.Equal("Rival", Ghost.CurrentGhostPlayerName);

        // The panel: clock, time left, status strip, segments and what the ghost carries.
        GameFixture.Frames(150);
        string panel = Texts("RankedPeak_GhostStatus");
        Assert.Contains("RIVAL (GHOST)", panel);
        // About 150 frames into the run the panel's clock shows two-something seconds.
        Assert.Contains("00:02.", panel);
        Assert.Contains("s left", panel);
        // The rival's SHORE split is at 2000 ms, so the ghost has reached one segment by now; its
        // hand holds item 1 from the snapshot at the same time.
        Assert.Equal(1, Ghost.GhostSegmentsReached);
        Assert.Equal(1, Ghost.CurrentInventory.Hand);
        Assert.Equal(0.25f, GhostStateTrack.StatusFrom(Ghost.CurrentBars, (CharacterAfflictions.STATUSTYPE)1), 2);

        // Past its last point the ghost has finished, and the panel counts how far behind the player is.
        GameFixture.Frames(200);
        Assert.True(Ghost.GhostFinished);
        Assert.Contains("+", Texts("RankedPeak_GhostStatus"));

        bool settled = false;
        // |= keeps the flag true once the event has named this run, even if later events carry
        // other ids.
        Action<string, string> onSettled = (id, _) => settled |= id == Timer.LastRunRecord?.Id.ToString();
        // Subscribed before the summit so the event cannot fire unseen; removed again below so the
        // static event holds no handler into later cases.
        RunUploadService.UploadSettled += onSettled;
        GameFixture.Run("summit");
        var store = _game.Server.Services.GetRequiredService<Stubs.Server.Store>();
        // The player never moved, so the rival's ghost finished first and the summary reports the
        // duel as lost.
        Assert.True(GameFixture.Until(() => Texts("RankedPeak_SummaryRoot").Contains("Duel lost")));
        // The Elo change stays on the window when the run's upload settles.
        Assert.True(GameFixture.Until(() => settled));
        RunUploadService.UploadSettled -= onSettled;
        GameFixture.Frames(3);
        Assert.Contains("Duel lost", Texts("RankedPeak_SummaryRoot"));
        Stubs.Server.Rating rating;
        // The first ratings entry that holds this player's Steam id is taken; GetValueOrDefault
        // gives null for the others, which First skips.
        lock (store.Lock) rating = store.Ratings.Values.Select(r => r.GetValueOrDefault(GameFixture.SteamId.ToString())).First(r => r != null);
        Assert.Contains($"-> {rating.Elo} ELO", Texts("RankedPeak_SummaryRoot"));
        Assert.True(GameFixture.Until(() => RatingService.Instance.CurrentRating?.Elo == rating.Elo));
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        // The title's count of games never goes above 3, so the expected text caps the number of
        // games the same way: 5 games show "(3/3)".
        Assert.Contains($"({Math.Min(rating.Games, 3)}/3)", GameFixture.Run("screen"));
    }

    /// <summary>Title, the RANKED header, MY RUNS, the row of that run (a click also pins it).</summary>
    internal static string OpenMyRun(Guid runId)
    {
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        GameFixture.Run("click RankedSign_Header");
        GameFixture.Frames(2);
        GameFixture.Run("click MY RUNS");
        GameFixture.Frames(2);
        // PREVIOUS is clicked up to five times, for as long as it answers "clicked", to reach the
        // newest page of runs.
        for (int i = 0; i < 5 && GameFixture.Run("click < PREVIOUS").StartsWith("clicked"); i++) GameFixture.Frames(2);
        int row = Plugin.StorageService.GetRecentRuns().FindIndex(r => r.Id == runId);
        // The row index must fall within the ten row buttons, RowButton0 to RowButton9, of the
        // newest page.
        Assert.InRange(row, 0, 9);
        Assert.StartsWith("clicked", GameFixture.Run("click RowButton" + row));
        GameFixture.Frames(2);
        // Returning the command lets a case click the same row again to unpin it.
        return "click RowButton" + row;
    }

    [Fact]
    public void ReplayOfALocalRunPlaysItsGhostWithTheReplayControlsAndExitsToTheMenu()
    {
        StartFromSign("SPEEDRUN", "ROLL", "START RUN");
        // A summit right after the start leaves a run with no recording, used below to check that
        // it offers no REPLAY.
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        Guid bare = Timer.LastRunRecord.Id;
        StartFromSign("SPEEDRUN", "START RUN");
        ClimbRecord climb = ClimbToPeak(3f);

        // A run too short for a recording offers no REPLAY.
        string row = OpenMyRun(bare);
        Assert.DoesNotContain("[REPLAY]", GameFixture.Run("screen"));
        // Clicking the same row a second time unpins it again before the next row is opened.
        GameFixture.Run(row);
        OpenMyRun(climb.RunId);
        Assert.StartsWith("clicked", GameFixture.Run("click REPLAY"));
        Assert.True(GameFixture.Until(() => ReplayService.Active && Ghost.IsGhostRunning));
        Assert.Contains("REPLAY · YOU", GameFixture.Run("screen"));
        // Starting a replay must not change the stored point data of the climb it plays.
        Assert.Equal(climb.PointData, Plugin.ClimbStorage.GetClimbs().Single(c => c.Id == climb.Id).PointData);

        GameFixture.Frames(30);
        long at = ReplayService.Instance.ElapsedMs;
        // 30 frames of playback put the replay clock between 300 and 700 ms.
        Assert.InRange(at, 300, 700);
        GameFixture.Run("click PAUSE");
        GameFixture.Frames(30);
        Assert.Equal(at, ReplayService.Instance.ElapsedMs);
        GameFixture.Run("click +10 S");
        GameFixture.Frames(2);
        // Skipping forward stops at the recording's end: from 500 ms on a recording of 6000 ms it
        // lands near 6000, with 100 ms allowed.
        Assert.True(ReplayService.Instance.ElapsedMs >= Math.Min(at + 10000, Ghost.RecordingLengthMs) - 100);
        GameFixture.Run("click -10 S");
        GameFixture.Frames(2);
        // Going back 10 s from wherever the skip landed stops at zero, never below.
        Assert.Equal(0, ReplayService.Instance.ElapsedMs);
        GameFixture.Run("click 2x");
        GameFixture.Run("click PLAY");
        GameFixture.Frames(30);
        // At double speed the same 30 frames reach 800 to 1200 ms, twice the first window.
        Assert.InRange(ReplayService.Instance.ElapsedMs, 800, 1200);
        GameFixture.Run("key DownArrow");
        GameFixture.Frames(2);
        // The arrow keys step the rate down to 1 and back up to 2.
        Assert.Equal(1f, ReplayService.Instance.PlaybackRate);
        GameFixture.Run("key UpArrow");
        GameFixture.Frames(2);
        Assert.Equal(2f, ReplayService.Instance.PlaybackRate);
        GameFixture.Run("click FOLLOWING");
        GameFixture.Frames(2);
        // The camera button names the mode it switches to, so its label toggles between FREE
        // CAMERA and FOLLOWING.
        Assert.Contains("[FREE CAMERA]", GameFixture.Run("screen"));
        GameFixture.Run("click FREE CAMERA");
        GameFixture.Frames(2);
        Assert.Contains("[FOLLOWING]", GameFixture.Run("screen"));

        GameFixture.Run("click EXIT");
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name == "Title" && !ReplayService.Active));
        GameFixture.Frames(5);
        Assert.Null(Find("RankedPeak_Ghost"));
        // After the exit the title menu is shown again with the SPEEDRUN sign.
        Assert.Contains("[SPEEDRUN]", GameFixture.Run("screen"));
        OpenMyRun(climb.RunId); // unpins the row the first click pinned
        // Pinning a run turns ComparisonManual on, so it is cleared for the cases that follow.
        Plugin.ComparisonManual.Value = false;
        GameFixture.Run("scene Title");
    }

    [Fact]
    public void GhostTrainingPausesRestartsFromTheChosenSecondAndCarriesOn()
    {
        // A rival 4000 ms long leaves room to pause at about 2 s and to still be racing after the
        // restart.
        PostRival(_game, "Coach", "76561190000000078", 4000);
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        GameFixture.Run("click RankedSign_Header");
        GameFixture.Frames(2);
        GameFixture.Run("click SPEEDRUN");
        Assert.True(GameFixture.Until(() => GameFixture.Run("screen").Contains("Coach")));
        var lines = GameFixture.Run("screen").Split('\n');
        // The screen dump shows the clickable label on the line above the rival's name, in square
        // brackets, which are trimmed off to give the click command.
        string row = lines[Array.FindIndex(lines, l => l.Contains("Coach")) - 1].Trim().Trim('[', ']');
        GameFixture.Run("click " + row);
        GameFixture.Frames(2);
        Assert.StartsWith("clicked", GameFixture.Run("click TRAIN VS. COACH"));
        // The training run loads the map the rival posted, Level_3, and waits for the first key
        // like any other run.
        Assert.True(GameFixture.Until(() => SceneManager.GetActiveScene().name == "Level_3" && Timer.State == TimerState.WaitingForInput));
        GameFixture.Run("key W");
        Assert.True(GameFixture.Until(() => Ghost.IsGhostRunning));
        Assert.Equal(GameMode.GhostTraining, Timer.CurrentMode);
        Character me = Character.localCharacter;
        Item item = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.First();
        var hunger = CharacterAfflictions.STATUSTYPE.Hunger;
        // About 30 frames in, the item and hunger 0.3 are set; the move and the later changes come
        // after second 1, so the restart below must keep the first and undo the rest.
        GameFixture.Frames(30);
        me.player.itemSlots[0].prefab = item;
        me.refs.afflictions.currentStatuses[(int)hunger] = 0.3f;
        GameFixture.Frames(45);
        GameFixture.Run("move 0 3 12");
        GameFixture.Frames(75);
        me.player.itemSlots[0].prefab = null;
        me.refs.afflictions.currentStatuses[(int)hunger] = 0.8f;
        Vector3 late = me.Center;
        // Looks up the hammered piton by name among live items, so after the restart it can check
        // that the piton is gone.
        Item Piton() => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).FirstOrDefault(i => i.name.StartsWith("ClimbingSpikeHammered"));
        // The spike component is taken from the first database item that has one.
        me.refs.items.currentClimbingSpikeComponent = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
            .Select(i => i.GetComponent<ClimbingSpikeComponent>()).First(s => s != null);
        me.refs.items.HammerClimbingSpike(new RaycastHit { point = new Vector3(0f, 4f, 12f), normal = Vector3.back });
        Assert.NotNull(Piton());

        // The pause freezes the run and shows both timelines.
        GameFixture.Run("key P");
        GameFixture.Frames(3);
        long paused = Timer.CurrentElapsedMs;
        GameFixture.Frames(30);
        // While paused, 30 frames pass without the run clock moving.
        Assert.Equal(paused, Timer.CurrentElapsedMs);
        string screen = GameFixture.Run("screen");
        Assert.Contains("TRAINING PAUSED · Coach", screen);
        Assert.Contains("GHOST 00:02.", screen);
        Assert.Contains("YOU 00:02.", screen);

        // Back to second 1 and restart from there.
        GameFixture.Run("click -10 S");
        // Back to zero and playing for 70 frames puts the preview at about second 1, which the
        // restart button then names.
        GameFixture.Run("click PLAY");
        GameFixture.Frames(70);
        GameFixture.Run("click PAUSE");
        GameFixture.Frames(2);
        Assert.StartsWith("clicked", GameFixture.Run("click RESTART AT 00:01.0"));
        Assert.True(GameFixture.Until(() => !ReplayService.Active && Timer.State == TimerState.Running));
        Assert.InRange(Timer.CurrentElapsedMs, 1000, 1300);
        // The player's own motion recording ends near the restart point, so what was recorded
        // after it is dropped.
        Assert.InRange(ClimbTrackingService.Instance.OwnMotionAt(long.MaxValue).Ms, 900u, 1300u);
        // Hunger and the item slot are back to what they were at second 1, while the player moved
        // more than 3 units away from the later position and the piton hammered later is removed.
        Assert.Equal(0.3f, me.refs.afflictions.currentStatuses[(int)hunger], 2);
        Assert.Equal(item, me.player.itemSlots[0].prefab);
        Assert.True(Vector3.Distance(late, me.Center) > 3f);
        Assert.True(GameFixture.Until(() => Piton() == null));
        // The ghost is rewound to about the same second as the run clock.
        Assert.InRange(Ghost.GhostElapsedMs, 900, 1400);

        // Resumed: the clock and the ghost go on from there.
        GameFixture.Frames(60);
        // 60 more frames add about a second to both clocks; the 4000 ms ghost has not finished
        // yet.
        Assert.InRange(Timer.CurrentElapsedMs, 2000, 2400);
        Assert.False(Ghost.GhostFinished);
        GameFixture.Run("summit");
        Assert.True(GameFixture.Until(() => Timer.State == TimerState.Finished));
        GameFixture.Run("scene Title");
    }

    [Fact]
    public void APinnedRunIsTheTimersComparisonWhileComparisonManualIsOn()
    {
        StartFromSign("SPEEDRUN", "ROLL", "START RUN");
        // A slower and then a faster climb, so the pinned slow run differs from the time the timer
        // would otherwise compare against.
        ClimbRecord slow = ClimbToPeak(3f);
        StartFromSign("SPEEDRUN", "START RUN");
        ClimbToPeak(1.5f);
        RunRecord pinned = Plugin.StorageService.GetRecentRuns().Single(r => r.Id == slow.RunId);
        // Formatted as the timer prints it, minutes:seconds.milliseconds.
        string slowTime = TimeSpan.FromMilliseconds(pinned.TotalMs).ToString(@"mm\:ss\.fff");

        OpenMyRun(slow.RunId);
        // Opening the run pins it, which turns ComparisonManual on.
        Assert.True(Plugin.ComparisonManual.Value);
        Assert.Contains("COMPARISON", GameFixture.Run("screen"));
        StartFromSign("SPEEDRUN", "START RUN");
        GameFixture.Frames(3);
        // The screen dump puts the compare label and the pinned run's time next to each other with
        // nothing between them.
        Assert.Contains("Compare (chosen)" + slowTime, GameFixture.Run("screen"));

        Plugin.ComparisonManual.Value = false;
        StartFromSign("SPEEDRUN", "START RUN");
        GameFixture.Frames(3);
        // With the setting off, the pinned run's time no longer appears, even though the run is
        // still pinned.
        Assert.DoesNotContain(slowTime, GameFixture.Run("screen"));
        // Clicking the pinned row again unpins it, and ComparisonManual is cleared once more for
        // later cases.
        OpenMyRun(slow.RunId); // unpins
        Plugin.ComparisonManual.Value = false;
        GameFixture.Run("scene Title");
    }
}
