using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RankedPeak.Live;
using RankedPeak.Models;
using RankedPeak.Tracking;

namespace RankedPeak.Services {
    /// <summary>
    /// Race mode against friends. Kept separate from the ranked submit
    /// path: races are low-volume and fast-changing, ranked is
    /// high-volume and append-only.
    ///
    /// Authority model is the mirror image of the ranked one: the ranked
    /// timer is authoritative locally, here the SERVER is. This client
    /// fetches the race state, holds the game at "ready", launches the
    /// shared seed at the shared ascent and route, and waits for the
    /// server's clock to open the run.
    ///
    /// The finish time is the server's verdict. The run's integrity data
    /// travels with the finish report.
    /// </summary>
    public class RaceService : MonoBehaviour {
        public static RaceService Instance { get; private set; }

        /// <summary>Fires whenever the race state changes; null once the race is put away.</summary>
        public static event Action<RaceInfo> RaceUpdated;

        /// <summary>Server cap - keep the client picker equal to this.</summary>
        public const int MaxParticipants = 32;

        private const float LobbyPollSeconds = 1.5f;
        /// <summary>
        /// Countdown polling fast enough that the START is visible the
        /// moment the server says so - it is the one moment this whole
        /// thing exists for, so it must not show up late or ragged.
        /// </summary>
        private const float CountdownPollSeconds = 0.35f;
        /// <summary>
        /// Slower and decoupled from sampling. The endpoint re-reads the
        /// whole table, broadcasts and rewrites the file per call.
        /// </summary>
        private const float ProgressReportSeconds = 1f;

        /// <summary>
        /// Poll cadence while the live socket is up. Live-first:
        /// every field a volatile frame already carries rides it instead of
        /// HTTP. The poll below becomes the fallback - lowest cadence while
        /// the socket serves, and the full path whenever it doesn't.
        /// </summary>
        private const float SocketWatchdogSeconds = 20f;
        /// <summary>
        /// This holds server time minus local time in milliseconds and is added in ServerNowMs.
        /// </summary>
        private long _serverClockOffsetMs;
        private bool _hasClockOffset;
        /// <summary>serverNow of the state parsed last, and of the newest state applied to the current race.</summary>
        private long? _parsedServerNow;
        private long _appliedServerNow;
        private Coroutine _pollRoutine;
        private bool _raceReadySent;
        private bool _startApplied;
        private float _nextProgressReport;

        /// <summary>
        /// UTC moment this client began loading the CURRENT race's level.
        /// A finish record whose run started before this point belongs to
        /// an earlier context and is not reported. Set in LoadRaceLevel.
        /// </summary>
        private DateTime _raceLoadUtc;

        /// <summary>
        /// Set once this client has actually LOADED a game world (any
        /// Airport / Level_ scene). Gates the back-to-menu auto-LEAVE so it
        /// can never fire while the mod is sitting at the main menu
        /// BEFORE launching - which is exactly when a join happens.
        /// Without this the join would pass through the menu, see it, and
        /// pull itself straight back out. Cleared with the race.
        /// </summary>
        private bool _sawRaceWorld;

        /// <summary>
        /// This guards Forfeit against a second report within one race.
        /// </summary>
        private bool _forfeitSent;

        /// <summary>Counts StopRace calls, so an answer sent for a race that has since been stopped is not applied.</summary>
        private int _raceStops;

        public RaceInfo CurrentRace { get; private set; }
        /// <summary>The last race that ran to its end - kept after StopRace so the UI can still show its standings. Null when no race has finished.</summary>
        public RaceInfo LastFinishedRace { get; private set; }
        /// <summary>True while this client is inside a race that is not over yet.</summary>
        public bool InRace { get { return CurrentRace != null && !RaceIsOver; } }

        /// <summary>
        /// This client is WATCHING someone else's race from the mountain
        /// rather than racing it. There is no own run and no
        /// race-ready report. Cleared by StopRace.
        /// </summary>
        public bool IsSpectator { get; private set; }

        /// <summary>True once the server has ended the race and ranked everyone. The modal switches to the final standings, but the player is no longer blocked from leaving.</summary>
        public bool RaceIsOver { get { return CurrentRace != null && CurrentRace.Status == "finished"; } }

        /// <summary>True when this client created the current race.</summary>
        public bool IsHost { get { return CurrentRace != null && CurrentRace.HostSteamId == SteamIdentity.GetSteamId64(); } }

        /// <summary>True from the start of a race level load until the level is ready (or the load was refused).</summary>
        public bool LevelLoadPending { get; private set; }

        /// <summary>
        /// The race ended but STAYS on the party's screen as the closing
        /// standings. Polling stops on its own once the race is
        /// over; the live socket is released here.
        /// </summary>
        private void HoldFinishedRace() {
            // CurrentRace is kept so the standings stay on screen. Only the per-run flags and the
            // socket are released.
            RankedLog.Info($"[Race] Beendet - Endstand bleibt stehen ({CurrentRace?.Participants.Count} Teilnehmer).");

            // The party is done. Holding the connection past this point is
            // an unauthenticated per-IP slot nobody needs.
            // A new race links it again.
            RankedPeak.Live.RaceLiveConnection.Instance?.Disconnect("Rennen beendet");

            // Clearing these lets a later race in the same session apply its start and report
            // readiness afresh.
            _raceReadySent = false;
            _startApplied = false;
            _forfeitSent = false;
        }

        /// <summary>
        /// Put the finished race away - the closing standings'
        /// "back" button. A no-op while the race is still being run, on
        /// purpose: a running race cannot be closed this way.
        /// </summary>
        public void DismissFinishedRace() {
            // Only a finished race is put away. A lobby or a running race passes through
            // untouched.
            if (!RaceIsOver) {
                return;
            }
            StopRace("Endstand weggelegt");
        }

        private void Awake() {
            // The last instance to wake becomes Instance; earlier ones are not disposed here.
            Instance = this;
            // Live-first: a GAMESTATE frame that names a race
            // applies exactly like a poll response. Subscribed once here -
            // the service lives for the whole session.
            RaceLiveConnection.ServerState += OnServerState;
        }

        private void OnDestroy() {
            // The event is static, so without this unsubscribe a destroyed instance would stay
            // referenced and keep receiving frames.
            RaceLiveConnection.ServerState -= OnServerState;
        }

        private void OnServerState(JObject json) {
            // No race in hand: ignore.
            if (CurrentRace == null || json == null) {
                // A pushed frame can only update a race this client already holds; it can never
                // create one.
                return;
            }
            // Frames speak the server's own shape; ApplyState parses one.
            ApplyState(json.ToString(Formatting.None));
        }

        // ----- Clock -----

        /// <summary>
        /// Server wall clock, estimated as our wall clock plus an offset
        /// taken from the first state response.
        /// </summary>
        private long ServerNowMs() {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverClockOffsetMs;
        }

        public System.Nullable<long> MsUntilStart {
            get {
                RaceInfo race = CurrentRace;
                if (race == null || race.StartAt == null) {
                    return null;
                }
                // This goes negative once the start has passed. For example, StartAt 10,000
                // against a server now of 10,350 gives -350. Callers treat 0 or below as
                // "started".
                return race.StartAt.Value - ServerNowMs();
            }
        }

        /// <summary>
        /// Milliseconds until the race is terminated server-side (its AutoEnd
        /// budget), or null once the race is over / has no end budget. Same
        /// shape as <see cref="MsUntilStart"/>.
        /// </summary>
        public System.Nullable<long> MsUntilEnd {
            get {
                RaceInfo race = CurrentRace;
                if (race == null || race.EndAt == null) {
                    return null;
                }
                // Once the race is over, this is null even if EndAt is still set.
                if (RaceIsOver) {
                    return null;
                }
                return race.EndAt.Value - ServerNowMs();
            }
        }

        // ----- Lifecycle -----

        public void CreateRace(
            int seed,
            int levelIndex,
            int ascent,
            int route,
            int maxPlayers,
            bool autoStart,
            bool ghostsVisible,
            bool secretSeed,
            bool spectatorsAllowed,
            int autoEndMs,
            RaceRules rules,
            bool voiceChat,
            Action<RaceInfo> onSuccess,
            Action<string> onError) {
            // A previously FINISHED race still holds its state in
            // CurrentRace - put it away before starting the next one.
            // A live race is left alone.
            DismissFinishedRace();

            JObject payload = new JObject {
                ["hostSteamId"] = SteamIdentity.GetSteamId64(),
                ["playerName"] = ReadPlayerName(),
                ["mode"] = "CustomRace",
                ["seed"] = seed,
                ["levelIndex"] = levelIndex,
                ["ascent"] = ascent,
                ["route"] = route,
                ["maxPlayers"] = maxPlayers,
                ["autoStart"] = autoStart,
                ["ghostsVisible"] = ghostsVisible,
                ["secretSeed"] = secretSeed,
                ["spectatorsAllowed"] = spectatorsAllowed,
                // No end budget is 0.
                ["autoEndMs"] = Math.Max(0, autoEndMs),
                ["voiceChat"] = voiceChat,
                ["voiceRegion"] = RaceVoiceService.HostRegion(),
                ["reviveDead"] = rules?.ReviveDead ?? false,
                ["customRules"] = rules == null || rules.IsEmpty ? (JToken)JValue.CreateNull() : rules.ToJson(),
                // Identical mod builds are a hard requirement: every client
                // must launch from the SAME seed-to-world mapping.
                ["gameVersion"] = MapCatalog.GameVersion,
                ["mapSetHash"] = MapCatalog.MapSetHash,
            };
            StartCoroutine(PostRoutine("/ranked/races", payload, onSuccess, onError));
        }

        /// <summary>Reports an own death to the server - only on races that revive the dead, and never for a spectator.</summary>
        public void ReportDeath() {
            // Without revive, a death is not reported separately; it only shows in the finish
            // record's death count.
            if (CurrentRace == null || !CurrentRace.ReviveDead || IsSpectator) {
                return;
            }
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
            };
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/death", payload, null, err => {
                RankedLog.Warning("[Race] Tod nicht gemeldet: " + err);
            }));
        }

        /// <summary>Applies a race change on a client still in the lobby.</summary>
        public void UpdateRaceConfig(
            int seed,
            int levelIndex,
            int ascent,
            int route,
            int maxPlayers,
            bool autoStart,
            bool ghostsVisible,
            bool secretSeed,
            bool spectatorsAllowed,
            int autoEndMs,
            RaceRules rules,
            bool voiceChat,
            Action<string> onError) {
            // A call from a non-host, or outside the lobby, is dropped silently, and onError is
            // not called.
            if (CurrentRace == null || !IsHost || CurrentRace.Status != "lobby") {
                return;
            }
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["seed"] = seed,
                ["levelIndex"] = levelIndex,
                ["ascent"] = ascent,
                ["route"] = route,
                ["maxPlayers"] = maxPlayers,
                ["autoStart"] = autoStart,
                ["ghostsVisible"] = ghostsVisible,
                ["secretSeed"] = secretSeed,
                ["spectatorsAllowed"] = spectatorsAllowed,
                ["autoEndMs"] = Math.Max(0, autoEndMs),
                ["voiceChat"] = voiceChat,
                ["voiceRegion"] = RaceVoiceService.HostRegion(),
                ["reviveDead"] = rules?.ReviveDead ?? false,
                ["customRules"] = rules == null || rules.IsEmpty ? (JToken)JValue.CreateNull() : rules.ToJson(),
            };
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/config", payload, null, onError));
        }

        public void JoinRace(string inviteCode, Action<RaceInfo> onSuccess, Action<string> onError) {
            // Same as CreateRace: a fresh join must not inherit the closing
            // standings of a race this client finished moments ago.
            DismissFinishedRace();

            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["playerName"] = ReadPlayerName(),
                ["gameVersion"] = MapCatalog.GameVersion,
                ["mapSetHash"] = MapCatalog.MapSetHash,
            };
            // The code is upper-cased, so an invite typed in lower case reaches the same race.
            StartCoroutine(PostRoutine("/ranked/races/" + inviteCode.ToUpperInvariant() + "/join", payload, onSuccess, onError));
        }

        /// <summary>
        /// Joins a race as a spectator. The server adds this
        /// client as a spectator; once the race has left the lobby the mod
        /// launches the race's map so the player can watch. The map gate
        /// is applied here before anything is launched.
        /// </summary>
        public void SpectateRace(string inviteCode, Action<RaceInfo> onSuccess, Action<string> onError) {
            DismissFinishedRace();

            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["playerName"] = ReadPlayerName(),
                ["gameVersion"] = MapCatalog.GameVersion,
                ["mapSetHash"] = MapCatalog.MapSetHash,
            };
            // IsSpectator is set before the answer is applied, so a race already "loading" is
            // launched once, by ApplyState, and as a spectator. A refused request clears it again.
            IsSpectator = true;
            StartCoroutine(PostRoutine("/ranked/races/" + inviteCode.ToUpperInvariant() + "/spectate", payload, race => {
                RankedLog.Info($"[Race {race.InviteCode}] Als Zuschauer beigetreten (Rennen ist '{race.Status}').");
                // A lobby race has no level yet - it is picked up by the poll
                // and loaded through OnStatusChanged exactly like a racer's.
                if (race.Status != "lobby" && race.Status != "loading") {
                    LoadRaceLevel(race);
                }
                onSuccess?.Invoke(race);
            }, err => {
                IsSpectator = false;
                onError?.Invoke(err);
            }));
        }

        public void StartRace(Action<string> onError) {
            // A non-host start request is ignored here without calling onError.
            if (CurrentRace == null || !IsHost) {
                return;
            }
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
            };
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/start", payload, null, onError));
        }

        // ----- Polling -----

        private void BeginPolling() {
            if (_pollRoutine != null) {
                // Only one poll loop ever runs; a new one replaces the old.
                StopCoroutine(_pollRoutine);
            }
            _pollRoutine = StartCoroutine(PollRoutine());
        }

        private IEnumerator PollRoutine() {
            // The loop ends by itself once the race is over or put away. Both are checked again
            // after every wait.
            while (CurrentRace != null && !RaceIsOver) {
                // Live first: while the socket is up, the pushed frames carry
                // the state. While it is down, the old cadence is the fallback.
                RankedPeak.Live.RaceLiveConnection connection = RankedPeak.Live.RaceLiveConnection.Instance;
                bool socketLive = connection != null && connection.IsConnected;
                // While the socket is up, nothing is fetched at all. The long wait only re-checks
                // whether the socket is still there.
                if (!socketLive) {
                    yield return FetchRoutine();
                }
                float wait;
                if (socketLive) {
                    wait = SocketWatchdogSeconds;
                } else if (CurrentRace != null && CurrentRace.StartAt != null && MsUntilStart > 0) {
                    wait = CountdownPollSeconds;
                } else {
                    wait = LobbyPollSeconds;
                }
                // Realtime waits keep the cadence steady when the game's timeScale is changed or
                // paused.
                yield return new WaitForSecondsRealtime(wait);
            }
            // Clearing the handle lets the next successful POST start a fresh loop.
            _pollRoutine = null;
        }

        private IEnumerator FetchRoutine() {
            if (CurrentRace == null) {
                yield break;
            }
            string code = CurrentRace.InviteCode;
            string url = RankedConfig.ApiBaseUrl + "/ranked/races/" + code;
            using UnityWebRequest request = UnityWebRequest.Get(url);
            request.SetRequestHeader("X-API-Key", RankedConfig.ApiKey);
            request.timeout = 10;
            yield return request.SendWebRequest();

            // Left (or switched) while the answer was on its way: it must not bring that race back.
            if (CurrentRace == null || CurrentRace.InviteCode != code) {
                yield break;
            }

            // A failed fetch leaves the current state untouched; the next tick retries.
            if (request.result != UnityWebRequest.Result.Success) {
                RankedLog.Warning("[Race] Zustand nicht abrufbar: " + request.error);
                yield break;
            }
            ApplyState(request.downloadHandler.text);
        }

        private void ApplyState(string json) {
            RaceInfo next;
            try {
                next = ParseState(json);
            } catch (Exception e) {
                RankedLog.Error("[Race] Zustand nicht lesbar: " + e.Message);
                return;
            }

            // HTTP answers and socket frames race each other. A state the server sent before the
            // one already applied would roll the race back (lobby again, then a second launch).
            if (_parsedServerNow is long sent) {
                if (sent < _appliedServerNow && CurrentRace != null && CurrentRace.InviteCode == next.InviteCode) {
                    return;
                }
                _appliedServerNow = sent;
            }

            string oldStatus = CurrentRace?.Status;
            CurrentRace = next;
            // Connect before OnStatusChanged: the launch is what tears the
            // old connection down, so the new one must already be dialing.
            // A finished race stays released (HoldFinishedRace); a late answer must not dial again.
            if (!string.IsNullOrEmpty(next.InviteCode) && next.Status != "finished") {
                RankedPeak.Live.RaceLiveConnection.Instance?.Connect(next.InviteCode);
            }

            // The first apply has no old status, so any status counts as a change. A join that
            // lands on a race already in "loading" launches the level straight away.
            if (oldStatus != next.Status) {
                RankedLog.Info($"[Race {next.InviteCode}] Status: {oldStatus ?? "-"} -> {next.Status}");
                OnStatusChanged(next);
            }

            // This fires on every applied state, even when nothing in it changed.
            RaceUpdated?.Invoke(next);
        }

        private void OnStatusChanged(RaceInfo race) {
            switch (race.Status) {
                case "loading":
                    LoadRaceLevel(race);
                    break;
                case "countdown":
                    RankedLog.Info($"[Race] Countdown laeuft - Start in {MsUntilStart} ms.");
                    break;
                case "finished":
                    // The race is over - nothing stays locked.
                    RaceInputLock.ForceUnlock("Race beendet");

                    // This stays after StopRace clears CurrentRace, so the standings can still be
                    // read afterwards.
                    LastFinishedRace = race;
                    LevelLoadPending = false;

                    // A race this client was set to DNF in must not keep a
                    // clock still running below a final standing that
                    // already excludes it.
                    EndOwnRunIfTimedOut(race);

                    HoldFinishedRace();
                    break;
            }
        }

        /// <summary>
        /// Stops this client's own timer when the SERVER has already recorded
        /// this run as DNF while the local clock is still running.
        /// </summary>
        private void EndOwnRunIfTimedOut(RaceInfo race) {
            // A spectator has no own timer run to end.
            if (IsSpectator) {
                return;
            }
            RaceParticipant self = FindSelf();
            RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
            // Only a running timer is aborted, and only when the server already lists this client
            // as "dnf".
            if (self == null || self.State != "dnf" || timer == null || timer.State != RankedPeak.Timer.TimerState.Running) {
                return;
            }
            RankedLog.Info("[Race] Rennen beendet, waehrend der eigene Lauf noch lief - Lauf wird abgebrochen (DNF).");
            timer.AbortRun();
        }

        // ----- Launch -----

        private void LoadRaceLevel(RaceInfo race) {
            _raceReadySent = false;
            _startApplied = false;
            // ReportFinish compares each record's start against this stamp.
            _raceLoadUtc = DateTime.UtcNow;
            // From this instant until the level is ready, transient timer
            // states are load-time noise, not the player's own runs.
            LevelLoadPending = true;
            // A settings window still open at this moment would hang over a
            // level it no longer belongs to.
            CloseModWindows("Renn-Welt wird geladen");
            // The race's deterministic world comes from the race seed.
            RankedPeak.Seeds.SeedService.Instance?.SetOverrideSeed(race.Seed);
            // Racers pass the live-race gate, spectators the spectating one;
            // a refused map leaves no override behind.
            if (IsSpectator
                    ? !RankedRunGate.SelectForSpectating(race.LevelIndex)
                    : !RankedRunGate.Select(RankedPeak.Models.GameMode.LiveRace, race.LevelIndex, false)) {
                // A refused map leaves nothing armed. No seed override stays, nothing is launched,
                // and no readiness waiter starts.
                RankedPeak.Seeds.SeedService.Instance?.ClearOverrideSeed();
                LevelLoadPending = false;
                RankedPeak.Ui.RankedNoticeModal.Show(RankedPeak.Localization.Loc.T("gate.mapAltered.title"), RankedRunGate.LastRefusal);
                return;
            }
            // Ascent, route, rules, level and route progress are all set before the launch below.
            RunConfigService.ApplyCustomRun(race.Ascent, race.Route);
            RunConfigService.ApplyRaceRules(race.CustomRules);
            // A party carries ITS rules with it.
            RankedRunGate.MarkCustomRules(race.HasCustomRules);
            RankedRunGate.MarkReviveDead(race.ReviveDead);
            RankedPeak.Tracking.GhostPlaybackService.Instance?.ClearExternalGhost();
            RankedGameLauncher.ForceLevelIndex(race.LevelIndex);
            RaceProgress.SetRoute(race.Route);

            // A client at the airport is started through
            // the level's own check-in kiosk; anywhere else the launcher
            // goes straight to the island.
            if (!TryStartFromAirport(race)) {
                RankedGameLauncher.LaunchDirectToIsland();
            }
            // A spectator waits for the level and then takes over the
            // mountain cameras; a racer reports readiness.
            StartCoroutine(IsSpectator ? BeginSpectatingWhenLoaded() : ReportRaceReadyWhenLoaded());
        }

        /// <summary>
        /// Closes any open mod window before a race level loads.
        /// Called only on actual joins and spectates (LoadRaceLevel).
        /// </summary>
        private static void CloseModWindows(string reason) {
            try {
                RankedPeak.Ui.RankedHelpModal.CloseWindow();
                RankedPeak.Ui.RankedSettingsModal.CloseWindow();
                RankedPeak.Ui.RaceRulesModal.CloseWindow();
                RankedPeak.Ui.CustomRunModal.CloseAll();
                RankedLog.Info($"[Race] Mod-Fenster geschlossen ({reason}).");
            } catch (Exception e) {
                RankedLog.Warning("[Race] Fenster nicht schliessbar: " + e.Message);
            }
        }

        /// <summary>
        /// Starts the game the way the game itself does from an airport
        /// check-in kiosk, at the race's ascent. Needs a loaded scene with a
        /// kiosk; returns false otherwise (caller falls back to the menu
        /// launch).
        /// </summary>
        private bool TryStartFromAirport(RaceInfo race) {
            try {
                // The first kiosk found is used; a scene without one falls back to the direct
                // launch.
                AirportCheckInKiosk kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
                if (kiosk == null) {
                    return false;
                }
                RankedLog.Info($"[Race] Start aus dem Flughafen ueber den Check-in-Kiosk (Ascent {race.Ascent}).");
                kiosk.StartGame(race.Ascent);
                return true;
            } catch (Exception e) {
                RankedLog.Warning($"[Race] Kiosk-Start fehlgeschlagen ({e.Message}) - nutze den Menue-Weg.");
                return false;
            }
        }

        /// <summary>
        /// Once the spectated level is loaded and a character exists, and
        /// the character has woken up (or eight seconds have passed), hand
        /// the cameras to the spectator service. There is no
        /// race-ready report - a spectator watches strictly passively.
        /// </summary>
        private IEnumerator BeginSpectatingWhenLoaded() {
            // A spectator's input stays locked for the whole watch. Only the ForceUnlock at race
            // end, on abort, or in StopRace opens it.
            RaceInputLock.Lock();

            // 180 s is the budget for the level and character to appear. After that the method
            // carries on and checks for a character below.
            float timeout = Time.realtimeSinceStartup + 180f;
            while (Time.realtimeSinceStartup < timeout) {
                if (CurrentRace == null || !IsSpectator) {
                    // Left the race (or the mode) while it was still loading.
                    RaceInputLock.ForceUnlock("Zuschauen abgebrochen");
                    yield break;
                }
                // Only a Level_ scene counts. The airport is a world but not a race level.
                if (SceneManager.GetActiveScene().name.StartsWith("Level_", StringComparison.Ordinal)
                    && Character.localCharacter != null) {
                    break;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }

            LevelLoadPending = false;

            // The loop can also end by timeout, so the character is checked again before the
            // cameras are taken.
            if (Character.localCharacter == null) {
                RankedLog.Warning("[Race] Zuschauen: Figur kam nicht - Kamera bleibt beim Spiel.");
                yield break;
            }

            // Let the spawn wake-up settle first.
            float wake = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < wake) {
                CharacterData data = Character.localCharacter != null ? Character.localCharacter.data : null;
                if (data != null && data.passedOutOnTheBeach <= 0f && !data.passedOut) {
                    break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }

            RankedLog.Info("[Race] Zuschauen: Figur steht - Kamera wird uebernommen.");
            RankedPeak.Live.SpectatorService.Instance?.BeginAsSpectator();
            StartCoroutine(KeepSpectatorAlive());
        }

        /// <summary>
        /// Per-second upkeep while spectating: clears every
        /// affliction on the spectator's body so nothing is drawn and
        /// nothing damages. Spectator-only.
        /// </summary>
        private IEnumerator KeepSpectatorAlive() {
            // Upkeep ends when spectating ends. Any exception stops it for good rather than
            // logging once per second.
            while (IsSpectator && CurrentRace != null) {
                try {
                    Character character = Character.localCharacter;
                    CharacterAfflictions afflictions = character != null && character.refs != null ? character.refs.afflictions : null;
                    if (afflictions != null) {
                        afflictions.ClearAllStatus(false, false);
                    }
                } catch (Exception e) {
                    RankedLog.Warning("[Race] Zuschauer-Figur nicht auffrischbar: " + e.Message);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private IEnumerator ReportRaceReadyWhenLoaded() {
            // The level is loading - nothing the player did before is part
            // of a run. Locked until the start releases it.
            RaceInputLock.Lock();

            // 180 s covers both the load and the wake-up animation, since NotReadyReason checks
            // both.
            float timeout = Time.realtimeSinceStartup + 180f;
            // lastReason starts empty, so the first reason is always logged and each later one
            // only when it changes.
            string lastReason = string.Empty;
            bool ready = false;

            while (Time.realtimeSinceStartup < timeout) {
                if (CurrentRace == null) {
                    // Left the race while it was still loading.
                    RaceInputLock.ForceUnlock("Race waehrend des Ladens beendet");
                    yield break;
                }

                string reason = NotReadyReason();
                if (reason == null) {
                    ready = true;
                    break;
                }
                if (reason != lastReason) {
                    lastReason = reason;
                    RankedLog.Info("[Race] Noch nicht bereit: " + reason);
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }

            LevelLoadPending = false;

            // Only one race-ready is sent per load. A second waiter started for the same load
            // stops here once the first has reported.
            if (_raceReadySent || CurrentRace == null) {
                if (CurrentRace == null) {
                    RaceInputLock.ForceUnlock("Race waehrend des Ladens beendet");
                }
                yield break;
            }

            if (!ready) {
                // 180 seconds is far past any normal load. Reporting a
                // character that is not playable as race-ready would let the
                // run start without this player, so the race is left instead.
                RankedLog.Warning("[Race] Nach 180 s nicht spielbereit (zuletzt: " + lastReason + ") - verlasse das Rennen.");
                RankedPeak.Ui.RankedNoticeModal.Show(RankedPeak.Localization.Loc.T("race.loadFailed.title"), RankedPeak.Localization.Loc.T("race.loadFailed"));
                // LeaveRace notifies the server as well as tearing down, so the remaining players
                // are not held waiting.
                LeaveRace();
                yield break;
            }

            // The flag is set before the request and is not cleared if the request fails. A failed
            // report is not retried.
            _raceReadySent = true;
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
            };
            yield return PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/race-ready", payload, null, err => {
                // Not fatal - the poll still surfaces the race.
                RankedLog.Warning("[Race] race-ready fehlgeschlagen: " + err);
            });
            RankedLog.Info("[Race] Spielbereit, race-ready gemeldet - warte auf die anderen.");
        }

        /// <summary>
        /// Spielbereitschaft: der Timer ist Bedingung, nicht
        /// Beleg. Bereit ist erst eine Figur, die lebt, die
        /// Aufwach-Animation hinter sich hat und nicht bewusstlos ist.
        /// Null heisst bereit, sonst der Grund.
        /// </summary>
        private string NotReadyReason() {
            RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
            // WaitingForInput or Running both mean the level is in place. Anything else means it
            // is still loading.
            if (timer == null || (timer.State != RankedPeak.Timer.TimerState.WaitingForInput && timer.State != RankedPeak.Timer.TimerState.Running)) {
                return "Level laedt noch";
            }

            Character character = Character.localCharacter;
            if (character == null) {
                return "Figur noch nicht gespawnt";
            }
            try {
                CharacterData data = character.data;
                if (data == null) {
                    return "Figurdaten fehlen";
                }
                if (data.dead) {
                    return "Figur ist tot";
                }
                if (data.passedOutOnTheBeach > 0f) {
                    return $"Aufwach-Animation laeuft ({data.passedOutOnTheBeach:0.0} s)";
                }
                if (data.passedOut || data.fullyPassedOut) {
                    return "Figur ist bewusstlos";
                }
            } catch (Exception e) {
                // A game build that refactors these fields must not strand
                // races in "warte auf die anderen" forever - log it and
                // fall back to the timer alone.
                RankedLog.Warning("[Race] Bereitschaft nicht pruefbar (" + e.Message + ") - gilt als bereit.");
                // If the character fields cannot be read, the player counts as ready on the timer
                // check alone.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Leaves the race once the game itself is back in the main menu.
        /// A race only runs inside the game, so there is
        /// nothing left to coordinate after the pause screen's main-menu
        /// button. Runs every frame from UpdateCore.
        /// </summary>
        private void LeaveWhenBackInMenu() {
            if (CurrentRace == null) {
                return;
            }
            string sceneName = SceneManager.GetActiveScene().name;
            // First sign this client really left the main menu: a level OR
            // the airport.
            if (sceneName.StartsWith("Level_", StringComparison.Ordinal) || sceneName == "Airport") {
                _sawRaceWorld = true;
                return;
            }
            // Only AFTER a world was loaded does the menu mean "left". This
            // is what carries a client through a join or a start launched
            // from the menu.
            if (!_sawRaceWorld || CurrentRace.Status == "lobby" || CurrentRace.Status == "loading") {
                return;
            }
            if (RaceIsOver) {
                RankedLog.Info("[Race] Zurueck im Hauptmenue - Endstand weggelegt.");
                DismissFinishedRace();
                return;
            }
            RankedLog.Info($"[Race] Zurueck im Hauptmenue - Rennen '{CurrentRace.Status}' verlassen.");
            LeaveRace();
        }

        // ----- State reporting -----

        private void Update() => UpdateCore();

        /// <summary>Everything Update watches - kept separate from Unity's update loop.</summary>
        private void UpdateCore() {
            LeaveWhenBackInMenu();

            // Once the race is over, only the back-to-menu check still runs.
            if (CurrentRace == null || RaceIsOver) {
                return;
            }

            ReleaseWhenStartReached();
            MergeLiveStates();

            if (IsSpectator || !IsRunningNow()) {
                // Still loading or counting down. A spectator never reports.
                return;
            }

            RankedPeak.Live.RaceLiveConnection socket = RankedPeak.Live.RaceLiveConnection.Instance;
            // Live-first: while the socket is up, progress rides
            // volatile frames instead of the HTTP report below. While it is
            // down, the old rate is the fallback.
            if (socket != null && socket.IsConnected) {
                // This runs every frame while the socket is up. ReportProgress throttles it itself
                // through SampleDue.
                ReportProgress();
                return;
            }

            // Without the socket, HTTP reports go out at most once per ProgressReportSeconds.
            if (Time.realtimeSinceStartup >= _nextProgressReport) {
                _nextProgressReport = Time.realtimeSinceStartup + ProgressReportSeconds;
                ReportProgress();
            }
        }

        private void ReleaseWhenStartReached() {
            // A spectator has no own run to release.
            if (IsSpectator || _startApplied || CurrentRace.StartAt == null || MsUntilStart > 0) {
                return;
            }
            // The flag is set before the side effects, so a throw further down cannot make the
            // next frame release and begin the run a second time.
            _startApplied = true;
            // Progress starts from zero at the authoritative start, not from wherever the player
            // stood while locked.
            RaceProgress.Reset();
            RaceInputLock.Unlock();
            // The same authoritative edge that releases the input lock also
            // starts the race timer, so the run clock and the bodies start
            // together.
            RankedPeak.Timer.RaceTimer.Instance?.BeginRun();
            // BeginRun comes first and ResyncStart second, on the same frame that the input lock
            // opens.
            RankedPeak.Timer.RaceTimer.Instance?.ResyncStart();
            // The first HTTP progress report comes one full interval after the start, not on the
            // start frame itself.
            _nextProgressReport = Time.realtimeSinceStartup + ProgressReportSeconds;
            RankedLog.Info("[Race] Start!");
        }

        private void ReportProgress() {
            float progress = RaceProgress.Current();
            // A negative progress means no sample is available, and nothing is sent on either
            // path.
            if (progress < 0f) {
                return;
            }
            RankedPeak.Live.RaceLiveConnection socket = RankedPeak.Live.RaceLiveConnection.Instance;
            if (socket != null && socket.IsConnected) {
                // Live-first: volatile frame instead of an HTTP
                // write, whenever the connection says a sample is due.
                if (!socket.SampleDue()) {
                    return;
                }
                RaceParticipant self = FindSelf();
                RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
                LiveState sample = LiveFrame.SampleLocal(
                    (uint)Mathf.Max(0f, timer != null ? timer.CurrentElapsedMs : 0L),
                    progress,
                    socket.GhostsVisible,
                    self?.State ?? "running",
                    self?.Rank ?? 0);
                socket.SendState(sample);
                // The server never sends this client its own frame back, so the own row is filled
                // from the sample just sent.
                ApplyToSelf(sample);
                return;
            }
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["progress"] = progress,
            };
            AddTelemetry(payload);
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/progress", payload, null, null));
        }

        private bool IsRunningNow() {
            if (CurrentRace == null) {
                return false;
            }
            if (CurrentRace.Status == "running") {
                return true;
            }
            // A countdown whose StartAt has passed counts as running before the server flips the
            // status. Reporting therefore begins on the same clock edge that
            // ReleaseWhenStartReached uses.
            return CurrentRace.Status == "countdown" && CurrentRace.StartAt != null && MsUntilStart <= 0;
        }

        /// <summary>
        /// Copies live frames onto the participant rows this service already
        /// renders. A frame's state only moves a row to "running" or
        /// "race_ready" and never overrides a finished or DNF verdict; a
        /// relayed rank is taken over. Fires RaceUpdated once per merge that
        /// changed anything.
        /// </summary>
        private void MergeLiveStates() {
            RankedPeak.Live.RaceLiveConnection connection = RankedPeak.Live.RaceLiveConnection.Instance;
            if (connection == null || !connection.IsConnected || CurrentRace == null) {
                return;
            }
            bool changed = false;
            foreach (KeyValuePair<byte, RankedPeak.Live.LiveState> entry in connection.Peers) {
                // Frames from a peer slot with no known Steam ID are skipped; they cannot be tied
                // to a row.
                if (!connection.PeerSteamIds.TryGetValue(entry.Key, out string steamId) || string.IsNullOrEmpty(steamId)) {
                    continue;
                }
                // A frame is judged new only by its TimeMs. A peer whose other fields change while
                // its time stays the same is not re-merged.
                if (_mergedTime.TryGetValue(entry.Key, out uint seen) && seen == entry.Value.TimeMs) {
                    continue; // identical frame - nothing to re-render yet
                }
                // The time is recorded and changed is set even when no participant row matches the
                // Steam ID. RaceUpdated can therefore fire without any row having moved.
                _mergedTime[entry.Key] = entry.Value.TimeMs;
                changed = true;
                foreach (RaceParticipant p in CurrentRace.Participants) {
                    if (p.SteamId != steamId) {
                        continue;
                    }
                    LiveState live = entry.Value;
                    byte[] bars = live.ToBars();
                    p.Progress = live.ProgressFraction;
                    // Bytes are scaled into 0..1. For example, 255 gives 1.0 and 128 gives about
                    // 0.502.
                    p.Stamina = live.Stamina / 255f;
                    p.ExtraStamina = live.ExtraStamina / 255f;
                    p.Health = GhostStateTrack.HealthFrom(bars);
                    // Hand item and top status.
                    p.HandItem = (int)live.Item;
                    p.TopStatus = TopStatusOf(bars);
                    p.Status = StatusesOf(bars);
                    p.Flags = live.Flags;
                    // Split times ride along on the frame's flags.
                    RankedPeak.Live.LiveSplitTrack.Observe(p.SteamId, live.Flags >> 4, live.TimeMs);
                    // The running time on the timer straight away, or the
                    // modal shows the server's on-sync time sitting still.
                    p.LiveTimeMs = live.TimeMs == 0 ? (long?)null : live.TimeMs;
                    // Inventory - hand, belt and pack.
                    p.Belt = ToIntArray(live.Belt);
                    p.BackpackType = (int)live.BackpackType;
                    p.BackpackSlots = (int)live.BackpackSlots;
                    p.Pack = ToIntArray(live.Pack);
                    // A frame never overrides a finished or DNF verdict.
                    string frameState = LiveFrame.StateName(live.State);
                    // A frame can only lift a row to "running" or "race_ready". "finished" and
                    // "dnf" come from the server alone.
                    if (p.State != "finished" && p.State != "dnf" && (frameState == "running" || frameState == "race_ready")) {
                        p.State = frameState;
                    }
                    // A relayed rank proves the server ranked this peer.
                    if (live.Rank > 0) {
                        p.Rank = (int)live.Rank;
                    }
                    break;
                }
            }
            if (changed) {
                RaceUpdated?.Invoke(CurrentRace);
            }
        }

        /// <summary>
        /// Seats the player's own sample on their own row - the server never
        /// lists a client as its own peer, so without this the
        /// own bars and hand icon stayed grey all race.
        /// </summary>
        private void ApplyToSelf(LiveState state) {
            RaceParticipant self = FindSelf();
            if (self == null) {
                return;
            }
            byte[] bars = state.ToBars();
            self.Progress = state.ProgressFraction;
            self.Stamina = state.Stamina / 255f;
            self.ExtraStamina = state.ExtraStamina / 255f;
            self.Health = GhostStateTrack.HealthFrom(bars);
            self.HandItem = (int)state.Item;
            self.TopStatus = TopStatusOf(bars);
            self.Status = StatusesOf(bars);
            self.Flags = state.Flags;
            // The own death count comes from the local timer, and only ever
            // goes up.
            RankedPeak.Timer.RaceTimer ownTimer = RankedPeak.Timer.RaceTimer.Instance;
            // The local timer is the source for the own death count, and the row value never goes
            // down, even if a server row reports fewer.
            if (ownTimer != null && ownTimer.Deaths > self.Deaths) {
                self.Deaths = ownTimer.Deaths;
            }
            // Inventory off the SAME frame the bars use.
            self.Belt = ToIntArray(state.Belt);
            self.BackpackType = (int)state.BackpackType;
            self.BackpackSlots = (int)state.BackpackSlots;
            self.Pack = ToIntArray(state.Pack);
            // Once the own samples flow, the row is running.
            if (self.State == "race_ready") {
                self.State = "running";
            }
        }

        /// <summary>Widens a frame's slot list into a fresh array for the participant row.</summary>
        private static int[] ToIntArray(ushort[] values) {
            int[] result = new int[values.Length];
            for (int i = 0; i < values.Length; i++) {
                result[i] = values[i];
            }
            return result;
        }

        /// <summary>The bars as a status list, in STATUSTYPE enum order.</summary>
        private static float[] StatusesOf(byte[] bars) {
            float[] result = new float[GhostStateTrack.StatusCount];
            for (int i = 0; i < result.Length; i++) {
                result[i] = GhostStateTrack.StatusFrom(bars, (CharacterAfflictions.STATUSTYPE)i);
            }
            return result;
        }

        /// <summary>
        /// The strongest status in the shared bar vector, or -1 when none
        /// rises above the noise floor.
        /// </summary>
        private static int TopStatusOf(byte[] bars) {
            int top = -1;
            // A status must be strictly above 0.05 to count. On equal values the lower enum index
            // wins, because later ones must be strictly greater.
            float best = 0.05f;
            for (int i = 0; i < GhostStateTrack.StatusCount; i++) {
                float value = GhostStateTrack.StatusFrom(bars, (CharacterAfflictions.STATUSTYPE)i);
                if (value > best) {
                    best = value;
                    top = i;
                }
            }
            return top;
        }

        /// <summary>Last merged frame time per peer, so identical frames are skipped.</summary>
        private readonly Dictionary<byte, uint> _mergedTime = new Dictionary<byte, uint>();

        /// <summary>
        /// Each read searches the participant list again; nothing is cached.
        /// </summary>
        public RaceParticipant Self { get { return FindSelf(); } }

        public bool SelfIsOut {
            get {
                RaceParticipant self = FindSelf();
                return self != null && (self.State == "finished" || self.State == "dnf");
            }
        }

        private RaceParticipant FindSelf() {
            if (CurrentRace == null) {
                return null;
            }
            string mine = SteamIdentity.GetSteamId64();
            foreach (RaceParticipant p in CurrentRace.Participants) {
                // Ordinal string equality against this client's own Steam ID.
                if (p.SteamId == mine) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds live health, stamina, the inventory and the top status to a
        /// progress report. Everything is sampled through the client's own
        /// ghost-export primitives, so the values mean the same bytes the
        /// ghost stream carries. Strictly additive: a client that cannot be
        /// read sends the report without them.
        /// </summary>
        private static void AddTelemetry(JObject payload) {
            try {
                byte[] bars = GhostStateTrack.SampleBars();
                payload["health"] = GhostStateTrack.HealthFrom(bars);
                payload["stamina"] = GhostStateTrack.StaminaFrom(bars);
                payload["extraStamina"] = GhostStateTrack.ExtraStaminaFrom(bars);
                // The WHOLE loadout, so the modal can show the inventory.
                RankedPeak.Tracking.InventorySnapshot inventory = GhostStateTrack.SampleInventory(0);
                payload["handItem"] = inventory.Hand;
                // The fixed indexes assume at least 3 belt and 4 pack slots. If one throws, the
                // fields already written above stay in the payload and only the rest is missing.
                payload["belt"] = new JArray { inventory.Belt[0], inventory.Belt[1], inventory.Belt[2] };
                payload["backpackType"] = inventory.BackpackType;
                payload["backpackSlots"] = inventory.BackpackSlots;
                payload["pack"] = new JArray { inventory.BackpackItems[0], inventory.BackpackItems[1], inventory.BackpackItems[2], inventory.BackpackItems[3] };

                // The strongest bar, same rule as TopStatusOf.
                int top = -1;
                float topValue = 0.05f;
                for (int i = 0; i < GhostStateTrack.StatusCount; i++) {
                    float value = GhostStateTrack.StatusFrom(bars, (CharacterAfflictions.STATUSTYPE)i);
                    if (value > topValue) {
                        topValue = value;
                        top = i;
                    }
                }
                payload["topStatus"] = top;
            } catch (Exception e) {
                RankedLog.Warning("[Race] Telemetrie nicht lesbar: " + e.Message);
            }
        }

        /// <summary>Optional numeric token - null when the field is absent or JSON null.</summary>
        private static float? OptionalFloat(JToken token) {
            return token != null && token.Type != JTokenType.Null ? token.Value<float>() : (float?)null;
        }

        private static long? OptionalLong(JToken token) {
            return token != null && token.Type != JTokenType.Null ? token.Value<long>() : (long?)null;
        }

        private static bool? OptionalBool(JToken token) {
            return token != null && token.Type != JTokenType.Null ? token.Value<bool>() : (bool?)null;
        }

        private static int? OptionalInt(JToken token) {
            return token != null && token.Type != JTokenType.Null ? token.Value<int>() : (int?)null;
        }

        private static int[] OptionalIntArray(JToken token) {
            // A missing field or a non-array gives null, not an empty array. The renderer tells an
            // older server apart by that null.
            if (token == null || token.Type != JTokenType.Array) {
                return null;
            }
            List<int> values = new List<int>();
            foreach (JToken item in token) {
                // A JSON null slot becomes 65535, the top of the ushort range that frame slots
                // use. Server rows and widened frame slots therefore share one value space.
                values.Add(item.Type == JTokenType.Null ? GhostItemTrack.NoItem : item.Value<int>());
            }
            return values.ToArray();
        }

        // ----- Finish reporting -----

        /// <summary>
        /// Reports a finished (or ended) run of this race to the server,
        /// with its splits, deaths, start time and integrity data. Nothing
        /// is reported once the race is over, nor for a run that began
        /// before this race's level was loaded.
        /// </summary>
        public void ReportFinish(RunRecord record) {
            if (CurrentRace == null || record == null) {
                return;
            }

            if (RaceIsOver) {
                RankedLog.Info("[Race] Ergebnis nicht gemeldet - das Rennen ist bereits beendet.");
                return;
            }

            // No valid run can have been recorded before this race's level
            // began loading. A record that predates the load belongs to an
            // earlier context. An absent stamp is
            // treated as uninformative, never as evidence.
            if (_raceLoadUtc != default(DateTime) && record.StartTimeUtc != default(DateTime) && record.StartTimeUtc < _raceLoadUtc) {
                RankedLog.Warning($"[Race] Ergebnis verworfen: Run begann um {record.StartTimeUtc:HH:mm:ss} UTC, " +
                                  $"vor dem Laden dieses Races ({_raceLoadUtc:HH:mm:ss} UTC) - stammt aus einem frueheren Kontext.");
                return;
            }

            JArray splits = new JArray();
            foreach (SplitRecord split in record.Splits) {
                splits.Add(new JObject {
                    ["SegmentName"] = split.SegmentName,
                    ["ElapsedMs"] = split.ElapsedMs,
                });
            }

            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["result"] = record.Result.ToString(),
                ["totalMs"] = record.TotalMs,
                ["splits"] = splits,
                ["deaths"] = record.Deaths,
                ["modVersion"] = RankedInfo.VERSION,
                ["startTimeUtc"] = record.StartTimeUtc != default(DateTime) ? (JToken)record.StartTimeUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : null,
            };
            // The run's integrity data travels with the result; a record
            // whose data cannot be serialized is still reported.
            try {
                if (record.Integrity != null) {
                    // A failure to serialize the integrity data only drops that field. The finish
                    // is still posted below.
                    payload["integrityData"] = JObject.FromObject(record.Integrity);
                }
            } catch (Exception e) {
                RankedLog.Warning("[Race] Sentinel-Strom nicht anhaengbar: " + e.Message);
            }
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/finish", payload, null, err => {
                RankedLog.Warning($"[Race] Ergebnis-Meldung fehlgeschlagen: {err}");
            }));
        }

        /// <summary>
        /// Gibt das Rennen auf. Nur in einem laufenden
        /// Rennen und nur einmal; wer schon im Ziel oder DNF ist, hat nichts
        /// mehr aufzugeben.
        /// </summary>
        public void Forfeit() {
            // Forfeit is only allowed while the race is running; a countdown or lobby cannot be
            // forfeited.
            if (IsSpectator || CurrentRace == null || CurrentRace.Status != "running") {
                return;
            }
            // Guard against double-fire.
            if (_forfeitSent || SelfIsOut) {
                RankedLog.Info("[Race] Aufgeben uebersprungen - schon aus dem Rennen.");
                return;
            }
            // The flag is set before the request, so repeated presses send nothing more. Only
            // HoldFinishedRace and StopRace clear it.
            _forfeitSent = true;
            RankedLog.Info("[Race] Aufgegeben - wird als DNF gemeldet.");

            RankedPeak.Timer.RaceTimer timer = RankedPeak.Timer.RaceTimer.Instance;
            if (timer != null && timer.State == RankedPeak.Timer.TimerState.Running) {
                // AbortRun ends the run through EndRun, whose ReportFinish already posts the DNF.
                timer.AbortRun();
                return;
            }

            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["result"] = RunResult.Aborted.ToString(),
                ["totalMs"] = timer != null ? timer.CurrentElapsedMs : 0L,
                ["modVersion"] = RankedInfo.VERSION,
            };
            StartCoroutine(PostRoutine("/ranked/races/" + CurrentRace.InviteCode + "/finish", payload, null, err => {
                RankedLog.Warning($"[Race] Aufgeben nicht gemeldet: {err}");
            }));
        }

        /// <summary>Leaves the race: tells the server and tears down locally. A finished race is only put away.</summary>
        public void LeaveRace() {
            if (CurrentRace == null) {
                return;
            }
            // A finished race has nothing left to leave - closing the
            // standings is all that remains.
            if (RaceIsOver) {
                DismissFinishedRace();
                return;
            }
            // The code is read before StopRace, which nulls CurrentRace.
            string invite = CurrentRace.InviteCode;
            JObject payload = new JObject {
                ["steamId"] = SteamIdentity.GetSteamId64(),
            };
            // The leave is not awaited. The local teardown below happens at once, whether or not
            // the server accepts it.
            StartCoroutine(PostRoutine("/ranked/races/" + invite + "/leave", payload, null, null, false));
            StopRace("selbst verlassen");
        }

        /// <summary>Local teardown of the race state. Sends no request to the server.</summary>
        public void StopRace(string reason) {
            if (CurrentRace == null) {
                return;
            }
            RankedLog.Info($"[Race] Freigegeben ({reason}).");
            RankedPeak.Live.RaceLiveConnection.Instance?.Disconnect(reason);
            // Clearing CurrentRace also ends the poll loop and any loading waiters at their next
            // check.
            CurrentRace = null;
            _raceStops++;
            _sawRaceWorld = false;
            RankedPeak.Live.LiveSplitTrack.Clear();

            // Spectator teardown happens here for EVERY stop path, so no
            // exit has to remember it. No-op for racers.
            if (IsSpectator) {
                // This must run before IsSpectator is cleared on the line below, or the spectator
                // teardown would be skipped.
                RankedRunGate.StopSpectating();
            }
            IsSpectator = false;
            LevelLoadPending = false;
            _raceReadySent = false;
            _startApplied = false;
            _forfeitSent = false;

            // A timer still parked in WaitingForInput from the race level's
            // load is aborted here, so the next level has nothing to clean
            // up. A running timer is left alone.
            if (RankedPeak.Timer.RaceTimer.Instance != null
                && RankedPeak.Timer.RaceTimer.Instance.State
                   == RankedPeak.Timer.TimerState.WaitingForInput) {
                // Only a WaitingForInput timer is aborted. A running timer from this race keeps
                // going.
                RankedPeak.Timer.RaceTimer.Instance.AbortRun();
            }

            RaceInputLock.ForceUnlock(reason);
            // Null tells listeners the race is gone, not just changed.
            RaceUpdated?.Invoke(null);
        }

        // ----- Global settings handling -----

        /// <summary>
        /// Puts the game back on the ranked defaults: clears any forced
        /// level, resets the run configuration and drops the seed override.
        /// </summary>
        public static void ResetGameSettings() {
            // A forced level left armed by a race that never ran must not
            // steer the player's next free run.
            RankedGameLauncher.ClearForcedLevel();
            // The method is static, so it can reset the settings without a RaceService instance.
            RunConfigService.ResetToRankedDefaults();
            RankedPeak.Seeds.SeedService.Instance?.ClearOverrideSeed();
        }

        // ----- Plumbing -----

        /// <summary>
        /// Pulls the human-readable message out of the server's JSON error
        /// body ({"error": ..., "message": ...}). For code-carrying bodies
        /// ({"error": ..., "code": ...}) a known CODE is translated locally,
        /// so re-worded server messages don't matter.
        /// </summary>
        private static string ExtractErrorMessage(string body) {
            if (string.IsNullOrEmpty(body)) {
                return null;
            }
            try {
                JObject error = JObject.Parse(body);
                // A code takes precedence over the message, using the localisation key "run.err."
                // followed by the code. Unknown codes fall through to the message.
                string code = error["code"]?.ToString();
                if (!string.IsNullOrEmpty(code)) {
                    string codeKey = "run.err." + code;
                    if (RankedPeak.Localization.Loc.Has(codeKey)) {
                        // The version pair rides the body for exactly this
                        // message; the placeholders are the fallback.
                        return code == "version_mismatch"
                            ? RankedPeak.Localization.Loc.T(codeKey, error["raceGameVersion"]?.ToString() ?? "?", error["yourGameVersion"]?.ToString() ?? MapCatalog.GameVersion)
                            : RankedPeak.Localization.Loc.T(codeKey);
                    }
                }
                string message = error["message"]?.ToString();
                // "message" is preferred; "error" is used only when the message is missing or
                // empty.
                return !string.IsNullOrEmpty(message) ? message : error["error"]?.ToString();
            }
            catch {
                // A body that is not JSON is shown exactly as it came.
                return body; // not JSON - show it as it came
            }
        }

        private RaceInfo ParseState(string json) {
            JObject root = JObject.Parse(json);
            long? serverNow = OptionalLong(root["serverNow"]);
            _parsedServerNow = serverNow;
            // Only the first response that carries serverNow sets the offset. StopRace never
            // clears _hasClockOffset, so the same offset serves every later race in the session.
            if (serverNow != null && !_hasClockOffset) {
                // The offset is server time minus local time at the moment the response is parsed.
                // For example, serverNow 1,000,500 against a local 1,000,000 gives +500, and
                // ServerNowMs then adds those 500 ms to every local reading.
                _serverClockOffsetMs = serverNow.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _hasClockOffset = true;
                RankedLog.Info($"[Race] Uhrenversatz zum Server: {_serverClockOffsetMs} ms.");
            }

            JToken race = root["race"];
            // A response without a "race" object parses to an empty invite code. ApplyState then
            // skips the socket connect.
            RaceInfo info = new RaceInfo {
                InviteCode = race?["inviteCode"]?.ToString() ?? string.Empty,
                HostSteamId = race?["hostSteamId"]?.ToString() ?? string.Empty,
                Mode = race?["mode"]?.ToString() ?? "CustomRace",
                Seed = OptionalInt(race?["seed"]) ?? 0,
                LevelIndex = OptionalInt(race?["levelIndex"]) ?? 0,
                Ascent = OptionalInt(race?["ascent"]) ?? 0,
                Route = OptionalInt(race?["route"]) ?? 0,
                MaxPlayers = OptionalInt(race?["maxPlayers"]) ?? 8,
                AutoStart = OptionalBool(race?["autoStart"]) ?? true,
                GhostsVisible = OptionalBool(race?["ghostsVisible"]) ?? false,
                SpectatorsAllowed = OptionalBool(race?["spectatorsAllowed"]) ?? true,
                SecretSeed = OptionalBool(race?["secretSeed"]) ?? false,
                Status = race?["status"]?.ToString() ?? "lobby",
                StartAt = OptionalLong(race?["startAt"]),
                AutoEndMs = OptionalInt(race?["autoEndMs"]) ?? 0,
                EndAt = OptionalLong(race?["endAt"]),
                CustomRules = RaceRules.FromJson(race?["customRules"]),
                VoiceChat = OptionalBool(race?["voiceChat"]) ?? false,
                ReviveDead = OptionalBool(race?["reviveDead"]) ?? false,
                VoiceRegion = race?["voiceRegion"]?.Type == JTokenType.String ? race["voiceRegion"].ToString() : null,
            };

            JArray participants = root["participants"] as JArray;
            if (participants != null) {
                foreach (JToken p in participants) {
                    // A participant without a state is "joined" and one without a role is
                    // "player". The optional bars stay null when absent.
                    info.Participants.Add(new RaceParticipant {
                        SteamId = p["steamId"]?.ToString() ?? string.Empty,
                        PlayerName = p["playerName"]?.ToString() ?? RankedPeak.Localization.Loc.T("common.anonymous"),
                        State = p["state"]?.ToString() ?? "joined",
                        Role = p["role"]?.ToString() ?? "player",
                        Rank = OptionalInt(p["rank"]),
                        TotalMs = OptionalLong(p["totalMs"]),
                        Deaths = OptionalInt(p["deaths"]) ?? 0,
                        Progress = OptionalFloat(p["progress"]) ?? 0f,
                        Health = OptionalFloat(p["health"]),
                        Stamina = OptionalFloat(p["stamina"]),
                        ExtraStamina = OptionalFloat(p["extraStamina"]),
                        HandItem = OptionalInt(p["handItem"]),
                        TopStatus = OptionalInt(p["topStatus"]),
                        // Full inventory - null from an
                        // older server, which keeps the hand-only rendering.
                        Belt = OptionalIntArray(p["belt"]),
                        BackpackType = OptionalInt(p["backpackType"]),
                        BackpackSlots = OptionalInt(p["backpackSlots"]),
                        Pack = OptionalIntArray(p["pack"]),
                    });
                }
            }
            return info;
        }

        /// <summary>The player name sent with create, join and spectate requests.</summary>
        private static string ReadPlayerName() { return PlayerNameSanitizer.Current(null); }

        private IEnumerator PostRoutine(string path, JObject payload, Action<RaceInfo> onSuccess, Action<string> onError, bool applyResponse = true) {
            string url = RankedConfig.ApiBaseUrl + path;
            using UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
            // The body is compact UTF-8 JSON, matching the Content-Type set below.
            byte[] body = System.Text.Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-API-Key", RankedConfig.ApiKey);
            // Each request gives up after 10 s and reports through onError.
            request.timeout = 10;
            int stops = _raceStops;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success) {
                string errorBody = request.downloadHandler != null ? request.downloadHandler.text : null;
                // An empty or null body yields null here, so the transport error is reported
                // instead.
                string reason = ExtractErrorMessage(errorBody) ?? request.error;
                RankedLog.Warning($"[Race] POST {path} fehlgeschlagen: {errorBody ?? request.error}");
                onError?.Invoke(reason);
                yield break;
            }
            // Leave runs with applyResponse false. StopRace has already cleared CurrentRace by the
            // time the reply arrives, and applying it would bring the race back and restart
            // polling. The same holds for any answer to a race stopped while it was on its way.
            if (!applyResponse || stops != _raceStops) {
                // Fire-and-forget writes (leave) carry no state the modal
                // consumes.
                yield break;
            }
            ApplyState(request.downloadHandler.text);
            // Polling starts from the first successful POST that leaves a race in hand. An
            // existing loop is not restarted.
            if (CurrentRace != null && _pollRoutine == null) {
                BeginPolling();
            }
            onSuccess?.Invoke(CurrentRace);
        }
    }
}
