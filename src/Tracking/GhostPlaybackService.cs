/*
 * Plays back a recorded climb as a translucent ghost character, either the player's own fastest
 * matching completed climb or an external ghost handed in beforehand, such as a duel opponent.
 * Update watches the race timer and spawns the ghost when it enters Running, despawns it when it
 * leaves Running, and drives it every frame while it runs. During a replay, the replay clock
 * decides instead. Each tick, DrivePlayback chooses between smooth motion-track playback and a
 * coarser point track sampled every half second. It also advances held items, state bars,
 * inventory and placed objects on the same clock. LateUpdate then applies the sampled bone pose
 * and free-held item on top of the animator's result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Utils;

namespace RankedPeak.Tracking
{
    /// <summary>
    /// Spielt den eigenen PB-Ghost oder einen externen Ghost (z.B. aus einem Duell)
    /// während eines Laufs oder einer Wiedergabe ab.
    /// </summary>
    public class GhostPlaybackService : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Initialize, not in Awake, so it stays null until Initialize has run.
        /// </summary>
        public static GhostPlaybackService Instance { get; private set; }

        /// <summary>Base color of the ghost body.</summary>
        private static readonly Color GhostTint = new Color(0.2f, 0.9f, 1f);

        /// <summary>
        /// Cached shader property id, used by ApplyGhostOpacity to tint materials that expose a
        /// base-color property instead of the legacy main color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// The configurable opacity applied to that base color, clamped to [0.05..1].
        /// </summary>
        private static Color CurrentGhostColor()
        {
            // Only the alpha comes from the setting; the hue is always GhostTint. A configured
            // opacity of 0 becomes 0.05, so the ghost never turns fully invisible through this
            // setting.
            Color c = GhostTint;
            c.a = Mathf.Clamp(Plugin.GhostOpacity.Value, 0.05f, 1f);
            return c;
        }

        // ========== Aktuelle Ghost-Daten (für UI) ==========

        /// <summary>Name des aktuellen Ghost-Spielers</summary>
        public string CurrentGhostPlayerName { get; private set; }

        /// <summary>Tier des aktuellen Ghosts</summary>
        public string CurrentGhostTier { get; private set; }

        /// <summary>ELO des aktuellen Ghosts</summary>
        public int CurrentGhostElo { get; private set; }

        /// <summary>Gesamtzeit des Ghosts in Millisekunden</summary>
        public long CurrentGhostTotalMs { get; private set; }

        // ========== Externer Ghost (für Duelle) ==========

        public bool IsExternalGhostActive { get; private set; }
        /// <summary>
        /// Set only through SetExternalGhost and reset by ClearExternalGhost; the value only marks
        /// the external ghost as a duel for logging and for callers.
        /// </summary>
        public bool IsDuelActive { get; private set; }

        /// <summary>True while a ghost model is alive (also hidden at its goal) and may be driven by the HUD time source.</summary>
        public bool IsGhostRunning =>
            _ghostObject != null && _ghostPoints != null;

        // Externe Ghost-Daten
        private string _externalPointDataBase64;
        private string _externalAnimData;
        private string _externalItemData;
        private string _externalStateData;
        private string _externalInventoryData;
        private List<SplitRecord> _externalSplits;

        /// <summary>State bars of the recorded ghost at the current playback time, or null when
        /// the recording carries no state data.</summary>
        public byte[] CurrentBars { get; private set; }

        /// <summary>Split times of the current ghost, or null when none were set.</summary>
        public IReadOnlyList<SplitRecord> CurrentGhostSplits => _externalSplits;

        /// <summary>Resolved opponent inventory state (null when no state data arrived).</summary>
        public InventorySnapshot CurrentInventory { get; private set; }

        /// <summary>
        /// How many segments the current ghost has already reached: counted from its splits
        /// when it has any, otherwise read from the recorded state bars.
        /// </summary>
        public int GhostSegmentsReached
        {
            get
            {
                // With splits, a split counts as reached once its elapsed time is at or below the
                // ghost clock. For example, splits at 10000 and 25000 ms with GhostElapsedMs at
                // 20000 give 1.
                if (_externalSplits is { Count: > 0 })
                {
                    int reached = 0;
                    foreach (SplitRecord split in _externalSplits)
                    {
                        if (split.ElapsedMs <= GhostElapsedMs) reached++;
                    }
                    return reached;
                }
                // Without splits, the count comes from the interpolated state bars. CurrentBars is
                // null before the first state update and after a despawn.
                return GhostStateTrack.SegmentsFrom(CurrentBars);
            }
        }

        /// <summary>
        /// Elapsed time of the last split the current ghost has reached, in milliseconds.
        /// -1 when it has reached none or has no splits.
        /// </summary>
        public long GhostLastSegmentMs
        {
            get
            {
                // Returns -1 both when there are no splits and when none has been reached yet, so
                // callers cannot tell these two cases apart from the value.
                if (_externalSplits == null) return -1;
                long last = -1;
                foreach (SplitRecord split in _externalSplits)
                {
                    // Keeps overwriting, so the result is the last reached split in list order.
                    // This equals the latest one only when the splits are stored in ascending
                    // time.
                    if (split.ElapsedMs <= GhostElapsedMs) last = split.ElapsedMs;
                }
                return last;
            }
        }

        /// <summary>Elapsed clock time of the current ghost, held at its total time once it
        /// has finished.</summary>
        public long GhostElapsedMs { get; private set; }

        /// <summary>True once the current ghost has passed its total time.</summary>
        public bool GhostFinished { get; private set; }

        /// <summary>The player's own elapsed run time, 0 without a timer.</summary>
        public long OwnElapsedMs =>
            _raceTimer == null ? 0L : _raceTimer.CurrentElapsedMs;

        /// <summary>
        /// How far into the recording the ghost is: the replay's own clock during a replay,
        /// otherwise the run clock shifted back by the ghost offset.
        /// </summary>
        private long PlaybackMs
        {
            get
            {
                // Outside a replay, a ghost offset is subtracted from the run clock so the ghost
                // can start later than the run. The result is clamped at 0, so with a 3000 ms
                // offset at 1000 ms of run time the ghost waits at its first sample.
                if (!Replay.ReplayService.Active)
                {
                    return Math.Max(0L, _raceTimer.CurrentElapsedMs - Replay.ReplayService.GhostOffsetMs);
                }

                // During a replay, the replay's own elapsed time is used unshifted, so pausing,
                // scrubbing and changing the rate all move the ghost directly.
                return Replay.ReplayService.Instance.ElapsedMs;
            }
        }

        /// <summary>The point the camera holds onto, in world space — the ghost's head when
        /// the model has one, otherwise 1.5 m above its root; null when no ghost is shown.</summary>
        public Vector3? GhostAnchor
        {
            get
            {
                // A ghost hidden at its goal (deactivated by the update methods) yields null even
                // though the object still exists.
                if (_ghostObject == null || !_ghostObject.activeSelf) return null;
                if (_model?.Arms?.Head != null) return _model.Arms.Head.position;
                return _ghostObject.transform.position + Vector3.up * 1.5f;
            }
        }

        /// <summary>
        /// Milliseconds of the recorded run: the last motion sample, else the length of the
        /// point track, else the reported total time.
        /// </summary>
        public long RecordingLengthMs
        {
            get
            {
                // The motion track is preferred because its last sample holds an exact millisecond
                // time. The point track gives (count − 1) × 0.5 s; for example, 5 points give 2000
                // ms.
                if (_motion is { Count: > 0 }) return _motion[_motion.Count - 1].Ms;
                if (_ghostPoints is { Count: > 1 }) return (long)((_ghostPoints.Count - 1) * SamplingIntervalSeconds * 1000f);
                return CurrentGhostTotalMs;
            }
        }

        /// <summary>
        /// These three streams feed LoadReplayStreams: continuous motion samples, the recorded
        /// appearance, and timed placement events.
        /// </summary>
        private string _externalMotionData;
        private string _externalLookData;
        private string _externalPlacedData;

        /// <summary>
        /// Until this runs, Update returns at once because _raceTimer is null, so no ghost can
        /// spawn. The storage service is needed for the personal-best search.
        /// </summary>
        public void Initialize(RaceTimer raceTimer, ClimbStorageService storage)
        {
            _raceTimer = raceTimer;
            _storage = storage;
            Instance = this;
        }

        /// <summary>
        /// Setzt einen externen Ghost (z.B. für Duelle).
        /// Muss VOR Begin einer Timer-Runde aufgerufen werden.
        /// </summary>
        /// <param name="splits">Split times of the ghost, or null.</param>
        public void SetExternalGhost(string playerName, string tier, int elo, long targetTotalMs,
            string pointDataBase64, string animData, string itemData, string stateData,
            string inventoryData, bool isDuel, List<SplitRecord> splits = null,
            string motionData = null, string lookData = null, string placedData = null)
        {
            // An empty split list is stored as null, so GhostSegmentsReached falls back to the
            // state bars and GhostLastSegmentMs returns -1.
            _externalSplits = splits is { Count: > 0 } ? splits : null;
            _externalMotionData = motionData;
            _externalLookData = lookData;
            _externalPlacedData = placedData;
            CurrentGhostPlayerName = playerName;
            CurrentGhostTier = tier;
            CurrentGhostElo = elo;
            CurrentGhostTotalMs = targetTotalMs;
            // Only stored here; the data is decoded in TrySpawnGhost at the next transition into
            // Running or the next replay spawn. A ghost that is already showing keeps its old
            // data.
            _externalPointDataBase64 = pointDataBase64;
            _externalAnimData = animData;
            _externalItemData = itemData;
            _externalStateData = stateData;
            _externalInventoryData = inventoryData;
            // From here on, TrySpawnGhost takes the external path whenever point data is present,
            // and it skips the personal-best search entirely.
            IsExternalGhostActive = true;
            IsDuelActive = isDuel;
            RankedLog.Info($"[Ghost] Externer Ghost gesetzt: {playerName} ({elo} ELO, {targetTotalMs}ms, Duell: {isDuel})");
        }

        /// <summary>Entfernt den externen Ghost und kehrt zum PB-Ghost zurück.</summary>
        public void ClearExternalGhost()
        {
            // Only the stored data is cleared; a ghost currently on screen keeps playing. The next
            // spawn falls back to the personal-best search.
            _externalSplits = null;
            IsExternalGhostActive = false;
            IsDuelActive = false;
            CurrentGhostPlayerName = null;
            CurrentGhostTier = null;
            CurrentGhostElo = 0;
            CurrentGhostTotalMs = 0;
            _externalPointDataBase64 = null;
            _externalAnimData = null;
            _externalItemData = null;
            _externalStateData = null;
            _externalInventoryData = null;
            _externalMotionData = null;
            _externalLookData = null;
            _externalPlacedData = null;
        }

        private RaceTimer _raceTimer;
        private ClimbStorageService _storage;
        /// <summary>
        /// Guards against retrying a failed replay spawn every frame. It is reset once the replay
        /// is no longer active.
        /// </summary>
        private bool _replaySpawnTried;
        // Whether the ghost was spawned because a replay is playing rather than a run.
        private bool _spawnedForReplay;
        /// <summary>
        /// Starts at the enum default; Update compares against it so spawning and despawning happen
        /// only on a state change, not every frame.
        /// </summary>
        private TimerState _lastState;

        /// <summary>
        /// Positions sampled every SamplingIntervalSeconds; index i belongs to i × 0.5 s. The
        /// animation, item and bar lists are indexed on the same grid.
        /// </summary>
        private List<Vector3> _ghostPoints;
        private List<float[]> _animSamples;
        // Held item id per sample, 65535 = none.
        private List<ushort> _itemSamples;
        private List<byte[]> _barSamples;
        private List<InventorySnapshot> _inventoryEvents;
        /// <summary>
        /// Half a second per grid step; every conversion between milliseconds and sample index in
        /// this class divides by this value.
        /// </summary>
        private const float SamplingIntervalSeconds = 0.5f;

        // A backward jump of the playback clock larger than this counts as a rewind.
        private const long RewindThresholdMs = 50;

        // -------- continuous playback (motion track) --------

        // The recording the ghost is currently playing. Null without motion data;
        // _ghostPoints is the fallback then.
        private List<GhostMotionTrack.Sample> _motion;
        /// <summary>
        /// -1 means there is no previous tick yet, so the first tick after a spawn can never count
        /// as a rewind.
        /// </summary>
        private long _lastPlaybackMs = -1;
        /// <summary>
        /// Index of the motion sample found last tick, passed to GhostMotionTrack.IndexAt as the
        /// starting guess and reset to 0 on spawn or rewind.
        /// </summary>
        private int _motionHint;

        // Aufgezeichnetes Aussehen und gesetzte Gegenstände (nur im RAM).
        private string _lookText;
        private GhostAppearance _look;
        /// <summary>
        /// Placement events sorted by time. A null Data entry hides the key; _placedCursor is the
        /// index of the next event not yet applied.
        /// </summary>
        private List<(long Ms, string Key, string Data)> _placedEvents;
        private int _placedCursor;

        // Model and held item.
        private GhostModel _model;
        private GameObject _ghostObject;
        private Animator _ghostAnimator;
        private Transform _ghostHandBone;
        private GameObject _ghostItemObject;
        private Item _heldPrefab;
        /// <summary>
        /// True when the held item is parented to the model root and positioned each LateUpdate
        /// through the arm rig, rather than attached to the hand bone.
        /// </summary>
        private bool _itemHeldFree;
        /// <summary>
        /// The item id currently shown. UpdateGhostItem rebuilds the item only when the sampled id
        /// differs from this.
        /// </summary>
        private ushort _shownItemId = GhostItemTrack.NoItem;
        /// <summary>
        /// Objects created while making the held item translucent; DestroyGhostItem destroys them
        /// together with the item.
        /// </summary>
        private readonly List<UnityEngine.Object> _itemOwned = new List<UnityEngine.Object>();
        private readonly List<Material> _itemMaterials = new List<Material>();
        /// <summary>
        /// -1 marks "not applied yet", so the first ApplyGhostOpacity after a new item always
        /// pushes the current setting.
        /// </summary>
        private float _itemAlpha = -1f;
        private Vector3 _modelOffset;
        private bool _ghostFinishedLogged;
        /// <summary>
        /// True makes the next facing update snap to its target instead of turning smoothly. It is
        /// set on spawn and rewind and cleared once the facing helper reports success.
        /// </summary>
        private bool _snapFacing = true;

        // Pose of the frame sampled in this tick, applied in LateUpdate.
        private GhostPoseRig _poseRig;
        /// <summary>
        /// The rig is searched only once per spawned model; it stays null if the search fails, or
        /// after a pose error, until DespawnGhost resets this flag.
        /// </summary>
        private bool _poseRigSearched;
        /// <summary>
        /// Written in Update and read in LateUpdate; cleared at the start of each DrivePlayback so
        /// a stale pose is never reapplied.
        /// </summary>
        private bool _frameVisible;
        private GhostPoseFrame _framePose;
        private Vector3 _framePosition;
        private Vector2 _frameLook;
        private Vector3? _frameHold;
        private float[] _frameAnim;

        private Material _ghostMaterial;
        /// <summary>
        /// Starts at -1 so it never equals a valid clamped opacity, which makes the first
        /// comparison always apply the color.
        /// </summary>
        private float _appliedOpacity = -1f;

        private Material CreateGhostMaterial()
        {
            Color color = CurrentGhostColor();
            // Recording the alpha baked into the new material keeps ApplyGhostOpacity from setting
            // the same color again on the next tick.
            _appliedOpacity = color.a;
            return GhostModelFactory.CreateMaterial(color);
        }

        private GameObject CreatePlayerModelGhost()
        {
            Color color = CurrentGhostColor();
            // Uses the decoded look and raw look text, so LoadReplayStreams must have run first
            // for the recorded appearance to show.
            GhostModel model = GhostModelFactory.Create("RankedPeak_Ghost", color, _look, _lookText);
            // Returning null makes both spawn paths fall back to CreateMarkerGhost.
            if (model == null || !model.IsValid) return null;

            _model = model;
            // Replaces the material made by CreateGhostMaterial, so opacity changes reach the
            // model's own material.
            _ghostMaterial = model.Material;
            _appliedOpacity = color.a;
            _ghostAnimator = model.Animator;
            _ghostHandBone = model.HandBone;
            _modelOffset = model.ModelOffset;
            return model.Root;
        }

        private GameObject CreateMarkerGhost()
        {
            // Capsule and sphere primitives sit directly at the root, so no height offset is added
            // to the sampled points.
            _modelOffset = Vector3.zero;
            GameObject root = new GameObject("RankedPeak_Ghost");

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            // Colliders are removed so the ghost cannot collide with the player or the world.
            Destroy(body.GetComponent<Collider>());
            // Shares the material set up just before by CreateGhostMaterial, so the single opacity
            // update in ApplyGhostOpacity fades both body parts.
            body.GetComponent<Renderer>().sharedMaterial = _ghostMaterial;
            body.transform.SetParent(root.transform, false);
            body.transform.localScale = new Vector3(0.6f, 0.75f, 0.6f);

            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            Destroy(head.GetComponent<Collider>());
            head.GetComponent<Renderer>().sharedMaterial = _ghostMaterial;
            head.transform.SetParent(root.transform, false);
            // Above the capsule so the sphere reads as a head; with a 0.75 height scale the
            // capsule top is about 0.75 m up.
            head.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            head.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);

            return root;
        }

        private void Update()
        {
            if (_raceTimer == null) return;

            // A driven replay owns the ghost's life, independent of the physical run
            // state: the replay clock is why it plays.
            if (Replay.ReplayService.Active)
            {
                // The spawn waits for the local character to exist; the tried flag allows only one
                // attempt per replay even if it yields no ghost.
                if (_ghostObject == null && !_replaySpawnTried && Character.localCharacter != null)
                {
                    _replaySpawnTried = true;
                    TrySpawnGhost();
                    // Records whether this replay owns the ghost, so it can be removed when the
                    // replay ends.
                    _spawnedForReplay = _ghostObject != null;
                }
                // Runs whatever the timer state is, then returns so the run-state handling below
                // is skipped for the whole replay.
                if (_ghostObject != null && _ghostPoints != null) DrivePlayback();
                return;
            }
            // Reached only on the first frames after a replay ends: the flags are cleared, and a
            // ghost the replay created is removed.
            if (_replaySpawnTried || _spawnedForReplay)
            {
                _replaySpawnTried = false;
                // A ghost spawned only for the replay goes with it.
                if (_spawnedForReplay)
                {
                    _spawnedForReplay = false;
                    DespawnGhost();
                }
            }

            // This comparison also runs on the first frame after a replay, so a timer that is
            // already Running at that point triggers no new spawn.
            TimerState currentState = _raceTimer.State;

            if (currentState != _lastState)
            {
                if (currentState == TimerState.Running)
                {
                    // Every entry into Running rebuilds the ghost from scratch, which is why
                    // external ghost data must be set before the run starts.
                    TrySpawnGhost();
                }
                else if (_ghostObject != null)
                {
                    DespawnGhost();
                }
                _lastState = currentState;
            }

            // Both the object and the points are checked, because a failed spawn can leave either
            // of them null.
            if (currentState == TimerState.Running && _ghostObject != null && _ghostPoints != null)
            {
                DrivePlayback();
            }
        }

        private void DrivePlayback()
        {
            // Only a frame sampled in this tick is posed in LateUpdate.
            _frameVisible = false;

            // During a replay the animator runs on unscaled time and at the replay's speed,
            // so the body follows pause and playback rate.
            if (_ghostAnimator != null)
            {
                // Unscaled time keeps the body animating independently of game time scale while
                // the replay runs; outside a replay the normal update mode is restored.
                AnimatorUpdateMode mode = Replay.ReplayService.Active
                    ? AnimatorUpdateMode.UnscaledTime : AnimatorUpdateMode.Normal;
                if (_ghostAnimator.updateMode != mode) _ghostAnimator.updateMode = mode;
                float rate = Replay.ReplayService.Active
                    ? Replay.ReplayService.Instance.PlaybackRate : 1f;
                // Only written when the value differs, so the animator is not touched every frame.
                if (!Mathf.Approximately(_ghostAnimator.speed, rate)) _ghostAnimator.speed = rate;
            }

            long driveMs = PlaybackMs;

            // A replay scrubbed backwards: placed items and the held item are rebuilt from the start.
            if (_lastPlaybackMs >= 0 && driveMs < _lastPlaybackMs - RewindThresholdMs)
            {
                _placedCursor = 0;
                RankedPeak.Live.GhostPlacements.Instance?.ClearRecorded();
                _snapFacing = true;
                _motionHint = 0;
                _shownItemId = GhostItemTrack.NoItem;
                DestroyGhostItem();
            }
            // Stored after the rewind check so the next tick compares against this tick's time.
            _lastPlaybackMs = driveMs;
            // Motion data gives smooth playback; without it the half-second point track is used.
            if (_motion != null) UpdateFromMotion();
            else UpdateGhostPosition();
            // Runs after the position update, so a slider change takes effect in the same frame.
            ApplyGhostOpacity();
        }

        /// <summary>
        /// Pushes the configurable opacities into the ghost body and the held item.
        /// </summary>
        private void ApplyGhostOpacity()
        {
            // A real character look is faded through its own materials.
            if (_model != null && _model.RealLook)
            {
                // Called every tick without change detection; the factory handles the real look's
                // own materials.
                GhostModelFactory.ApplyOpacity(_model, CurrentGhostColor());
            }

            // Held items carry their own transparent materials; re-applied only when the value moved.
            float itemAlpha = Mathf.Clamp(Plugin.GhostItemOpacity.Value, 0.05f, 1f);
            // Needs at least one captured item material, which exists only for real-look items.
            // For example, a slider move from 0.5 to 0.505 stays below the 0.01 threshold and is
            // skipped.
            if (_itemMaterials.Count > 0 && Mathf.Abs(_itemAlpha - itemAlpha) > 0.01f)
            {
                _itemAlpha = itemAlpha;
                GhostTransparency.SetOpacity(_itemMaterials, itemAlpha);
            }

            if (_ghostMaterial == null) return;
            Color color = CurrentGhostColor();
            // The body material is written only when the clamped opacity actually changed since
            // the last write.
            if (Mathf.Approximately(_appliedOpacity, color.a)) return;
            _appliedOpacity = color.a;
            // Pipelines that expose a base-color property get it set through the cached id; others
            // fall back to the material's main color.
            if (_ghostMaterial.HasProperty(BaseColorId))
                _ghostMaterial.SetColor(BaseColorId, color);
            else
                _ghostMaterial.color = color;
        }

        private void TrySpawnGhost()
        {
            // Removes any previous ghost first so repeated transitions into Running never leave
            // two ghosts in the scene.
            DespawnGhost();
            _ghostPoints = null;
            _animSamples = null;
            _itemSamples = null;
            _barSamples = null;
            _inventoryEvents = null;
            _ghostFinishedLogged = false;
            _snapFacing = true;
            // Reset so the first playback tick of this ghost is never seen as a rewind.
            _lastPlaybackMs = -1;
            // One switch for "is there a ghost" covers the external one too — with it
            // off, neither a fetched duel ghost nor a PB one starts outside a replay.
            if (!Plugin.GhostEnabled.Value && !Replay.ReplayService.Active) return;

            // An external ghost without point data falls through to the personal-best search
            // below.
            if (IsExternalGhostActive && !string.IsNullOrEmpty(_externalPointDataBase64))
            {
                try
                {
                    // A bad Base64 string throws here and is logged. Playback needs at least two
                    // points to interpolate between, so the check below rejects shorter tracks.
                    _ghostPoints = ClimbDataCrusher.ReadClimbData(Convert.FromBase64String(_externalPointDataBase64));
                }
                catch (Exception ex)
                {
                    RankedLog.Error($"[Ghost] Externes PointData nicht lesbar: {ex.Message}");
                    return;
                }
                if (_ghostPoints == null || _ghostPoints.Count < 2)
                {
                    RankedLog.Info("[Ghost] Externer Ghost hat zu wenig Punkte.");
                    _ghostPoints = null;
                    return;
                }
                _animSamples = GhostAnimParams.DecodeSamples(_externalAnimData);
                _itemSamples = GhostItemTrack.DecodeSamples(_externalItemData);
                _barSamples = GhostStateTrack.DecodeBars(_externalStateData);
                _inventoryEvents = GhostStateTrack.DecodeInventory(_externalInventoryData);
                // Must come before CreatePlayerModelGhost, which reads the look that this call
                // decodes.
                LoadReplayStreams(_externalMotionData, _externalLookData, _externalPlacedData,
                    CurrentGhostPlayerName);

                // Created before the model so the marker fallback has a material to share if the
                // model cannot be built.
                _ghostMaterial = CreateGhostMaterial();
                _ghostObject = CreatePlayerModelGhost();
                if (_ghostObject == null) _ghostObject = CreateMarkerGhost();
                // The start position is the first sample plus the model's offset, the same offset
                // added during playback.
                _ghostObject.transform.position = _ghostPoints[0] + _modelOffset;
                RankedLog.Info($"[Ghost] Externer Ghost gestartet ({CurrentGhostPlayerName}, {CurrentGhostTotalMs}ms, {_ghostPoints.Count} Punkte, Duell: {IsDuelActive}).");
                LogPlacement();
                LogItemTrack();
                return;
            }

            // Eigener PB-Ghost: Modus, Karte, Spielversion, Seed, Ascent und Strecke müssen
            // passen; Todes-Climbs zählen nie.
            RankedPeak.Models.GameMode mode = _raceTimer.CurrentMode;
            // Only the two modes listed in AllowsPersonalBestGhost get a personal-best ghost;
            // other modes show none without an external ghost.
            if (!AllowsPersonalBestGhost(mode))
            {
                RankedLog.Info($"[Ghost] Modus {mode} zeigt keinen eigenen PB-Ghost.");
                return;
            }

            RankedPeak.Models.ClimbRecord pb = FindPersonalBestClimb();
            if (pb == null)
            {
                RankedLog.Info($"[Ghost] Kein eigener Completed-Climb fuer {_raceTimer.CurrentMapName} " +
                               $"(Seed {_raceTimer.CurrentSeed}, Ascent {_raceTimer.CurrentAscentLevel}, " +
                               $"Strecke {_raceTimer.CurrentRouteIndex}, Satz {MapCatalog.MapSetHash}) - kein Ghost.");
                return;
            }

            try
            {
                _ghostPoints = ClimbDataCrusher.ReadClimbData(Convert.FromBase64String(pb.PointData));
            }
            catch (Exception ex)
            {
                RankedLog.Error($"[Ghost] PointData nicht lesbar (Climb {pb.Id}): {ex.Message}");
                return;
            }

            if (_ghostPoints == null || _ghostPoints.Count < 2)
            {
                RankedLog.Info($"[Ghost] Climb {pb.Id} hat zu wenig Punkte - kein Ghost.");
                _ghostPoints = null;
                return;
            }

            _animSamples = GhostAnimParams.DecodeSamples(pb.AnimData);
            _itemSamples = GhostItemTrack.DecodeSamples(pb.ItemData);
            _barSamples = GhostStateTrack.DecodeBars(pb.StateData);
            _inventoryEvents = GhostStateTrack.DecodeInventory(pb.InventoryData);
            // Called before the motion, look and placement fields of the record are read.
            _storage.LoadReplay(pb);
            LoadReplayStreams(pb.MotionData, pb.LookData, pb.PlacedData, "PB");

            _ghostMaterial = CreateGhostMaterial();
            _ghostObject = CreatePlayerModelGhost();
            if (_ghostObject == null)
            {
                RankedLog.Warning("[Ghost] Charaktermodell nicht klonbar - Fallback auf Marker.");
                _ghostObject = CreateMarkerGhost();
            }
            // As on the external path, this places the ghost at its first point before the first
            // playback tick.
            _ghostObject.transform.position = _ghostPoints[0] + _modelOffset;

            RankedLog.Info($"[Ghost] PB-Ghost gestartet (Climb {pb.Id}, {pb.DurationInSeconds:F1}s, {_ghostPoints.Count} Punkte, AnimData: {(_animSamples != null ? "ja" : "nein")}).");
            RankedLog.Info($"[Ghost] Start-Position: {_ghostObject.transform.position}, Spieler: {(Character.localCharacter != null ? Character.localCharacter.Center.ToString() : "?")}");
            LogItemTrack();
        }

        private static bool AllowsPersonalBestGhost(RankedPeak.Models.GameMode mode)
        {
            return mode == RankedPeak.Models.GameMode.CasualGamble ||
                   mode == RankedPeak.Models.GameMode.Speedrun;
        }

        /// <summary>The fastest own completed climb matching the current map, mode, game
        /// version, seed, ascent and route, or null.</summary>
        private RankedPeak.Models.ClimbRecord FindPersonalBestClimb()
        {
            string mapName = _raceTimer.CurrentMapName;
            RankedPeak.Models.GameMode mode = _raceTimer.CurrentMode;
            int seed = _raceTimer.CurrentSeed;
            int ascent = _raceTimer.CurrentAscentLevel;
            int route = _raceTimer.CurrentRouteIndex;
            string gameVersion = MapCatalog.GameVersion;

            RankedPeak.Models.ClimbRecord best = null;
            foreach (RankedPeak.Models.ClimbRecord climb in _storage.GetClimbs())
            {
                // Only completed climbs that were not death climbs can serve as a personal best.
                if (climb.Result != RankedPeak.Models.RunResult.Completed || climb.WasDeathClimb) continue;
                if (climb.MapName != mapName || climb.Mode != mode) continue;
                // Unknown versions on either side do not exclude a climb.
                if (!string.IsNullOrEmpty(climb.GameVersion) && !string.IsNullOrEmpty(gameVersion) &&
                    climb.GameVersion != gameVersion) continue;
                if (climb.Seed != seed || climb.AscentLevel != ascent || climb.RouteIndex != route) continue;
                // Climbs without point data are skipped because the ghost cannot be built without
                // a point track.
                if (string.IsNullOrEmpty(climb.PointData)) continue;

                // Strictly smaller wins, so among equal durations the first climb in storage order
                // is kept. An empty store returns null.
                if (best == null || climb.DurationInSeconds < best.DurationInSeconds)
                    best = climb;
            }
            return best;
        }

        private void LoadReplayStreams(string motionData, string lookData, string placedData,
            string owner)
        {
            // Null motion data leaves _motion null, which later selects point-track playback in
            // DrivePlayback.
            _motion = GhostMotionTrack.Decode(motionData);
            _motionHint = 0;
            _lookText = lookData;
            _look = GhostAppearance.Decode(lookData);
            _placedEvents = null;
            _placedCursor = 0;

            // On a parse error the whole placement list stays null, so no placements are replayed;
            // one malformed entry inside a valid array is only skipped.
            if (!string.IsNullOrEmpty(placedData))
            {
                try
                {
                    List<(long Ms, string Key, string Data)> events = new List<(long Ms, string Key, string Data)>();
                    foreach (JToken token in JArray.Parse(placedData))
                    {
                        // Jeder Eintrag: [Zeit in ms, Schlüssel, Daten oder null zum Entfernen].
                        if (!(token is JArray e) || e.Count != 3) continue;
                        // A JSON null in the third slot becomes a null Data, which
                        // UpdatePlacements treats as a removal of that key.
                        events.Add((
                            e[0].Value<long>(),
                            e[1].Value<string>(),
                            e[2].Type == JTokenType.Null ? null : e[2].Value<string>()));
                    }
                    // Nach Zeit sortiert abspielen.
                    events.Sort((a, b) => a.Ms.CompareTo(b.Ms));
                    _placedEvents = events;
                }
                catch (Exception ex)
                {
                    RankedLog.Warning($"[Ghost] Gesetzte Items nicht lesbar: {ex.Message}");
                }
            }

            // Clears placements left from any earlier ghost before the new owner is set.
            RankedPeak.Live.GhostPlacements.Instance?.ClearRecorded();
            RankedPeak.Live.GhostPlacements.Instance?.SetRecordedOwner(owner, GhostTint);
            // Hands the placement system a callback to this ghost's head position; DespawnGhost
            // sets it back to null.
            RankedPeak.Live.GhostPlacements.RecordedHead = RecordedHead;
            RankedLog.Info($"[Ghost] Aufzeichnung: Bewegungsspur " +
                           $"{(_motion != null ? _motion.Count + " Samples" : "keine")}, " +
                           $"Aussehen {(_look != null ? "ja" : "nein")}, " +
                           $"gesetzte Items {_placedEvents?.Count ?? 0} Ereignis(se).");
        }

        /// <summary>Head position of the ghost model, or null when the model is missing,
        /// hidden or has no head bone.</summary>
        private Vector3? RecordedHead()
        {
            // Every link is checked, because the model can be gone, hidden at its goal, or built
            // without a head.
            if (_model == null || _model.Root == null || !_model.Root.activeSelf || _model.Arms?.Head == null)
                return null;
            return _model.Arms.Head.position;
        }

        private void UpdateFromMotion()
        {
            // Negative clock values are clamped to 0 before the cast to unsigned, so the cast
            // cannot wrap.
            uint ms = (uint)Math.Max(0L, PlaybackMs);
            GhostMotionTrack.Sample last = _motion[_motion.Count - 1];
            // At or past the last sample, the ghost is hidden and its state is frozen at the final
            // grid index. A single log line marks the finish.
            if (ms >= last.Ms)
            {
                if (!_ghostFinishedLogged)
                {
                    _ghostFinishedLogged = true;
                    RankedLog.Info("[Ghost] Ghost hat sein Ziel erreicht.");
                }
                _ghostObject.SetActive(false);
                UpdateGhostState(Mathf.Max(0, _ghostPoints.Count - 1));
                return;
            }
            // Reactivates a ghost that a rewind brings back before its goal.
            if (!_ghostObject.activeSelf) _ghostObject.SetActive(true);

            int index = GhostMotionTrack.IndexAt(_motion, ms, _motionHint);
            _motionHint = index;
            GhostMotionTrack.Sample from = _motion[index];
            // At the last sample, from and to are the same, so spanMs is 0 and t stays 0.
            GhostMotionTrack.Sample to = _motion[Math.Min(index + 1, _motion.Count - 1)];
            float spanMs = (float)(to.Ms - from.Ms);
            // Example: samples at 1000 and 1200 ms with ms at 1100 give spanMs 200 and t 0.5.
            float t = spanMs > 0f ? Mathf.Clamp01((float)(ms - from.Ms) / spanMs) : 0f;

            // Tangents from the neighbouring samples keep the path smooth between samples.
            GhostMotionTrack.Sample before = _motion[Math.Max(0, index - 1)];
            GhostMotionTrack.Sample after = _motion[Math.Min(_motion.Count - 1, index + 2)];
            // Velocities in m/s are scaled by the span in seconds (0.2 s in the example) to fit
            // the unit parameter of the Hermite curve; without this scaling the path would
            // overshoot.
            Vector3 position = Hermite(from.Position, Tangent(before, to) * (spanMs / 1000f),
                to.Position, Tangent(from, after) * (spanMs / 1000f), t);
            _ghostObject.transform.position = position + _modelOffset;

            // Animation, items and state bars stay on the fixed sampling grid.
            float samplePosition = ms / 1000f / SamplingIntervalSeconds;
            int sampleIndex = Mathf.Clamp((int)samplePosition, 0, Math.Max(0, _ghostPoints.Count - 1));
            float[] anim = null;
            // The last grid sample has no successor, so anim stays null there and the animator
            // keeps its previous values.
            if (_animSamples != null && sampleIndex + 1 < _animSamples.Count)
            {
                anim = GhostAnimParams.Lerp(_animSamples[sampleIndex], _animSamples[sampleIndex + 1],
                    samplePosition - sampleIndex);
            }
            if (_ghostAnimator != null && anim != null)
            {
                GhostAnimParams.ApplyTo(_ghostAnimator, anim);
            }

            // LerpAngle takes the short way around, so yaw going from 350 to 10 degrees passes
            // through 0 instead of turning 340 degrees.
            float yaw = Mathf.LerpAngle(from.YawDegrees, to.YawDegrees, t);
            float pitch = Mathf.Lerp(from.PitchDegrees, to.PitchDegrees, t);
            // Uses unscaled time so turning continues at normal speed during a replay at any time
            // scale.
            if (GhostFacing.ApplyYaw(_ghostObject.transform, yaw, anim, Time.unscaledDeltaTime, _snapFacing))
            {
                _snapFacing = false;
            }

            // These frame values are only stored here; LateUpdate applies them after the animator
            // has run this frame.
            _frameVisible = true;
            _framePosition = position;
            _frameLook = new Vector2(yaw, pitch);
            _frameAnim = anim;
            // A pose is blended only when both neighbouring samples carry one; otherwise the
            // animator's pose stands.
            _framePose = from.PoseFrame != null && to.PoseFrame != null
                ? GhostPose.Lerp(from.PoseFrame, to.PoseFrame, t) : null;
            _frameHold = from.HoldKnown ? from.HoldOffset : (Vector3?)null;

            UpdateGhostItem(sampleIndex);
            UpdateGhostState(sampleIndex);
            UpdatePlacements(ms);
        }

        /// <summary>Shows or hides every recorded placement whose time has come.</summary>
        private void UpdatePlacements(uint ms)
        {
            // Both an event list and a placement system must exist; otherwise the cursor stays in
            // place until they do.
            if (_placedEvents == null || RankedPeak.Live.GhostPlacements.Instance == null) return;

            // Applies every event up to the current time in one tick, so a large forward jump
            // replays all skipped events in order.
            while (_placedCursor < _placedEvents.Count && _placedEvents[_placedCursor].Ms <= ms)
            {
                (long Ms, string Key, string Data) placed = _placedEvents[_placedCursor++];
                if (placed.Data == null)
                    RankedPeak.Live.GhostPlacements.Instance.HideRecorded(placed.Key);
                else
                    RankedPeak.Live.GhostPlacements.Instance.ShowRecorded(placed.Key, placed.Data);
            }
        }

        private static Vector3 Tangent(GhostMotionTrack.Sample from, GhostMotionTrack.Sample to)
        {
            float seconds = ((float)to.Ms - (float)from.Ms) / 1000f;
            // Written as a negated comparison so NaN, a zero gap or a negative gap all give a zero
            // tangent.
            if (!(seconds > 0.0001f)) return Vector3.zero;
            return (to.Position - from.Position) / seconds;
        }

        private static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float t)
        {
            // Cubic Hermite basis. At t = 0.5 the weights are 0.5, 0.125, 0.5 and −0.125, so the
            // curve passes the midpoint bent by the tangents. At t = 0 and 1 it hits p0 and p1
            // exactly.
            float t2 = t * t;
            float t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0 +
                   (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
        }

        private void LateUpdate()
        {
            // Runs only for a frame sampled this tick on a built model; the marker ghost has no
            // model and is never posed.
            if (!_frameVisible || _model == null || _model.Root == null) return;

            try
            {
                if (_framePose != null)
                {
                    if (!_poseRigSearched)
                    {
                        _poseRigSearched = true;
                        // The rig search runs once per model. A null result keeps the pose from
                        // being applied without searching again every frame.
                        _poseRig = GhostPoseRig.From(_model.Root.transform);
                    }
                    if (_poseRig != null)
                    {
                        GhostPose.Apply(_poseRig, _framePose, _framePosition);
                    }
                }
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Ghost] Pose nicht anwendbar: {ex.Message}");
                // After a failure the rig is dropped but the searched flag stays set, so posing
                // stays off until the next spawn.
                _framePose = null;
                _poseRig = null;
            }

            // A free-held item follows the look direction only while the ghost is not climbing;
            // while climbing it keeps its last placement.
            if (_itemHeldFree && _ghostItemObject != null && _heldPrefab != null && !GhostFacing.IsClimbing(_frameAnim))
            {
                GhostItemHold.Apply(_model.Arms, _ghostItemObject.transform, _heldPrefab,
                    _frameLook.x, _frameLook.y, GhostItemHold.LookScale(), _frameHold);
            }
        }

        /// <summary>Playback along the point track, for recordings without motion data.</summary>
        private void UpdateGhostPosition()
        {
            // Point-track fallback: the clock in seconds divided by 0.5 gives the grid position,
            // e.g. 1.3 s gives index 2 with fraction 0.6.
            float seconds = PlaybackMs / 1000f;
            float samplePosition = seconds / SamplingIntervalSeconds;
            int index = (int)samplePosition;
            // The last point has no successor to move toward, so reaching it counts as the goal:
            // the ghost is hidden and its state is frozen.
            if (index >= _ghostPoints.Count - 1)
            {
                if (!_ghostFinishedLogged)
                {
                    _ghostFinishedLogged = true;
                    RankedLog.Info("[Ghost] PB-Ghost hat sein Ziel erreicht.");
                }
                _ghostObject.SetActive(false);
                UpdateGhostState(_ghostPoints.Count - 1);
                return;
            }
            if (!_ghostObject.activeSelf) _ghostObject.SetActive(true);

            float fraction = samplePosition - index;
            Vector3 from = _ghostPoints[index];
            Vector3 to = _ghostPoints[index + 1];
            _ghostObject.transform.position = Vector3.Lerp(from, to, fraction) + _modelOffset;

            float[] anim = null;
            if (_animSamples != null && index + 1 < _animSamples.Count)
            {
                anim = GhostAnimParams.Lerp(_animSamples[index], _animSamples[index + 1], fraction);
            }

            // Facing comes from a central difference over ±0.15 s, which smooths direction changes
            // at grid points.
            Vector3 movement = PointAt(seconds + 0.15f) - PointAt(seconds - 0.15f);
            if (GhostFacing.Apply(_ghostObject.transform, movement, anim, Time.deltaTime, _snapFacing))
            {
                _snapFacing = false;
            }

            if (_ghostAnimator != null)
            {
                // Without recorded animation, the parameters are derived from straight-line speed:
                // points 2 m apart give 2 / 0.5 = 4 m/s.
                if (anim == null)
                {
                    anim = GhostAnimParams.DeriveFromMovement((to - from).magnitude / SamplingIntervalSeconds);
                }
                GhostAnimParams.ApplyTo(_ghostAnimator, anim);
            }

            UpdateGhostItem(index);
            UpdateGhostState(index);
        }

        private Vector3 PointAt(float seconds)
        {
            // Negative times clamp to the first point and times past the end return the last
            // point, so the ±0.15 s window never indexes out of range.
            float samplePosition = Mathf.Max(0f, seconds / SamplingIntervalSeconds);
            int index = (int)samplePosition;
            if (index >= _ghostPoints.Count - 1) return _ghostPoints[_ghostPoints.Count - 1];
            return Vector3.Lerp(_ghostPoints[index], _ghostPoints[index + 1], samplePosition - index);
        }

        private void UpdateGhostState(int sampleIndex)
        {
            long now = PlaybackMs;
            // Bars blend toward the next grid sample by the same fraction as the other tracks; at
            // the last sample the raw bars are used.
            if (_barSamples != null && sampleIndex < _barSamples.Count)
            {
                float fraction = now / 1000f / SamplingIntervalSeconds - sampleIndex;
                CurrentBars = sampleIndex + 1 < _barSamples.Count
                    ? LerpBars(_barSamples[sampleIndex], _barSamples[sampleIndex + 1], fraction)
                    : _barSamples[sampleIndex];
            }
            // Inventory follows the exact clock, not the grid, through the decoded events; a null
            // event list is passed through as is.
            CurrentInventory = GhostStateTrack.InventoryAt(_inventoryEvents, now);

            // A total of 0 or less is treated as unlimited, so such a ghost is never marked
            // finished and its clock keeps running.
            long total = CurrentGhostTotalMs > 0 ? CurrentGhostTotalMs : long.MaxValue;
            GhostFinished = now >= total;
            // Holds the ghost clock at its total; e.g. total 60000 and now 61000 give 60000 with
            // GhostFinished true.
            GhostElapsedMs = GhostFinished ? total : now;
        }

        private static byte[] LerpBars(byte[] a, byte[] b, float fraction)
        {
            // With one side missing the other is returned unchanged; both null gives null.
            if (a == null || b == null) return a ?? b;

            float t = Mathf.Clamp01(fraction);
            // The result has a's length; entries past b's length are not blended and stay 0.
            byte[] result = new byte[a.Length];
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                // Example: 100 and 200 at a fraction of 0.25 give 125.
                result[i] = (byte)Mathf.RoundToInt(Mathf.Lerp(a[i], b[i], t));
            }
            return result;
        }

        private void LogPlacement()
        {
            try
            {
                Camera cam = Camera.main;
                Character player = Character.localCharacter;
                // The player's model root is logged next to the ghost so a height or offset
                // mismatch can be read from the log.
                Vector3 playerRoot = player != null && player.refs != null && player.refs.animator != null
                    ? player.refs.animator.transform.position
                    : Vector3.zero;
                RankedLog.Debug($"[Ghost] Lage: Punkt[0]={_ghostPoints[0]}, Versatz={_modelOffset}, " +
                                $"Ghost={_ghostObject.transform.position}, " +
                                $"Spieler-Modellwurzel={playerRoot}, " +
                                $"Kamera={(cam != null ? cam.transform.position.ToString() : "?")}, " +
                                $"Skalierung={_ghostObject.transform.localScale}.");
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Ghost] Lage nicht auswertbar: {ex.Message}");
            }
        }

        private void LogItemTrack()
        {
            try
            {
                if (_itemSamples == null)
                {
                    RankedLog.Info("[Ghost] Kein Item-Mitschnitt zu diesem Lauf.");
                    return;
                }

                List<ushort> distinct = new List<ushort>();
                foreach (ushort id in _itemSamples)
                {
                    // Collects each held item id once, skipping the empty-hand value, for a
                    // compact summary.
                    if (id != GhostItemTrack.NoItem && !distinct.Contains(id)) distinct.Add(id);
                }

                List<string> names = new List<string>();
                foreach (ushort id in distinct)
                {
                    Item prefab = GhostItemTrack.ResolvePrefab(id);
                    names.Add(prefab != null ? $"{id}={prefab.name}" : $"{id}=unbekannt");
                }

                RankedLog.Info($"[Ghost] Item-Mitschnitt: {_itemSamples.Count} Samples, " +
                               $"{distinct.Count} verschiedene Items ({string.Join(", ", names)}).");
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[Ghost] Item-Mitschnitt nicht auswertbar: {ex.Message}");
            }
        }

        private void UpdateGhostItem(int sampleIndex)
        {
            if (_itemSamples == null || _ghostHandBone == null) return;

            // With ghost items switched off, or past the end of the item track, the hand shows
            // empty.
            ushort itemId = Plugin.GhostItemsEnabled.Value && sampleIndex < _itemSamples.Count
                ? _itemSamples[sampleIndex]
                : GhostItemTrack.NoItem;
            // The item is rebuilt only when the id changes, not every frame.
            if (itemId == _shownItemId) return;

            // Stored before the prefab lookup, so an id without a prefab is not looked up again
            // every frame.
            _shownItemId = itemId;
            DestroyGhostItem();

            Item prefab = GhostItemTrack.ResolvePrefab(itemId);
            if (prefab == null) return;

            // With a real character look the item keeps its own materials, faded separately.
            bool realLook = _model != null && _model.RealLook;
            // A model with a real look gets the item's own materials, faded below; otherwise the
            // item reuses the ghost material.
            _ghostItemObject = GhostItemTrack.CreateVisual(prefab, realLook ? null : _ghostMaterial);
            if (_ghostItemObject == null) return;

            _heldPrefab = prefab;
            if (realLook)
            {
                // Stores the alpha just applied, so ApplyGhostOpacity skips the same value on its
                // next tick.
                _itemAlpha = Mathf.Clamp(Plugin.GhostItemOpacity.Value, 0.05f, 1f);
                GhostTransparency.Apply(_ghostItemObject.GetComponentsInChildren<Renderer>(true),
                    _itemAlpha, _itemOwned, _itemMaterials, null);
            }

            // With motion data and a complete arm rig the item is posed freely in LateUpdate.
            if (_motion != null && _model != null && _model.Arms != null && _model.Arms.IsComplete)
            {
                _itemHeldFree = true;
                Transform root = _model.Root.transform;
                _ghostItemObject.transform.SetParent(root, false);
                Vector3 rootScale = root.lossyScale;
                Vector3 prefabScale = prefab.transform.lossyScale;
                // Dividing the prefab's world scale by the root's world scale keeps the item its
                // original size; e.g. prefab 1 under a root scaled 0.5 gives local 2.
                _ghostItemObject.transform.localScale = new Vector3(
                    prefabScale.x / Mathf.Max(1e-05f, rootScale.x),
                    prefabScale.y / Mathf.Max(1e-05f, rootScale.y),
                    prefabScale.z / Mathf.Max(1e-05f, rootScale.z));
                return;
            }

            // Without motion data or a complete arm rig, the item follows the hand bone instead.
            GhostItemTrack.AttachToHand(_ghostItemObject, _ghostHandBone, prefab);
        }

        private void DestroyGhostItem()
        {
            if (_ghostItemObject != null)
            {
                Destroy(_ghostItemObject);
                _ghostItemObject = null;
            }
            // Destroys the objects created while fading the item, which are not children of the
            // item object.
            foreach (UnityEngine.Object owned in _itemOwned)
            {
                if (owned != null) Destroy(owned);
            }
            _itemOwned.Clear();
            _itemMaterials.Clear();
            // Back to the sentinel so the next item gets its opacity pushed afresh.
            _itemAlpha = -1f;
            _heldPrefab = null;
            _itemHeldFree = false;
        }

        private void DespawnGhost()
        {
            DestroyGhostItem();
            // A built model is torn down by its factory; the object reference is cleared so the
            // plain Destroy below does not run on it again.
            if (_model != null)
            {
                GhostModelFactory.Destroy(_model);
                _model = null;
                _ghostObject = null;
                _ghostAnimator = null;
            }
            // Reached for the marker ghost, which has no model.
            if (_ghostObject != null)
            {
                Destroy(_ghostObject);
                _ghostObject = null;
                _ghostAnimator = null;
            }

            _motion = null;
            _placedEvents = null;
            _placedCursor = 0;
            _frameVisible = false;
            _framePose = null;
            _poseRig = null;
            _poseRigSearched = false;
            RankedPeak.Live.GhostPlacements.Instance?.ClearRecorded();
            // Drops the callback so placement code no longer reads the head of a destroyed model.
            RankedPeak.Live.GhostPlacements.RecordedHead = null;

            _ghostPoints = null;
            _animSamples = null;
            _itemSamples = null;
            _barSamples = null;
            _inventoryEvents = null;
            CurrentBars = null;
            CurrentInventory = null;
            // The UI sees 0 elapsed and not finished while no ghost is running.
            GhostElapsedMs = 0;
            GhostFinished = false;
            _ghostHandBone = null;
            _ghostItemObject = null;
            _shownItemId = GhostItemTrack.NoItem;
        }

        private void OnDestroy()
        {
            // Tearing down on destroy removes the ghost object, its item objects and its
            // placements together with this component.
            DespawnGhost();
        }
    }
}
