/*
 * Draws the other race participants as tinted, see-through figures from the live state that
 * RaceLiveConnection delivers. Each Update, UpdateCore checks whether a running race with visible
 * opponents exists. If so, Collect appends each peer's new timestamped points to a per-slot Track
 * and refines that ghost's clock estimate, and Render then advances every clock, samples the
 * track, keeps the nearest ghosts and places their models, facing, animation, held item, opacity
 * and name tag. LateUpdate, which Unity runs after Update, applies the transmitted pose and aims
 * held items using the Frame values Render left on each ghost, so Render must run first every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RankedPeak.Localization;
using RankedPeak.Services;
using RankedPeak.Tracking;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Live
{
    /// <summary>
    /// Die Figuren der anderen Rennteilnehmer, geholt über den Live-Kanal.
    ///
    /// <para><b>Was ein Zuschauer sieht.</b> Position, Blickrichtung, Animation, Körperhaltung und den
    /// gehaltenen Gegenstand. Jeder Gegner läuft auf einer eigenen Uhr um <see cref="BufferSeconds"/>
    /// hinter dem neuesten empfangenen Punkt her, damit ein verspätetes Paket die Figur nicht springen lässt.</para>
    ///
    /// <para>Jede Figur bekommt eine eigene Farbe aus ihrem Slot, und der Name steht darüber.</para>
    ///
    /// <para><b>Anzahl.</b> <c>Plugin.LiveGhostCount</c>, höchstens 8; 0 schaltet die Anzeige aus. Gezeigt
    /// werden die nächsten Figuren bis <see cref="MaxDistance"/>. Im Zuschauermodus gibt es weder eine
    /// Anzahl- noch eine Entfernungsgrenze.</para>
    /// </summary>
    public class LiveGhostManager : MonoBehaviour
    {
        /// <summary>
        /// Playback lag behind the newest sent time: if points arrive every 0.1 s, about three of
        /// them still lie ahead of the playhead, so one late packet leaves something to interpolate
        /// toward.
        /// </summary>
        const float BufferSeconds = 0.35f;
        /// <summary>
        /// When a ghost's clock is more than this far from its target, AdvanceClock jumps to the
        /// target instead of catching up smoothly.
        /// </summary>
        const float ClockResyncSeconds = 1.5f;
        /// <summary>
        /// Fraction of the remaining clock offset absorbed per second; at 60 fps deltaTime is about
        /// 0.0167, so roughly 3.3% of the offset is closed each frame.
        /// </summary>
        const float ClockCatchUp = 2f;
        /// <summary>
        /// Smoothing weight for SenderRate: each new sample moves the estimate 10% of the way
        /// toward the clamped observation.
        /// </summary>
        const float RateFollow = 0.1f;
        const int MaxVisibleLimit = 8;
        /// <summary>
        /// Used both as the visibility cutoff outside spectator mode and as the distance at which
        /// the opacity fade reaches its floor.
        /// </summary>
        const float MaxDistance = 220f;
        const float HeldItemDistance = 50f;
        /// <summary>
        /// Golden-ratio fraction used by ColorFor: slot 1 gets hue 0.618, slot 2 gets 1.236 wrapped
        /// to 0.236, so consecutive slots land far apart on the colour wheel.
        /// </summary>
        const float SlotHueStep = 0.618034f;
        /// <summary>
        /// At most this many built item visuals are kept per ghost; StoreInCache evicts the least
        /// recently used one beyond that.
        /// </summary>
        const int ItemCacheSize = 6;
        /// <summary>
        /// A position older than this hides the ghost, stops TryGetVoicePosition from answering,
        /// and makes Collect discard the old track when positions resume.
        /// </summary>
        const float PositionTimeoutSeconds = 1.5f;
        /// <summary>
        /// Fallback height above the model root for the name tag and head position when the model
        /// has no head bone.
        /// </summary>
        const float LabelHeight = 2.05f;
        /// <summary>
        /// Sentinel item id meaning an empty hand; UpdateHeldItem also uses it when held items are
        /// switched off.
        /// </summary>
        const ushort NoItem = 65535;
        /// <summary>
        /// Static, so the name height is measured at most once for the whole process and shared by
        /// every ghost.
        /// </summary>
        static float? _nameHeight;

        /// <summary>
        /// Returns the config value clamped to 0..8; with 0 the check shown &lt; MaxVisible in
        /// Render is never true, so no ghost appears.
        /// </summary>
        static int MaxVisible
        {
            get
            {
                // Im Zuschauermodus werden alle Figuren gezeigt.
                if (SpectatorService.Instance != null && SpectatorService.Instance.Active)
                    return int.MaxValue;
                return Mathf.Clamp(Plugin.LiveGhostCount.Value, 0, MaxVisibleLimit);
            }
        }

        // Im Zuschauermodus ohne Entfernungsgrenze.
        static float RenderDistance
        {
            get
            {
                if (SpectatorService.Instance != null && SpectatorService.Instance.Active)
                    return float.MaxValue;
                return MaxDistance;
            }
        }

        /// <summary>
        /// Set in Awake; if several instances exist, the last one to wake wins.
        /// </summary>
        public static LiveGhostManager Instance { get; private set; }

        /// <summary>
        /// Counts every ghost in the dictionary, including hidden ones; VisibleCount is the number
        /// Render showed in its last pass.
        /// </summary>
        public int TrackedCount => _ghosts.Count;
        public int VisibleCount { get; private set; }
        /// <summary>
        /// Empty while ghosts are processed; otherwise the German reason UpdateCore found for
        /// skipping this frame.
        /// </summary>
        public string IdleReason { get; private set; } = string.Empty;

        /// <summary>
        /// Gives other code the same slot colour that the ghost bodies are tinted with.
        /// </summary>
        internal static Color SlotColor(byte slot)
        {
            return ColorFor(slot);
        }

        /// <summary>
        /// Name tag colour for the opponent the spectator is following; every other tag is white.
        /// </summary>
        static readonly Color LabelFollowed = new Color(1f, 0.82f, 0.25f);

        /// <summary>
        /// Keyed by the peer slot byte from connection.Peers; entries are created in Collect and
        /// removed in Collect or Clear.
        /// </summary>
        readonly Dictionary<byte, Ghost> _ghosts = new Dictionary<byte, Ghost>();

        /// <summary>
        /// One built visual of an item id. Owned and Materials are the lists handed to
        /// GhostTransparency.Apply; DestroyCached destroys Object and every Owned entry together,
        /// and Materials is what later opacity changes go to.
        /// </summary>
        sealed class CachedItem
        {
            public GameObject Object;
            public Item Prefab;
            /// <summary>
            /// Receiver time of the last build or reuse, used by StoreInCache to pick the entry to
            /// evict.
            /// </summary>
            public float LastUsed;
            public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
            public readonly List<Material> Materials = new List<Material>();
        }

        /// <summary>
        /// Per-slot state: received Track, playback clock, model, tag, held-item cache, and the
        /// Frame values Render writes for LateUpdate to read.
        /// </summary>
        sealed class Ghost
        {
            public GhostModel Model;
            public string Name;
            public GhostNameTag Tag;
            public bool LabelHighlighted;
            public UnityEngine.UI.Image VoiceIcon;
            /// <summary>
            /// Null until AdvanceClock first sets it, and again after any reset; null makes the
            /// next AdvanceClock jump straight to the target.
            /// </summary>
            public float? PlayAt;
            /// <summary>
            /// Receiver time at which LatestSentAt arrived, used with SenderRate to extrapolate the
            /// sender's current time.
            /// </summary>
            public float LatestArrival;

            // Der Gegenstand, den der Gegner in der Hand hält.
            public GameObject ItemObject;
            public Item HeldPrefab;
            public byte Slot;
            /// <summary>
            /// Copied from the latest position update; chooses yaw-based over movement-based facing
            /// and enables aiming held items in LateUpdate.
            /// </summary>
            public bool LookKnown;
            /// <summary>
            /// FrameLook, FrameAnim, FramePose, FramePosition and FrameVisible are written by
            /// Render only for shown ghosts; FrameVisible false makes ApplyPose and the item loop
            /// in LateUpdateCore skip the ghost.
            /// </summary>
            public Vector2 FrameLook;
            public float[] FrameAnim;
            public bool FrameVisible;
            public GhostPoseFrame FramePose;
            public Vector3 FramePosition;
            public GhostPoseRig PoseRig;
            /// <summary>
            /// The rig is looked up once per model; DestroyModel clears this flag so a rebuilt
            /// model is searched again.
            /// </summary>
            public bool PoseRigSearched;
            public bool PoseLogged;
            /// <summary>
            /// The raw appearance text last decoded, so GhostAppearance.Decode runs only when the
            /// text changes.
            /// </summary>
            public string DecodedLookText;
            public GhostAppearance DecodedLook;
            /// <summary>
            /// Receiver time of the last new timestamp; after 5 s without one, Collect removes the
            /// ghost.
            /// </summary>
            public float LastSeen;
            /// <summary>
            /// Ordered by strictly increasing SentAt, because Collect clears the list whenever a
            /// point is not newer than the last; Pose is null for points that carried no pose
            /// update.
            /// </summary>
            public readonly List<(float SentAt, Vector3 Position, float[] Anim, Vector2 Look, GhostPoseFrame Pose)> Track = new List<(float, Vector3, float[], Vector2, GhostPoseFrame)>();

            // Eigene Uhr je Gegner statt einer gemeinsamen Render-Zeit. Die Uhr tickt mit der
            // Empfängerzeit im geschätzten Sendertakt fort und holt den Abstand zum Ziel
            // (neuester Sendezeitpunkt abzüglich `BufferSeconds`) stetig auf.
            public float LatestSentAt = -1f;
            /// <summary>
            /// Estimated sender seconds per receiver second; starts at 1 and follows observations
            /// clamped to 0.2..3.
            /// </summary>
            public float SenderRate = 1f;
            /// <summary>
            /// True forces the next facing update to turn the model at once instead of smoothing;
            /// set on reset, hiding and model rebuild.
            /// </summary>
            public bool SnapFacing = true;
            /// <summary>
            /// The item id UpdateHeldItem last acted on; compared with the peer's current item to
            /// detect a change.
            /// </summary>
            public ushort ShownItem = NoItem;
            public readonly Dictionary<ushort, CachedItem> ItemCache = new Dictionary<ushort, CachedItem>();
            public List<Material> ItemMaterials = new List<Material>();
            /// <summary>
            /// -1 marks the opacity as unapplied, so Render sets the item materials' alpha on the
            /// next visible frame.
            /// </summary>
            public float ItemAlpha = -1f; // zuletzt angewendete Durchsichtigkeit
            /// <summary>
            /// Starts at the maximum value so that a first packet with any other timestamp counts
            /// as new.
            /// </summary>
            public uint LastTimeMs = uint.MaxValue;
            /// <summary>
            /// -1 means no position has arrived yet; the ghost stays hidden until one does.
            /// </summary>
            public float LastPositionAt = -1f;
        }


        public List<byte> TrackedSlots()
        {
            // Returns a sorted copy, so callers can change it without touching the dictionary.
            var result = new List<byte>(_ghosts.Keys);
            result.Sort();
            return result;
        }

        public Vector3? PositionOf(byte slot)
        {
            // Null for an unknown slot or an empty track.
            if (!_ghosts.TryGetValue(slot, out var ghost) || ghost.Track.Count == 0) return null;
            // With a live model this is the drawn root position, which includes ModelOffset;
            // otherwise the last received point, not the sampled one.
            return ghost.Model != null && ghost.Model.IsValid ? ghost.Model.Root.transform.position : ghost.Track[ghost.Track.Count - 1].Position;
        }

        /// <summary>
        /// Wo die Stimme des Gegners mit dieser Steam-ID herkommt: dort, wo seine Figur gerade abgespielt
        /// wird — solange seine Position nicht länger als <see cref="PositionTimeoutSeconds"/> ausbleibt.
        /// </summary>
        public bool TryGetVoicePosition(string steamId, out Vector3 position)
        {
            // Looks up the slot by a linear search over PeerSteamIds; the first slot with this
            // Steam ID decides the answer, even if it has no ghost.
            position = Vector3.zero;
            var connection = RaceLiveConnection.Instance;
            if (connection == null || string.IsNullOrEmpty(steamId)) return false;
            foreach (var peer in connection.PeerSteamIds)
            {
                if (peer.Value != steamId) continue;
                if (!_ghosts.TryGetValue(peer.Key, out var ghost) || ghost.Track.Count == 0) return false;
                var now = Time.realtimeSinceStartup;
                // Neither visibility nor distance limits apply here, only the position timeout.
                if (ghost.LastPositionAt < 0f || now - ghost.LastPositionAt > PositionTimeoutSeconds) return false;

                float[] anim;
                // The sampled path position at the current playhead, the same point Render places
                // the model at before adding ModelOffset.
                position = Sample(ghost, RenderTime(ghost), out anim);
                return true;
            }

            return false;
        }

        public bool TryGetHeadPosition(byte slot, out Vector3 head)
        {
            head = Vector3.zero;
            // Answers only for ghosts shown in the last Render and whose root is active.
            if (!_ghosts.TryGetValue(slot, out var ghost) || !ghost.FrameVisible || ghost.Model == null || ghost.Model.Root == null || !ghost.Model.Root.activeSelf) return false;

            var headBone = ghost.Model.Arms != null ? ghost.Model.Arms.Head : null;
            head = headBone != null ? headBone.position : ghost.Model.Root.transform.position + Vector3.up * LabelHeight;
            return true;
        }

        public string NameOf(byte slot)
        {
            return _ghosts.TryGetValue(slot, out var ghost) ? ghost.Name : null;
        }

        void Awake()
        {
            Instance = this;
        }

        private void Update() { UpdateCore(); }

        /// <summary>
        /// Runs the whole pipeline only while connected, ghosts are enabled by the host, the race
        /// status is running or countdown and a local character exists.
        /// </summary>
        void UpdateCore()
        {
            var connection = RaceLiveConnection.Instance;
            RaceInfo currentRace = RaceService.Instance?.CurrentRace;
            if (connection == null || !connection.IsConnected || !connection.GhostsVisible
                || currentRace == null || currentRace.Status != "running" && currentRace.Status != "countdown" || Character.localCharacter == null)
            {
                // The conditions are checked in the same order as above, so the first failing one
                // is reported.
                IdleReason = connection == null ? "keine Verbindung" :
                    !connection.IsConnected ? "Socket zu" :
                    !connection.GhostsVisible ? "Host hat Mitstreiter aus" :
                    currentRace == null ? "kein Rennen" :
                    currentRace.Status != "running" && currentRace.Status != "countdown" ? $"Rennen ist '{currentRace.Status}'" :
                    Character.localCharacter == null ? "keine eigene Figur" : "unbekannt";
                // Clears only when something is tracked, so the log line appears once per
                // transition rather than every frame.
                if (_ghosts.Count > 0) Clear("kein laufendes Rennen mit Mitstreitern");
                VisibleCount = 0;
                return;
            }
            IdleReason = string.Empty;

            // Collect must come first so Render samples the points and clock values received this
            // frame.
            Collect(connection);
            Render();
        }

        void OnDestroy()
        {
            Clear("Beenden");
        }

        void Collect(RaceLiveConnection connection)
        {
            var now = Time.realtimeSinceStartup;
            foreach (var peer in connection.Peers)
            {
                var slot = peer.Key;
                var state = peer.Value;

                if (!_ghosts.TryGetValue(slot, out var ghost))
                {
                    // The name is read from PeerNames only when the ghost is created; a later name
                    // change is not picked up.
                    ghost = new Ghost { Slot = slot, Name = connection.PeerNames.TryGetValue(slot, out var name) ? name : Loc.T("common.anonymous") };
                    _ghosts[slot] = ghost;
                }

                // Nur neue Punkte zählen: ein wiederholtes Paket mit demselben Zeitstempel bringt nichts Neues.
                if (state.TimeMs == ghost.LastTimeMs) continue;
                ghost.LastTimeMs = state.TimeMs;
                ghost.LastSeen = now;
                // The sender clock is updated for every new timestamp, also when no position came
                // with it.
                TrackSenderClock(ghost, state.TimeMs / 1000f, now);

                if (state.PositionUpdated)
                {
                    var sentAt = state.TimeMs / 1000f;

                    // A gap longer than the timeout or a point not newer than the last one
                    // discards the history, so the path never interpolates across the gap and
                    // Sample can rely on increasing times.
                    var returned = ghost.LastPositionAt >= 0f && now - ghost.LastPositionAt > PositionTimeoutSeconds;
                    var stalled = ghost.Track.Count > 0 && sentAt <= ghost.Track[ghost.Track.Count - 1].SentAt;
                    if (returned || stalled)
                    {
                        ghost.Track.Clear();
                        // Dropping PlayAt makes the next AdvanceClock resync to the new target
                        // instead of catching up across the break.
                        ghost.PlayAt = null;
                        ghost.SnapFacing = true;
                    }
                    ghost.LastPositionAt = now;
                    ghost.LookKnown = state.LookKnown;
                    // Yaw and pitch go into x and y of Look; the pose is decoded only when this
                    // packet updated it, otherwise null.
                    ghost.Track.Add((sentAt, state.Position, LiveFrame.ToAnimValues(state), new Vector2(state.LookYawDegrees, state.LookPitchDegrees),
                        state.PoseUpdated ? GhostPose.Decode(state.Pose) : null));

                    // Uses the playhead from the previous frame, since AdvanceClock runs later in
                    // Render.
                    var minTime = RenderTime(ghost);
                    while (ghost.Track.Count > 2 && ghost.Track[1].SentAt < minTime - 0.15f) ghost.Track.RemoveAt(0);
                }
            }

            // Removals are gathered first because a Dictionary cannot be modified while it is
            // being enumerated.
            var departed = new List<byte>();
            foreach (var ghost in _ghosts)
            {
                if (!connection.Peers.ContainsKey(ghost.Key) || now - ghost.Value.LastSeen > 5f)
                    departed.Add(ghost.Key);
            }

            foreach (var slot in departed)
            {
                // Calls the static Destroy(Ghost) overload below, which removes tag, model and
                // cached items.
                Destroy(_ghosts[slot]);
                _ghosts.Remove(slot);
            }
        }

        /// <summary>
        /// A timestamp earlier than the last one resets the clock, treated as a sender restart.
        /// Otherwise the rate sample is sent delta over arrival delta: 0.1 s sent across 0.12 s
        /// received gives 0.833, moving a rate of 1 to 1 + (0.833 - 1) * 0.1 = 0.983. Arrivals
        /// within 0.02 s of each other are skipped because the tiny divisor would give extreme
        /// ratios.
        /// </summary>
        static void TrackSenderClock(Ghost ghost, float sentAt, float now)
        {
            if (ghost.LatestSentAt >= 0f && sentAt < ghost.LatestSentAt)
            {
                ghost.LatestSentAt = -1f;
                ghost.PlayAt = null;
                ghost.SenderRate = 1f;
            }

            if (ghost.LatestSentAt >= 0f && now - ghost.LatestArrival > 0.02f)
            {
                var observed = (sentAt - ghost.LatestSentAt) / (now - ghost.LatestArrival);
                ghost.SenderRate += (Mathf.Clamp(observed, 0.2f, 3f) - ghost.SenderRate) * RateFollow;
            }

            ghost.LatestSentAt = sentAt;
            ghost.LatestArrival = now;
        }

        /// <summary>
        /// Target = newest sent time + time since its arrival × SenderRate − BufferSeconds; e.g.
        /// 20.0 sent, arrived 0.05 s ago, rate 1 gives 19.70. Beyond ClockResyncSeconds, or on the
        /// first call, the clock jumps there.
        /// </summary>
        static void AdvanceClock(Ghost ghost, float now, float deltaTime)
        {
            // No timestamp has arrived yet, so there is nothing to follow.
            if (ghost.LatestSentAt < 0f) return;
            var target = ghost.LatestSentAt + (now - ghost.LatestArrival) * ghost.SenderRate - BufferSeconds;
            if (ghost.PlayAt == null || Mathf.Abs(target - ghost.PlayAt.Value) > ClockResyncSeconds)
            {
                ghost.PlayAt = target;
                return;
            }

            // Der eigene Gang folgt der geschätzten Rate, und der Versatz zum Ziel wird stetig
            // aufgeholt — kein Ruck, aber auch kein dauerhaftes Hinterherhinken. Rückwärts läuft die Uhr nie.
            var error = target - ghost.PlayAt.Value;
            // Example: deltaTime 0.016, rate 1, PlayAt 19.60, error 0.10 gives 0.016 + 0.10 ×
            // 0.032 = 0.0192 added. The Max with 0 keeps the clock from moving backwards when the
            // target falls behind it.
            ghost.PlayAt += Mathf.Max(0f, deltaTime * ghost.SenderRate + error * Mathf.Min(1f, deltaTime * ClockCatchUp));
        }

        /// <summary>Abspielzeit des Gegners; bis seine Uhr läuft, der neueste Sendezeitpunkt abzüglich Puffer.</summary>
        static float RenderTime(Ghost ghost)
        {
            // Before any packet this is −1 − BufferSeconds, which lies before every point.
            return ghost.PlayAt ?? ghost.LatestSentAt - BufferSeconds;
        }

        /// <summary>
        /// Advances all clocks, then measures each ghost's sampled position against the local
        /// character's centre and sorts ascending, so the MaxVisible limit keeps the nearest
        /// ghosts.
        /// </summary>
        void Render()
        {
            var shown = 0;
            var localCharacter = Character.localCharacter;
            var local = localCharacter != null ? localCharacter.Center : Vector3.zero;
            var now = Time.realtimeSinceStartup;
            var deltaTime = Time.unscaledDeltaTime;

            var distances = new List<KeyValuePair<byte, float>>();
            foreach (var ghost in _ghosts) AdvanceClock(ghost.Value, now, deltaTime);
            foreach (var ghost in _ghosts)
            {
                var sampled = Sample(ghost.Value, RenderTime(ghost.Value), out _);
                distances.Add(new KeyValuePair<byte, float>(ghost.Key, Vector3.Distance(local, sampled)));
            }

            distances.Sort((a, b) => a.Value.CompareTo(b.Value));

            for (var i = 0; i < distances.Count; i++)
            {
                var slot = distances[i].Key;
                var ghost = _ghosts[slot];
                // A ghost needs a fresh position, a free visible slot, to be within range and at
                // least two track points; shown is counted before the model is built.
                var shouldShow = ghost.LastPositionAt >= 0f && now - ghost.LastPositionAt <= PositionTimeoutSeconds
                                 && shown < MaxVisible && distances[i].Value <= RenderDistance
                                 && ghost.Track.Count >= 2;
                if (shouldShow) shown++;

                if (!shouldShow)
                {
                    // Hiding sets SnapFacing so the ghost turns at once when it reappears, and
                    // clears FrameVisible so LateUpdate leaves it alone.
                    if (ghost.Model != null && ghost.Model.Root != null) ghost.Model.Root.SetActive(false);
                    ghost.Tag?.Hide();
                    ghost.SnapFacing = true;
                    ghost.FrameVisible = false;
                    continue;
                }

                // Appearance text comes from PeerLooks; it is decoded only when it differs from
                // the last text.
                string lookText = RaceLiveConnection.Instance != null && RaceLiveConnection.Instance.PeerLooks.TryGetValue(slot, out var text) ? text : null;
                if (lookText != ghost.DecodedLookText)
                {
                    ghost.DecodedLookText = lookText;
                    ghost.DecodedLook = GhostAppearance.Decode(lookText);
                }

                var look = ghost.DecodedLook;
                // The model is rebuilt only when a decoded look exists and differs from the text
                // the model was built with; a null look keeps the current model.
                if (ghost.Model != null && look != null && ghost.Model.LookText != lookText) DestroyModel(ghost);
                if (ghost.Model == null)
                {
                    ghost.Model = GhostModelFactory.Create($"RankedPeak_LiveGhost_{slot}", ColorFor(slot), look, lookText);
                    // Creation failed; the next frame tries again.
                    if (ghost.Model == null) continue;
                    RankedLog.Info($"[LiveGhost] {ghost.Name} erscheint (Slot {slot}).");
                }

                var modelRoot = ghost.Model.Root;
                if (modelRoot == null)
                {
                    // The root object was destroyed from outside; dropping the reference lets the
                    // next frame build a new model.
                    ghost.Model = null;
                    continue;
                }

                if (!modelRoot.activeSelf) modelRoot.SetActive(true);

                var renderAt = RenderTime(ghost);
                float[] anim;
                var position = Sample(ghost, renderAt, out anim);
                // ModelOffset moves only the drawn model; FramePosition and later samples stay on
                // the transmitted path.
                modelRoot.transform.position = position + ghost.Model.ModelOffset;
                var lookAngles = SampleLook(ghost, renderAt);
                ghost.FrameLook = lookAngles;
                ghost.FramePose = SamplePose(ghost, renderAt);
                ghost.FramePosition = position;
                ghost.FrameAnim = anim;
                ghost.FrameVisible = true;

                // Mit gesendeter Blickrichtung dreht sich die Figur danach, sonst nach ihrer Bewegung.
                bool faced;
                if (ghost.LookKnown)
                {
                    faced = GhostFacing.ApplyYaw(modelRoot.transform, lookAngles.x, anim, Time.deltaTime, ghost.SnapFacing);
                }
                else
                {
                    // Direction of travel over the 0.3 s around the playhead, used when no look
                    // direction is sent.
                    var movement = Sample(ghost, renderAt + 0.15f, out _) - Sample(ghost, renderAt - 0.15f, out _);
                    faced = GhostFacing.Apply(modelRoot.transform, movement, anim, Time.deltaTime, ghost.SnapFacing);
                }
                // SnapFacing is cleared only once a facing call reports that it turned the model.
                if (faced) ghost.SnapFacing = false;

                if (ghost.Model.Animator != null && anim != null) GhostAnimParams.ApplyTo(ghost.Model.Animator, anim);

                UpdateHeldItem(ghost, RaceLiveConnection.Instance, slot);

                // Im Zuschauermodus kein Verblassen mit der Entfernung.
                var spectating = SpectatorService.Instance != null && SpectatorService.Instance.Active;
                // Fade is 1 at distance 0 and 0 at MaxDistance; opacity scales from 35% to 100%
                // with it. At 110 m fade is 0.5, the factor 0.675, so an opacity setting of 0.6
                // gives alpha 0.405.
                var fade = spectating ? 1f : Mathf.Clamp01(1f - distances[i].Value / MaxDistance);
                var bodyTint = ColorFor(slot);
                bodyTint.a = Mathf.Clamp(Plugin.GhostOpacity.Value, 0.05f, 1f) * Mathf.Lerp(0.35f, 1f, fade);
                GhostModelFactory.ApplyOpacity(ghost.Model, bodyTint);

                // Gehaltene Gegenstände nur aus der Nähe.
                if (ghost.ItemObject != null)
                {
                    // Items are shown only within HeldItemDistance, and their alpha is rewritten
                    // only when it moved by more than 0.02.
                    var carried = distances[i].Value <= HeldItemDistance;
                    if (ghost.ItemObject.activeSelf != carried) ghost.ItemObject.SetActive(carried);
                    var itemAlpha = Mathf.Clamp(Plugin.GhostItemOpacity.Value, 0.05f, 1f) * Mathf.Lerp(0.35f, 1f, fade);
                    if (carried && ghost.ItemMaterials.Count > 0 && Mathf.Abs(ghost.ItemAlpha - itemAlpha) > 0.02f)
                    {
                        ghost.ItemAlpha = itemAlpha;
                        GhostTransparency.SetOpacity(ghost.ItemMaterials, itemAlpha);
                    }
                }
                UpdateLabel(ghost, slot, modelRoot.transform.position, spectating);
            }
            VisibleCount = shown;
        }

        /// <summary>
        /// Den Gegenstand in der Hand des Gegners zeigen, bei einem Wechsel neu bauen oder aus dem
        /// Zwischenspeicher holen.
        /// </summary>
        static void UpdateHeldItem(Ghost ghost, RaceLiveConnection connection, byte slot)
        {
            // Models without a hand bone never show held items.
            var handBone = ghost.Model.HandBone;
            if (handBone == null) return;
            ushort carried;
            LiveState state;
            // With held items switched off or no state for the slot, this becomes NoItem, which
            // hides the current item.
            carried = Plugin.GhostItemsEnabled.Value && connection != null && connection.Peers.TryGetValue(slot, out state) ? state.Item : NoItem;
            // Nothing changes when the same item is already shown, or both are empty; the same id
            // with no object (an earlier build failed) is retried every frame.
            if (carried == ghost.ShownItem && (carried == NoItem || ghost.ItemObject != null)) return;
            ghost.ShownItem = carried;

            // The old visual is only deactivated; it stays in ItemCache for reuse when the item
            // comes back.
            if (ghost.ItemObject != null) ghost.ItemObject.SetActive(false);
            ghost.ItemObject = null;
            ghost.HeldPrefab = null;
            ghost.ItemMaterials = new List<Material>();
            if (carried == NoItem) return;

            // Schon einmal gebaut: aus dem Zwischenspeicher holen.
            CachedItem entry;
            // The Object check skips entries whose GameObject was destroyed elsewhere; those are
            // rebuilt and overwritten.
            if (ghost.ItemCache.TryGetValue(carried, out entry) && entry.Object != null)
            {
                entry.Object.SetActive(true);
                entry.LastUsed = Time.realtimeSinceStartup;
                ghost.ItemObject = entry.Object;
                ghost.HeldPrefab = entry.Prefab;
                ghost.ItemMaterials = entry.Materials;
                // Forces Render to reapply opacity to the reused materials.
                ghost.ItemAlpha = -1f;
                return;
            }

            var prefab = GhostItemTrack.ResolvePrefab(carried);
            if (prefab == null) return;
            var sw = Stopwatch.StartNew();
            // With RealLook the item keeps its own materials and is made transparent below;
            // otherwise it is drawn with the ghost's shared material.
            var sharedMaterial = ghost.Model.RealLook ? null : ghost.Model.Material;
            var instance = GhostItemTrack.CreateVisual(prefab, sharedMaterial);
            if (instance == null) return;
            var newEntry = new CachedItem { Object = instance, Prefab = prefab, LastUsed = Time.realtimeSinceStartup };
            if (ghost.Model.RealLook)
                GhostTransparency.Apply(instance.GetComponentsInChildren<Renderer>(true), Mathf.Max(0.05f, ghost.Model.AppliedOpacity), newEntry.Owned, newEntry.Materials);
            // May evict and destroy the least recently used cached item.
            StoreInCache(ghost, carried, newEntry);
            ghost.ItemObject = instance;
            ghost.ItemMaterials = newEntry.Materials;
            ghost.ItemAlpha = -1f;
            ghost.HeldPrefab = prefab;
            // With a known look direction and a complete arm set the item hangs from the model
            // root and is aimed in LateUpdateCore via GhostItemHold.Apply; otherwise it is fixed
            // to the hand bone.
            if (ghost.LookKnown && ghost.Model.Arms != null && ghost.Model.Arms.IsComplete)
            {
                // Am Figurenursprung befestigt, in der Weltgröße des Vorbilds.
                ghost.ItemObject.transform.SetParent(ghost.Model.Root.transform, false);
                var rootScale = ghost.Model.Root.transform.lossyScale;
                var actualSize = prefab.transform.lossyScale;
                // Local scale = prefab world scale / root world scale per axis, so a prefab at
                // scale 1 under a root at 0.5 gets 2; the 1e-5 floor avoids dividing by zero.
                ghost.ItemObject.transform.localScale = new Vector3(actualSize.x / Mathf.Max(1e-5f, rootScale.x), actualSize.y / Mathf.Max(1e-5f, rootScale.y), actualSize.z / Mathf.Max(1e-5f, rootScale.z));
                RankedLog.Info($"[LiveGhost] {ghost.Name} haelt {prefab.name} (ID {carried}) vor sich, " +
                               $"{(prefab.rightHandOnly ? "einhaendig" : "beidhaendig")}, gebaut in {sw.ElapsedMilliseconds} ms.");
            }
            else
            {
                GhostItemTrack.AttachToHand(ghost.ItemObject, handBone, prefab);
                RankedLog.Info($"[LiveGhost] {ghost.Name} haelt {prefab.name} (ID {carried}) an der Hand, " +
                               $"gebaut in {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>Wie hoch über dem Kopf der Name steht — an der eigenen Figur gemessen, nicht geschätzt.</summary>
        static float NameHeightAboveHead()
        {
            // Measured once as the local name anchor height minus the head height, clamped to
            // 0.1..1.5 m; e.g. anchor at 2.3 and head at 1.7 gives 0.6.
            if (_nameHeight.HasValue) return _nameHeight.Value;

            var height = 0.5f;
            try
            {
                var localCharacter = Character.localCharacter;
                var isLookedAt = localCharacter != null ? localCharacter.GetComponentInChildren<IsLookedAt>(true) : null;
                if (isLookedAt != null && isLookedAt.playerNamePos != null)
                {
                    var head = localCharacter.GetBodypart(BodypartType.Head).transform.position;
                    height = Mathf.Clamp(isLookedAt.playerNamePos.position.y - head.y, 0.1f, 1.5f);
                }
                else
                {
                    RankedLog.Warning("[LiveGhost] IsLookedAt.playerNamePos nicht gefunden - Name 0,5 m ueber dem Kopf.");
                }
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[LiveGhost] Namenshoehe nicht lesbar ({e.Message}) - 0,5 m.");
            }

            // The 0.5 m fallback is cached too, so a failed measurement is not repeated.
            _nameHeight = height;
            RankedLog.Info($"[LiveGhost] Name {height:0.00} m ueber dem Kopf (wie playerNamePos).");
            return height;
        }

        /// <summary>
        /// Creates the tag on first use; whether it gets a voice icon is fixed by the race's voice
        /// chat setting at that moment.
        /// </summary>
        void UpdateLabel(Ghost ghost, byte slot, Vector3 rootPosition, bool spectating)
        {
            if (ghost.Tag == null)
            {
                var withVoice = RaceService.Instance?.CurrentRace?.VoiceChat ?? false;
                ghost.Tag = GhostNameTag.Create(ghost.Name, withVoice);
                if (ghost.Tag == null) return;
                ghost.VoiceIcon = withVoice ? ghost.Tag.AudioImage : null;
            }

            UpdateVoiceIcon(ghost, slot);
            // Highlights the tag only in spectator mode when this slot's Steam ID is the one being
            // followed.
            var followed = spectating
                           && SpectatorService.Instance != null
                           && RaceLiveConnection.Instance != null
                           && RaceLiveConnection.Instance.PeerSteamIds.TryGetValue(slot, out var steamId)
                           && steamId == SpectatorService.Instance.FollowSteamId;
            // The colour is set only on a change, not every frame.
            if (followed != ghost.LabelHighlighted)
            {
                ghost.LabelHighlighted = followed;
                ghost.Tag.SetColor(followed ? LabelFollowed : Color.white);
            }

            var head = ghost.Model != null && ghost.Model.Arms != null ? ghost.Model.Arms.Head : null;
            // Above the head bone by the measured name height when the model has arms, otherwise
            // LabelHeight above the root.
            var labelPosition = head != null
                ? head.position + Vector3.up * NameHeightAboveHead()
                : new Vector3(rootPosition.x, rootPosition.y + LabelHeight, rootPosition.z);
            // In spectator mode tags are always shown; otherwise only while the player looks at
            // the label position.
            ghost.Tag.Update(labelPosition, spectating || GhostNameTag.IsLookedAt(labelPosition));
        }

        /// <summary>
        /// Does nothing for tags created without a voice icon or slots without a Steam ID.
        /// </summary>
        void UpdateVoiceIcon(Ghost ghost, byte slot)
        {
            if (ghost.VoiceIcon == null) return;
            var voice = RaceVoiceService.Instance;
            var connection = RaceLiveConnection.Instance;
            if (voice == null || connection == null || !connection.PeerSteamIds.TryGetValue(slot, out var steamId)) return;

            // An unknown speaking level counts as 0; a muted peer gets the muted sprite regardless
            // of level.
            var level = voice.TryGetSpeakingLevel(steamId, out var voiceLevel) ? voiceLevel : 0f;
            var sprite = RaceVoiceService.IsMuted(steamId) ? RaceVoiceService.MutedSprite() : RaceVoiceService.SpriteForLevel(level);
            if (sprite != null && ghost.VoiceIcon.sprite != sprite) ghost.VoiceIcon.sprite = sprite;
        }

        /// <summary>
        /// Cubic Hermite between the two points around renderAt, with tangents from the neighbours
        /// on either side; beyond the newest point the newest is held.
        /// </summary>
        static Vector3 Sample(Ghost ghost, float renderAt, out float[] anim)
        {
            anim = null;
            if (ghost.Track.Count == 0) return Vector3.zero;
            if (ghost.Track.Count == 1 || renderAt >= ghost.Track[ghost.Track.Count - 1].SentAt)
            {
                var last = ghost.Track[ghost.Track.Count - 1];
                anim = last.Anim;
                return last.Position;
            }

            for (var i = 0; i < ghost.Track.Count - 1; i++)
            {
                var a = ghost.Track[i];
                var b = ghost.Track[i + 1];
                if (renderAt < a.SentAt || renderAt > b.SentAt) continue;

                var span = b.SentAt - a.SentAt;
                var t = span > 0.0001f ? (renderAt - a.SentAt) / span : 0f;
                anim = GhostAnimParams.Lerp(a.Anim, b.Anim, t);

                var previous = i > 0 ? ghost.Track[i - 1] : a;
                var next = i + 2 < ghost.Track.Count ? ghost.Track[i + 2] : b;

                // Tangenten aus den Nachbarpunkten, damit die Bahn an den Punkten nicht knickt.
                var outTangent = Tangent(previous, b) * span;
                var inTangent = Tangent(a, next) * span;
                return Hermite(a.Position, outTangent, b.Position, inTangent, t);
            }

            // Reached when renderAt lies before the first point.
            anim = ghost.Track[0].Anim;
            return ghost.Track[0].Position;
        }

        /// <summary>Blickrichtung zur Abspielzeit; angewendet in <see cref="GhostFacing"/>.</summary>
        static Vector2 SampleLook(Ghost ghost, float renderAt)
        {
            // Same bracketing as Sample, but linear: yaw uses LerpAngle so 350° to 10° passes
            // through 0°, pitch is a plain lerp.
            var track = ghost.Track;
            if (track.Count == 0) return Vector2.zero;
            if (track.Count == 1 || renderAt >= track[track.Count - 1].SentAt) return track[track.Count - 1].Look;

            for (var i = 0; i < track.Count - 1; i++)
            {
                var a = track[i];
                var b = track[i + 1];
                if (renderAt < a.SentAt || renderAt > b.SentAt) continue;

                var span = b.SentAt - a.SentAt;
                var t = span > 0.0001f ? (renderAt - a.SentAt) / span : 0f;
                return new Vector2(Mathf.LerpAngle(a.Look.x, b.Look.x, t), Mathf.Lerp(a.Look.y, b.Look.y, t));
            }

            return track[0].Look;
        }

        /// <summary>
        /// Returns null when either end of the segment lacks a pose, and ApplyPose then skips the
        /// ghost for that frame.
        /// </summary>
        static GhostPoseFrame SamplePose(Ghost ghost, float renderAt)
        {
            var track = ghost.Track;
            if (track.Count == 0) return null;
            if (track.Count == 1 || renderAt >= track[track.Count - 1].SentAt) return track[track.Count - 1].Pose;

            for (var i = 0; i < track.Count - 1; i++)
            {
                var a = track[i];
                var b = track[i + 1];
                if (renderAt < a.SentAt || renderAt > b.SentAt) continue;

                if (a.Pose == null || b.Pose == null) return null;
                var span = b.SentAt - a.SentAt;
                return GhostPose.Lerp(a.Pose, b.Pose, span > 0.0001f ? (renderAt - a.SentAt) / span : 0f);
            }

            return track[0].Pose;
        }

        void LateUpdate()
        {
            LateUpdateCore();
        }

        void LateUpdateCore()
        {
            // Poses are applied to every shown ghost before any held item is placed.
            foreach (var ghost in _ghosts.Values) ApplyPose(ghost);

            Vector3? lookScale = null;
            // Only shown ghosts with a known look, an active held item and a model are aimed, and
            // none while GhostFacing reports climbing.
            foreach (var ghost in _ghosts.Values)
                if (ghost.FrameVisible && ghost.LookKnown && ghost.ItemObject != null && ghost.ItemObject.activeSelf
                    && ghost.HeldPrefab != null && ghost.Model != null && ghost.Model.Root != null && !GhostFacing.IsClimbing(ghost.FrameAnim))
                {
                    // Computed at most once per frame and only when some ghost needs it.
                    if (!lookScale.HasValue) lookScale = GhostItemHold.LookScale();
                    Vector3? holdOffset = null;
                    LiveState liveState;
                    // A hold offset is passed only when the peer sent one; otherwise null.
                    if (RaceLiveConnection.Instance != null && RaceLiveConnection.Instance.Peers.TryGetValue(ghost.Slot, out liveState) && liveState.HoldKnown)
                        holdOffset = liveState.HoldOffset;
                    GhostItemHold.Apply(ghost.Model.Arms, ghost.ItemObject.transform, ghost.HeldPrefab,
                        ghost.FrameLook.x, ghost.FrameLook.y, lookScale.Value, holdOffset);
                }
        }

        /// <summary>
        /// Die gesendete Körperhaltung auf das Figurenmodell anwenden.
        /// </summary>
        static void ApplyPose(Ghost ghost)
        {
            // The rig is searched once per model. After an exception the rig is dropped while the
            // flag stays set, so the pose is skipped until the model is rebuilt.
            if (!ghost.FrameVisible || ghost.FramePose == null || ghost.Model == null || ghost.Model.Root == null) return;

            try
            {
                if (!ghost.PoseRigSearched)
                {
                    ghost.PoseRigSearched = true;
                    ghost.PoseRig = GhostPoseRig.From(ghost.Model.Root.transform);
                }

                if (ghost.PoseRig == null) return;
                GhostPose.Apply(ghost.PoseRig, ghost.FramePose, ghost.FramePosition);
                if (!ghost.PoseLogged)
                {
                    ghost.PoseLogged = true;
                    RankedLog.Info($"[LiveGhost] {ghost.Name} zeigt die uebertragene Koerperhaltung.");
                }
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[LiveGhost] Pose von {ghost.Name} nicht anwendbar: {e.Message}");
                ghost.PoseRig = null;
            }
        }

        /// <summary>
        /// Velocity between two points; zero when they share a timestamp.
        /// </summary>
        static Vector3 Tangent((float SentAt, Vector3 Position, float[] Anim, Vector2 Look, GhostPoseFrame Pose) from,
                               (float SentAt, Vector3 Position, float[] Anim, Vector2 Look, GhostPoseFrame Pose) to)
        {
            var span = to.SentAt - from.SentAt;
            return span > 0.0001f ? (to.Position - from.Position) / span : Vector3.zero;
        }

        /// <summary>Hermite-Interpolation zwischen zwei Punkten mit ihren Tangenten.</summary>
        static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float t)
        {
            // Standard cubic Hermite basis: t = 0 returns p0 and t = 1 returns p1.
            var t2 = t * t;
            var t3 = t2 * t;
            return ((2f * t3) - (3f * t2) + 1f) * p0 + (t3 - (2f * t2) + t) * m0 + (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
        }

        /// <summary>
        /// Saturation 0.65 and full brightness for every slot; only the hue differs.
        /// </summary>
        static Color ColorFor(byte slot)
        {
            // Farbton im Goldenen Schnitt je Slot, damit benachbarte Slots deutlich verschieden sind.
            return Color.HSVToRGB(Mathf.Repeat(slot * SlotHueStep, 1f), 0.65f, 1f);
        }

        /// <summary>
        /// Destroys every ghost's tag, model and cached items, then empties the dictionary.
        /// </summary>
        void Clear(string reason)
        {
            if (_ghosts.Count > 0) RankedLog.Info($"[LiveGhost] {_ghosts.Count} Figur(en) abgeraeumt ({reason}).");
            foreach (var ghost in _ghosts.Values) Destroy(ghost);
            _ghosts.Clear();
        }

        static void Destroy(Ghost ghost)
        {
            if (ghost == null) return;
            if (ghost.Tag != null)
            {
                ghost.Tag.Destroy();
                ghost.Tag = null;
                ghost.VoiceIcon = null;
            }
            DestroyModel(ghost);
        }

        /// <summary>
        /// Destroys every cached item visual, including the one currently held.
        /// </summary>
        static void DestroyHeldItem(Ghost ghost)
        {
            foreach (var entry in ghost.ItemCache.Values) DestroyCached(entry);
            ghost.ItemCache.Clear();
            ghost.ItemObject = null;
            ghost.HeldPrefab = null;
            ghost.ItemMaterials = new List<Material>();
            ghost.ItemAlpha = -1f;
        }

        static void DestroyCached(CachedItem entry)
        {
            if (entry.Object != null) UnityEngine.Object.Destroy(entry.Object);
            foreach (var extra in entry.Owned)
            {
                if (extra != null) UnityEngine.Object.Destroy(extra);
            }
        }

        /// <summary>
        /// When the cache is full, the entry with the smallest LastUsed is destroyed first: with
        /// six entries used at 3, 5, 1, 8, 9, 7 s, the one from 1 s goes.
        /// </summary>
        static void StoreInCache(Ghost ghost, ushort id, CachedItem entry)
        {
            if (ghost.ItemCache.Count >= ItemCacheSize)
            {
                ushort oldest = 0;
                var oldestTime = float.MaxValue;
                foreach (var candidate in ghost.ItemCache)
                {
                    if (candidate.Value.LastUsed >= oldestTime) continue;
                    oldestTime = candidate.Value.LastUsed;
                    oldest = candidate.Key;
                }
                DestroyCached(ghost.ItemCache[oldest]);
                ghost.ItemCache.Remove(oldest);
            }
            ghost.ItemCache[id] = entry;
        }

        /// <summary>
        /// Resets everything that belongs to a model; ShownItem set to NoItem makes UpdateHeldItem
        /// rebuild the held item on the new model.
        /// </summary>
        static void DestroyModel(Ghost ghost)
        {
            if (ghost.Model == null) return;
            GhostModelFactory.Destroy(ghost.Model);
            DestroyHeldItem(ghost);
            ghost.HeldPrefab = null;
            ghost.ShownItem = NoItem;
            ghost.SnapFacing = true;
            ghost.FrameVisible = false;
            ghost.PoseRig = null;
            ghost.PoseRigSearched = false;
            ghost.Model = null;
        }
    }
}
