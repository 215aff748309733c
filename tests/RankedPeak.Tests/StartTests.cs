/*
 * Checks that the plugin started fully in the game run by the shared fixture. Its instance is
 * loaded, and the log holds both start-up lines but not the patch-failure line. No sentinel anchor
 * is missing and the race timer exists. Its own Harmony patches cover RunManager.StartRun and
 * EndScreen.Initialize. The saved .cfg lists every section and the fixture's server base URL.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using RankedPeak.Patches;
using RankedPeak.Timer;
using UnityEngine;
using Xunit;

namespace RankedPeak.Tests;

[Collection("game")]
public class StartTests
{
    private readonly GameFixture _game;

    public StartTests(GameFixture game) => _game = game;

    [Fact]
    public void PluginStartsWithItsServicesConfigAndPatches()
    {
        Assert.NotNull(Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
        string log = GameFixture.Log.ToString();
        Assert.Contains("Services initialisiert", log);
        Assert.Contains("Harmony-Patches angewendet", log);
        Assert.DoesNotContain("Harmony-Patching fehlgeschlagen", log);
        Assert.Empty(SentinelPatches.MissingAnchors);
        Assert.NotNull(RaceTimer.Instance);

        // Only methods whose patch owners include this plugin's GUID are kept, so another plugin
        // patching the same methods cannot satisfy the checks below.
        var owned = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)).ToList();
        Assert.Contains(owned, m => m.DeclaringType == typeof(RunManager) && m.Name == "StartRun");
        Assert.Contains(owned, m => m.DeclaringType == typeof(EndScreen) && m.Name == "Initialize");

        string cfg = File.ReadAllText(Path.Combine(_game.GameDir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"));
        foreach (var section in new[] { "Overlay", "Controls", "Ranked", "Debug", "Chat", "Replay", "Server" })
            Assert.Contains($"[{section}]", cfg);
        Assert.Contains("ApiBaseUrl = " + _game.BaseUrl, cfg);
    }
}
