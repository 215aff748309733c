/*
 * Lets the local player keep watching a race once their own run has ended, or join a race purely
 * as a spectator, by taking over the game's main camera rig for free flight or for following
 * another runner. Update runs once per frame. It resets per-scene state, recomputes Offered,
 * handles the hotkey, and while Active drives the camera, segments and hazards and handles the
 * end-of-race board. Begin briefly sets _armed, and the Activate call at its end clears it and
 * sets Active. BeginAsSpectator goes straight to Active. StopWatching and LeaveToMainMenu undo the
 * camera, hazard and segment changes. Only LeaveToMainMenu also force-unlocks input and leaves the
 * game.
 */
using UnityEngine;

namespace RankedPeak.Live;

/// <summary>
/// Zuschauen nach dem eigenen Rennende: Die Endsequenz des Spiels wird
/// abgeraeumt, die Kamera uebernommen, und man fliegt frei oder haengt sich
/// an einen Mitstreiter, solange noch jemand unterwegs ist.
/// </summary>
public class SpectatorService : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it stays null until this component has awoken; a later Awake on another
    /// instance replaces it.
    /// </summary>
    public static SpectatorService? Instance { get; private set; }

    /// <summary>Vorgemerkt oder schon aktiv.</summary>
    public bool Holding => _armed || Active;

    /// <summary>
    /// Only Begin sets this, and the Activate call at the end of Begin clears it again. Holding,
    /// Offered, HintText and the disarm branch in Update still read it.
    /// </summary>
    private bool _armed;

    /// <summary>
    /// True from Activate or BeginAsSpectator until StopWatching or LeaveToMainMenu. While true,
    /// Update steers the camera and keeps segments, hazards and the end screen handled.
    /// </summary>
    public bool Active { get; private set; }
    /// <summary>
    /// Recomputed at the start of every Update by RefreshOffer; Toggle uses it to decide between
    /// Begin and opening the race board.
    /// </summary>
    public bool Offered { get; private set; }

    /// <summary>
    /// Die Welt bleibt stehen, solange zugeschaut wird - oder solange der
    /// eigene Lauf vorbei ist und das Rennen noch laeuft.
    /// </summary>
    public bool HoldWorld =>
        !_leaving && !IsPureSpectator &&
        (Holding || (OwnRunOver() && RaceStillRunning()));

    /// <summary>
    /// Hat der Rueckweg diese Sitzung schon zum Flughafen gehalten?
    /// </summary>
    public bool WorldHeld => _worldHeld && !_leaving;

    /// <summary>
    /// Set at most once per scene by NoteWorldHeld and cleared by ResetOnSceneChange. Together with
    /// a missing race it makes Update leave to the main menu.
    /// </summary>
    private bool _worldHeld;
    /// <summary>
    /// Keeps LeaveToMainMenu from running twice and hides HoldWorld and WorldHeld until the next
    /// scene change sets it back to false.
    /// </summary>
    private bool _leaving;

    /// <summary>
    /// Der Endstand wird nur ein einziges Mal aufgeblendet.
    /// </summary>
    private bool _finalBoardShown;

    /// <summary>
    /// Remembers last frame's modal state, so the first frame after a window closes skips spectator
    /// key handling and the key that closed the window is not also read as Escape, Tab or F.
    /// </summary>
    private bool _windowOpenLastFrame;

    /// <summary>
    /// Klebt die Kamera gerade am verfolgten Mitstreiter?
    /// </summary>
    public bool Attached => _attached;

    /// <summary>
    /// Name des angesprungenen Mitstreiters, kurz nach dem Sprung.
    /// </summary>
    public string JumpLabel => UnityEngine.Time.unscaledTime < _jumpLabelUntil ? FollowName : string.Empty;

    /// <summary>Wie viele Mitstreiter ausser einem selbst noch unterwegs sind.</summary>
    public static int StillClimbing()
    {
        // With no current race there is nobody to count, so the result is 0.
        var race = Services.RaceService.Instance?.CurrentRace;
        if (race == null) return 0;
        string me = Services.SteamIdentity.GetSteamId64();
        int n = 0;
        foreach (var r in race.Runners)
        {
            if (r.SteamId == me) continue;
            // Unlike StillWorthWatching, disconnected runners are not counted here. Example: self,
            // A running, B finished, C disconnected gives 1.
            if (r.State == "finished" || r.State == "dnf" || r.State == "disconnected") continue;
            n++;
        }
        return n;
    }

    /// <summary>Markiert, dass der Rueckgriff diese Sitzung schon einmal gehalten hat.</summary>
    public void NoteWorldHeld(string where)
    {
        // Idempotent within a scene, so the log line appears only on the first call until
        // ResetOnSceneChange clears the flag.
        if (_worldHeld) return;
        _worldHeld = true;
        RankedLog.Info($"[Zuschauen] Rueckweg abgefangen ({where}) - ab jetzt fuehrt nur noch der Knopf in den Flughafen.");
    }

    /// <summary>SteamID des gerade verfolgten Mitstreiters.</summary>
    public string? FollowSteamId
    {
        get
        {
            // A slot of -1 means nothing is followed; otherwise the slot is the byte key into the
            // connection's slot-to-SteamID map.
            if (_followSlot < 0) return null;
            var conn = RaceLiveConnection.Instance;
            return conn != null && conn.PeerSteamIds.TryGetValue((byte)_followSlot, out var s) ? s : null;
        }
    }

    // ---- Flugkamera ----
    private const float BaseSpeed = 45f;
    private const float FastSpeed = 160f;
    private const float LookSensitivity = 2.2f;

    /// <summary>
    /// Local offset of 4 up and 9 back. DriveCamera rotates it by the rig rotation while attached,
    /// and JumpToSlot uses its y as height and -z as horizontal distance.
    /// </summary>
    private static readonly UnityEngine.Vector3 FollowOffset = new UnityEngine.Vector3(0f, 4f, -9f);

    private UnityEngine.Transform? _rig;
    private MainCameraMovement? _cameraMovement;
    /// <summary>
    /// Recorded by TakeCamera so that ReleaseCamera restores the controller to exactly the state it
    /// was found in.
    /// </summary>
    private bool _cameraMovementWasEnabled;
    /// <summary>
    /// Yaw and pitch are kept in degrees and accumulated from mouse input. Pitch is kept in signed
    /// form so the -89 to 89 clamp in DriveCamera works.
    /// </summary>
    private float _yaw;
    private float _pitch;

    private readonly SpectatorSegments _segments = new SpectatorSegments();
    private readonly SpectatorHazards _hazards = new SpectatorHazards();

    /// <summary>
    /// Starts empty, so the first Update treats the loaded scene as a change and runs the reset.
    /// </summary>
    private string _lastScene = string.Empty;

    /// <summary>
    /// Either -1 or a slot byte shared by LiveGhostManager and the connection's PeerSteamIds.
    /// </summary>
    private int _followSlot = -1;

    /// <summary>Bleibt die Kamera am Mitstreiter - oder fliegt sie frei.</summary>
    private bool _attached;

    /// <summary>Kurz nach einem Sprung wird der Name hervorgehoben.</summary>
    private float _jumpLabelUntil;

    /// <summary>Der Name des gerade verfolgten Mitstreiters - fuer die Anzeige unten im Bild.</summary>
    public string FollowName { get; private set; } = string.Empty;

    private void Awake() => Instance = this;

    private void LateUpdate()
    {
        // LateUpdate runs after every Update in the frame, so this second suppression pass comes
        // after game scripts have done their per-frame work.
        if (Active) _hazards.SuppressLate();
    }

    private void Update()
    {
        // The scene reset runs before RefreshOffer, so Offered is computed from state already
        // cleared for a new scene.
        ResetOnSceneChange();
        RefreshOffer();

        var key = Plugin.SpectateKey.Value;
        // KeyCode.None disables the hotkey, and ModalGuard can suppress it while a window wants
        // the keyboard.
        if (key != UnityEngine.KeyCode.None && !Ui.Native.ModalGuard.HotkeysSuppressed && UnityEngine.Input.GetKeyDown(key))
            Toggle();

        if (Active)
        {
            bool windowOpen = Ui.Native.ModalGuard.AnyOpen;
            SetCursorFree(windowOpen);
            bool justClosed = _windowOpenLastFrame && !windowOpen;
            _windowOpenLastFrame = windowOpen;
            // Camera input is ignored while any window is open and in the first frame after it
            // closes.
            if (!windowOpen && !justClosed)
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape))
                {
                    Ui.CustomRunModal.OpenRace();
                    // Returning here skips segments, hazards, end-screen handling and the
                    // end-of-race checks for this frame only.
                    return;
                }
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab)) JumpToNext();
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.F)) ToggleAttach();
                DriveCamera();
            }
            // These run even while a window is open. Only watchers whose own run ended, not pure
            // spectators, have the game's end screen forced shut.
            _segments.Update(RaceLiveConnection.Instance, _hazards);
            _hazards.Suppress();
            if (!IsPureSpectator) KeepEndScreenClosed();
        }

        // Once nobody is left, attachment is dropped but Active stays true, so the user keeps a
        // free camera. The final board opens only once per scene. Before the start (lobby,
        // loading, countdown) the race has not run yet, so nobody has left.
        string status = Services.RaceService.Instance?.CurrentRace?.Status;
        // A missing race gives a null status, which matches none of the three, so it counts as
        // started; StillWorthWatching is then false and the final board is shown.
        bool started = status != "lobby" && status != "loading" && status != "countdown";
        // Example: status "running" with all others finished or dnf drops attachment, and the
        // board opens on the first such frame only.
        if (Active && started && !StillWorthWatching())
        {
            _attached = false;
            if (!_finalBoardShown)
            {
                _finalBoardShown = true;
                RankedLog.Info("[Zuschauen] Niemand mehr unterwegs - Endstand aufgeblendet.");
                Ui.CustomRunModal.OpenRace();
            }
        }
        else if (_armed && !StillWorthWatching())
        {
            // Nothing left to watch while merely armed, so the reservation is dropped instead of
            // activating.
            _armed = false;
        }

        // The service must exist, so a missing RaceService is not taken as "no race"; the route
        // home is taken only when the service reports no current race.
        if (_worldHeld && !_leaving && !Active
            && Services.RaceService.Instance != null && Services.RaceService.Instance.CurrentRace == null)
        {
            RankedLog.Warning("[Zuschauen] Welt gehalten, aber kein Rennen mehr - Rueckweg selbst gehen.");
            LeaveToMainMenu("kein Rennen mehr");
        }
    }

    /// <summary>
    /// Each new scene starts with spectating stopped and every per-scene flag cleared.
    /// </summary>
    private void ResetOnSceneChange()
    {
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (scene == _lastScene) return;
        _lastScene = scene;
        // Stop first, while Holding still reflects the old state; StopWatching returns early if
        // nothing is held.
        if (Active || _armed) StopWatching("Szenenwechsel");
        _leaving = false;
        _worldHeld = false;
        _finalBoardShown = false;
    }

    private void RefreshOffer()
    {
        // Offered only when idle, not a pure spectator, someone else is still racing, and the
        // player's own run is over inside a level.
        Offered = !Active && !_armed && !IsPureSpectator && StillWorthWatching() && OwnRunOver();
    }

    private static bool IsPureSpectator =>
        Services.RaceService.Instance != null && Services.RaceService.Instance.IsSpectator;

    /// <summary>
    /// Returns a localized reason only when the player's own run is over, the race is running and
    /// spectating has not started, yet the live connection is offline or rival ghosts are hidden;
    /// otherwise null.
    /// </summary>
    public string? BlockedReason()
    {
        if (Active || _armed || !OwnRunOver() || !RaceStillRunning()) return null;
        var conn = RaceLiveConnection.Instance;
        if (conn == null || !conn.IsConnected) return Localization.Loc.T("spectate.blocked.offline");
        if (!conn.GhostsVisible) return Localization.Loc.T("spectate.blocked.rivalsOff");
        return null;
    }

    /// <summary>
    /// Log text for Begin. The checks run in order and the first one that fails is reported; if all
    /// pass, the remaining cause is that nobody else is still on course.
    /// </summary>
    public string WhyNotOffered()
    {
        if (Active) return "laeuft schon";
        if (_armed) return "schon vorgemerkt";
        var race = Services.RaceService.Instance?.CurrentRace;
        if (race == null) return "kein Rennen";
        if (race.Status != "running") return $"Rennen ist '{race.Status}'";
        var conn = RaceLiveConnection.Instance;
        if (conn == null || !conn.IsConnected) return "Strom zu";
        if (!conn.GhostsVisible) return "Host hat Mitstreiter aus";
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (!scene.StartsWith("Level_")) return $"nicht im Level ({scene})";
        var self = Services.RaceService.Instance?.Self;
        if (self == null) return "eigener Eintrag fehlt";
        if (self.State != "finished" && self.State != "dnf")
            return $"eigener Zustand ist '{self.State}' - noch im Rennen";
        return "niemand mehr unterwegs";
    }

    /// <summary>
    /// True only for a running race with a connected stream, visible ghosts and at least one other
    /// runner neither finished nor dnf.
    /// </summary>
    private static bool StillWorthWatching()
    {
        var race = Services.RaceService.Instance?.CurrentRace;
        if (race == null || race.Status != "running") return false;
        var conn = RaceLiveConnection.Instance;
        if (conn == null || !conn.IsConnected || !conn.GhostsVisible) return false;
        foreach (var r in race.Runners)
        {
            if (r.State != "finished" && r.State != "dnf" && r.SteamId != Services.SteamIdentity.GetSteamId64())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Outside a scene whose name starts with "Level_" the own run never counts as over, whatever
    /// the runner state says.
    /// </summary>
    private static bool OwnRunOver()
    {
        if (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.StartsWith("Level_")) return false;
        var self = Services.RaceService.Instance?.Self;
        return self != null && (self.State == "finished" || self.State == "dnf");
    }

    private static bool RaceStillRunning()
    {
        var race = Services.RaceService.Instance?.CurrentRace;
        return race != null && race.Status == "running";
    }

    /// <summary>
    /// If Offered, Toggle begins. While holding or after the world was held, it reopens the race
    /// board. Otherwise Begin runs only to log why spectating is not possible.
    /// </summary>
    public void Toggle()
    {
        if (Offered)
        {
            Begin();
            return;
        }
        if (Holding || WorldHeld)
        {
            Ui.CustomRunModal.OpenRace();
            return;
        }
        Begin();
    }

    /// <summary>
    /// Entry for pure spectators. It skips the Offered check, the end-sequence cleanup and the
    /// ghost removal, and jumps to the leading runner at the end.
    /// </summary>
    public void BeginAsSpectator()
    {
        if (Active) return;
        _armed = false;
        _finalBoardShown = false;
        Active = true;
        RaceLiveConnection.Instance?.SendSpectate(true);
        // Each Step catches and logs its own failure, so the later steps still run.
        Step("Eingaben sperren", Services.RaceInputLock.Lock);
        Step("Kamera uebernehmen", TakeCamera);
        Step("Pausenmenue schliessen", ClosePauseMenu);
        Step("Nebel und Lava stilllegen", _hazards.Suppress);
        Step("Zum Fuehrenden springen", JumpToLeader);
        RankedLog.Info("[Zuschauen] Als Zuschauer aktiv - " + DescribeCamera());
        RankedLog.Info("[Zuschauen] Nebelwerte: " + SpectatorHazards.DescribeHaze());
    }

    public void Begin()
    {
        // A second call while armed or active does nothing.
        if (Holding) return;
        if (!Offered)
        {
            RankedLog.Info("[Zuschauen] Noch nicht moeglich: " + WhyNotOffered());
            return;
        }
        _armed = true;
        _finalBoardShown = false;
        RankedLog.Info("[Zuschauen] Vorgemerkt - Endsequenz und Flughafen sind gesperrt.");
        // Peers are told before the local camera takeover in Activate.
        RaceLiveConnection.Instance?.SendSpectate(true);
        Activate();
    }

    /// <summary>
    /// Called every active frame, so an end screen that opens late is closed again; any exception
    /// is swallowed without logging.
    /// </summary>
    private static void KeepEndScreenClosed()
    {
        try
        {
            var es = GUIManager.instance != null ? GUIManager.instance.endScreen : null;
            if (es == null || !es.isOpen) return;
            es.Close();
            if (es.panel != null) es.panel.SetActive(false);
            RankedLog.Info("[Zuschauen] Endkarte ging verspaetet auf - wieder geschlossen.");
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Two separate try blocks, so a failure closing the end screen does not stop the cutscene
    /// cleanup. The main camera is restored afterwards in either case.
    /// </summary>
    private static void DismissEndSequence()
    {
        try
        {
            var gui = GUIManager.instance;
            var es = gui != null ? gui.endScreen : null;
            if (es != null)
            {
                RankedLog.Info($"[Zuschauen] Endkarte schliessen (isOpen war {es.isOpen}).");
                es.Close();
                if (es.panel != null) es.panel.SetActive(false);
            }
        }
        catch (System.Exception ex)
        {
            RankedLog.Warning("[Zuschauen] Endkarte nicht schliessbar: " + ex.Message);
        }

        try
        {
            var ph = Zorro.Core.Singleton<PeakHandler>.Instance;
            if (ph != null)
            {
                // Only cutscene objects that are present and active are switched off and logged.
                foreach (var go in new[] { ph.endCutscene, ph.endCutsceneFinal, ph.endCutsceneFinalSpecialDay })
                {
                    if (go != null && go.activeSelf)
                    {
                        go.SetActive(false);
                        RankedLog.Info($"[Zuschauen] Endszene '{go.name}' abgeraeumt.");
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            RankedLog.Warning("[Zuschauen] Endszene nicht abraeumbar: " + ex.Message);
        }

        RestoreMainCamera();
    }

    /// <summary>
    /// Reactivates the camera object and component if needed and clears camOverride; without a
    /// MainCamera it only logs a warning.
    /// </summary>
    private static void RestoreMainCamera()
    {
        try
        {
            var main = MainCamera.instance;
            if (main == null)
            {
                RankedLog.Warning("[Zuschauen] Keine MainCamera - das Bild bleibt schwarz.");
                return;
            }
            if (!main.gameObject.activeSelf) main.gameObject.SetActive(true);
            if (main.cam != null && !main.cam.enabled) main.cam.enabled = true;
            main.camOverride = null;
            RankedLog.Info($"[Zuschauen] Hauptkamera zurueckgeholt ({UnityEngine.Camera.allCameras.Length} Kamera(s) aktiv).");
        }
        catch (System.Exception ex)
        {
            RankedLog.Warning("[Zuschauen] Hauptkamera nicht zurueckholbar: " + ex.Message);
        }
    }

    /// <summary>
    /// The end sequence is cleared before the camera is taken, so TakeCamera reads the rig after
    /// RestoreMainCamera has run.
    /// </summary>
    private void Activate()
    {
        _armed = false;
        Active = true;
        Step("Endsequenz abraeumen", DismissEndSequence);
        Step("Eingaben sperren", Services.RaceInputLock.Lock);
        Step("Kamera uebernehmen", TakeCamera);
        Step("Pausenmenue schliessen", ClosePauseMenu);
        Step("Totengeist aufraeumen", DropPlayerGhost);
        Step("Nebel und Lava stilllegen", _hazards.Suppress);
        RankedLog.Info("[Zuschauen] Aktiv - " + DescribeCamera());
        RankedLog.Info("[Zuschauen] Nebelwerte: " + SpectatorHazards.DescribeHaze());
    }

    /// <summary>
    /// Hides the pause menu if it is showing, so Escape can go to the race board in Update.
    /// </summary>
    private static void ClosePauseMenu()
    {
        var gui = GUIManager.instance;
        if (gui != null && gui.pauseMenu != null && gui.pauseMenu.activeSelf)
        {
            gui.pauseMenu.SetActive(false);
            RankedLog.Info("[Zuschauen] Pausenmenue geschlossen - Escape gehoert jetzt der Rangliste.");
        }
    }

    /// <summary>
    /// Removes the local character's ghost object through PhotonNetwork.Destroy, the network-wide
    /// destruction call; it does nothing without a character or ghost.
    /// </summary>
    private static void DropPlayerGhost()
    {
        var character = Character.localCharacter;
        var ghost = character != null ? character.Ghost : null;
        if (ghost == null) return;
        Photon.Pun.PhotonNetwork.Destroy(ghost.gameObject);
        RankedLog.Info("[Zuschauen] Totengeist des Spiels entfernt.");
    }

    /// <summary>
    /// Runs one setup action, logging an error with its label on exception instead of letting it
    /// propagate.
    /// </summary>
    private static void Step(string what, System.Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception ex)
        {
            RankedLog.Error($"[Zuschauen] Schritt '{what}' fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Guarded by _leaving, which stays set until the next scene change. It undoes the same state
    /// as StopWatching, then force-unlocks input and leaves the game.
    /// </summary>
    public void LeaveToMainMenu(string reason)
    {
        if (_leaving) return;
        _leaving = true;
        RankedLog.Info($"[Zuschauen] Rueckweg ({reason}).");
        _armed = false;
        Active = false;
        _attached = false;
        _followSlot = -1;
        FollowName = string.Empty;
        ReleaseCamera();
        _hazards.Restore();
        _segments.Restore();
        Services.RaceInputLock.ForceUnlock("Zuschauen beendet");
        RaceLiveConnection.Instance?.SendSpectate(false);
        GoToMainMenu();
    }

    /// <summary>
    /// Does nothing unless armed or active. It keeps the player in the level and changes neither
    /// the input lock nor _leaving.
    /// </summary>
    public void StopWatching(string reason)
    {
        if (!Holding) return;
        RankedLog.Info($"[Zuschauen] Kamera zurueckgegeben ({reason}) - das Level bleibt stehen.");
        _armed = false;
        Active = false;
        _attached = false;
        _followSlot = -1;
        FollowName = string.Empty;
        ReleaseCamera();
        _hazards.Restore();
        _segments.Restore();
        RaceLiveConnection.Instance?.SendSpectate(false);
    }

    /// <summary>
    /// Errors from leaving the game are logged, not thrown, so LeaveToMainMenu finishes regardless.
    /// </summary>
    private static void GoToMainMenu()
    {
        try
        {
            RankedLog.Info("[Zuschauen] Zurueck ins Hauptmenue.");
            Player.LeaveCurrentGame();
        }
        catch (System.Exception ex)
        {
            RankedLog.Error("[Zuschauen] Rueckweg fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// The game's camera controller is disabled so its own updates stop moving the rig. Yaw and
    /// pitch start from the rig's current angles, so taking over causes no jump.
    /// </summary>
    private void TakeCamera()
    {
        _cameraMovement = Zorro.Core.Singleton<MainCameraMovement>.Instance;
        if (_cameraMovement == null)
        {
            RankedLog.Warning("[Zuschauen] Kein MainCameraMovement - kein freier Blick.");
            return;
        }
        _rig = _cameraMovement.transform;
        _cameraMovementWasEnabled = _cameraMovement.enabled;
        _cameraMovement.enabled = false;
        RankedLog.Info($"[Zuschauen] Kamera uebernommen: Rig '{_rig.name}' bei {_rig.position:0}, MainCameraMovement war "
            + (_cameraMovementWasEnabled ? "an" : "aus") + ".");
        var e = _rig.eulerAngles;
        // eulerAngles.x lies in 0 to 360; for example, 350 becomes -10 so the clamp in DriveCamera
        // sees a signed pitch.
        _pitch = e.x > 180f ? e.x - 360f : e.x;
        _yaw = e.y;
        UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.Locked;
        UnityEngine.Cursor.visible = false;
    }

    /// <summary>
    /// Safe to call when nothing was taken: the controller is only restored if one was captured,
    /// and the cursor is always unlocked and shown.
    /// </summary>
    private void ReleaseCamera()
    {
        if (_cameraMovement != null)
        {
            _cameraMovement.enabled = _cameraMovementWasEnabled;
            _cameraMovement = null;
        }
        _rig = null;
        UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
        UnityEngine.Cursor.visible = true;
    }

    private void DriveCamera()
    {
        if (_rig == null) return;
        // FollowTarget runs first because it may clear attachment when the target vanishes, which
        // turns the rest of this frame into free flight.
        UnityEngine.Vector3? follow = _attached ? FollowTarget() : null;

        _yaw += UnityEngine.Input.GetAxisRaw("Mouse X") * LookSensitivity;
        // Subtracting mouse Y makes an upward mouse move look up.
        _pitch = UnityEngine.Mathf.Clamp(_pitch - UnityEngine.Input.GetAxisRaw("Mouse Y") * LookSensitivity, -89f, 89f);
        var rot = UnityEngine.Quaternion.Euler(_pitch, _yaw, 0f);
        _rig.rotation = rot;

        if (follow.HasValue)
        {
            // Example: yaw 0, pitch 0 and target (10,0,10) give a rig at (10,4,1).
            _rig.position = follow.Value + rot * FollowOffset;
            return;
        }

        // Unscaled time keeps flight working when the game's time scale is 0. At 60 fps, normal
        // speed is about 0.75 units per frame and LeftShift gives about 2.7.
        float step = (UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) ? FastSpeed : BaseSpeed) * UnityEngine.Time.unscaledDeltaTime;
        var move = UnityEngine.Vector3.zero;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.W)) move += rot * UnityEngine.Vector3.forward;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.S)) move -= rot * UnityEngine.Vector3.forward;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.D)) move += rot * UnityEngine.Vector3.right;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.A)) move -= rot * UnityEngine.Vector3.right;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.Space)) move += UnityEngine.Vector3.up;
        if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl)) move -= UnityEngine.Vector3.up;
        // Normalizing keeps diagonal movement at the same speed, and a zero vector stays zero.
        _rig.position += move.normalized * step;
    }

    /// <summary>
    /// Returns null when not following. If the slot no longer has a position, all follow state is
    /// cleared.
    /// </summary>
    private UnityEngine.Vector3? FollowTarget()
    {
        if (_followSlot < 0) return null;
        var svc = LiveGhostManager.Instance;
        UnityEngine.Vector3? pos = svc != null ? svc.PositionOf((byte)_followSlot) : null;
        if (!pos.HasValue)
        {
            _followSlot = -1;
            _attached = false;
            FollowName = string.Empty;
        }
        return pos;
    }

    private void ToggleAttach()
    {
        if (_attached)
        {
            _attached = false;
            RankedLog.Info("[Zuschauen] Geloest - wieder freier Flug.");
            return;
        }
        // With no target yet, it first picks the next tracked slot; if none exists, attaching is
        // abandoned.
        if (_followSlot < 0) JumpToNext();
        if (_followSlot < 0) return;
        _attached = true;
        RankedLog.Info($"[Zuschauen] Angeheftet an {FollowName}.");
    }

    /// <summary>
    /// For three seconds the hint shows the name of the runner just jumped to; after that it shows
    /// free flight or attached mode while active, and the armed or offer text otherwise.
    /// </summary>
    public string HintText()
    {
        if (Active)
        {
            // Frisch angesprungen - kurz den Namen hervorheben.
            string jumped = JumpLabel;
            if (!string.IsNullOrEmpty(jumped)) return Localization.Loc.T("spectate.hint.jumped", jumped);
            if (!_attached || string.IsNullOrEmpty(FollowName)) return Localization.Loc.T("spectate.hint.free");
            return Localization.Loc.T("spectate.hint.attached", FollowName);
        }
        return _armed
            ? Localization.Loc.T("spectate.hint.armed")
            : Localization.Loc.T("spectate.hint.offer", Plugin.SpectateKey.Value);
    }

    /// <summary>
    /// Diagnosezeile: welche Kamera rendert, wie die Abschnitte stehen, was
    /// Nebel und Sichtweite tun und ob noch eine Endszene offen ist.
    /// </summary>
    public string DescribeCamera()
    {
        // Returns short markers when not active or when TakeCamera found no rig.
        if (!Active) return "nicht aktiv";
        if (_rig == null) return "KEIN RIG";
        var sb = new System.Text.StringBuilder();
        sb.Append(_followSlot >= 0
            ? (_attached ? "angeheftet an " + FollowName : "frei, zuletzt " + FollowName)
            : "frei");
        sb.Append(" @").Append(_rig.position.ToString("0"));

        // Rendert hier ueberhaupt etwas?
        try
        {
            var cams = UnityEngine.Camera.allCameras;
            UnityEngine.Camera? main = null;
            foreach (var c in cams)
                if (main == null || c.depth > main.depth) main = c;
            sb.Append("  rendert=").Append(main != null ? $"{main.name}(d{main.depth:0})" : "keine");
            sb.Append(" von ").Append(cams.Length);
        }
        catch (System.Exception) { sb.Append("  rendert=nicht lesbar"); }

        sb.Append("  Abschnitte=").Append(_segments.EnabledCount);
        sb.Append("  Waende=").Append(_segments.OpenedWalls);

        try
        {
            sb.Append("  Attrappe=").Append(UnityEngine.Shader.GetGlobalFloat("FakeMountainEnabled").ToString("0.##"));
            sb.Append("  Nebel=").Append(UnityEngine.Shader.GetGlobalFloat("FogEnabled").ToString("0.##"));
            sb.Append("  Sicht=").Append(UnityEngine.Shader.GetGlobalFloat("MAXFOG").ToString("0"));
            sb.Append("  Nebelhoehe=").Append(UnityEngine.Shader.GetGlobalFloat("FogHeight").ToString("0"));
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            sb.Append("  FarClip=").Append(cam != null ? cam.farClipPlane.ToString("0") : "?");
        }
        catch (System.Exception) { sb.Append("  Shader=nicht lesbar"); }

        // Steht noch eine Endszene oder die Endkarte ueber dem Zuschauen?
        try
        {
            var ph = Zorro.Core.Singleton<PeakHandler>.Instance;
            if (ph != null && ((ph.endCutscene != null && ph.endCutscene.activeSelf)
                            || (ph.endCutsceneFinal != null && ph.endCutsceneFinal.activeSelf)))
                sb.Append("  ENDSZENE STEHT NOCH");
            var es = GUIManager.instance != null ? GUIManager.instance.endScreen : null;
            if (es != null && es.isOpen) sb.Append("  ENDKARTE OFFEN");
        }
        catch (System.Exception) { }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the cursor state only when it changes, so it is not set again every frame.
    /// </summary>
    private void SetCursorFree(bool free)
    {
        var want = free ? UnityEngine.CursorLockMode.None : UnityEngine.CursorLockMode.Locked;
        if (UnityEngine.Cursor.lockState != want)
        {
            UnityEngine.Cursor.lockState = want;
            UnityEngine.Cursor.visible = free;
        }
    }

    /// <summary>
    /// Linear search of the slot-to-SteamID map; the first matching slot wins, and an unmatched ID
    /// only logs.
    /// </summary>
    public void JumpTo(string steamId)
    {
        var conn = RaceLiveConnection.Instance;
        if (conn == null || string.IsNullOrEmpty(steamId)) return;
        foreach (var kv in conn.PeerSteamIds)
        {
            if (kv.Value != steamId) continue;
            JumpToSlot(kv.Key);
            return;
        }
        RankedLog.Info("[Zuschauen] Dieser Teilnehmer wird gerade nicht uebertragen - vermutlich schon durch oder ausgestiegen.");
    }

    /// <summary>
    /// Places the camera behind the target, relative to the current view direction, looking at a
    /// point 1 unit above the target. Example: facing +z with target (10,0,10) gives (10,4,1) and
    /// about 18.4 degrees of pitch downward. Attachment is cleared.
    /// </summary>
    private void JumpToSlot(byte slot)
    {
        _followSlot = slot;
        _attached = false;
        FollowName = LiveGhostManager.Instance?.NameOf(slot) ?? string.Empty;
        var target = LiveGhostManager.Instance?.PositionOf(slot);
        if (target.HasValue && _rig != null)
        {
            var horiz = _rig.rotation * UnityEngine.Vector3.back;
            horiz.y = 0f;
            // Looking straight up or down leaves almost no horizontal part, so world back is used
            // instead.
            if (horiz.sqrMagnitude < 0.01f) horiz = UnityEngine.Vector3.back;
            var posv = target.Value + horiz.normalized * -FollowOffset.z + UnityEngine.Vector3.up * FollowOffset.y;
            var qv = UnityEngine.Quaternion.LookRotation(target.Value + UnityEngine.Vector3.up - posv);
            var ev = qv.eulerAngles;
            _pitch = ev.x > 180f ? ev.x - 360f : ev.x;
            _yaw = ev.y;
            _rig.position = posv;
            _rig.rotation = qv;
        }
        // The name stays in JumpLabel for 2 seconds of unscaled time.
        _jumpLabelUntil = UnityEngine.Time.unscaledTime + 2f;
        RankedLog.Info($"[Zuschauen] Gesprungen zu {FollowName} (Slot {slot}) - Kamera bleibt frei.");
    }

    private void JumpToLeader()
    {
        var svc = LiveGhostManager.Instance;
        var conn = RaceLiveConnection.Instance;
        var race = Services.RaceService.Instance?.CurrentRace;
        var slots = svc != null ? svc.TrackedSlots() : null;
        if (slots == null || slots.Count == 0 || conn == null || race == null) return;

        byte? best = null;
        // Starting at -1 lets any runner with progress 0 or more be chosen. Slots with no SteamID
        // or no matching runner are skipped, and the first tracked slot is the fallback.
        float bestProgress = -1f;
        foreach (var slot in slots)
        {
            if (!conn.PeerSteamIds.TryGetValue(slot, out var steamId)) continue;
            foreach (var r in race.Runners)
            {
                if (r.SteamId != steamId) continue;
                if (r.Progress > bestProgress) { bestProgress = r.Progress; best = slot; }
            }
        }
        if (best.HasValue) JumpToSlot(best.Value);
        else JumpToSlot(slots[0]);
    }

    private void JumpToNext()
    {
        var svc = LiveGhostManager.Instance;
        var slots = svc != null ? svc.TrackedSlots() : null;
        if (slots == null || slots.Count == 0)
        {
            _followSlot = -1;
            _attached = false;
            FollowName = string.Empty;
            return;
        }
        // With no current slot, -1 casts to byte 255; unless 255 is tracked, IndexOf gives -1 and
        // i becomes 0. Example: slots [2,5,7] at slot 7 wrap around to 2.
        int i = slots.IndexOf((byte)_followSlot) + 1;
        if (i >= slots.Count) i = 0;
        JumpToSlot(slots[i]);
    }
}
