/*
 * Boots the mod under BepInEx: it binds every configuration entry to a static property, builds the
 * race timer, the run and climb storage and the scene-persistent service and UI components,
 * applies the Harmony patches, and reacts to each scene load. Awake runs these steps in a fixed
 * order (logger, config, localization, services, patches, scene hook), so each later step can rely
 * on the static state set up by the earlier ones. The timer and the two storage objects are
 * shared: they are handed to the components that need them, and the storage objects are also
 * exposed as statics. On each scene load the timer state and a "Level_" scene-name prefix decide
 * whether seeds are reset, an unfinished run is aborted or online data is refreshed, and OnDestroy
 * removes the scene hook and this plugin's patches.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Patches;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Ui;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak;

/// <summary>
/// PEAK RANKED - BepInEx Glue-Code.
/// Bootstrap, Config, Harmony, SceneManager und der Aufbau der Services.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID is also the Harmony instance id in ApplyHarmonyPatches, so UnpatchSelf in OnDestroy
    /// removes only the patches registered under this id.
    /// </summary>
    public const string PluginGuid = "com.rankedpeak.mod";
    public const string PluginName = "PEAK RANKED";
    public const string PluginVersion = "1.5.0";
    /// <summary>
    /// DisplayVersion depends on this label: left empty, the version reads "1.5.0"; set to "dev",
    /// it reads "1.5.0 dev".
    /// </summary>
    public const string VersionLabel = ""; // optionaler Zusatz, z.B. "dev"

    /// Anzeige-Version mit Kennzeichnung - fuer Logs und den Startbanner.
    public static string DisplayVersion =>
        string.IsNullOrEmpty(VersionLabel) ? PluginVersion : $"{PluginVersion} {VersionLabel}";

    /// <summary>
    /// Assigned first thing in Awake. Like every "null!" property below, it reads as null if
    /// touched before Awake, because the initializer only silences the nullability warning.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// These entries get their values in InitializeConfig, and only Plugin can set them. Other
    /// components read the live ConfigEntry objects, so a change made in the settings window or the
    /// file reaches them through .Value without rebinding.
    /// </summary>
    internal static ConfigEntry<KeyCode> OverlayToggleKey { get; private set; } = null!;
    internal static ConfigEntry<float> OverlayPositionX { get; private set; } = null!;
    internal static ConfigEntry<float> OverlayPositionY { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> RunResetKey { get; private set; } = null!;
    internal static ConfigEntry<GameMode> SelectedMode { get; private set; } = null!;
    internal static ConfigEntry<bool> DebugSpawnLogging { get; private set; } = null!;
    internal static ConfigEntry<RankedLogLevel> LogLevel { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> RaceMenuKey { get; private set; } = null!;
    internal static ConfigEntry<bool> GhostEnabled { get; private set; } = null!;
    internal static ConfigEntry<float> GhostOpacity { get; private set; } = null!;
    internal static ConfigEntry<float> GhostItemOpacity { get; private set; } = null!;
    internal static ConfigEntry<bool> VoiceReverb { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplayPlayPauseKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplaySeekBackKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplaySeekForwardKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplaySlowerKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplayFasterKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ReplayDockKey { get; private set; } = null!;
    internal static ConfigEntry<float> ReplaySeekSeconds { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> TrainingPauseKey { get; private set; } = null!;
    internal static ConfigEntry<int> ReplayKeepDnf { get; private set; } = null!;
    /// Lokale Lauf-Ablage. In Plugin.Awake zugewiesen.
    internal static ClimbStorageService? ClimbStorage { get; private set; }
    internal static ConfigEntry<bool> GhostItemsEnabled { get; private set; } = null!;
    /// <summary>
    /// Bound with the range 0 to 8; BepInEx keeps the stored value inside that range.
    /// </summary>
    internal static ConfigEntry<int> LiveGhostCount { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> SpectateKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ClockToggleKey { get; private set; } = null!;
    internal static ConfigEntry<bool> RaceHudEnabled { get; private set; } = null!;
    internal static ConfigEntry<float> RaceHudX { get; private set; } = null!;
    internal static ConfigEntry<float> RaceHudY { get; private set; } = null!;
    internal static ConfigEntry<bool> ComparisonManual { get; private set; } = null!;
    internal static ConfigEntry<bool> GhostPanelEnabled { get; private set; } = null!;
    internal static ConfigEntry<float> GhostPanelX { get; private set; } = null!;
    internal static ConfigEntry<float> GhostPanelY { get; private set; } = null!;
    /// natives Timer-Panel statt IMGUI-Overlay.
    internal static ConfigEntry<bool> UseNativeTimer { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowRunSummary { get; private set; } = null!;
    internal static ConfigEntry<bool> TrackVanillaRuns { get; private set; } = null!;
    internal static ConfigEntry<bool> SummaryMinimized { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> SettingsMenuKey { get; private set; } = null!;
    internal static ConfigEntry<bool> ChatEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> ChatOutsideRace { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ChatFocusKey { get; private set; } = null!;
    internal static ConfigEntry<KeyCode> ChatToggleKey { get; private set; } = null!;
    internal static ConfigEntry<float> ChatX { get; private set; } = null!;
    internal static ConfigEntry<float> ChatY { get; private set; } = null!;
    internal static ConfigEntry<float> ChatFadeSeconds { get; private set; } = null!;
    /// <summary>
    /// Holds the plugin's own BepInEx ConfigFile, so code outside this class can reach the same
    /// file whose entries are bound here.
    /// </summary>
    internal static ConfigFile ConfigFile { get; private set; } = null!;
    /// <summary>
    /// The same instance is kept in the private _storageService field, which is passed directly to
    /// the timer and the UI panels, and in this static for code that has no constructor reference.
    /// </summary>
    internal static RunStorageService StorageService { get; private set; } = null!;

    /// <summary>
    /// Created before the try in ApplyHarmonyPatches, so it is non-null even when patching fails.
    /// OnSceneLoaded depends on that when it passes it to ApplyConsoleGuards.
    /// </summary>
    private Harmony _harmony = null!;
    private RunStorageService _storageService = null!;
    private RaceTimer _raceTimer = null!;
    private ClimbStorageService _climbStorageService = null!;
    /// <summary>
    /// A plain object, not a component, so no GameObject holds it. It is kept here so that
    /// OnSceneLoaded can reset its cache when a new level loads.
    /// </summary>
    private SeedService _seedService = null!;

    private void Awake()
    {
        // Assigned before anything else, so that log output from the config, localization and
        // service steps has a logger to go to.
        Log = Logger;
        Log.LogInfo($"{PluginName} {DisplayVersion} geladen. API: https://ranked-api.example");

        // Config is bound before the services are built, so any component created in
        // InitializeServices finds the static entries already assigned instead of null.
        InitializeConfig();
        Loc.Initialize();
        InitializeServices();
        // Patches are applied after the services exist, so a patched game method that calls into a
        // service or reads its static instance finds it in place.
        ApplyHarmonyPatches();
        // Subscribed last, so a scene load raised during setup cannot reach OnSceneLoaded while
        // _raceTimer or _harmony are still unassigned.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void InitializeConfig()
    {
        // Captures the same ConfigFile that the Bind calls below write into.
        ConfigFile = Config;

        OverlayToggleKey = Config.Bind("Overlay", "ToggleKey", KeyCode.F8,
            "Hotkey zum Ein-/Ausblenden des Timer-Overlays.");
        OverlayPositionX = Config.Bind("Overlay", "PositionX", 10f,
            "Overlay X-Position in Pixeln (von links).");
        OverlayPositionY = Config.Bind("Overlay", "PositionY", 10f,
            "Overlay Y-Position in Pixeln (von oben).");
        // The overlay and the native panel are both always built in InitializeServices; this entry
        // only says which of them is meant to be shown.
        UseNativeTimer = Config.Bind("Overlay", "UseNativeTimer", true, "true = natives uGUI-Timer-Panel (E4.3) statt IMGUI-Overlay. Position (PositionX/Y) und Toggle (F8) gelten fuer beide.");
        RunResetKey = Config.Bind("Controls", "RunResetKey", KeyCode.None,
            "Soft-Reset-Hotkey (E1.5): verwirft den laufenden Run und armiert den Timer neu " +
            "(State -> Armed). KeyCode.None = deaktiviert. Kein hartes Level-Reload - das waere " +
            "ein Spiel-Logik-Eingriff und bleibt bewusst aussen vor.");
        SelectedMode = Config.Bind("Ranked", "GameMode", GameMode.StaticDaily,
            "Modus des naechsten Runs. Setzen die Schilder im Hauptmenue - der Wert hier dient nur als Ausgangswert und zur Diagnose.");
        DebugSpawnLogging = Config.Bind("Debug", "SpawnLogging", false,
            "true = loggt jeden Spawn-Vorgang (Spawner, Position, Items) ins BepInEx-Log. " +
            "Fuer die Seed-Verifikation (docs/seed-spike.md §8): zwei Runs mit gleichem Seed " +
            "muessen identische Logs liefern. Eigener Schalter, unabhaengig von LogLevel.");
        LogLevel = Config.Bind("Debug", "LogLevel", RankedLogLevel.Info,
            "Schwellenwert fuer alle Log-Zeilen des Mods (RankedLog): Error = nur Fehler, " +
            "Warning = zusaetzlich Warnungen, Info = zusaetzlich normale Ablaufmeldungen " +
            "(Vorgabe), Debug = zusaetzlich ausfuehrliche Diagnosemeldungen. Wirkt sofort, kein " +
            "Neustart noetig. Der Start-Banner und das SpawnLogging-Protokoll haengen bewusst " +
            "nicht an dieser Stufe.");
        RaceMenuKey = Config.Bind("Controls", "RaceMenuKey", KeyCode.F6,
            "Hotkey fuer das Race-Menue (Code, Teilnehmer, Verlassen) - auch im Flughafen und waehrend eines Rennens. KeyCode.None = deaktiviert.");
        SettingsMenuKey = Config.Bind("Controls", "SettingsMenuKey", KeyCode.F7,
            "Hotkey fuer das Einstellungsfenster (RankedSettingsModal) - im Hauptmenue wie auf dem Berg. Alle Werte dieser Datei lassen sich dort im Spiel setzen; das Fenster ist die eigentliche Bedienung, diese Datei nur ihr Speicherort. KeyCode.None = deaktiviert (dann bleibt das Schild EINSTELLUNGEN im Hauptmenue der einzige Weg).");
        GhostEnabled = Config.Bind("Ranked", "GhostEnabled", true,
            "true = waehrend eines Runs laeuft der eigene PB-Ghost mit (E5.5): ein durchsichtiger, nicht-kollidierender Marker auf dem Pfad des schnellsten eigenen Completed-Climbs (gleiche Map + Modus, lokale climbs.json).");
        // The AcceptableValueRange restricts this value to 0.1–1, so a hand-edited 0 in the file
        // does not make the ghost fully invisible, even though the description mentions 0.
        GhostOpacity = Config.Bind("Ranked", "GhostOpacity", 0.6f, new ConfigDescription(
            "Deckkraft des Ghosts: 0 = unsichtbar, 1 = undurchsichtig. Wirkt sofort, auch waehrend ein Ghost laeuft. Das Einstellungsfenster bietet fuenf Stufen an (0.2 / 0.4 / 0.6 / 0.8 / 1.0); hier ist jeder Wert dazwischen erlaubt.",
            new AcceptableValueRange<float>(0.1f, 1f)));
        GhostItemOpacity = Config.Bind("Ranked", "GhostItemOpacity", 0.6f, new ConfigDescription(
            "Deckkraft der Items der Live-Ghosts: was sie in der Hand halten, ihre Ballons und " +
            "was sie gesetzt haben (Seile, Ketten, Anker, Haken, Ranken). Getrennt von der " +
            "Figur einstellbar - ein Seil, das man kaum sieht, ist im Weg, eine Figur, die man " +
            "kaum sieht, nicht. Wirkt sofort.",
            new AcceptableValueRange<float>(0.1f, 1f)));
        SpectateKey = Config.Bind("Controls", "SpectateKey", KeyCode.F8,
            "Nach dem eigenen Zieleinlauf in einem Live Race: als Geist auf der Insel bleiben und den anderen zusehen, statt in den Flughafen zu gehen. Dieselbe Taste beendet das Zuschauen wieder (Escape ebenfalls). KeyCode.None = deaktiviert.");
        ClockToggleKey = Config.Bind("Controls", "ClockToggleKey", KeyCode.C,
            "Nach dem eigenen Zieleinlauf im Live Race, waehrend man jemandem zusieht: schaltet die grosse Uhr im Timer-Panel zwischen der eigenen, eingefrorenen Zielzeit und der laufenden Zeit des Beobachteten um. KeyCode.None = deaktiviert (dann bleibt die eigene Zeit stehen).");
        // The 0–8 range caps how many live opponents are drawn at once. As the description says,
        // this can only narrow what the host allows, never widen it.
        LiveGhostCount = Config.Bind("Ranked", "LiveGhostCount", 4, new ConfigDescription(
            "Wie viele Mitstreiter im Live-Race gleichzeitig als Figur erscheinen. 0 = keine. Nur " +
            "eine Anzeigeeinstellung: der Host entscheidet, OB es ueberhaupt Figuren gibt (dann " +
            "verwirft schon der Server Position und Animation) - dieser Wert kann das nur weiter " +
            "einschraenken, nie aufheben. Gezeichnet werden immer die naechsten in Reichweite.",
            new AcceptableValueRange<int>(0, 8)));
        GhostItemsEnabled = Config.Bind("Ranked", "GhostItemsEnabled", true,
            "true = der Ghost haelt das Item in der Hand, das der Laeufer an dieser Stelle " +
            "hielt. Aus, wenn das im Rennen zu viel Bewegung im Bild ist - die Aufzeichnung " +
            "laeuft unabhaengig davon weiter und das Ghost-Panel zeigt das Inventar ohnehin.");
        ComparisonManual = Config.Bind("Ranked", "ComparisonManual", false,
            "false = der Vergleich im Timer ist automatisch der schnellste eigene Lauf auf derselben " +
            "Karte und Strecke. true = es gilt der Lauf, den du in der Rangliste unter MEINE LAEUFE " +
            "festgenagelt hast; ohne Wahl greift wieder die Automatik.");
        RaceHudEnabled = Config.Bind("Overlay", "RaceHudEnabled", true,
            "true = waehrend eines Rennens zeigt die Renn-Anzeige den Zwischenstand: Platz, Name, " +
            "Fortschritt, Leisten und Items je Teilnehmer.");
        RaceHudX = Config.Bind("Overlay", "RaceHudPositionX", 1510f,
            "X-Position der Renn-Anzeige in Canvas-Einheiten, von links. Bequemer ueber das " +
            "Einstellungsfenster zu setzen: dort haengt sich die Anzeige an die Maus.");
        RaceHudY = Config.Bind("Overlay", "RaceHudPositionY", 20f,
            "Y-Position der Renn-Anzeige in Canvas-Einheiten, von oben.");
        GhostPanelEnabled = Config.Bind("Ranked", "GhostPanelEnabled", true,
            "true = waehrend eines Laufs gegen einen fremden Ghost zeigt ein kleines Panel dessen " +
            "Uhr, Ausdauer, Statuswerte und Inventar (E5.7).");
        GhostPanelX = Config.Bind("Ranked", "GhostPanelPositionX", 10f,
            "X-Position des Ghost-Panels in Canvas-Einheiten, von links. Bequemer ueber das " +
            "Einstellungsfenster zu setzen: dort haengt sich das Panel an die Maus.");
        GhostPanelY = Config.Bind("Ranked", "GhostPanelPositionY", 260f,
            "Y-Position des Ghost-Panels in Canvas-Einheiten, von oben.");
        SummaryMinimized = Config.Bind("Overlay", "SummaryMinimized", false,
            "true = der Ergebnis-Screen erscheint zusammengeklappt als schmale Leiste am unteren " +
            "Bildrand und gibt den Pfadfinderbericht des Spiels frei. Der Knopf in der Titelleiste " +
            "des Fensters schreibt diesen Wert - wer einmal zuklappt, bekommt es beim naechsten " +
            "Lauf gleich klein.");
        ShowRunSummary = Config.Bind("Overlay", "ShowRunSummary", true,
            "true = nach Run-Ende erscheint der Summary-Screen (E4.4): Ergebnis, Gesamtzeit, " +
            "Splits, PB-Vergleich, Upload-Status und Daily-Board-Platzierung. Schliesst " +
            "automatisch beim naechsten Run.");
        TrackVanillaRuns = Config.Bind("Overlay", "TrackVanillaRuns", false,
            "true = auch ein Lauf ausserhalb von PEAK RANKED (PLAY OFFLINE, HOST GAME, Beitritt zu " +
            "einer fremden Lobby) bekommt Timer, Splits und Ergebniskarte. Vorgabe aus: ohne " +
            "diesen Schalter bleibt ein Vanilla-Lauf unberuehrt - keine Anzeige, keine " +
            "Aufzeichnung, kein Eintrag in der lokalen Ablage. Gewertet wird ein solcher Lauf so " +
            "oder so nicht; die Zeit bleibt lokal. Der Schalter gilt ab dem naechsten Lauf, nicht " +
            "mitten im laufenden.");
        VoiceReverb = Config.Bind("Chat", "VoiceReverb", false,
            "true = die Stimmen der Mitstreiter im Live Race klingen wie die einer Spielfigur: " +
            "Hall in Hoehlen und Echo ab 60 m Entfernung (VoiceObscuranceFilter des Spiels). " +
            "Vorgabe aus - im Rennen ist man fast immer weit auseinander, und dann liegt auf " +
            "jeder Stimme ein halbsekuendiges Echo. Richtung, Entfernung und der dumpfe Klang " +
            "hinter Felsen bleiben in beiden Faellen.");
        ReplayPlayPauseKey = Config.Bind("Replay", "PlayPauseKey", KeyCode.P, "Replay: Abspielen/Anhalten. KeyCode.None = deaktiviert. Die Leertaste ist fuer das Hochfliegen der freien Kamera reserviert.");
        // Runs after Bind, so it sees the value already loaded from the file. A stored Space is
        // switched to P, which keeps Space free for the free camera's upward flight described
        // above. Any other key, including None, is left alone.
        if (ReplayPlayPauseKey.Value == KeyCode.Space) ReplayPlayPauseKey.Value = KeyCode.P; // vormals Vorgabe
        ReplaySeekBackKey = Config.Bind("Replay", "SeekBackKey", KeyCode.LeftArrow, "Replay: um ReplaySeekSeconds zurueckspulen.");
        ReplaySeekForwardKey = Config.Bind("Replay", "SeekForwardKey", KeyCode.RightArrow, "Replay: um ReplaySeekSeconds vorspulen.");
        ReplaySlowerKey = Config.Bind("Replay", "SlowerKey", KeyCode.DownArrow, "Replay: langsamer (0.25x / 0.5x / 1x / 2x / 4x).");
        ReplayFasterKey = Config.Bind("Replay", "FasterKey", KeyCode.UpArrow, "Replay: schneller.");
        ReplayDockKey = Config.Bind("Replay", "DockKey", KeyCode.F, "Replay: Kamera am Ghost andocken oder frei fliegen (WASD, Leertaste/Strg hoch/runter, Shift schnell).");
        // Shares the default P with ReplayPlayPauseKey. The description explains which action wins
        // while paused.
        TrainingPauseKey = Config.Bind("Replay", "TrainingPauseKey", KeyCode.P,
            "Ghost-Training: alles einfrieren (Timer, Figur, Welt) und dem Ghost auf der Zeitleiste zusehen; dieselbe Taste setzt fort. Ist sie gleich der Play/Pause-Taste, gewinnt in der Pause das Fortsetzen - der Ghost laeuft dann ueber den Knopf in der Leiste.");
        // The seek step is limited to 1–60 seconds. The replay seek keys move by this many seconds
        // per press.
        ReplaySeekSeconds = Config.Bind("Replay", "SeekSeconds", 10f, new ConfigDescription("Sprungweite beim Spulen in Sekunden.", new AcceptableValueRange<float>(1f, 60f)));
        // Counts only unfinished runs. With 10, the eleventh such run pushes out the oldest one; 0
        // keeps none.
        ReplayKeepDnf = Config.Bind("Replay", "KeepDnfRecordings", 10, new ConfigDescription("Wie viele nicht beendete Laeufe (gestorben, abgebrochen) samt Aufzeichnung lokal bleiben - fuer REPLAY unter MEINE LAEUFE. Die aeltesten fallen zuerst. 0 = keine. Getrennt von den beendeten Laeufen, die eigene 100 Plaetze haben.", new AcceptableValueRange<int>(0, 50)));
        ChatEnabled = Config.Bind("Chat", "Enabled", true,
            "true = im Live Race erscheint der Text-Chat der Teilnehmer (Flughafen und Insel). Details in docs/live-chat.md.");
        ChatOutsideRace = Config.Bind("Chat", "ShowOutsideRace", false,
            "true = das Chat-Fenster ist auch ohne laufendes Rennen sichtbar. Vorgabe aus - ohne Rennen gibt es keine Mitspieler zu erreichen.");
        ChatFocusKey = Config.Bind("Controls", "ChatFocusKey", KeyCode.Y,
            "Holt den Chat in den Schreibmodus: Eingabefeld auf, Tastatur wird abgefangen. Enter sendet, Escape verwirft - beides gibt den Fokus wieder frei. KeyCode.None = deaktiviert.");
        ChatToggleKey = Config.Bind("Controls", "ChatToggleKey", KeyCode.F9,
            "Blendet das gesamte Chat-Fenster samt Nachrichten ein und aus. KeyCode.None = deaktiviert.");
        ChatX = Config.Bind("Chat", "PositionX", 28f,
            "X-Position des Chat-Fensters in Canvas-Einheiten, von links. Bequemer ueber das Einstellungsfenster zu setzen: dort haengt sich die Anzeige an die Maus.");
        ChatY = Config.Bind("Chat", "PositionY", 760f,
            "Y-Position des Chat-Fensters in Canvas-Einheiten, von oben.");
        // Limited to 3–60 seconds. A chat line in reading mode fades after this many seconds; in
        // typing mode it does not age.
        ChatFadeSeconds = Config.Bind("Chat", "FadeSeconds", 12f, new ConfigDescription(
            "Wie lange eine Zeile im Lesemodus stehen bleibt, bevor sie ausblendet. Im Schreibmodus altert nichts.",
            new AcceptableValueRange<float>(3f, 60f)));
    }

    /// <summary>
    /// Order matters here: RunStorageService must exist before RaceTimer, RaceTimer before the
    /// three timer UIs, and RunUploadService and ClimbStorageService before ClimbTrackingService,
    /// because each is passed on at creation. Every GameObject made here is marked
    /// DontDestroyOnLoad, so these components live across all scene changes for the whole session.
    /// </summary>
    private void InitializeServices()
    {
        // Storage zuerst.
        _storageService = new RunStorageService();
        StorageService = _storageService;

        // The timer gets the run storage through its constructor; the overlay, native panel and
        // summary below receive the same storage instance.
        _raceTimer = new RaceTimer(_storageService);

        // Initial ARMED, damit das Overlay direkt verfuegbar ist.
        _raceTimer.Arm();

        // IMGUI-Timer-Overlay
        var overlayGo = new GameObject("RankedPeak_TimerOverlay");
        // Without DontDestroyOnLoad the overlay would be destroyed on the first scene change, and
        // the timer would lose its display.
        UnityEngine.Object.DontDestroyOnLoad(overlayGo);
        // Both timer displays are created and bound to the same timer, whatever UseNativeTimer
        // says. Picking which one draws is left to the components.
        var overlay = overlayGo.AddComponent<TimerOverlay>();
        overlay.Initialize(_raceTimer, _storageService);

        // natives Timer-Panel
        var nativeGo = new GameObject("RankedPeak_NativeTimerPanel");
        UnityEngine.Object.DontDestroyOnLoad(nativeGo);
        var nativePanel = nativeGo.AddComponent<NativeTimerPanel>();
        nativePanel.Initialize(_raceTimer, _storageService);

        // Summary-Screen
        var summaryGo = new GameObject("RankedPeak_RunSummary");
        UnityEngine.Object.DontDestroyOnLoad(summaryGo);
        // The summary panel is bound to the same timer and storage as the two displays, so it
        // works from the same run data they show.
        var summary = summaryGo.AddComponent<RunSummaryPanel>();
        summary.Initialize(_raceTimer, _storageService);

        // Einstellungsfenster
        var settingsGo = new GameObject("RankedPeak_Settings");
        UnityEngine.Object.DontDestroyOnLoad(settingsGo);
        // The settings and help windows get no Initialize call. They take whatever they need on
        // their own, for example through the static config entries.
        settingsGo.AddComponent<RankedSettingsModal>();

        // Hilfe-Fenster
        var helpGo = new GameObject("RankedPeak_Help");
        UnityEngine.Object.DontDestroyOnLoad(helpGo);
        helpGo.AddComponent<RankedHelpModal>();

        // RunUploadService VOR dem ClimbTrackingService erzeugen - das Tracking bekommt ihn uebergeben.
        var outboxGo = new GameObject("RankedPeak_RunUpload");
        UnityEngine.Object.DontDestroyOnLoad(outboxGo);
        // Kept in a local so it can be handed to ClimbTrackingService further down. This is why it
        // is created before the tracking service.
        var runUploadService = outboxGo.AddComponent<RunUploadService>();

        // Waechter, eigenstaendig - braucht keinen Timer oder Upload, wird also nirgends verdrahtet.
        var sentinelGo = new GameObject("RankedPeak_RunSentinel");
        UnityEngine.Object.DontDestroyOnLoad(sentinelGo);
        // Added but not stored or passed anywhere; it runs purely through its own Unity lifecycle.
        sentinelGo.AddComponent<RunSentinel>();

        // Zuschauermodus nach dem eigenen Zieleinlauf im Live Race.
        var spectatorGo = new GameObject("RankedPeak_Spectator");
        UnityEngine.Object.DontDestroyOnLoad(spectatorGo);
        spectatorGo.AddComponent<RankedPeak.Live.SpectatorService>();

        // Lauf-Ablage (climbs.json).
        _climbStorageService = new ClimbStorageService();
        // Assigned to the static here, midway through setup. Components added before this line
        // would see ClimbStorage as null if they read it during their own Awake.
        ClimbStorage = _climbStorageService;

        // Lokales Replay.
        var replayGo = new GameObject("RankedPeak_Replay");
        UnityEngine.Object.DontDestroyOnLoad(replayGo);
        replayGo.AddComponent<RankedPeak.Replay.ReplayService>();

        // Checkpoint-basiertes Wiederbeleben.
        var reviveGo = new GameObject("RankedPeak_Revive");
        UnityEngine.Object.DontDestroyOnLoad(reviveGo);
        reviveGo.AddComponent<RankedPeak.Services.ReviveController>();

        var climbTrackingGo = new GameObject("RankedPeak_ClimbTracking");
        UnityEngine.Object.DontDestroyOnLoad(climbTrackingGo);
        var climbTracking = climbTrackingGo.AddComponent<ClimbTrackingService>();
        // Tracking is the only component here that gets the timer, the climb storage and the
        // upload service together.
        climbTracking.Initialize(_raceTimer, _climbStorageService, runUploadService);

        // Statusanzeige des Ghosts.
        var statusPanelGo = new GameObject("RankedPeak_GhostStatus");
        UnityEngine.Object.DontDestroyOnLoad(statusPanelGo);
        statusPanelGo.AddComponent<GhostStatusPanel>();

        // Ghost-Wiedergabe.
        var ghostGo = new GameObject("RankedPeak_GhostPlayback");
        UnityEngine.Object.DontDestroyOnLoad(ghostGo);
        // Ghost playback is bound to the same timer and climb storage as tracking, so it can pick
        // a recorded climb from storage and follow the current run's clock.
        ghostGo.AddComponent<GhostPlaybackService>().Initialize(_raceTimer, _climbStorageService);

        // Seed-Dienst; bei neuem Level in OnSceneLoaded zurueckgesetzt.
        _seedService = new SeedService();
        // Holt und haelt das aktuelle Daily-Seed-Payload.
        var dailySeedGo = new GameObject("RankedPeak_DailySeed");
        UnityEngine.Object.DontDestroyOnLoad(dailySeedGo);
        // RefreshIfStale is called once at startup and again on each level load in OnSceneLoaded.
        dailySeedGo.AddComponent<DailySeedService>().RefreshIfStale();

        // Mod-Allowlist.
        var allowlistGo = new GameObject("RankedPeak_ModAllowlist");
        UnityEngine.Object.DontDestroyOnLoad(allowlistGo);
        // The allowlist and the item blocklist are refreshed now, and again by OnSceneLoaded on
        // every non-level scene.
        allowlistGo.AddComponent<ModAllowlistService>().RefreshIfStale();

        // Gegenstandssperre.
        var blocklistGo = new GameObject("RankedPeak_ItemBlocklist");
        UnityEngine.Object.DontDestroyOnLoad(blocklistGo);
        blocklistGo.AddComponent<ItemBlocklistService>().RefreshIfStale();

        // Rating-Dienst.
        var ratingGo = new GameObject("RankedPeak_RatingService");
        UnityEngine.Object.DontDestroyOnLoad(ratingGo);
        ratingGo.AddComponent<RatingService>();

        // Duell-Dienst.
        var duelGo = new GameObject("RankedPeak_DuelService");
        UnityEngine.Object.DontDestroyOnLoad(duelGo);
        duelGo.AddComponent<DuelService>();

        // Live-Race-Dienst.
        var raceGo = new GameObject("RankedPeak_RaceService");
        UnityEngine.Object.DontDestroyOnLoad(raceGo);
        raceGo.AddComponent<RaceService>();

        // Renn-Anzeige und Countdown.
        var raceHudGo = new GameObject("RankedPeak_RaceHud");
        UnityEngine.Object.DontDestroyOnLoad(raceHudGo);
        raceHudGo.AddComponent<RaceHudOverlay>();
        // Two components share one GameObject here: the race HUD and the countdown. The live-ghost
        // and voice objects below do the same.
        raceHudGo.AddComponent<RaceCountdownOverlay>();

        // Live-Verbindung zum Rennen.
        var raceLiveGo = new GameObject("RankedPeak_RaceLive");
        UnityEngine.Object.DontDestroyOnLoad(raceLiveGo);
        raceLiveGo.AddComponent<RankedPeak.Live.RaceLiveConnection>();

        // Live-Ghosts: die Mitstreiter als Figuren, dazu das, was sie gesetzt haben.
        var liveGhostsGo = new GameObject("RankedPeak_LiveGhosts");
        UnityEngine.Object.DontDestroyOnLoad(liveGhostsGo);
        liveGhostsGo.AddComponent<RankedPeak.Live.LiveGhostManager>();
        liveGhostsGo.AddComponent<RankedPeak.Live.GhostPlacements>();

        // Text-Chat im Live Race.
        var liveChatGo = new GameObject("RankedPeak_LiveChat");
        UnityEngine.Object.DontDestroyOnLoad(liveChatGo);
        liveChatGo.AddComponent<RankedPeak.Ui.LiveChatOverlay>();

        // Sprachchat zwischen den Mitstreitern samt Mixer.
        var voiceGo = new GameObject("RankedPeak_RaceVoice");
        UnityEngine.Object.DontDestroyOnLoad(voiceGo);
        voiceGo.AddComponent<RankedPeak.Live.RaceVoiceService>();
        voiceGo.AddComponent<RankedPeak.Ui.RaceVoiceMixerPanel>();

        // A static Install call with no GameObject. It runs after all components have been added.
        RankedPeak.Services.RankedRoomGuard.Install();

        // Versionspruefung beim Start.
        var updateGo = new GameObject("RankedPeak_UpdateCheck");
        UnityEngine.Object.DontDestroyOnLoad(updateGo);
        updateGo.AddComponent<RankedPeak.Services.UpdateCheckService>();

        RankedLog.Info("Services initialisiert (RaceTimer, RunStorageService, TimerOverlay, ClimbTrackingService, RunUploadService, SeedService, DailySeedService, ModAllowlistService, GhostPlaybackService, RatingService, DuelService, RaceService).");
    }

    /// <summary>
    /// Every PatchAll runs inside one try. If one throws, the ones after it are skipped while the
    /// patches already applied stay active; the error is logged and the plugin keeps running
    /// without the rest.
    /// </summary>
    private void ApplyHarmonyPatches()
    {
        _harmony = new Harmony(PluginGuid);
        try
        {
            // Each PatchAll(Type) applies only the Harmony patch attributes on that one type, so a
            // patch class that is not listed here is never applied.
            _harmony.PatchAll(typeof(RunLifecyclePatches));
            _harmony.PatchAll(typeof(SpectatorPatches));
            _harmony.PatchAll(typeof(RankedExitPatch));
            _harmony.PatchAll(typeof(EndScreenTakeoverPatch));
            // These end-game patches go through a method that takes the Harmony instance, not
            // through an attribute-driven PatchAll.
            RunLifecyclePatches.ApplyEndGamePatches(_harmony);
            // Seed-Scope: Spawns deterministisch.
            _harmony.PatchAll(typeof(SeedScopePatches.TrySpawnItemsPatch));
            _harmony.PatchAll(typeof(SeedScopePatches.SpawnItemsPatch));
            _harmony.PatchAll(typeof(SeedScopePatches.GetSpawnSpotsPatch));
            _harmony.PatchAll(typeof(SeedScopePatches.GroundPlaceSpawnerPatch));
            _harmony.PatchAll(typeof(SeedScopePatches.BerryBushPatch));
            _harmony.PatchAll(typeof(SeedScopePatches.BerryVinePatch));
            _harmony.PatchAll(typeof(SeedScopePatches.TempleSeedPatch));
            // Ranked-Schilder im Hauptmenue.
            _harmony.PatchAll(typeof(MainMenuPatches.PageInjectionPatch));
            _harmony.PatchAll(typeof(MainMenuPatches.SignpostPatch));
            // Bordkarte.
            _harmony.PatchAll(typeof(BoardingPassPatch));
            // Eingabesperre im Rennen.
            _harmony.PatchAll(typeof(RaceInputLockPatch));
            // Ghost-Werkzeuge: gesetzte Ranken und Haken.
            _harmony.PatchAll(typeof(GhostPlacementPatches.VineBuiltPatch));
            _harmony.PatchAll(typeof(GhostPlacementPatches.PitonHammeredPatch));
            // Wetter und Tageszeit abgleichen.
            _harmony.PatchAll(typeof(WeatherSyncPatches.ZoneStartPatch));
            _harmony.PatchAll(typeof(WeatherSyncPatches.ZoneTimePatch));
            _harmony.PatchAll(typeof(WeatherSyncPatches.SpawnerPatch));
            _harmony.PatchAll(typeof(WeatherSyncPatches.TornadoStartPatch));
            _harmony.PatchAll(typeof(WeatherSyncPatches.TornadoTargetPatch));
            _harmony.PatchAll(typeof(WeatherSyncPatches.DayTimePatch));
            _harmony.PatchAll(typeof(ReplayCursorPatch));
            // Checkpoint-Wiederbeleben.
            _harmony.PatchAll(typeof(RankedPeak.Patches.ReviveGuardPatches.TryCheckpointPatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.ReviveGuardPatches.DieInstantlyPatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.ReviveGuardPatches.DieInstantlyLocalPatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.ReviveGuardPatches.HandlePassedOutPatch));
            // Sprachchat: Raumname, Region und Sprecher.
            _harmony.PatchAll(typeof(RaceVoicePatches.RoomNamePatch));
            _harmony.PatchAll(typeof(RaceVoicePatches.RegionPatch));
            _harmony.PatchAll(typeof(RaceVoicePatches.SpeakerPatch));
            // Schreibmodus des Chats: Hotbar-Tasten und Pause abfangen.
            _harmony.PatchAll(typeof(HotbarKeyWasPressedWhileTypingPatch));
            _harmony.PatchAll(typeof(HotbarKeyIsPressedWhileTypingPatch));
            _harmony.PatchAll(typeof(PauseWhileTypingPatch));
            _harmony.PatchAll(typeof(RunSettingsPatch));
            // Sicherheitsnetz hinter der Gegenstandssperre.
            _harmony.PatchAll(typeof(ItemBlockPatch));
            // Raumart und Sichtbarkeit der Steam-Lobby.
            _harmony.PatchAll(typeof(RankedPeak.Services.SteamLobbyCreatedPatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.RankedRoomPrivacyPatches.HostRoomOptionsPatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.RankedRoomPrivacyPatches.LobbyTypePatch));
            _harmony.PatchAll(typeof(RankedPeak.Patches.RankedRoomPrivacyPatches.RichPresencePatch));
            // The sentinel patches are applied through their own method. ApplyConsoleGuards is
            // called separately on every scene load.
            SentinelPatches.Apply(_harmony);
            RankedLog.Info("Harmony-Patches angewendet.");
        }
        catch (Exception e)
        {
            RankedLog.Error($"Harmony-Patching fehlgeschlagen: {e}");
        }
    }

    /// <summary>
    /// Every scene load, menus included, arrives here. The "Level_" prefix separates level scenes
    /// from the rest. For example, a scene named "Level_3" resets the seed cache, refreshes the
    /// daily seed and leaves the run running. Any other scene aborts a run that is Running or
    /// WaitingForInput, then refreshes the rating, allowlist and blocklist and reapplies the forced
    /// level.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Lokalisierung bei jedem Szenenwechsel auffrischen.
        RankedPeak.Localization.Loc.Refresh();
        try
        {
            // Leaves early if InitializeServices never got as far as creating the timer. The rest
            // of this method needs it.
            if (_raceTimer == null) return;

            // Karten-Diagnose und Konsolen-Schutz je Szene.
            RankedPeak.Services.MapCatalog.LogDiagnostics($"Szene '{scene.name}'");
            // Called on every scene with the same Harmony instance, including scenes where the
            // patches in ApplyHarmonyPatches failed.
            SentinelPatches.ApplyConsoleGuards(_harmony);

            // Seed-Cache bei neuem Level verwerfen
            if (scene.name.StartsWith("Level_"))
            {
                // Comes before the daily seed refresh, so the level starts with an empty seed
                // cache and a payload that is no longer stale.
                _seedService?.ResetForNewScene();
                // Seed-Payload bei neuem Level auffrischen
                if (DailySeedService.Instance != null)
                {
                    DailySeedService.Instance.RefreshIfStale();
                }
            }
            // Szenenwechsel mitten im Lauf (Disconnect, zurueck zum Menue): Run abbrechen,
            // damit der Timer nicht laufend haengen bleibt
            if ((_raceTimer.State == TimerState.Running || _raceTimer.State == TimerState.WaitingForInput)
                && !scene.name.StartsWith("Level_"))
            {
                RankedLog.Info($"[Plugin] Szenenwechsel nach '{scene.name}' bei aktivem Run - Run abgebrochen.");
                // Without this, the timer would keep running in the menu after a disconnect and
                // would stay stuck in an active state.
                _raceTimer.AbortRun();
            }

            // Ausserhalb eines Levels: Rating, Mod-Allowlist und Gegenstandssperre auffrischen
            // und die erzwungene Karte neu anwenden.
            if (!scene.name.StartsWith("Level_"))
            {
                // Each service is reached through its static Instance, with the null-conditional
                // operator so a missing instance is skipped rather than throwing.
                RankedPeak.Services.RatingService.Instance?.RefreshRating();
                RankedPeak.Services.ModAllowlistService.Instance?.RefreshIfStale();
                RankedPeak.Services.ItemBlocklistService.Instance?.RefreshIfStale();
                // Runs on every non-level scene, so the forced level is set again before the next
                // level is entered from the menu.
                RankedPeak.Services.RankedGameLauncher.ReapplyForcedLevel();
            }
        }
        catch (Exception e)
        {
            // Catches failures from any step above, so one broken refresh does not disturb the
            // game's own sceneLoaded handling. The steps after the failing one are skipped for
            // this scene only.
            RankedLog.Error($"[Plugin] Fehler in OnSceneLoaded: {e}");
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes so the static SceneManager event does not call into a destroyed plugin.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        // The null-conditional covers a destroy that happens before ApplyHarmonyPatches ever
        // assigned the instance. UnpatchSelf removes only patches registered under PluginGuid.
        _harmony?.UnpatchSelf();
    }
}
