using System;
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Live;
using RankedPeak.Localization;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Tracking;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace RankedPeak.Replay
{
    /// <summary>
    /// Laesst einen gerankten Lauf noch einmal ablaufen - aus dem eigenen Speicher oder,
    /// bei fremden Laeufen, vom Server.
    ///
    /// Der Ablauf: normaler Lauf-Startflow (dieselben Optionen, derselbe Ablauf).
    /// Sobald die Figur auf der Insel steht, wird sie geparkt (Renderer + Physik aus,
    /// Eingaben gesperrt) und die Kamera folgt dem Geist. Waehrend die Vormerkung
    /// besteht, wird nichts anderes gestartet (RankedRunGate).
    /// </summary>
    public class ReplayService : MonoBehaviour
    {
        /// <summary>
        /// The single live instance, set in Awake; the static properties below read the replay
        /// state through it.
        /// </summary>
        public static ReplayService? Instance { get; private set; }

        /// <summary>Tempo-Stufen (1 = Echtzeit).</summary>
        private static readonly float[] Speeds = { 0.25f, 0.5f, 1f, 2f, 4f };
        /// <summary>Farbe des eigenen Geists in der Trainingspause.</summary>
        private static readonly Color SelfColor = new Color(0.72f, 0.45f, 1f);

        /// <summary>
        /// Trainingspause: das Spiel steht still (Timescale 0), Geist und eigene Spur
        /// lassen sich durchsehen.
        /// </summary>
        private bool _trainingPause;
        /// <summary>Eigener Stand bei der Pause - die Obergrenze, wohin vorzuspulen ist.</summary>
        private long _pausedAtMs;
        /// <summary>Wo der eigene Strang gerade steht (nur in der Trainingspause relevant).</summary>
        private double _ownMs;
        /// <summary>Kopplung aufgehoben: beide Spuren einzeln. Der Geist bleibt, wo er war.</summary>
        private bool _linked = true;
        /// <summary>
        /// Time scale in effect when the training pause began, restored on resume. A scale of zero
        /// is stored as 1, so resuming does not leave the game frozen.
        /// </summary>
        private float _savedTimeScale = 1f;
        /// <summary>
        /// The self ghost model, its pose rig and its name tag exist only during a training pause:
        /// BuildSelf creates them, DestroySelf drops them and PoseSelf moves them in every
        /// LateUpdate.
        /// </summary>
        private RankedPeak.Tracking.GhostModel? _selfModel;
        private GhostPoseRig? _selfRig;
        private GhostNameTag? _selfTag;

        /// <summary>
        /// Index into Speeds. NormalSpeed is 2, which selects the 1x entry.
        /// </summary>
        private int _speedIndex = ReplayService.NormalSpeed;
        /// <summary>
        /// Set by Launch once the gate has accepted the replay, and cleared by Begin. While it is
        /// set, Update only waits for the island and the character.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Real time at Launch, so the wait in Update counts at least three seconds whatever the
        /// time scale is.
        /// </summary>
        private float _pendingSince;
        /// <summary>
        /// True while either the replay or the training pause is on screen; both share the
        /// per-frame path in Update.
        /// </summary>
        private bool _running;
        private string _ownerName = string.Empty;
        /// <summary>
        /// Ghost playback position in milliseconds. It is a double so that fractional steps add up
        /// without rounding, for example 2.5 ms per 10 ms frame at 0.25x.
        /// </summary>
        private double _ms;
        private bool _paused;
        /// <summary>
        /// Recording length in milliseconds. Zero means unknown: seeking then has no upper bound
        /// and playback never stops on its own.
        /// </summary>
        private long _lengthMs;
        /// <summary>
        /// Frame number of the last handled press of the training-pause key.
        /// </summary>
        private int _keyFrame = -1;
        /// <summary>
        /// Docked means the camera follows the ghost anchor; undocked means free flight with the
        /// movement keys.
        /// </summary>
        private bool _docked = true;
        /// <summary>
        /// Free-flight speeds in world units per second. FastSpeed applies while Left Shift is
        /// held.
        /// </summary>
        private const float BaseSpeed = 25f;
        private const float FastSpeed = 90f;
        /// <summary>
        /// Starting follow distance behind the ghost. The mouse wheel changes the working copy in
        /// _followDistance, within 1.5 to 25.
        /// </summary>
        private const float FollowDistance = 5f;
        private const float LookSensitivity = 2.2f;
        private const int NormalSpeed = 2;
        /// <summary>
        /// Bar size. The training bar is taller because it holds a second timeline, and BuildBar
        /// moves the button row down from 80 to 118 for it.
        /// </summary>
        private const float BarWidth = 1800f;
        private const float ReplayBarHeight = 150f;
        private const float TrainingBarHeight = 172f;
        private float _followDistance = FollowDistance;
        /// <summary>
        /// The game's camera controller. It is disabled while this class moves its transform, and
        /// on release it gets back the enabled state it had before.
        /// </summary>
        private MainCameraMovement? _cameraMovement;
        private bool _cameraMovementWasEnabled;
        private Transform? _rig;
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Renderers that this class forced off itself, so that ShowCharacter switches only these
        /// back on.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new();
        /// <summary>
        /// Landscape helpers created in Begin, updated each frame with the ghost's reached segment,
        /// and restored and nulled in End. They stay null outside a replay.
        /// </summary>
        private SpectatorHazards? _hazards;
        private SpectatorSegments? _segments;
        /// <summary>
        /// Reused list of segment indices handed to the segment helper; it is cleared and refilled
        /// every frame.
        /// </summary>
        private readonly List<int> _prioritySegments = new();
        private RectTransform? _bar;
        private Slider? _slider;
        private Slider? _ownSlider;
        private TextMeshProUGUI? _ghostLabel;
        private TextMeshProUGUI? _ownLabel;
        private Button? _linkButton;
        private TextMeshProUGUI? _timeLabel;
        private TextMeshProUGUI? _titleLabel;
        private TextMeshProUGUI? _hintLabel;
        private Button? _playButton;
        /// <summary>
        /// One pill for each entry of Speeds, kept so RefreshBar can highlight the active speed.
        /// </summary>
        private readonly Button[] _speedButtons = new Button[Speeds.Length];
        private Button? _dockButton;
        private Button? _liveButton;
        private Button? _restartButton;
        /// <summary>
        /// True while a rewind snapshot is being restored by coroutine. It blocks a second restart
        /// and makes the restart pill show "...".
        /// </summary>
        private bool _restoring;
        /// <summary>
        /// HUD canvas state from before hiding, so RestoreGameHud brings the HUD back as it was
        /// instead of forcing it on.
        /// </summary>
        private bool _hudWasEnabled = true;
        /// <summary>Naechster Zeitpunkt, zu dem der Status der geparkten Figur geleert wird.</summary>
        private float _nextStatusClear;

        /// <summary>
        /// Registers this component as the instance; a component that wakes later replaces an
        /// earlier one.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// A replay that is only pending and has not begun does not count as active.
        /// </summary>
        public static bool Active => Instance != null && Instance._running;

        /// <summary>
        /// Cursor soll im Replay freigegeben sein (Leiste klicken) ausser beim Umschauen
        /// mit der rechten Taste - wie beim Spectate.
        /// </summary>
        public static bool CursorFree =>
            ReplayService.Active && !Input.GetMouseButton(1);

        /// <summary>Laufende Playback-Position des Geists in Millisekunden.</summary>
        public long ElapsedMs => (long)_ms;

        /// <summary>
        /// Zero while paused, otherwise the selected factor; index 3, for example, gives 2.
        /// </summary>
        public float PlaybackRate => _paused ? 0f : ReplayService.Speeds[_speedIndex];

        /// <summary>Trainingspause aktiv.</summary>
        public static bool TrainingPaused => Active && Instance!._trainingPause;

        /// <summary>
        /// Um wie viel die Ghost-Spur nach einer Trainingspause gegen die Spielzeit
        /// verschoben ist. Die Spur wird verschoben, nie gedehnt.
        /// </summary>
        public static long GhostOffsetMs { get; private set; }

        // -------- Start --------

        /// <summary>Einstieg wenn der Lauf auf dem Server liegt (nach dem Fetch).</summary>
        public void StartFromServer(string runId,
                                    string playerName,
                                    long totalMs,
                                    int seed,
                                    int levelIndex,
                                    string mapSetHash,
                                    int routeIndex,
                                    Action<string>? onError)
        {
            // Without the duel service the ghost cannot be fetched, so the error is reported at
            // once and nothing is launched.
            DuelService? dueling = DuelService.Instance;
            if (dueling == null)
            {
                onError?.Invoke(Loc.T("replay.err.noData"));
                return;
            }

            RankedLog.Info("[Replay] Lade Lauf " + runId + " von " + playerName + "...");
            // The fetch completes through the callback. Launch runs only there, and only when
            // loading succeeded; on failure the caller gets the no-ghost-data text.
            dueling.LoadGhostForReplay(runId,
                                       playerName,
                                       totalMs,
                                       delegate(bool ok)
                                       {
                                           if (!ok)
                                           {
                                               onError?.Invoke(Loc.T("duel.err.noGhostData", playerName));
                                               return;
                                           }

                                           // An ascent of -1 tells Launch that a server run has no
                                           // known ascent, so only the route option is applied.
                                           Launch(playerName, seed, levelIndex, mapSetHash, -1, routeIndex, onError);
                                       });
        }

        /// <summary>Einstieg aus dem eigenen Speicher - die Aufnahme liegt schon im RAM.</summary>
        public bool StartFromLocal(RunRecord run, Action<string>? onError)
        {
            // Returns false with an error when no stored climb with point data matches the run.
            // Otherwise the ghost is installed before the launch.
            ClimbRecord? climb = FindLocalClimb(run);
            if (climb == null)
            {
                onError?.Invoke(Loc.T("replay.err.noData"));
                return false;
            }

            // LoadReplay is called on the found record before its data fields are read and passed
            // to the playback service.
            Plugin.ClimbStorage?.LoadReplay(climb);

            string owner = Loc.T("replay.you");
            GhostPlaybackService.Instance?.SetExternalGhost(owner,
                                                            "Hiker",
                                                            0,
                                                            run.TotalMs,
                                                            climb.PointData,
                                                            climb.AnimData,
                                                            climb.ItemData,
                                                            climb.StateData,
                                                            climb.InventoryData,
                                                            isDuel: false,
                                                            run.Splits,
                                                            climb.MotionData,
                                                            climb.LookData,
                                                            climb.PlacedData);
            // Local runs pass their stored ascent, so Launch applies it together with the route.
            Launch(owner, run.Seed, run.LevelIndex, run.MapSetHash, run.AscentLevel, run.RouteIndex, onError);
            return true;
        }

        /// <summary>Gibt es zum Lauf eine auswertbare Aufnahme im eigenen Speicher?</summary>
        public static bool HasLocalRecording(RunRecord? run) => ReplayService.FindLocalClimb(run) != null;

        /// <summary>
        /// Returns the first stored climb whose RunId matches and whose PointData is not empty. A
        /// matching climb without point data is skipped and the search goes on. A null run or
        /// missing storage gives null.
        /// </summary>
        private static ClimbRecord? FindLocalClimb(RunRecord? run)
        {
            var storage = Plugin.ClimbStorage;
            if (run == null || storage == null)
            {
                return null;
            }

            foreach (ClimbRecord climb in storage.GetClimbs())
            {
                if (climb.RunId != run.Id)
                {
                    continue;
                }

                // Ohne PointData laesst sich nichts abspielen.
                if (!string.IsNullOrEmpty(climb.PointData))
                {
                    return climb;
                }
            }

            return null;
        }

        private void Launch(string ownerName,
                            int seed,
                            int levelIndex,
                            string mapSetHash,
                            int ascent,
                            int routeIndex,
                            Action<string>? onError)
        {
            // Die Optionen MUESSEN zum Lauf passen: erst die Ranglisten-Vorgaben, dann die
            // Optionen der gelaufenen Strecke.
            RunConfigService.ResetToRankedDefaults();
            // Custom options are applied only when the run had them. Ascent -1 with route 0 keeps
            // the plain ranked defaults, ascent -1 with route 2 applies ascent 0 with route 2, and
            // ascent 3 with route 0 applies ascent 3 with route 0. A negative route is raised to
            // 0.
            if (ascent >= 0 || routeIndex > 0)
            {
                int appliedAscent = ascent >= 0 ? ascent : 0;
                RunConfigService.ApplyCustomRun(appliedAscent, Math.Max(0, routeIndex));
            }

            // Seed + Ziel setzen wie beim Duell-Ghostlauf.
            DuelService.ApplyGhostRun(seed, levelIndex, mapSetHash, ownerName);

            // The gate may refuse. Its stored refusal text goes to the caller, the replay is not
            // marked pending, and Update therefore does nothing further.
            if (!RankedRunGate.SelectForReplay(levelIndex))
            {
                onError?.Invoke(RankedRunGate.LastRefusal);
                return;
            }

            // These fields are set only after the gate has accepted. The game then loads straight
            // to the island, and Update takes over from there.
            _ownerName = ownerName;
            _pending = true;
            _pendingSince = Time.realtimeSinceStartup;
            RankedLog.Info("[Replay] Starte: " + ownerName + ", Seed " + seed + ", Index " + levelIndex
                           + ", Strecke " + routeIndex + ".");
            RankedGameLauncher.LaunchDirectToIsland();
        }

        // -------- Lauf --------

        private void Update()
        {
            // Ist die Replay-Vormerkung am Gate weg, endet auch das Replay - sonst startet
            // der naechste Lauf stumm als Replay.
            if ((_pending || (_running && !_trainingPause)) && !RankedRunGate.Replaying)
            {
                // End restores nothing when the replay had not begun yet, so a pending replay just
                // drops its mark here.
                End("Vormerkung aufgehoben");
                return;
            }

            // The training key is checked before the pending and running branches, so it can start
            // a pause while no replay exists.
            HandleTrainingKey();

            // Laeuft das Training nicht mehr (Tod, Reset, Rueckkehr), endet die Pause.
            if (_trainingPause && _running && !ReplayService.TrainingStillRunning())
            {
                EndTrainingPause("Lauf nicht mehr aktiv");
                return;
            }

            if (_pending && !_running)
            {
                // Warten bis Insel geladen, Figur da UND bei vollem Bewusstsein.
                bool island = SceneManager.GetActiveScene().name.StartsWith("Level_", StringComparison.Ordinal);
                Character? c = Character.localCharacter;
                // Besides the scene and character checks, at least three seconds of real time must
                // have passed since Launch.
                if (island && c != null && Time.realtimeSinceStartup - _pendingSince > 3f
                    && !c.data.dead && c.data.fullyConscious)
                {
                    Begin();
                }
                // Returns on every waiting frame, so no playback, key handling or bar refresh
                // happens before Begin.
                return;
            }

            // Die Rewind-Kopien folgen der laufenden Spielzeit des Trainings - ohne
            // laufendes Training werden sie verworfen.
            else if (!_running && ReplayService.TrainingStillRunning())
            {
                // Snapshots are taken only while neither replay nor pause runs, and each is keyed
                // by the timer's elapsed milliseconds.
                PracticeRewind.Record(RaceTimer.Instance!.CurrentElapsedMs);
            }
            else if (!_running && !ReplayService.TrainingStillRunning())
            {
                if (PracticeRewind.Count > 0)
                {
                    PracticeRewind.Clear();
                }

                // Whenever no training runs, the shared ghost offset is reset, so the next
                // training starts with the ghost in step with the timer.
                GhostOffsetMs = 0;
            }

            if (!_running)
            {
                return;
            }

            if (!_trainingPause)
            {
                // Parking upkeep applies only to a real replay. In the training pause the
                // character stays where the player left it.
                KeepCharacterParked();
            }

            // The time scale is set again every frame, so the game stays frozen even if something
            // changes the scale during the pause.
            if (_trainingPause && Time.timeScale != 0f)
            {
                Time.timeScale = 0f;
            }

            HandleKeys();

            if (!_paused)
            {
                // The length only grows, so a longer value reported by the playback service after
                // Begin is picked up. At 2x with a 16 ms frame, the step below adds 32 ms.
                _lengthMs = Math.Max(_lengthMs, GhostPlaybackService.Instance?.RecordingLengthMs ?? 0L);
                // Unscaled - bei Spiel-Pause laeuft die Wiedergabe weiter.
                SeekGhost(_ms + (Time.unscaledDeltaTime * 1000.0 * ReplayService.Speeds[_speedIndex]));
                // At or past the end, playback pauses itself. With an unknown length of 0 it never
                // does.
                if (_lengthMs > 0L && _ms >= _lengthMs)
                {
                    _paused = true;
                }
            }

            // Checked every frame because the game can still open its pause menu.
            CloseGamePauseMenu();
            if (!_trainingPause)
            {
                // The landscape follows the ghost only in a replay; in the training pause the
                // world is frozen and left alone.
                UpdateLandscape();
            }

            // Refreshed last, so the bar shows the state after this frame's keys and seeks.
            RefreshBar();
        }

        /// <summary>
        /// LateUpdate runs after the frame's other updates, so the camera placement and the
        /// self-ghost pose set here are what the frame shows.
        /// </summary>
        private void LateUpdate()
        {
            if (_running)
            {
                DriveCamera();
            }

            if (_trainingPause)
            {
                PoseSelf();
            }
        }

        /// <summary>
        /// Resets playback to the start at 1x, docked, and reads the current recording length. It
        /// then runs each setup step separately, with BuildBar last so the bar can read the values
        /// set above.
        /// </summary>
        private void Begin()
        {
            _pending = false;
            _running = true;
            _ms = 0d;
            _paused = false;
            _speedIndex = ReplayService.NormalSpeed;
            _docked = true;
            _lengthMs = GhostPlaybackService.Instance?.RecordingLengthMs ?? 0L;

            // Each step goes through Step, so a failing step is logged and the following steps
            // still run.
            Step("Eingaben sperren", RaceInputLock.Lock);
            Step("Figur parken", ParkCharacter);
            Step("Kamera uebernehmen", TakeCamera);
            Step("Anzeige des Spiels aus", HideGameHud);
            Step("Landschaft vorbereiten", () =>
            {
                _hazards = new SpectatorHazards();
                _segments = new SpectatorSegments();
                // Hazards are suppressed right away, and UpdateLandscape suppresses them again
                // after every segment update.
                _hazards.Suppress();
            });
            Step("Leiste bauen", BuildBar);

            RankedLog.Info("[Replay] Laeuft: " + _ownerName + ", Laenge " + ReplayService.FormatTime(_lengthMs) + ".");
        }

        private void End(string reason)
        {
            // In der Trainingspause heisst Beenden: weiterspielen.
            if (_trainingPause)
            {
                EndTrainingPause(reason);
                return;
            }

            // wasRunning tells a replay that only waited for the island, which has nothing to
            // restore, apart from one that had begun.
            bool wasRunning = _running;
            _pending = false;
            _running = false;
            if (!wasRunning)
            {
                return;
            }

            // Jeder Schritt fuer sich: ein werfender Schritt darf das Wiederherstellen der
            // anderen nicht abbrechen.
            RankedLog.Info("[Replay] Beendet (" + reason + ").");
            Step("Kamera zurueck", ReleaseCamera);
            Step("Figur zeigen", ShowCharacter);
            Step("Anzeige des Spiels an", RestoreGameHud);
            Step("Landschaft zurueck", delegate
            {
                _segments?.Restore();
                _hazards?.Restore();
                _segments = null;
                _hazards = null;
            });
            Step("Eingaben frei", () => RaceInputLock.ForceUnlock("Replay beendet"));
            // The bar is destroyed outside Step. Its reference is cleared in any case, so
            // RefreshBar and OverBar see no bar afterwards.
            if (_bar != null)
            {
                UnityEngine.Object.Destroy(_bar.gameObject);
            }

            _bar = null;
            // Both the server path and the local path install their data as an external ghost, so
            // clearing it ends either kind of replay.
            GhostPlaybackService.Instance?.ClearExternalGhost();
        }

        /// <summary>
        /// Bound to the exit pill. In the training pause it resumes play. In a replay it ends the
        /// replay and then leaves the current game, and if leaving throws, the error is logged
        /// instead of passed on.
        /// </summary>
        private void Leave()
        {
            if (_trainingPause)
            {
                EndTrainingPause("WEITER");
                return;
            }

            End("BEENDEN");
            try
            {
                global::Player.LeaveCurrentGame();
            }
            catch (Exception ex)
            {
                RankedLog.Error("[Replay] Rueckweg fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one action and logs any exception under the given step name instead of passing it
        /// on.
        /// </summary>
        private static void Step(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RankedLog.Error("[Replay] Schritt '" + what + "' fehlgeschlagen: " + ex.Message);
            }
        }

        // -------- Trainingspause --------

        /// <summary>
        /// Massstab der Zeitleisten: im Replay die Laenge der Aufnahme, in der
        /// Trainingspause das Laengere von Aufnahme und Pausenstand.
        /// </summary>
        private double Scale => Math.Max(1L, _trainingPause ? Math.Max(_lengthMs, _pausedAtMs) : _lengthMs);

        private void SeekGhost(double ms)
        {
            // Clamps to the range from 0 to the length, or only to 0 when the length is unknown.
            // With length 90000, a target of 95000 gives 90000 and a target of -3000 gives 0.
            double ceiling = (_lengthMs > 0 ? _lengthMs : double.MaxValue);
            double next = Math.Max(0d, Math.Min(ceiling, ms));

            // Gekoppelt rueckt die eigene Spur in der Trainingspause um denselben Weg mit,
            // hoechstens bis zum Pausenstand.
            double delta = next - _ms;
            _ms = next;
            if (_trainingPause && _linked)
            {
                // Example: the ghost moves from 10000 to 15000 while the own track stands at 40000
                // and the pause was at 42000. The own track becomes min(42000, 45000) = 42000.
                _ownMs = Math.Max(0d, Math.Min((double)_pausedAtMs, _ownMs + delta));
            }
        }

        /// <summary>
        /// Den eigenen Strang spulen. Gekoppelt zieht der Geist den gleichen Weg nach,
        /// entkoppelt bleibt der Geist stehen, wo er war.
        /// </summary>
        private void SeekOwn(double ms)
        {
            // The own track is clamped to the range from 0 to the pause point. With a pause at
            // 60000, a target of 70000 gives 60000.
            double target = Math.Max(0d, Math.Min((double)_pausedAtMs, ms));
            double delta = target - _ownMs;
            _ownMs = target;
            if (_linked)
            {
                double ceiling = (_lengthMs > 0 ? _lengthMs : double.MaxValue);
                // Linked, the ghost moves by the same delta within its own bounds. If the own
                // track goes from 45000 to 40000, a ghost at 20000 goes to 15000.
                _ms = Math.Max(0d, Math.Min(ceiling, _ms + delta));
            }
        }

        private void TogglePause()
        {
            // Am Ende der Aufnahme beginnt Abspielen wieder von vorn.
            if (_paused && _lengthMs > 0L && _ms >= _lengthMs)
            {
                // A paused ghost at or past the end jumps back to 0 before playing; an unknown
                // length of 0 never triggers this.
                SeekGhost(0d);
            }

            _paused = !_paused;
        }

        private void HandleKeys()
        {
            // The seek step is at least one second: a configured 0.5 becomes 1000 ms, and 5
            // becomes 5000 ms. The value is read again on every frame.
            double seekMs = Math.Max(1f, Plugin.ReplaySeekSeconds.Value) * 1000.0;
            KeyCode playKey = Plugin.ReplayPlayPauseKey.Value;
            // Liegt Abspielen auf der Trainingspausen-Taste, gehoert sie in der Pause dieser.
            if (ReplayService.KeyDown(playKey) && (!_trainingPause || playKey != Plugin.TrainingPauseKey.Value))
            {
                TogglePause();
            }

            // Seeking uses SeekGhost, so a linked own track in the training pause moves along with
            // the ghost.
            if (ReplayService.KeyDown(Plugin.ReplaySeekBackKey.Value))
            {
                SeekGhost(_ms - seekMs);
            }

            if (ReplayService.KeyDown(Plugin.ReplaySeekForwardKey.Value))
            {
                SeekGhost(_ms + seekMs);
            }

            if (ReplayService.KeyDown(Plugin.ReplaySlowerKey.Value))
            {
                // _speedIndex stays a valid index into Speeds, from 0 to 4.
                _speedIndex = Math.Max(0, _speedIndex - 1);
            }

            if (ReplayService.KeyDown(Plugin.ReplayFasterKey.Value))
            {
                _speedIndex = Math.Min(ReplayService.Speeds.Length - 1, _speedIndex + 1);
            }

            if (ReplayService.KeyDown(Plugin.ReplayDockKey.Value))
            {
                // Docking is toggled here and by the dock pill; DriveCamera reads it every
                // LateUpdate.
                _docked = !_docked;
            }

            // Mausrad zoomt die Verfolgerkamera - nicht ueber der Leiste.
            float scroll = Input.mouseScrollDelta.y;
            // The wheel zooms only while docked, because free flight has no follow distance.
            if (_docked && Mathf.Abs(scroll) > 0.01f && !OverBar())
            {
                // Each unit of wheel movement changes the distance by 0.6, so scrolling up by 1
                // from 5 gives 4.4, and the result stays between 1.5 and 25.
                _followDistance = Mathf.Clamp(_followDistance - (scroll * 0.6f), 1.5f, 25f);
            }
        }

        private static bool KeyDown(KeyCode key)
        {
            // An unbound key (KeyCode.None) never counts as pressed.
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        private void HandleTrainingKey()
        {
            // A press is handled at most once per frame. The frame number is stored before acting,
            // so a repeat call within the same frame returns here.
            if (!ReplayService.KeyDown(Plugin.TrainingPauseKey.Value) || Time.frameCount == _keyFrame)
            {
                return;
            }

            // While a modal window is open or hotkeys are suppressed, the key is ignored and the
            // frame is not marked.
            if (ModalGuard.AnyOpen || ModalGuard.HotkeysSuppressed)
            {
                return;
            }

            _keyFrame = Time.frameCount;
            // A press during the pause resumes play. A press while a replay runs or is pending
            // does nothing, since neither branch applies.
            if (_trainingPause && _running)
            {
                EndTrainingPause("Taste");
                return;
            }

            if (!_running && !_pending)
            {
                BeginTrainingPause();
            }
        }

        private static bool TrainingStillRunning()
        {
            RaceTimer? t = RaceTimer.Instance;
            // All of these must hold: a ranked run in ghost-training mode, a timer in the Running
            // state, and a local character.
            return RankedRunGate.IsRankedRun
                   && RankedRunGate.CurrentMode() == GameMode.GhostTraining
                   && t != null
                   && t.State == TimerState.Running
                   && Character.localCharacter != null;
        }

        public void BeginTrainingPause()
        {
            // Public entry. Outside a running ghost training it only logs and returns.
            if (!ReplayService.TrainingStillRunning())
            {
                RankedLog.Info("[Training] Pause nur im laufenden Ghost-Training.");
                return;
            }

            GhostPlaybackService? ghost = GhostPlaybackService.Instance;
            _trainingPause = true;
            _running = true;
            // The pause point is the timer's current time. The ghost is placed behind it by the
            // carried offset: a pause at 60000 with an offset of 5000 shows the ghost at 55000,
            // and the result never goes below 0.
            _pausedAtMs = RaceTimer.Instance!.CurrentElapsedMs;
            _ownMs = _pausedAtMs;
            _ms = Math.Max(0L, _pausedAtMs - ReplayService.GhostOffsetMs);
            _linked = true;
            _paused = true;
            _speedIndex = ReplayService.NormalSpeed;
            // The pause starts undocked, so the camera stays at the game's current view instead of
            // jumping to the ghost.
            _docked = false;
            _ownerName = ghost?.CurrentGhostPlayerName ?? string.Empty;
            _lengthMs = ghost?.RecordingLengthMs ?? 0L;

            // A scale that is already zero is not saved as such, so resuming falls back to 1.
            _savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;

            // Unlike Begin, the character is not parked and the landscape is not touched; the self
            // ghost is built before the bar.
            Step("Eingaben sperren", RaceInputLock.Lock);
            Step("Kamera uebernehmen", TakeCamera);
            Step("Anzeige des Spiels aus", HideGameHud);
            Step("Eigener Geist", BuildSelf);
            Step("Leiste bauen", BuildBar);

            RankedLog.Info("[Training] Pausiert bei " + ReplayService.FormatTime(_pausedAtMs) + " (Ghost-Versatz "
                           + ReplayService.GhostOffsetMs + " ms).");
        }

        /// <summary>
        /// Der Versatz, mit dem der Geist beim Weiterlaufen ab <paramref name="ownResumeMs"/>
        /// an seiner gerade gezeigten Stelle weitermacht.
        /// </summary>
        private long OffsetFor(long ownResumeMs)
        {
            // Unlinked: the gap between the resume time and the ghost. Resuming at 60000 with the
            // ghost left at 50000 gives 10000, and play goes on with the ghost at 50000.
            if (!_linked)
            {
                return ownResumeMs - (long)_ms;
            }

            // Gekoppelt haelt der Geist den Abstand zum eigenen Strang.
            return (long)(_ownMs - _ms);
        }

        /// <summary>Weiterlaufen - mit dem Versatz, den die Pause hinterlassen hat.</summary>
        private void EndTrainingPause(string reason, long? offset = null)
        {
            // Does nothing outside a pause, so the End and Leave paths can call it freely.
            if (!_trainingPause)
            {
                return;
            }

            // An offset passed in by RestartFromHere takes precedence; otherwise the offset is
            // computed for resuming at the pause point.
            ReplayService.GhostOffsetMs = offset ?? OffsetFor(_pausedAtMs);
            // Places the ghost where it will continue. A pause point of 60000 with an offset of
            // 10000 gives 50000, never below 0.
            _ms = Math.Max(0L, _pausedAtMs - ReplayService.GhostOffsetMs);
            _trainingPause = false;
            // Clearing _running hands Update back to recording rewind snapshots while the training
            // runs.
            _running = false;
            Time.timeScale = _savedTimeScale;

            Step("Kamera zurueck", ReleaseCamera);
            Step("Anzeige des Spiels an", RestoreGameHud);
            Step("Eingaben frei", () => RaceInputLock.ForceUnlock("Trainingspause beendet"));
            Step("Eigener Geist weg", DestroySelf);
            if (_bar != null)
            {
                UnityEngine.Object.Destroy(_bar.gameObject);
            }

            _bar = null;
            RankedLog.Info("[Training] Weiter (" + reason + ") bei " + ReplayService.FormatTime(_pausedAtMs)
                           + ", Ghost-Versatz " + ReplayService.GhostOffsetMs + " ms.");
        }

        /// <summary>
        /// Rebuilds the self ghost from scratch, so a leftover model from an earlier pause is
        /// destroyed first.
        /// </summary>
        private void BuildSelf()
        {
            DestroySelf();

            Color tint = ReplayService.SelfColor;
            // The own ghost is drawn half transparent in SelfColor; its name tag uses the opaque
            // color.
            tint.a = 0.5f;
            _selfModel = GhostModelFactory.Create("RankedPeak_SelfGhost", tint);
            // The factory may return null. There is then no self ghost, and PoseSelf returns early
            // every frame.
            if (_selfModel == null)
            {
                return;
            }

            // Die Pose wird jede Frame selbst gesetzt - der Animator stoert nur.
            if (_selfModel.Animator != null)
            {
                _selfModel.Animator.enabled = false;
            }

            // The rig is built from the model root and is what GhostPose.Apply writes bone poses
            // into.
            _selfRig = GhostPoseRig.From(_selfModel.Root.transform);

            Canvas? canvas = NativeUiFactory.GetCanvas();
            _selfTag = GhostNameTag.Create(Loc.T("replay.you"), false, canvas != null ? canvas.transform : null);
            _selfTag?.SetColor(ReplayService.SelfColor);
        }

        /// <summary>
        /// Works even when nothing was built: the model is destroyed only if present, and the tag
        /// call is null-conditional.
        /// </summary>
        private void DestroySelf()
        {
            if (_selfModel != null)
            {
                GhostModelFactory.Destroy(_selfModel);
            }

            _selfModel = null;
            _selfRig = null;
            _selfTag?.Destroy();
            _selfTag = null;
        }

        /// <summary>Stellt den eigenen Geist an die Stelle des eigenen Strangs (LateUpdate).</summary>
        private void PoseSelf()
        {
            if (_selfModel == null || _selfModel.Root == null)
            {
                return;
            }

            // The pose comes from the tracking service's own motion record at the current
            // own-track time.
            GhostMotionTrack.Sample? sample = ClimbTrackingService.Instance?.OwnMotionAt((long)_ownMs);
            // Direkt am Pausenstand steht die echte Figur - dort kein zweiter Geist.
            bool show = sample != null && _pausedAtMs - _ownMs > 300d;
            if (_selfModel.Root.activeSelf != show)
            {
                _selfModel.Root.SetActive(show);
            }

            if (!show)
            {
                _selfTag?.Hide();
                return;
            }

            Transform t = _selfModel.Root.transform;
            // Position gets the model's offset added, and rotation uses only the sample's yaw, so
            // the ghost stands upright.
            t.SetPositionAndRotation(sample!.Position + _selfModel.ModelOffset,
                                     Quaternion.Euler(0f, sample.YawDegrees, 0f));
            if (_selfRig != null && sample.PoseFrame != null)
            {
                GhostPose.Apply(_selfRig, sample.PoseFrame, sample.Position);
            }

            Transform? head = _selfModel.Arms?.Head;
            // The tag sits 0.6 above the head bone, or, without a head, 1.6 + 0.6 = 2.2 above the
            // root.
            _selfTag?.Update((head != null ? head.position : t.position + Vector3.up * 1.6f) + Vector3.up * 0.6f, true);
        }

        // -------- Figur --------

        /// <summary>
        /// Renderer + Physik aus - die Figur bleibt unsichtbar und unbewegt stehen.
        /// </summary>
        private void ParkCharacter()
        {
            // Without a local character nothing is parked, and ShowCharacter later finds no
            // renderers to restore.
            Character? c = Character.localCharacter;
            if (c == null)
            {
                return;
            }

            // Kinematic: unbeeinflusst von Physik und Wind.
            c.refs.ragdoll.ToggleKinematic(true);

            // Nur Renderer, die noch sichtbar waren - solche, die das Spiel selbst
            // ausgeschaltet hat, bleiben beim Zurueckholen aus.
            _hiddenRenderers.Clear();
            // Inactive children are included, and only renderers that were still rendering are
            // switched off and recorded.
            foreach (Renderer renderer in c.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    _hiddenRenderers.Add(renderer);
                }
            }
        }

        private void ShowCharacter()
        {
            foreach (Renderer renderer in _hiddenRenderers)
            {
                // Unity's null check also skips renderers destroyed since parking.
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }

            _hiddenRenderers.Clear();
            // Physics is handed back only if a local character still exists.
            Character? c = Character.localCharacter;
            if (c != null){
                    c.refs.ragdoll.ToggleKinematic(false);
                }
        }

        /// <summary>Leert einmal pro Sekunde die Statuswerte der geparkten Figur.</summary>
        private void KeepCharacterParked()
        {
            // Throttled to once per second of unscaled time, so it keeps its rhythm whatever the
            // time scale.
            if (Time.unscaledTime < _nextStatusClear)
            {
                return;
            }

            _nextStatusClear = Time.unscaledTime + 1f;
            try
            {
                Character? character = Character.localCharacter;
                if (character == null)
                {
                    return;
                }

                // Statuses are cleared without applied force or speech bubbles. Any exception here
                // is swallowed, and the next try comes a second later.
                character.refs.afflictions.ClearAllStatus(applyForce: false, showBubble: false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Fuehrt die Landschaft dem Stand des Geists nach.</summary>
        private void UpdateLandscape()
        {
            // No segment helper outside a replay, or after an earlier failure below.
            if (_segments == null)
            {
                return;
            }

            try
            {
                _prioritySegments.Clear();
                GhostPlaybackService? ghost = GhostPlaybackService.Instance;
                if (ghost != null)
                {
                    // The ghost's reached segment is the only priority entry.
                    _prioritySegments.Add(ghost.GhostSegmentsReached);
                }

                _segments.Update(_prioritySegments, _hazards);
                // Suppress is called again after every segment update.
                _hazards!.Suppress();
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[Replay] Landschaft nicht nachziehbar: " + ex.Message);
                // On failure the segment helper is dropped, so later frames return early and the
                // warning is logged only once.
                _segments = null;
            }
        }

        /// <summary>
        /// Das Spiel kann das Pausemenue trotzdem oeffnen - dann sofort wieder schliessen.
        /// </summary>
        private static void CloseGamePauseMenu()
        {
            // Runs every frame from Update. It only hides the menu object if it is showing.
            GUIManager manager = GUIManager.instance;
            if (manager != null && manager.pauseMenu != null && manager.pauseMenu.activeSelf)
            {
                manager.pauseMenu.SetActive(false);
            }
        }

        // -------- Kamera --------

        private void TakeCamera()
        {
            // Looks up the game's main camera controller. If there is none, _rig stays null and
            // DriveCamera does nothing.
            _cameraMovement = Singleton<MainCameraMovement>.Instance;
            if (_cameraMovement == null)
            {
                RankedLog.Warning("[Replay] Kein MainCameraMovement - keine eigene Kamera.");
                return;
            }

            _rig = _cameraMovement.transform;
            // The enabled state is saved before disabling, so ReleaseCamera restores it exactly.
            _cameraMovementWasEnabled = _cameraMovement.enabled;
            _cameraMovement.enabled = false;

            Vector3 euler = _rig.eulerAngles;
            // Euler x runs from 0 to 360; 350 becomes -10, so the pitch clamp works on signed
            // angles. Yaw is taken as is.
            _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            _yaw = euler.y;
        }

        /// <summary>Gibt die Kamera an die Kamerasteuerung des Spiels zurueck.</summary>
        private void ReleaseCamera()
        {
            if (_cameraMovement != null)
            {
                _cameraMovement.enabled = _cameraMovementWasEnabled;
            }

            _cameraMovement = null;
            _rig = null;
        }

        /// <summary>
        /// Runs in LateUpdate while a replay or pause is active. It sets rotation from yaw and
        /// pitch, then either follows the ghost or flies freely.
        /// </summary>
        private void DriveCamera()
        {
            if (_rig == null)
            {
                return;
            }

            // Looking around needs the right mouse button held, which matches CursorFree locking
            // the cursor for that time.
            if (Input.GetMouseButton(1))
            {
                _yaw += Input.GetAxisRaw("Mouse X") * ReplayService.LookSensitivity;
                _pitch -= Input.GetAxisRaw("Mouse Y") * ReplayService.LookSensitivity;
                // The clamp stops the view short of looking straight up or down.
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);
            }

            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            _rig.rotation = rotation;

            // The anchor is null when undocked or when there is no playback service or anchor; a
            // docked camera without an anchor falls through to free flight.
            Vector3? anchor = _docked ? GhostPlaybackService.Instance?.GhostAnchor : null;
            if (anchor.HasValue)
            {
                // Places the camera behind and above the anchor along the view. At yaw 0, pitch 0
                // and distance 5, the offset is (0, 0.4, -5).
                _rig.position = anchor.Value + (rotation * new Vector3(0f, 0.4f, -_followDistance));
                return;
            }

            // Frei: Spectate-Tasten, unscaled (bei Pause laeuft der Flug weiter).
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)){
                    move += rotation * Vector3.forward;
                }

            if (Input.GetKey(KeyCode.S)){
                    move -= rotation * Vector3.forward;
                }

            if (Input.GetKey(KeyCode.D)){
                    move += rotation * Vector3.right;
                }

            if (Input.GetKey(KeyCode.A)){
                    move -= rotation * Vector3.right;
                }

            if (Input.GetKey(KeyCode.Space)){
                    move += Vector3.up;
                }

            if (Input.GetKey(KeyCode.LeftControl)){
                    move -= Vector3.up;
                }

            // Movement is normalized so diagonals are not faster. At 1/60 s per frame, plain
            // flight moves about 0.42 units and Shift moves 1.5.
            float speed = (Input.GetKey(KeyCode.LeftShift) ? FastSpeed : BaseSpeed) * Time.unscaledDeltaTime;
            _rig.position += move.normalized * speed;
        }

        // -------- HUD --------

        private void HideGameHud()
        {
            // Without a GUI manager or HUD canvas, nothing is saved and the saved state keeps its
            // previous value.
            GUIManager manager = GUIManager.instance;
            if (manager == null || manager.hudCanvas == null)
            {
                return;
            }

            _hudWasEnabled = manager.hudCanvas.enabled;
            manager.hudCanvas.enabled = false;
        }

        private void RestoreGameHud()
        {
            GUIManager manager = GUIManager.instance;
            if (manager != null && manager.hudCanvas != null)
            {
                manager.hudCanvas.enabled = _hudWasEnabled;
            }
        }

        /// <summary>
        /// Builds the control bar on the shared canvas, with a title, key hints, a time readout,
        /// one or two timelines and a row of pills. The training variant adds the own-track
        /// timeline and the link, live and restart pills. Without a canvas nothing is built, and
        /// _bar stays null.
        /// </summary>
        private void BuildBar()
        {
            Canvas? canvas = NativeUiFactory.GetCanvas();
            if (canvas == null)
            {
                return;
            }

            Image card = PeakWindowStyle.CreateSurface(canvas.transform,
                                                       "RankedPeak_ReplayBar",
                                                       new Color(0.05f, 0.06f, 0.08f, 0.82f));
            // The card takes raycasts, so clicks on its empty areas land on the bar and OverBar
            // can match them.
            card.raycastTarget = true;
            _bar = card.transform as RectTransform;
            // Anchored and pivoted at the bottom center, 24 above the screen edge.
            _bar!.anchorMin = new Vector2(0.5f, 0f);
            _bar.anchorMax = new Vector2(0.5f, 0f);
            _bar.pivot = new Vector2(0.5f, 0f);
            _bar.anchoredPosition = new Vector2(0f, 24f);
            _bar.sizeDelta = new Vector2(ReplayService.BarWidth,
                                         _trainingPause ? ReplayService.TrainingBarHeight : ReplayService.ReplayBarHeight);

            _titleLabel = PeakWindowStyle.CreateText(_bar,
                                                     "Title",
                                                     string.Empty,
                                                     20f,
                                                     NativeUiFactory.TextPrimary,
                                                     TextAlignmentOptions.Left);
            _titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            NativeUiFactory.Place(_titleLabel.transform as RectTransform, 24f, 10f, 680f, 26f);

            _hintLabel = PeakWindowStyle.CreateText(_bar,
                                                    "Hint",
                                                    string.Empty,
                                                    15f,
                                                    NativeUiFactory.TextPrimary,
                                                    TextAlignmentOptions.Center);
            _hintLabel.alpha = 0.7f;
            _hintLabel.textWrappingMode = TextWrappingModes.NoWrap;
            _hintLabel.enableAutoSizing = true;
            _hintLabel.fontSizeMin = 10f;
            _hintLabel.fontSizeMax = 15f;
            NativeUiFactory.Place(_hintLabel.transform as RectTransform, 720f, 12f, 700f, 24f);
            // Key names fill the hint; a key without a description shows "-".
            _hintLabel.text = Loc.T("replay.hint",
                                    KeyLabels.Describe(Plugin.ReplayPlayPauseKey.Value) ?? "-",
                                    KeyLabels.Describe(Plugin.ReplaySlowerKey.Value) ?? "-",
                                    KeyLabels.Describe(Plugin.ReplayFasterKey.Value) ?? "-",
                                    KeyLabels.Describe(Plugin.ReplayDockKey.Value) ?? "-");

            _timeLabel = PeakWindowStyle.CreateText(_bar,
                                                    "Time",
                                                    string.Empty,
                                                    22f,
                                                    NativeUiFactory.TextPrimary,
                                                    TextAlignmentOptions.Right);
            NativeUiFactory.Place(_timeLabel.transform as RectTransform, 1456f, 10f, 320f, 26f);

            // Training: zwei Zeitleisten - oben der Geist, darunter die eigene Spur in
            // eigener Farbe, jede mit Beschriftung davor.
            _ownSlider = null;
            _ghostLabel = null;
            _ownLabel = null;
            if (_trainingPause)
            {
                _ghostLabel = PeakWindowStyle.CreateText(_bar,
                                                         "GhostLabel",
                                                         string.Empty,
                                                         17f,
                                                         PeakWindowStyle.Pill,
                                                         TextAlignmentOptions.Left);
                NativeUiFactory.Place(_ghostLabel.transform as RectTransform, 24f, 42f, 190f, 24f);
                // Laid out like the single timeline: 214 + 1562 and 24 + 1752 both end at 1776,
                // which is BarWidth minus 24.
                _slider = PeakWindowStyle.CreateSlider(_bar,
                                                               "GhostTimeline",
                                                               214f,
                                                               40f,
                                                               1562f,
                                                               28f);

                _ownLabel = PeakWindowStyle.CreateText(_bar,
                                                       "OwnLabel",
                                                       string.Empty,
                                                       17f,
                                                       ReplayService.SelfColor,
                                                       TextAlignmentOptions.Left);
                NativeUiFactory.Place(_ownLabel.transform as RectTransform, 24f, 76f, 190f, 24f);
                var ownSlider = PeakWindowStyle.CreateSlider(_bar,
                                                             "OwnTimeline",
                                                             214f,
                                                             74f,
                                                             1562f,
                                                             28f);

                // The own timeline's fill takes SelfColor, matching the self ghost and its label.
                if (ownSlider.fillRect != null)
                {
                    Image? fill = ownSlider.fillRect.GetComponent<Image>();
                    if (fill != null)
                    {
                        fill.color = ReplayService.SelfColor;
                    }
                }

                _ownSlider = ownSlider;
                // The own slider seeks the own track: a value of 0.5 with a Scale of 120000 seeks
                // to 60000.
                ownSlider.onValueChanged.AddListener(delegate (float v) { this.SeekOwn(v * this.Scale); });
            }
            else
            {
                _slider = PeakWindowStyle.CreateSlider(_bar,
                                                       "Timeline",
                                                       24f,
                                                       40f,
                                                       1752f,
                                                       28f);
            }

            // Both variants route the ghost slider to SeekGhost, with the value times Scale.
            _slider.onValueChanged.AddListener(delegate (float v) { this.SeekGhost(v * this.Scale); });
            const float buttonHeight = 40f;
            float rowY = _trainingPause ? 118f : 80f;
            float x = 24f;

            // Places one pill at the running x, wires the click, and advances x by the width plus
            // an 8 gap. The pills therefore follow one another from left to right.
            Button button(string name, string text, float width, Action onClick)
            {
                Button b = PeakWindowStyle.CreatePill(_bar, name, text, x, rowY, width, buttonHeight, 16f);
                b.onClick.AddListener(delegate () { onClick(); });
                x += width + 8f;
                return b;
            }

            // The label is rounded, but the click seeks the exact value: a setting of 2.4 shows
            // "-2 S" and seeks 2400 ms.
            int seek = Mathf.RoundToInt(Math.Max(1f, Plugin.ReplaySeekSeconds.Value));
            // The seek length is read again on each click, so a changed setting takes effect
            // without rebuilding.
            button("BtnBack", "-" + seek + " S", 90f, () => SeekGhost(_ms - (Math.Max(1f, Plugin.ReplaySeekSeconds.Value) * 1000.0)));
            _playButton = button("BtnPlay", Loc.T("replay.btn.pause"), 130f, TogglePause);
            button("BtnForward", "+" + seek + " S", 90f, () => SeekGhost(_ms + (Math.Max(1f, Plugin.ReplaySeekSeconds.Value) * 1000.0)));
            x += 12f;

            for (int i = 0; i < Speeds.Length; i++)
            {
                // Each click handler captures its own copy of the index, not the loop variable.
                int index = i;
                _speedButtons[i] = button("BtnSpeed" + i, Speeds[i].ToString("0.##", CultureInfo.InvariantCulture) + "x", 64f, delegate () { _speedIndex = index; });
            }

            x += 12f;
            _dockButton = button("BtnDock", Loc.T("replay.btn.dock"), 170f, delegate () { _docked = !_docked; });

            // Koppeln, Live und "Ab hier neu" gibt es nur in der Trainingspause.
            _linkButton = null;
            _liveButton = null;
            _restartButton = null;
            if (_trainingPause)
            {
                _linkButton = button("BtnLink", string.Empty, 150f, delegate () { _linked = !_linked; });
                _liveButton = button("BtnLive", Loc.T("replay.btn.live"), 110f, delegate ()
                {
                    // Geist auf den Stand der eigenen Spur holen.
                    _ms = _ownMs;
                });
                // Its text and interactivity are set by RefreshRestartButton on every refresh.
                _restartButton = button("BtnRestart", string.Empty, 250f, RestartFromHere);
            }

            // The exit pill is placed at a fixed x, not through the row helper: 1606 + 170 = 1776,
            // right-aligned with the timelines. The training row ends earlier, with the restart
            // pill at 1196 to 1446.
            PeakWindowStyle.CreatePill(_bar,
                                       "BtnExit",
                                       Loc.T(_trainingPause ? "replay.btn.resume" : "replay.btn.exit"),
                                       1606f,
                                       rowY,
                                       170f,
                                       buttonHeight,
                                       16f).onClick.AddListener(Leave);

            // Called after creation so the bar is drawn above other native UI.
            NativeUiFactory.EnsureTopMost();
            RefreshBar();
        }

        /// <summary>Ueber der Leiste? Dann nimmt die Maus das Scrollen nicht.</summary>
        private bool OverBar()
        {
            // No camera is passed, which Unity's helper treats as a screen-space overlay canvas.
            return _bar != null
                   && RectTransformUtility.RectangleContainsScreenPoint(_bar, Input.mousePosition, null);
        }

        private void RefreshBar()
        {
            if (_bar == null)
            {
                return;
            }

            // The paused title also names the training key, or "-" if the key has no description.
            _titleLabel!.text = _trainingPause
                                    ? Loc.T("replay.titlePaused",
                                           _ownerName,
                                           KeyLabels.Describe(Plugin.TrainingPauseKey.Value) ?? "-")
                                    : Loc.T("replay.title", _ownerName);
            // The time readout shows ghost position over length, for example 01:15.3 / 02:30.0.
            _timeLabel!.text = ReplayService.FormatTime((long)_ms) + " / " + ReplayService.FormatTime(_lengthMs);

            // Ohne Benachrichtigung setzen - sonst spulen die Leisten sich selbst.
            _slider!.SetValueWithoutNotify((float)(_ms / this.Scale));
            if (_ownSlider != null)
            {
                // The own slider shares Scale with the ghost slider, so both bars use the same
                // time axis.
                _ownSlider.SetValueWithoutNotify((float)(_ownMs / this.Scale));
                _ghostLabel!.text = Loc.T("replay.label.ghost", ReplayService.FormatTime((long)_ms));
                _ownLabel!.text = Loc.T("replay.label.you", ReplayService.FormatTime((long)_ownMs));
            }
            // The play pill shows the action it will perform and is highlighted while playing.
            PeakWindowStyle.SetPillText(_playButton, Loc.T(_paused ? "replay.btn.play" : "replay.btn.pause"));
            PeakWindowStyle.SetPillSelected(_playButton, !_paused);
            for (int i = 0; i < _speedButtons.Length; i++)
            {
                PeakWindowStyle.SetPillSelected(_speedButtons[i], i == _speedIndex);
            }

            PeakWindowStyle.SetPillText(_dockButton, Loc.T(_docked ? "replay.btn.dock" : "replay.btn.free"));
            PeakWindowStyle.SetPillSelected(_dockButton, _docked);
            if (_linkButton != null)
            {
                PeakWindowStyle.SetPillText(_linkButton, Loc.T(_linked ? "replay.btn.linked" : "replay.btn.unlinked"));
                PeakWindowStyle.SetPillSelected(_linkButton, _linked);
            }

            // Hervorheben, solange Geist und eigene Spur auseinanderliegen.
            if (_liveButton != null)
            {
                // A gap of more than 50 ms counts as apart: ghost at 40000 and own track at 40040
                // leave the pill unhighlighted.
                PeakWindowStyle.SetPillSelected(_liveButton, Math.Abs(_ms - _ownMs) > 50d);
            }

            RefreshRestartButton();
        }

        /// <summary>
        /// "Ab hier neu" - nur moeglich, wenn fuer den Stand der eigenen Spur eine
        /// Rewind-Kopie vorliegt. Der Button sagt, warum es sonst nicht geht.
        /// </summary>
        private void RefreshRestartButton()
        {
            // Present only on the training bar.
            if (_restartButton == null)
            {
                return;
            }

            // Massgeblich ist der Stand der eigenen Spur.
            long cursor = (long)_ownMs;
            string text;
            bool usable = false;

            if (_restoring)
            {
                // While a restore is in progress, the pill shows "..." and stays disabled.
                text = "...";
            }
            else if (cursor >= _pausedAtMs - 300L)
            {
                // Direkt am Pausenstand: nichts zurueckzuspielen.
                text = Loc.T("replay.btn.restartLate");
            }
            else if (cursor < PracticeRewind.EarliestMs())
            {
                // Vor der ersten Rewind-Kopie.
                text = Loc.T("replay.btn.restartEarly");
            }
            else
            {
                // Otherwise it asks for a snapshot at the cursor and shows that snapshot's own
                // time, which may differ from the cursor.
                PracticeRewind.Snapshot? snapshot = PracticeRewind.At(cursor);
                usable = snapshot != null;
                text = usable
                           ? Loc.T("replay.btn.restartAt", ReplayService.FormatTime(snapshot!.Ms))
                           : Loc.T("replay.btn.restartNone");
            }

            PeakWindowStyle.SetPillText(_restartButton, text);
            _restartButton.interactable = usable;
            // Accent highlight and interactivity both follow usable, so a blocked pill is neither
            // clickable nor highlighted.
            PeakWindowStyle.SetPillSelected(_restartButton, usable, PeakWindowStyle.PillAccent);
        }

        /// <summary>
        /// Runs the same checks as RefreshRestartButton, so a click that gets through a stale pill
        /// state still does nothing.
        /// </summary>
        private void RestartFromHere()
        {
            if (!_trainingPause || _restoring)
            {
                return;
            }

            long cursor = (long)_ownMs;
            if (cursor >= _pausedAtMs - 300L || cursor < PracticeRewind.EarliestMs())
            {
                return;
            }

            PracticeRewind.Snapshot? snapshot = PracticeRewind.At(cursor);
            if (snapshot == null)
            {
                return;
            }

            // Den Versatz jetzt festhalten, solange Geist und Spur noch so stehen wie gezeigt.
            long resumeOffset = OffsetFor(snapshot.Ms);

            // The flag is set before the coroutine starts and cleared in its completion callback.
            _restoring = true;
            // Restore runs as a coroutine. When it finishes, the pause point moves to the
            // snapshot's time, and the pause ends with the offset captured above, so the ghost
            // continues at the gap shown before restoring.
            StartCoroutine(PracticeRewind.Restore(snapshot,
                                                  delegate ()
                                                  {
                                                      _restoring = false;
                                                      // Weiter ab dem Stand der Kopie.
                                                      _pausedAtMs = snapshot.Ms;
                                                      // EndTrainingPause uses the new pause point, so with
                                                      // offset 5000 and a snapshot at 29500 the ghost
                                                      // resumes at 24500.
                                                      EndTrainingPause("Ab hier neu", resumeOffset);
                                                  }));
        }

        /// <summary>
        /// Negative values show as zero. The last digit is tenths of a second, and hours appear
        /// only from one hour on: 3723456 ms gives 1:02:03.4, and 75300 ms gives 01:15.3.
        /// </summary>
        private static string FormatTime(long ms)
        {
            if (ms < 0)
            {
                ms = 0;
            }

            TimeSpan span = TimeSpan.FromMilliseconds(ms);
            return span.TotalHours >= 1
                       ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3}", (int)span.TotalHours,
                                       span.Minutes, span.Seconds, span.Milliseconds / 100)
                       : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}.{2}", span.Minutes, span.Seconds,
                                       span.Milliseconds / 100);
        }
    }
}
