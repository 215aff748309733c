/*
 * Drives the mod's settings, help and notice windows through the fixture's text commands ("scene",
 * "click", "key", "screen", "set") and checks both what the screen shows and what the BepInEx .cfg
 * then holds. Each test opens the Title scene first, acts, and in a finally block restores the
 * config entries it touched and closes every window, because all tests in the "game" collection
 * share one game instance and one config file. Expected labels come from Loc.T, so the checks
 * follow whichever language is active.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Ui;
using RankedPeak.Ui.Native;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RankedPeak.Tests;

[Collection("game")]
public class WindowTests
{
    /// <summary>
    /// The order matters: the tab clicked as "Category" plus index i must show the heading of the
    /// i-th key here.
    /// </summary>
    private static readonly string[] SettingsTabs =
        { "keys", "timer", "chat", "ghost", "run", "replay", "diagnostics" };

    /// <summary>
    /// Fifteen keys for Category0 to Category14; the help test relies on credits being last and on
    /// no Category15 existing.
    /// </summary>
    private static readonly string[] HelpTabs =
    {
        "overview", "dailyCup", "ghostDuel", "speedrun", "liveRace", "timing", "elo", "ghosts",
        "leaderboards", "fairness", "allowlist", "blockedItems", "builtWithAi", "trouble", "credits"
    };

    private readonly GameFixture _game;

    public WindowTests(GameFixture game) => _game = game;

    /// <summary>
    /// FindAnyObjectByType returns null when no settings window is in the scene, and reading isOpen
    /// on that null throws, so this is only used after the Title scene is loaded.
    /// </summary>
    private static bool SettingsOpen => UnityEngine.Object.FindAnyObjectByType<RankedSettingsModal>().isOpen;

    /// <summary>
    /// Read from disk on every use, so each check sees what the config last saved rather than a
    /// copy taken earlier.
    /// </summary>
    private string Cfg => File.ReadAllText(Path.Combine(_game.GameDir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"));

    /// <summary>A line of the screen that reads exactly this text (a heading, not a [button]).</summary>
    private static bool Shows(string text)
        => Regex.IsMatch(GameFixture.Run("screen"), "^ *" + Regex.Escape(text) + "$", RegexOptions.Multiline);

    /// <summary>
    /// The fixture answers "no active ..." when nothing can take the command, as the help test's
    /// Category15 click shows; two frames then let the window react before the next check.
    /// </summary>
    private static void Do(string command)
    {
        Assert.DoesNotContain("no active", GameFixture.Run(command));
        GameFixture.Frames(2);
    }

    /// <summary>
    /// Loading Title first guarantees the settings sign exists, whatever scene the previous test
    /// left behind.
    /// </summary>
    private static void OpenSettingsAt(int tab)
    {
        GameFixture.Run("scene Title");
        GameFixture.Frames(3);
        Do("click RankedSign_Settings");
        Assert.True(SettingsOpen);
        Do("click Category" + tab);
    }

    /// <summary>
    /// Help is closed before settings because it can sit on top of the settings window; nothing is
    /// asserted here, so it can still run after a failed test.
    /// </summary>
    private static void CloseAll()
    {
        RankedHelpModal.CloseWindow();
        RankedSettingsModal.CloseWindow();
        GameFixture.Frames(2);
    }

    [Fact]
    public void SettingsSignAndKeyOpenEveryTabEscapeCloses()
    {
        try
        {
            OpenSettingsAt(0);
            for (int i = 0; i < SettingsTabs.Length; i++)
            {
                Do("click Category" + i);
                Assert.True(Shows(Loc.T("settings.cat." + SettingsTabs[i])), SettingsTabs[i]);
            }
            Do("key Escape");
            Assert.False(SettingsOpen);

            // The bound settings key toggles the window: the first press opens it and the second
            // closes it, after which ModalGuard must report no window open at all.
            Do("key " + Plugin.SettingsMenuKey.Value);
            Assert.True(SettingsOpen);
            Do("key " + Plugin.SettingsMenuKey.Value);
            Assert.False(SettingsOpen);
            Assert.False(ModalGuard.AnyOpen);
        }
        finally { CloseAll(); }
    }

    [Fact]
    public void RebindingAKeyWritesTheCfgEscapeCancelsDeleteUnbinds()
    {
        try
        {
            OpenSettingsAt(0);
            Do("click Key_Reset");
            // Clicking the reset binding puts ModalGuard into key capture, so the next key pressed
            // becomes the binding and is saved at once.
            Assert.True(ModalGuard.CapturingKey);
            Do("key K");
            Assert.Equal(KeyCode.K, Plugin.RunResetKey.Value);
            Assert.Contains("RunResetKey = K", Cfg);

            Do("click Key_Reset");
            // Escape during capture only cancels it: the binding stays K and the settings window
            // stays open instead of closing as Escape did earlier.
            Do("key Escape");
            Assert.Equal(KeyCode.K, Plugin.RunResetKey.Value);
            Assert.True(SettingsOpen);
            Assert.False(ModalGuard.CapturingKey);

            Do("click Key_Reset");
            // Delete clears the binding to None, and the button then reads the localized not-bound
            // label in brackets.
            Do("key Delete");
            Assert.Equal(KeyCode.None, Plugin.RunResetKey.Value);
            Assert.Contains("RunResetKey = None", Cfg);
            Assert.Contains("[" + Loc.T("common.notBound") + "]", GameFixture.Run("screen"));
        }
        finally
        {
            Plugin.RunResetKey.Value = KeyCode.None;
            CloseAll();
        }
    }

    [Fact]
    public void EachToggleAndChoiceIsWrittenToTheCfg()
    {
        // tab, the button pressed, the entry it sets, the line the .cfg then holds
        var rows = new (int tab, string button, ConfigEntryBase entry, string line)[]
        {
            (1, "Opt_Display1", Plugin.UseNativeTimer, "UseNativeTimer = false"),
            (1, "Off_Summary", Plugin.ShowRunSummary, "ShowRunSummary = false"),
            (1, "Off_RaceHud", Plugin.RaceHudEnabled, "RaceHudEnabled = false"),
            (1, "Opt_SummaryState1", Plugin.SummaryMinimized, "SummaryMinimized = true"),
            (2, "Off_Chat", Plugin.ChatEnabled, "Enabled = false"),
            (2, "Opt_ChatScope1", Plugin.ChatOutsideRace, "ShowOutsideRace = true"),
            (2, "On_VoiceReverb", Plugin.VoiceReverb, "VoiceReverb = true"),
            (3, "Off_GhostPb", Plugin.GhostEnabled, "GhostEnabled = false"),
            (3, "Opt_GhostOpacity0", Plugin.GhostOpacity, "GhostOpacity = 0.2"),
            (3, "Opt_GhostItemOpacity4", Plugin.GhostItemOpacity, "GhostItemOpacity = 1"),
            (3, "Opt_LiveGhostCount0", Plugin.LiveGhostCount, "LiveGhostCount = 0"),
            (3, "Off_GhostItems", Plugin.GhostItemsEnabled, "GhostItemsEnabled = false"),
            (3, "Off_GhostPanel", Plugin.GhostPanelEnabled, "GhostPanelEnabled = false"),
            (4, "Opt_Vanilla1", Plugin.TrackVanillaRuns, "TrackVanillaRuns = true"),
            (4, "Opt_Comparison1", Plugin.ComparisonManual, "ComparisonManual = true"),
            (5, "Opt_ReplayStep2", Plugin.ReplaySeekSeconds, "SeekSeconds = 30"),
            (5, "Opt_ReplayKeepDnf3", Plugin.ReplayKeepDnf, "KeepDnfRecordings = 25"),
            (6, "Opt_LogLevel3", Plugin.LogLevel, "LogLevel = Debug"),
            (6, "On_SpawnLog", Plugin.DebugSpawnLogging, "SpawnLogging = true"),
        };
        // The boxed values are stored before anything is clicked, so the finally block can put
        // back entries of any type without knowing it.
        var saved = rows.Select(r => r.entry.BoxedValue).ToArray();
        try
        {
            OpenSettingsAt(0);
            foreach (var (tab, button, _, line) in rows)
            {
                Do("click Category" + tab);
                Do("click " + button);
                // Carriage returns are stripped and the line is wrapped in line breaks so only a
                // whole line matches on either line ending; "GhostOpacity = 0.2" would otherwise
                // also match "GhostOpacity = 0.25".
                Assert.Contains("\n" + line + "\n", Cfg.Replace("\r", ""));
            }
        }
        finally
        {
            // Runs even after a failed click, leaving the shared config as it was before the test.
            for (int i = 0; i < rows.Length; i++) rows[i].entry.BoxedValue = saved[i];
            CloseAll();
        }
    }

    [Fact]
    public void MoveModeFollowsTheMouseAClickDropsEscapeRestores()
    {
        float x = Plugin.OverlayPositionX.Value, y = Plugin.OverlayPositionY.Value;
        try
        {
            OpenSettingsAt(1);
            // Entering move mode closes the settings window so the overlay can follow the pointer.
            Do("click BtnMove");
            Assert.False(SettingsOpen);
            Input.HostMouseAt(500f, 780f);
            GameFixture.Frames(2);
            // The pointer at (500, 780) puts the overlay at (500, 300), so the overlay's Y axis
            // runs opposite to the host mouse's.
            Assert.Equal((500f, 300f), (Plugin.OverlayPositionX.Value, Plugin.OverlayPositionY.Value));
            Do("key Escape");
            // Escape puts back the position held before move mode and reopens the settings window.
            Assert.Equal((x, y), (Plugin.OverlayPositionX.Value, Plugin.OverlayPositionY.Value));
            Assert.True(SettingsOpen);

            Do("click BtnMove");
            // A pointer far outside the screen, at (2500, -50), checks the clamping: a left click
            // then drops the overlay at X 1860 and Y 1040.
            Input.HostMouseAt(2500f, -50f);
            GameFixture.Frames(2);
            Input.HostMouse(0);
            GameFixture.Frames(2);
            Assert.True(SettingsOpen);
            // The drop must not turn off saving on set, or the .cfg read next would still hold the
            // old position.
            Assert.True(Plugin.ConfigFile.SaveOnConfigSet);
            Assert.Contains("\nPositionX = 1860\n", Cfg.Replace("\r", ""));
            Assert.Contains("\nPositionY = 1040\n", Cfg.Replace("\r", ""));
            Assert.True(Shows("X 1860  /  Y 1040"));
        }
        finally
        {
            // The pointer goes back to the origin so later tests do not start with it far off the
            // screen.
            Input.HostMouseAt(0f, 0f);
            Plugin.OverlayPositionX.Value = x;
            Plugin.OverlayPositionY.Value = y;
            CloseAll();
        }
    }

    [Fact]
    public void HelpInTheSettingsTitleBarHasFifteenTabsCreditsLast()
    {
        try
        {
            OpenSettingsAt(0);
            // Only log text written after this point is scanned below, so messages from earlier
            // tests cannot fail this one.
            int logStart = GameFixture.Log.Length;
            // The Help button is found by its localized label, so the click works in any language.
            Do("click " + Loc.T("settings.btn.help"));
            Assert.True(RankedHelpModal.IsAnyOpen);
            for (int i = 0; i < HelpTabs.Length; i++)
            {
                Do("click Category" + i);
                Assert.True(Shows(Loc.T("help.cat." + HelpTabs[i])), HelpTabs[i]);
            }
            Assert.Contains(Loc.T("help.credits.intro"), GameFixture.Run("screen"));
            // The exact answer proves that no sixteenth help tab exists.
            Assert.Equal("no active button Category15", GameFixture.Run("click Category15"));
            string log = GameFixture.Log.ToString(logStart, GameFixture.Log.Length - logStart);
            // Neither a "[Loc]" message nor the German could-not-be-built message may appear while
            // the fifteen pages are shown.
            Assert.DoesNotContain("[Loc]", log);
            Assert.DoesNotContain("konnte nicht gebaut werden", log);

            // Escape closes only the help window; the settings window under it stays open.
            Do("key Escape");
            Assert.False(RankedHelpModal.IsAnyOpen);
            Assert.True(SettingsOpen);
        }
        finally { CloseAll(); }
    }

    [Fact]
    public void GateRefusingASwappedMapSlotShowsTheNotice()
    {
        var baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
        int slot = MapCatalog.SlotOf(MapCatalog.CurrentLevelIndex);
        string original = baker.ScenePaths[slot];
        // Private static cache of scene names, reached by reflection so the test can clear it.
        var catalog = typeof(MapCatalog).GetField("_sceneNames", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            // A map mod swaps today's slot before the catalog is read.
            baker.ScenePaths[slot] = $"Assets/8_SCENES/Generated/Level_{(slot + 1) % baker.ScenePaths.Length}.unity";
            // Clearing the cache makes the catalog read the swapped path on its next use instead
            // of keeping the names it already has.
            catalog.SetValue(null, null);
            GameFixture.Run("scene Title");
            GameFixture.Frames(3);
            Do("click RankedSign_DailyCup");
            Assert.True(RankedNoticeModal.IsOpen);
            // The gate refuses the Daily Cup: a notice opens, no ranked run is set and the game
            // stays on the Title scene.
            Assert.False(RankedRunGate.IsRankedRun);
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
            string screen = GameFixture.Run("screen");
            Assert.Contains(Loc.T("gate.mapAltered.title"), screen);
            // The notice names both the level the slot holds and the level the game bakes for it.
            Assert.Contains($"holds Level_{(slot + 1) % baker.ScenePaths.Length}, but the game bakes Level_{slot}", screen);
            Do("click " + Loc.T("common.understood"));
            Assert.False(RankedNoticeModal.IsOpen);
        }
        finally
        {
            baker.ScenePaths[slot] = original;
            // The cache is cleared again after the path is restored, so the check after the
            // finally block sees the real paths.
            catalog.SetValue(null, null);
        }
        Assert.True(MapCatalog.IsSlotAuthentic(MapCatalog.CurrentLevelIndex));
    }

    [Fact]
    public void SwitchingTheGameLanguageRelabelsSignsAndWindows()
    {
        try
        {
            OpenSettingsAt(2);
            // Waits for a rating so that the rating-dependent label is on screen and can be seen
            // switching from PLACEMENT to PLATZIERUNG.
            Assert.True(GameFixture.Until(() => RatingService.Instance?.CurrentRating != null));
            Do("click Button_Settings");
            // The language is picked in the game's own settings; the mod's Loc.Current must follow
            // it.
            Do("click German");
            Assert.Equal(ModLanguage.German, Loc.Current);
            string screen = GameFixture.Run("screen");
            Assert.Contains("[EINSTELLUNGEN]", screen);
            Assert.Contains("PLATZIERUNG", screen);
            Assert.DoesNotContain("PLACEMENT", screen);
            Assert.True(SettingsOpen);
            // The open settings window is relabelled in place: its title and the chat tab heading
            // turn German without reopening it.
            Assert.True(Shows("Einstellungen - alle Aenderungen wirken sofort"));
            Assert.True(Shows("LIVE-CHAT"));
            Do("click HILFE");
            Assert.True(Shows("UEBERBLICK"));
        }
        finally
        {
            // Switching back goes through the game's LocalizedText, and the check after the
            // finally block confirms Loc followed it to English.
            LocalizedText.SetLanguage(LocalizedText.Language.English);
            CloseAll();
        }
        Assert.Equal(ModLanguage.English, Loc.Current);
    }
}
