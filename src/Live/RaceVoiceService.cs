using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using Photon.Voice.PUN;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.Audio;
using RankedPeak.Services;
using UnityEngine.SceneManagement;

namespace RankedPeak.Live
{
    /// <summary>
    /// Proximity voice chat during ranked races.
    ///
    /// While a race with voice chat is active, the voice client is moved into the race's own voice room
    /// ("rp_" + invite code + "_voice_") in the race's voice region; when the race is over, it leaves
    /// that room again. A voice client that stays disconnected for more than 5 s while the game
    /// session is in a room is reconnected.
    ///
    /// Incoming voices get their own carrier object. While ghosts are visible in a running race on a
    /// level, a voice is placed at the speaker's ghost and treated like the game's own character voice
    /// (distance falloff, muffling filters); otherwise it plays without direction.
    /// </summary>
    public class RaceVoiceService : MonoBehaviour
    {
        // --------------------------------------------------------------------- public room identity

        /// <summary>
        /// Voice-room prefix. The voice room is "rp_" + invite code + "_voice_".
        /// </summary>
        public const string RoomPrefix = "rp_";
        private const string RoomSuffix = "_voice_";

        /// <summary>Custom player property carrying the talking player's Steam id.</summary>
        public const string PropSteamId = "rpSid";

        private const float DefaultVolume = 0.5f;
        private const float MinDistanceVolume = 0.5f;

        // ------------------------------------------------------------------------------ instance

        public static RaceVoiceService Instance { get; private set; }

        // --------------------------------------------------------- reconnect
        private const float ReconnectCooldownSeconds = 4f;
        private const float StuckDisconnectedSeconds = 5f;

        /// <summary>
        /// When set, the voice client may be in a region other than the game session's. The room
        /// check keeps it connected and moves it back once no race needs voice.
        /// </summary>
        internal static bool RegionOverridden;

        // --------------------------------------------------------------------- update (main thread)

        private float _nextCheck;
        /// <summary>
        /// Only used to log each room change once.
        /// </summary>
        private string _loggedRoom;
        /// <summary>
        /// The room where the Steam id was last published; null means it must be published on the
        /// next check.
        /// </summary>
        private string _publishedSteamIdIn;

        // ------------------------------------------------------------ incoming voices

        private readonly List<RemoteVoice> _voices = new List<RemoteVoice>();
        /// <summary>Last forced reconnect, for the cooldown.</summary>
        private float _lastForcedReconnect = -100f;

        private AudioMixerGroup _voiceGroup;
        private bool _voiceGroupLogged;
        /// <summary>Since when the voice client has been disconnected; -1 = not currently disconnected.</summary>
        private float _disconnectedSince = -1f;
        private static Sprite[] _audioSprites;

        private void Awake()
        {
            // The last instance to wake becomes the static instance.
            Instance = this;
        }

        // --------------------------------------------------------------------- derived state

        /// <summary>
        /// True while the current race has voice chat and an invite code and is in the lobby, loading,
        /// counting down or running.
        /// </summary>
        public static bool Active
        {
            get
            {
                RaceInfo r = RaceService.Instance?.CurrentRace;
                if (r == null || !r.VoiceChat || string.IsNullOrEmpty(r.InviteCode))
                    return false;
                // Any other status, including a finished race, makes voice inactive, and the room
                // check then leaves the race room.
                return r.Status == "lobby" || r.Status == "loading" || r.Status == "countdown" || r.Status == "running";
            }
        }

        /// <summary>The race's voice room name - "rp_" + invite code + "_voice_". Null when voice is not active.</summary>
        public static string RaceRoomName => Active ? RoomPrefix + RaceService.Instance.CurrentRace.InviteCode + RoomSuffix : null;

        /// <summary>The race's normalised voice region. Null when voice is not active or the race has no region.</summary>
        public static string RaceRegion
        {
            get
            {
                if (!Active) return null;
                string r = NormaliseRegion(RaceService.Instance.CurrentRace.VoiceRegion);
                // An empty region becomes null, and callers treat null as "no region requirement".
                return string.IsNullOrEmpty(r) ? null : r;
            }
        }

        /// <summary>
        /// PUN's normalised cloud region. Null if PUN has no region.
        /// </summary>
        public static string HostRegion()
        {
            string r = NormaliseRegion(PhotonNetwork.CloudRegion);
            return string.IsNullOrEmpty(r) ? null : r;
        }

        /// <summary>"EU/xyz" -> "eu".</summary>
        public static string NormaliseRegion(string region)
        {
            // Null or empty gives an empty string, never null; " US " gives "us".
            if (string.IsNullOrEmpty(region)) return string.Empty;
            int slash = region.IndexOf('/');
            return (slash >= 0 ? region.Substring(0, slash) : region).Trim().ToLowerInvariant();
        }

        /// <summary>True when the connection is in a race voice room.</summary>
        public static bool InRaceRoom(VoiceConnection connection)
        {
            string name = connection?.Client?.CurrentRoom?.Name;
            // Matches any room with the prefix, not only the current race's room.
            return name != null && name.StartsWith(RoomPrefix, StringComparison.Ordinal);
        }

        private void Update()
        {
            UpdateCore();
        }

        /// <summary>
        /// Updates the incoming voices every frame and checks the voice room once per second.
        /// </summary>
        private void UpdateCore()
        {
            // Voices update every frame, before the throttle. The room check uses unscaled time,
            // so it keeps running when the game's time scale is 0.
            UpdateVoices();
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;

            PunVoiceClient punVoice = PunVoiceClient.Instance;
            LoadBalancingTransport client = punVoice != null ? punVoice.Client : null;
            if (client == null) return;
            // A failing room check only logs. Voice updates keep running each frame, and the check
            // is tried again a second later.
            try
            {
                CheckRoom(punVoice, client);
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[RaceVoice] Raumpruefung fehlgeschlagen: {e.Message}");
            }
        }

        // --------------------------------------------------------- room state machine

        private void CheckRoom(PunVoiceClient voice, LoadBalancingClient client)
        {
            bool active = Active;
            bool inRoom = InRaceRoom(voice);

            if (client.State == ClientState.Disconnected || client.State == ClientState.PeerCreated)
            {
                // Custom properties belong to one room join, so after any disconnect the Steam id
                // must be published again.
                _publishedSteamIdIn = null;
                // Only reconnects while the game session is online in a room and there is a reason
                // to be connected: an active race voice or an overridden region. Otherwise the
                // stuck timer is reset.
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || (!active && !RegionOverridden))
                {
                    _disconnectedSince = -1f;
                    return;
                }
                if (_disconnectedSince < 0f)
                    _disconnectedSince = Time.unscaledTime;
                // A disconnect must last more than 5 s before reconnecting, so short transitions
                // caused by the forced switches below are not counted.
                if (Time.unscaledTime - _disconnectedSince > StuckDisconnectedSeconds)
                {
                    _disconnectedSince = -1f;
                    RankedLog.Info("[RaceVoice] Voice-Client steht getrennt - verbinde neu.");
                    voice.ConnectAndJoinRoom();
                }
                return;
            }

            _disconnectedSince = -1f;
            // Intermediate states such as connecting, joining or leaving are left alone until a
            // later check finds the client joined.
            if (client.State != ClientState.Joined) return;

            string roomName = client.CurrentRoom?.Name ?? string.Empty;
            string region = NormaliseRegion(client.CloudRegion);
            if (roomName != _loggedRoom)
            {
                _loggedRoom = roomName;
                string kind = roomName.StartsWith(RoomPrefix, StringComparison.Ordinal)
                    ? "Renn-Voice" : "Vanilla-Voice der eigenen Sitzung, kein Renn-Voice";
                RankedLog.Info("[RaceVoice] Voice-Raum '" + roomName + "' (" + kind + ", Region " + region + ", "
                    + $"{client.CurrentRoom?.PlayerCount ?? 0} Spieler).");
            }

            // Voices are only kept while in a race room. Leaving one destroys all carriers once,
            // and the Steam id is republished on the next join.
            if (inRoom)
                PublishSteamId(client, roomName);
            else if (_publishedSteamIdIn != null || _voices.Count > 0)
                Cleanup("Voice-Raum verlassen");

            string reason = null;
            if (active)
            {
                string wantedRoom = RaceRoomName;
                string wantedRegion = RaceRegion;
                // A null wanted region means the race has none, so only the room name is compared.
                if (roomName != wantedRoom)
                    reason = "Rennen hat Voice an, Raum '" + roomName + "' statt '" + wantedRoom + "'";
                else if (wantedRegion != null && region != wantedRegion)
                    reason = "Region " + region + " statt " + wantedRegion;
            }
            else if (inRoom)
            {
                reason = "Rennen vorbei oder Voice aus, noch im Renn-Raum";
            }
            else if (RegionOverridden && region != NormaliseRegion(PhotonNetwork.CloudRegion))
            {
                reason = "noch in Renn-Region " + region + ", Spielsession in " + NormaliseRegion(PhotonNetwork.CloudRegion);
            }

            if (reason == null) return;
            // The room check runs every second, but a forced leave or disconnect happens at most
            // once per 4 s. A switch still in progress is not interrupted by another one.
            if (Time.unscaledTime - _lastForcedReconnect < ReconnectCooldownSeconds) return;
            _lastForcedReconnect = Time.unscaledTime;

            // Without an active race, the target is the game session's own region. An empty target
            // never counts as a region change.
            string targetRegion = RaceRegion ?? NormaliseRegion(PhotonNetwork.CloudRegion);
            bool regionChange = !string.IsNullOrEmpty(targetRegion) && region != targetRegion;
            RankedLog.Info("[RaceVoice] " + (regionChange ? "Verbinde Voice neu" : "Wechsle Voice-Raum") + ": " + reason + ".");
            // A region is fixed per connection, so changing it needs a full disconnect. Within the
            // right region, leaving the room is enough. This method only leaves or disconnects; it
            // never joins the wanted room itself.
            if (regionChange || !client.InRoom)
            {
                client.Disconnect();
                return;
            }
            // If the leave request cannot be sent, it falls back to a full disconnect so the
            // client does not stay in the wrong room.
            if (!client.OpLeaveRoom(false, false))
            {
                RankedLog.Warning("[RaceVoice] Voice-Raum liess sich nicht verlassen - trenne.");
                client.Disconnect();
            }
        }

        private void Cleanup(string reason)
        {
            if (_voices.Count > 0)
                RankedLog.Info($"[RaceVoice] {_voices.Count} Stimme(n) abgeraeumt ({reason}).");
            foreach (RemoteVoice v in _voices)
                if (v.Go != null) Destroy(v.Go);
            _voices.Clear();
            _publishedSteamIdIn = null;
        }

        private void OnDestroy()
        {
            Cleanup("Beenden");
            try
            {
                PunVoiceClient voice = PunVoiceClient.Instance;
                // Leaves a race room on shutdown so the voice client is not left in it.
                if (voice != null && InRaceRoom(voice) && voice.Client.InRoom)
                    voice.Client.OpLeaveRoom(false, false);
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[RaceVoice] Voice-Raum beim Beenden nicht verlassen: {e.Message}");
            }
        }

        // ------------------------------------------------------------------ own SteamId

        private void PublishSteamId(LoadBalancingClient client, string roomName)
        {
            if (_publishedSteamIdIn == roomName) return;
            string id = SteamIdentity.GetSteamId64();
            if (string.IsNullOrEmpty(id) || client.LocalPlayer == null) return;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable { [PropSteamId] = id };
            if (client.LocalPlayer.SetCustomProperties(props))
            {
                _publishedSteamIdIn = roomName;
                RankedLog.Info($"[RaceVoice] Eigene Steam-ID im Voice-Raum hinterlegt (p#{client.LocalPlayer.ActorNumber}).");
            }
        }

        // --------------------------------------------------------- speakers for remote voices

        /// <summary>
        /// Creates the speaker for an incoming remote voice: its own GameObject with an AudioSource on the
        /// voice mixer group, a level probe and the Speaker. The object is destroyed when the remote voice ends.
        /// </summary>
        internal Speaker CreateSpeaker(VoiceConnection connection, int playerId, byte voiceId)
        {
            GameObject carrier = new GameObject($"RankedPeak_RaceVoice_p{playerId}_v{voiceId}");
            // Carriers survive scene loads and are only destroyed by the remote-voice-removed
            // action or by Cleanup.
            DontDestroyOnLoad(carrier);

            AudioSource source = carrier.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Starts without direction; UpdateVoice switches to positional once a ghost position
            // is known.
            source.spatialBlend = 0f;
            source.volume = DefaultVolume;
            // This can be null before a local character exists; UpdateVoice retries each frame
            // until a group is found.
            source.outputAudioMixerGroup = ResolveVoiceGroup();

            RemoteVoice voice = new RemoteVoice
            {
                Go = carrier,
                Source = source,
                Connection = connection,
                PlayerId = playerId,
                VoiceId = voiceId
            };
            // The Steam id property may not have arrived yet. UpdateVoice retries while it is
            // null, and until then the voice plays without direction at the default volume.
            ResolveSteamId(voice);
            RankedLog.Info($"[RaceVoice] Stimme p#{playerId} v#{voiceId}: Steam-ID "
                + (voice.SteamId ?? "noch unbekannt") + ", Teilnehmer " + (ParticipantName(voice.SteamId) ?? "-") + ".");

            voice.Probe = carrier.AddComponent<LevelProbe>();
            Speaker speaker = carrier.AddComponent<Speaker>();
            speaker.OnRemoteVoiceRemoveAction += delegate
            {
                RankedLog.Info($"[RaceVoice] Stimme p#{playerId} v#{voiceId} beendet.");
                // Cleanup may already have destroyed the carrier. The stale list entry is dropped
                // on the next frame.
                if (carrier != null) Destroy(carrier);
            };
            _voices.Add(voice);
            return speaker;
        }

        /// <summary>
        /// Per-speaker treatment: positional at the speaker's ghost while ghosts are visible in a running
        /// race on a level, otherwise without direction; mute and volume. Any failure maps to
        /// non-positional at the player's volume for this speaker, so the voice still arrives.
        /// </summary>
        private void UpdateVoices()
        {
            if (_voices.Count == 0) return;
            RaceInfo race = RaceService.Instance?.CurrentRace;
            LiveGhostManager ghosts = LiveGhostManager.Instance;
            // Positional playback needs all of these: ghosts shown, the race running, a local
            // character and a level scene.
            bool worldShared = race != null && race.GhostsVisible && race.Status == "running" && ghosts != null
                && Character.localCharacter != null
                && SceneManager.GetActiveScene().name.StartsWith("Level_", StringComparison.Ordinal);

            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                RemoteVoice voice = _voices[i];
                // Unity's null check also catches carriers that were destroyed but are still
                // referenced.
                if (voice.Go == null || voice.Source == null)
                {
                    _voices.RemoveAt(i);
                    continue;
                }
                try
                {
                    UpdateVoice(voice, worldShared, ghosts);
                }
                catch (Exception e)
                {
                    RankedLog.Warning($"[RaceVoice] Stimme p#{voice.PlayerId}: {e.Message}");
                    // On any failure the voice falls back to plain stereo at the player's volume,
                    // so it stays audible.
                    SetPositional(voice, false);
                    voice.Source.volume = VolumeFor(voice.SteamId);
                    voice.LoggedMode = "Fehler";
                }
            }
        }

        private void UpdateVoice(RemoteVoice voice, bool worldShared, LiveGhostManager ghosts)
        {
            if (voice.SteamId == null)
                ResolveSteamId(voice);

            if (voice.Probe != null)
            {
                float l = voice.Probe.Level;
                // Rises to a new peak at once but falls by at most 1.5 per second. For example, a
                // level of 0.3 fades to silence over 0.2 s, so the speaking icon does not flicker
                // between audio buffers.
                voice.Loudness = l > voice.Loudness ? l : Mathf.Max(l, voice.Loudness - Time.deltaTime * 1.5f);
            }

            if (voice.Source.outputAudioMixerGroup == null)
                voice.Source.outputAudioMixerGroup = ResolveVoiceGroup();

            float volume = VolumeFor(voice.SteamId);
            string mode;
            if (worldShared && voice.SteamId != null)
            {
                // Equipping happens once per carrier. If no local character voice exists yet,
                // Obscurance stays null and the next frame tries again.
                if (voice.Obscurance == null)
                    EquipLikeCharacterVoice(voice);
                if (ghosts.TryGetVoicePosition(voice.SteamId, out Vector3 pos))
                {
                    voice.Go.transform.position = pos;
                    SetPositional(voice, true);
                    voice.Source.volume = volume;
                    mode = "am Ghost";
                }
                else
                {
                    // Out of render range (or not yet drawn): no usable position, but the voice keeps going.
                    SetPositional(voice, false);
                    // Half the player's volume while the ghost is out of range; a level of 0.5
                    // plays at 0.25.
                    voice.Source.volume = volume * 0.5f;
                    mode = "ausser Reichweite (ohne Richtung, leise)";
                }
            }
            else
            {
                SetPositional(voice, false);
                voice.Source.volume = volume;
                mode = voice.SteamId == null ? "ohne Richtung (nicht zugeordnet)" : "ohne Richtung";
            }

            if (mode != voice.LoggedMode)
            {
                voice.LoggedMode = mode;
                RankedLog.Info($"[RaceVoice] Stimme p#{voice.PlayerId} ({ParticipantName(voice.SteamId) ?? voice.SteamId ?? "?"}): {mode}.");
            }
        }

        private static void ResolveSteamId(RemoteVoice voice)
        {
            Photon.Realtime.Player player = voice.Connection?.Client?.CurrentRoom?.GetPlayer(voice.PlayerId);
            // Only a non-empty string is taken. Any other value leaves the id unresolved.
            if (player?.CustomProperties != null && player.CustomProperties.TryGetValue(PropSteamId, out object v)
                && v is string sid && sid.Length > 0)
                voice.SteamId = sid;
        }

        /// <summary>
        /// Positional on: spatial blend 1 plus the cloned muffling filter, animator and filters.
        /// Off: all of those off again, full stereo - a voice that cannot be positioned must never play muffled.
        /// </summary>
        private static void SetPositional(RemoteVoice voice, bool positional)
        {
            voice.Source.spatialBlend = positional ? 1f : 0f;
            // Writes only on change, because this runs every frame for every voice.
            if (voice.Obscurance != null && voice.Obscurance.enabled != positional)
                voice.Obscurance.enabled = positional;
            if (voice.Animator != null && voice.Animator.enabled != positional)
                voice.Animator.enabled = positional;
            if (voice.Filters != null)
            {
                // Reverb and echo only when they are enabled in the settings.
                bool baseReverb = positional && Plugin.VoiceReverb.Value;
                foreach (Behaviour f in voice.Filters)
                {
                    if (f == null) continue;
                    // Reverb and echo also need the setting; the low-pass and high-pass filters
                    // follow positional alone.
                    bool desired = f == (Behaviour)voice.Reverb || f == (Behaviour)voice.Echo
                        ? baseReverb : positional;
                    if (f.enabled != desired)
                        f.enabled = desired;
                }
            }
        }

        /// <summary>
        /// Gives a remote voice's carrier the treatment of the local character's voice: distance settings
        /// of its AudioSource with the floor rolloff curve (<see cref="FloorRolloff"/>), clones of its
        /// low-pass, high-pass, reverb and echo filters, its obscurance filter and its animator. All of
        /// them start disabled and are switched by <see cref="SetPositional"/>. Without a local character
        /// voice nothing is done.
        /// </summary>
        private static void EquipLikeCharacterVoice(RemoteVoice voice)
        {
            Character local = Character.localCharacter;
            CharacterVoiceHandler template = local != null ? local.GetComponentInChildren<CharacterVoiceHandler>(true) : null;
            if (template == null)
                return;
            GameObject src = template.gameObject;
            GameObject dst = voice.Go;

            AudioSource srcSource = src.GetComponent<AudioSource>();
            if (srcSource != null)
            {
                voice.Source.minDistance = srcSource.minDistance;
                voice.Source.maxDistance = srcSource.maxDistance;
                voice.Source.spread = srcSource.spread;
                voice.Source.reverbZoneMix = srcSource.reverbZoneMix;
            }
            // Replaces the copied rolloff mode so the floor curve always applies, and a positioned
            // voice never fades below half volume within range.
            voice.Source.rolloffMode = AudioRolloffMode.Custom;
            voice.Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, FloorRolloff(voice.Source.minDistance, voice.Source.maxDistance));
            // The carrier is moved to the ghost every frame, and a Doppler level of 0 keeps that
            // movement from shifting its pitch.
            voice.Source.dopplerLevel = 0f;

            List<Behaviour> filters = new List<Behaviour>();
            AudioLowPassFilter lowPass = dst.AddComponent<AudioLowPassFilter>();
            AudioLowPassFilter srcLow = src.GetComponent<AudioLowPassFilter>();
            if (srcLow != null) { lowPass.cutoffFrequency = srcLow.cutoffFrequency; lowPass.lowpassResonanceQ = srcLow.lowpassResonanceQ; }
            filters.Add(lowPass);

            AudioHighPassFilter highPass = dst.AddComponent<AudioHighPassFilter>();
            AudioHighPassFilter srcHigh = src.GetComponent<AudioHighPassFilter>();
            if (srcHigh != null) { highPass.cutoffFrequency = srcHigh.cutoffFrequency; highPass.highpassResonanceQ = srcHigh.highpassResonanceQ; }
            filters.Add(highPass);

            AudioReverbFilter reverb = dst.AddComponent<AudioReverbFilter>();
            AudioReverbFilter srcRev = src.GetComponent<AudioReverbFilter>();
            if (srcRev != null)
            {
                reverb.reverbPreset = AudioReverbPreset.User;
                reverb.dryLevel = srcRev.dryLevel; reverb.room = srcRev.room; reverb.roomHF = srcRev.roomHF;
                reverb.roomLF = srcRev.roomLF; reverb.decayTime = srcRev.decayTime; reverb.decayHFRatio = srcRev.decayHFRatio;
                reverb.reflectionsLevel = srcRev.reflectionsLevel; reverb.reflectionsDelay = srcRev.reflectionsDelay;
                reverb.reverbLevel = srcRev.reverbLevel; reverb.reverbDelay = srcRev.reverbDelay;
                reverb.hfReference = srcRev.hfReference; reverb.lfReference = srcRev.lfReference;
                reverb.diffusion = srcRev.diffusion; reverb.density = srcRev.density;
            }
            filters.Add(reverb);
            voice.Reverb = reverb;

            AudioEchoFilter echo = dst.AddComponent<AudioEchoFilter>();
            AudioEchoFilter srcEcho = src.GetComponent<AudioEchoFilter>();
            if (srcEcho != null) { echo.delay = srcEcho.delay; echo.decayRatio = srcEcho.decayRatio; echo.wetMix = srcEcho.wetMix; echo.dryMix = srcEcho.dryMix; }
            filters.Add(echo);
            voice.Echo = echo;

            // Everything starts off; SetPositional alone turns these on, so an unpositioned voice
            // never plays muffled.
            foreach (Behaviour b in filters)
                b.enabled = false;
            voice.Filters = filters.ToArray();

            VoiceObscuranceFilter obscurance = dst.AddComponent<VoiceObscuranceFilter>();
            obscurance.enabled = false;
            VoiceObscuranceFilter srcObs = src.GetComponent<VoiceObscuranceFilter>();
            if (srcObs != null)
            {
                obscurance.muffleCutoff = srcObs.muffleCutoff; obscurance.muffleResonance = srcObs.muffleResonance;
                obscurance.stolenVoiceCutoff = srcObs.stolenVoiceCutoff; obscurance.layer = srcObs.layer; obscurance.maxReverb = srcObs.maxReverb;
            }
            // Points the obscurance filter at this carrier's own filters, not the template's, so
            // it muffles only this voice.
            obscurance.lowPass = lowPass; obscurance.highPass = highPass; obscurance.reverb = reverb; obscurance.echo = echo;
            voice.Obscurance = obscurance;

            Animator srcAnim = src.GetComponent<Animator>();
            // An animator without a controller would do nothing, so it is only added when the
            // template has one.
            if (srcAnim != null && srcAnim.runtimeAnimatorController != null)
            {
                Animator anim = dst.AddComponent<Animator>();
                anim.runtimeAnimatorController = srcAnim.runtimeAnimatorController;
                anim.enabled = false;
                voice.Animator = anim;
            }

            RankedLog.Info($"[RaceVoice] Stimme p#{voice.PlayerId} wie eine Spielfigur ausgestattet: "
                + $"Abnahme {voice.Source.rolloffMode} {voice.Source.minDistance}-{voice.Source.maxDistance} m, "
                + $"Hall-Steuerung {(voice.Animator != null ? "ja" : "nein")}.");
        }

        /// <summary>
        /// The floor rolloff curve: full volume up to minDistance, then falling as minDistance / distance
        /// at doubling distance steps, but never below 0.5 up to maxDistance. Tangents are smoothed so the
        /// segments join smoothly. A non-positive minDistance becomes 1, a maxDistance not above
        /// minDistance becomes 100 times minDistance.
        /// </summary>
        private static AnimationCurve FloorRolloff(float minDistance, float maxDistance)
        {
            // Guards the divisions below. With min 0 and max 0, the curve is built for 1 to 100 m.
            if (minDistance <= 0f) minDistance = 1f;
            if (maxDistance <= minDistance) maxDistance = minDistance * 100f;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 1f);
            float[] dists = { minDistance, 20f, 40f, 80f, 160f, 320f, 640f, maxDistance };
            foreach (float d in dists)
            {
                // Skips minDistance because it gets its own full-volume key below. Also skips
                // fixed steps beyond maxDistance, so a short range gets fewer keys.
                if (d <= minDistance || d > maxDistance) continue;
                // Keys use normalised distance (distance / maxDistance), which is how Unity reads
                // a custom rolloff curve. With min 30 and max 1000, 40 m gives (0.04, 0.75), and
                // 80 m onwards is floored at 0.5.
                curve.AddKey(d / maxDistance, Mathf.Max(minDistance / d, MinDistanceVolume));
            }
            // AnimationCurve keeps its keys sorted by time, so adding this key after the loop
            // still places it between 0 and the first falloff key.
            curve.AddKey(minDistance / maxDistance, 1f);
            curve.AddKey(1f, MinDistanceVolume);
            for (int i = 0; i < curve.length; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }

        /// <summary>Highest current speaking level of a player's voices; false when none is heard here.</summary>
        public bool TryGetSpeakingLevel(string steamId, out float level)
        {
            level = 0f;
            if (string.IsNullOrEmpty(steamId)) return false;
            bool found = false;
            // A player can have several voices; the loudest one counts.
            foreach (RemoteVoice v in _voices)
            {
                if (v.SteamId != steamId) continue;
                if (v.Loudness > level) level = v.Loudness;
                found = true;
            }
            return found;
        }

        // ------------------------------------------------------------ speaking-level icons

        /// <summary>The game's talking-level icon set, from silent to loud.</summary>
        public static Sprite[] AudioSprites()
        {
            if (_audioSprites != null)
                return _audioSprites;
            try
            {
                UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
                if (names != null && names.audioSprites != null && names.audioSprites.Length > 0)
                {
                    _audioSprites = names.audioSprites;
                    RankedLog.Info($"[RaceVoice] Sprecher-Icons aus dem Spiel: {_audioSprites.Length} Stufe(n).");
                }
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[RaceVoice] Sprecher-Icons nicht lesbar: {e.Message}");
                _audioSprites = Array.Empty<Sprite>();
            }
            // When no icons are found yet, nothing is cached and the next call tries again. After
            // an exception, the empty set is cached for good.
            return _audioSprites != null ? _audioSprites : Array.Empty<Sprite>();
        }

        /// <summary>Speaking-level icon for a level; 0..0.3 spans the whole icon range.</summary>
        public static Sprite SpriteForLevel(float level)
        {
            Sprite[] sprites = AudioSprites();
            if (sprites.Length == 0) return null;
            // Levels of 0.3 and above map to the loudest icon. With 5 icons, a level of 0.15 gives
            // 0.5 × 4 = 2, the middle icon.
            int i = Mathf.RoundToInt(Mathf.Clamp01(level / 0.3f) * (sprites.Length - 1));
            return sprites[Mathf.Clamp(i, 0, sprites.Length - 1)];
        }

        // ------------------------------------------------------------ output path

        /// <summary>The "Voice" mixer group of our own character's voice mixer (or its first voice group), found once and shared with all speakers.</summary>
        private AudioMixerGroup ResolveVoiceGroup()
        {
            // Once found, the group is cached for all speakers. A miss before a local character
            // exists is not cached.
            if (_voiceGroup != null)
                return _voiceGroup;
            Character character = Character.localCharacter;
            CharacterVoiceHandler handler = character != null ? character.GetComponentInChildren<CharacterVoiceHandler>(true) : null;
            if (handler == null || handler.m_mixer == null)
                return null;

            AudioMixerGroup[] groups;
            try
            {
                // An empty path matches every group in the mixer.
                groups = handler.m_mixer.FindMatchingGroups(string.Empty);
            }
            catch (Exception e)
            {
                RankedLog.Warning($"[RaceVoice] Mixer-Gruppen nicht lesbar: {e.Message}");
                groups = Array.Empty<AudioMixerGroup>();
            }
            foreach (AudioMixerGroup g in groups)
            {
                if (g != null && g.name == "Voice") { _voiceGroup = g; break; }
            }
            if (_voiceGroup == null)
                _voiceGroup = handler.m_mixerGroup1;
            if (!_voiceGroupLogged)
            {
                _voiceGroupLogged = true;
                List<string> names = new List<string>();
                foreach (AudioMixerGroup g in groups)
                    if (g != null) names.Add(g.name);
                RankedLog.Info("[RaceVoice] Mixer-Gruppen: " + string.Join(", ", names) + " -> benutze '" + (_voiceGroup != null ? _voiceGroup.name : "-") + "'.");
            }
            return _voiceGroup;
        }

        // ------------------------------------------------------------------ player control

        private static readonly Dictionary<string, float> Levels = new Dictionary<string, float>();
        /// <summary>
        /// Kept static and keyed by Steam id, so volume and mute settings outlive the service
        /// instance and apply to every voice of that player.
        /// </summary>
        private static readonly HashSet<string> Muted = new HashSet<string>();

        public static float GetLevel(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && Levels.TryGetValue(steamId, out float l) ? l : DefaultVolume;
        }

        public static void SetLevel(string steamId, float level)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // Levels are clamped to 0..1. Ids without a stored level play at 0.5.
            Levels[steamId] = Mathf.Clamp01(level);
        }

        public static bool IsMuted(string steamId) => !string.IsNullOrEmpty(steamId) && Muted.Contains(steamId);

        public static void SetMuted(string steamId, bool muted)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            if (muted) Muted.Add(steamId);
            else Muted.Remove(steamId);
            RankedLog.Info($"[RaceVoice] {ParticipantName(steamId) ?? steamId} ist {(muted ? "stumm" : "wieder hoerbar")}.");
        }

        /// <summary>
        /// Mute wins over any stored level.
        /// </summary>
        private static float VolumeFor(string steamId) => IsMuted(steamId) ? 0f : GetLevel(steamId);

        /// <summary>The game's muted icon, null if it is not available.</summary>
        public static Sprite MutedSprite()
        {
            try
            {
                UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
                return names != null ? names.mutedAudioSprite : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Name of a race participant by Steam id, for log lines and the HUD.</summary>
        internal static string ParticipantName(string steamId)
        {
            RaceInfo r = RaceService.Instance?.CurrentRace;
            if (r == null || string.IsNullOrEmpty(steamId))
                return null;
            foreach (RaceParticipant t in r.Participants)
                if (t.SteamId == steamId) return t.PlayerName;
            return null;
        }

        private class RemoteVoice
        {
            public GameObject Go;
            public AudioSource Source;
            public VoiceConnection Connection;
            public int PlayerId;
            public byte VoiceId;
            public string SteamId;
            public VoiceObscuranceFilter Obscurance;
            public Behaviour[] Filters;
            public AudioReverbFilter Reverb;
            public AudioEchoFilter Echo;
            public Animator Animator;
            public LevelProbe Probe;
            public float Loudness;
            public string LoggedMode;
        }

        /// <summary>Measures the peak amplitude of the audio passing through its GameObject.</summary>
        public class LevelProbe : MonoBehaviour
        {
            public float Level;

            /// <summary>
            /// Runs on the audio thread. Level holds the peak of the last buffer across all
            /// interleaved channels and is read on the main thread.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels)
            {
                float peak = 0f;
                for (int i = 0; i < data.Length; i++)
                {
                    float v = data[i] < 0f ? -data[i] : data[i];
                    if (v > peak) peak = v;
                }
                Level = peak;
            }
        }
    }
}
