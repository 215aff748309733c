/*
 * Mirrors placed climbing aids between racers. Every half second it scans the local player's own
 * ropes, anchors, bean vines and tied balloons and turns each into a pipe-separated text record
 * under a short id. Changed records go to the live connection and to the OwnChanged listeners.
 * Pitons and chains or vines reach the same store through the static hooks. Records arriving for
 * other slots, or replayed under RecordedSlot, are rebuilt as physics-free clones of the real
 * prefabs, tinted in the owner's color and given a name tag; vines become a generated tube. Update
 * drives it all: _own holds what this player placed, and _visuals holds what is drawn for others
 * or for a replay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using RankedPeak.Localization;
using RankedPeak.Tracking;

namespace RankedPeak.Live
{
    /// <summary>
    /// Zeigt die Dinge, die Mitstreiter eingeschlagen, verankert oder gespannt haben: Kletterhaken, Anker,
    /// Seile, Ketten, Bohnenranken und Ballons. Es sind die echten Gegenstaende, nur ohne Physik, im
    /// Besitzerfarbton und mit einem Namensschild. Die eigenen gesetzten Dinge werden abgetastet und gesendet.
    /// </summary>
    public class GhostPlacements : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake. The static hooks OnVineBuilt and OnPitonHammered do nothing while it
        /// is null.
        /// </summary>
        public static GhostPlacements Instance { get; private set; }

        /// <summary>
        /// Raised with (id, record) each time an own record is sent, and with (id, null) when one
        /// is withdrawn. RaiseOwnChanged catches and logs listener exceptions, so a failing
        /// listener cannot break the scan loop.
        /// </summary>
        public static event Action<string, string> OwnChanged;

        /// <summary>

        /// Laufende Rennzeit in Millisekunden; 0 ausserhalb eines Laufs.

        /// </summary>

        private static long NowMs()

        {

            // Serves as the creation stamp of every OwnPlacement, so anything created while no
            // timer is running is stamped 0.
            var timer = RankedPeak.Timer.RaceTimer.Instance;

            return timer != null && timer.State == RankedPeak.Timer.TimerState.Running

                ? timer.CurrentElapsedMs : 0L;

        }



        /// <summary>Entfernt eigene platzierte Objekte, die nach dem CreatedMs-Zeitpunkt entstanden.</summary>
        public void RemoveOwnCreatedAfter(long ms)
        {
            // Ids are collected first and removed afterwards because _own cannot change while it
            // is being enumerated. Example: with ms = 5000, a rope stamped 7200 is destroyed and
            // withdrawn while one stamped 3000 stays. Entries stamped 0 outside a run are only hit
            // when ms is negative.
            var removed = new List<string>();
            foreach (var pair in _own)
            {
                // The balloon record mirrors what is tied to the character rather than a placed
                // object, so a reset keeps it.
                if (pair.Value.CreatedMs > ms && pair.Key != "balloons") // Balloons nicht entfernen
                {
                    // A failed destroy is only logged and the id is still withdrawn, so listeners
                    // and peers drop it either way.
                    try { DestroyOwnObject(pair.Value); }
                    catch (Exception e) { RankedLog.Warning($"[Placed] {pair.Key} nicht entfernbar: {e.Message}"); }
                    removed.Add(pair.Key);
                }
            }
            // Peers are told only while a race with visible ghosts runs. The OwnChanged listeners
            // are told in every case.
            var connection = RaceRunning(out var live) ? live : null;
            foreach (var id in removed)
            {
                _own.Remove(id);
                connection?.SendUnplaced(id);
                RaiseOwnChanged(id, null);
            }
            if (removed.Count > 0)
                RankedLog.Info($"[Placed] Zuruecksetzen: {removed.Count} eigene(s) Objekt(e) entfernt ({string.Join(", ", removed)}).");
        }

        /// <summary>
        /// Pitons are stored with the character as their source, so the real piton has to be found
        /// again from its record.
        /// </summary>
        private static void DestroyOwnObject(OwnPlacement own)
        {
            if (own.Source is Character)
            {
                // "obj|Prefab|x,y,z" eines gesetzten Hakens: den echten Haken an der Stelle suchen und zerstoeren.
                var parts = own.Data != null ? own.Data.Split('|') : null;
                // A piton record reads "obj|prefab|point|rotation": parts[1] is the prefab name
                // and parts[2] the hammer point. A record with fewer parts is left alone.
                if (parts == null || parts.Length < 3) return;
                var point = ParseVec(parts[2]);
                foreach (var item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                {
                    // Because the stored point is rounded to three decimals, a name prefix plus a
                    // 0.5 m radius (squared 0.25) stands in for identity. Only the first matching
                    // item is destroyed.
                    if (item != null && item.name.StartsWith(parts[1], StringComparison.Ordinal)
                        && (item.transform.position - point).sqrMagnitude < 0.25f)
                    {
                        DestroyNetworked(item.gameObject);
                        return;
                    }
                }
                return;
            }
            // Anchors, ropes, vines, beans and balloons keep their own component as source, so its
            // GameObject is removed directly.
            if (own.Source is Component comp && comp != null)
                DestroyNetworked(comp.gameObject);
        }

        private static void DestroyNetworked(GameObject go)
        {
            if (go == null) return;
            // The PhotonView is searched up the parents so a child is removed through its
            // networked root. Only a view owned here is destroyed over the network; anything else
            // is destroyed only locally.
            var pv = go.GetComponentInParent<PhotonView>();
            if (pv != null && pv.IsMine) PhotonNetwork.Destroy(pv.gameObject);
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// The shader property is read from the player's own rope material while scanning and
        /// written to the ghost rope's material in ApplyRope.
        /// </summary>
        private static readonly int RopeCutoffId = Shader.PropertyToID("_RopeCutoff");
        /// <summary>
        /// Static, so each prefab's fitting diagnostics are logged once per session across all
        /// instances.
        /// </summary>
        private static readonly HashSet<string> LoggedVineFittings = new HashSet<string>();
        /// <summary>
        /// The key combines sender slot and record id, so the same id sent by two slots gives two
        /// separate visuals.
        /// </summary>
        private readonly Dictionary<(byte Slot, string Id), Visual> _visuals = new Dictionary<(byte, string), Visual>();

        /// <summary>
        /// Owner name and color for visuals under RecordedSlot, both set by SetRecordedOwner and
        /// read by OwnerName and OnPlaced.
        /// </summary>
        private string _recordedOwner = string.Empty;
        private Color _recordedColor = Color.cyan;

        /// <summary>

        /// Slot der aufgezeichneten Gegenstaende beim Rueckspielen.

        /// </summary>
        public const byte RecordedSlot = 255;

        /// <summary>
        /// Scan interval in real time. UpdateCore skips the scans and SendPending until it has
        /// passed.
        /// </summary>
        private const float ScanSeconds = 0.5f;
        /// <summary>
        /// Minimum gap between two sends of a changing rope, anchor or bean; UpdateOwn and
        /// ScanOwnRopes both compare against SentAt.
        /// </summary>
        private const float RopeResendSeconds = 1f;
        /// <summary>
        /// Bones that moved less than 3 cm since the last send do not count as moved (Moved
        /// compares squared distances).
        /// </summary>
        private const float RopeResendDistance = 0.03f;
        /// <summary>
        /// Visuals farther than 80 m from the local character, measured to PointA or PointB, are
        /// deactivated in AnimateVisuals.
        /// </summary>
        private const float PlacedDistance = 80f;
        /// <summary>
        /// Rate of the exponential smoothing that pulls ghost rope bones toward their received
        /// targets.
        /// </summary>
        private const float RopeFollowRate = 4f;
        /// <summary>
        /// Tube radius and resolution used by BuildTube and BuildVine: 49 segments give 50 rings of
        /// 8 vertices.
        /// </summary>
        private const float VineRadius = 0.07f;
        private const int VineSegments = 49;
        private const int VineSides = 8;

        /// <summary>
        /// When set, UpdateCore keeps scanning and raising OwnChanged without a running race; the
        /// connection is then null, so nothing is sent to peers.
        /// </summary>
        public static bool Recording;

        /// <summary>
        /// Supplies the head position of the replayed owner for recorded balloons. A null result
        /// hides them.
        /// </summary>
        public static Func<Vector3?> RecordedHead;

        /// <summary>Name und Farbe des Besitzers der aufgezeichneten Gegenstaende.</summary>
        public void SetRecordedOwner(string name, Color color)
        {
            // Null becomes empty so OwnerName falls back to the peer name or the anonymous label.
            _recordedOwner = name ?? string.Empty;
            _recordedColor = color;
        }

        /// <summary>
        /// Replayed records go through the same parser as live ones, only under RecordedSlot.
        /// </summary>
        public void ShowRecorded(string id, string data) => OnPlaced(RecordedSlot, id, data);

        public void HideRecorded(string id) => Remove((RecordedSlot, id));

        /// <summary>Alle mitgezeichneten Hilfsgegenstaende weg, Live-Besucher bleiben.</summary>
        public void ClearRecorded()
        {
            // The keys are copied first because Remove changes _visuals during the loop.
            var keys = new List<(byte, string)>();
            foreach (var key in _visuals.Keys)
                if (key.Slot == RecordedSlot) keys.Add(key);
            foreach (var key in keys) Remove(key);
        }

        /// <summary>Gibt es Darstellungen von Live-Mitstreitern?</summary>
        private bool HasLiveVisuals()
        {
            // Any key outside RecordedSlot belongs to a live peer.
            foreach (var key in _visuals.Keys)
                if (key.Slot != RecordedSlot) return true;
            return false;
        }

        /// <summary>Eigene gesetzte Dinge nach Id.</summary>
        private readonly Dictionary<string, OwnPlacement> _own = new Dictionary<string, OwnPlacement>();
        private string _ownBalloons = string.Empty;
        private float _nextScan;
        private bool _wasConnected;
        private int _pitonCount;
        private float _appliedOpacity = -1f;

        /// <summary>
        /// The most recently awakened component becomes the instance the static hooks write into.
        /// </summary>
        private void Awake() { Instance = this; }

        private void OnEnable()
        {
            // Incoming records are only handled while the component is enabled; OnDisable
            // unsubscribes the same handlers.
            RaceLiveConnection.PlacedReceived += OnPlaced;
            RaceLiveConnection.UnplacedReceived += OnUnplaced;
        }

        private void OnDisable()
        {
            RaceLiveConnection.PlacedReceived -= OnPlaced;
            RaceLiveConnection.UnplacedReceived -= OnUnplaced;
        }

        private void OnDestroy() { ClearVisuals("Beenden"); }

        /// <summary>Live-Verbindung steht, Ghosts sind sichtbar und das Rennen laeuft oder zaehlt herunter.</summary>
        private static bool RaceRunning(out RaceLiveConnection connection)
        {
            // The connection is handed out even when the result is false; UpdateCore then discards
            // it.
            connection = RaceLiveConnection.Instance;
            var race = Services.RaceService.Instance?.CurrentRace;
            return connection != null
                && connection.IsConnected
                && connection.GhostsVisible
                && race != null
                && (race.Status == "running" || race.Status == "countdown");
        }

        private void Update() { UpdateCore(); }

        private void UpdateCore()
        {
            // Frame loop. It clears live visuals when no race runs, otherwise marks a fresh start,
            // prunes departed peers, fades and animates, and every ScanSeconds scans own objects
            // and sends what changed.
            var running = RaceRunning(out var connection);
            if (!running)
            {
                // Resetting this flag makes the next race start mark every own record dirty again.
                _wasConnected = false;
                connection = null;

                // Kein Rennen mit Mitstreitern: alles weg, was andere live gesetzt haben. Sonst blieben fremde
                // Ranken, Ketten und die Ballonschnuere stehen, sobald man das Rennen verliess.
                if (HasLiveVisuals()) ClearVisuals("kein laufendes Rennen mit Mitstreitern", true);
            }

            if (!running && !Recording)
            {
                // Own records are only forgotten once the local character is gone, so records from
                // the same scene survive a pause between races and are resent later.
                if (_own.Count > 0 && Character.localCharacter == null)
                {
                    _own.Clear();
                    _ownBalloons = string.Empty;
                }
                // Recorded visuals may still exist here, so they keep fading and animating without
                // any scan.
                if (_visuals.Count > 0)
                {
                    ApplyOpacityIfChanged();
                    AnimateVisuals();
                }
                return;
            }

            if (running && !_wasConnected)
            {
                // On every start or reconnect all own records are marked dirty, so peers receive
                // the full set again.
                _wasConnected = true;
                foreach (var own in _own.Values) own.Dirty = true;
            }

            // Only called while running, because DropVisualsOfGonePeers dereferences the
            // connection.
            if (running) DropVisualsOfGonePeers(connection);
            ApplyOpacityIfChanged();
            AnimateVisuals();

            // Real time is used so the scan rate does not depend on time scale.
            if (Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + ScanSeconds;

            // Ropes get their own try block, so a failure there still lets anchors, vines and
            // balloons be scanned.
            try { ScanOwnRopes(); }
            catch (Exception e) { RankedLog.Warning($"[Placed] Seile nicht abtastbar: {e.Message}"); }

            try { ScanOwnAnchors(); ScanOwnBeanVines(); ScanOwnBalloons(connection); }
            catch (Exception e) { RankedLog.Warning($"[Placed] Anker/Ranken/Ballons nicht abtastbar: {e.Message}"); }

            // Runs after the scans, so records marked dirty in this pass are sent in the same
            // tick.
            SendPending(connection);
        }

        /// <summary>
        /// Eine eigene gespannte Kette oder Ranke wird gemerkt, sobald es sie gibt: Prefab, Anfang, Ende,
        /// Durchhang und Mittelpunkt der Kurve.
        /// </summary>
        public static void OnVineBuilt(JungleVine vine, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            // Only chains or vines spawned by this client's own non-room view count as the
            // player's own.
            if (Instance == null || vine == null || vine.photonView == null ||
                !vine.photonView.IsMine || vine.photonView.IsRoomView) return;
            // The record has six parts, for example "vine|Prefab|0,1,2|3,4,5|0.5|1.5,2,3.5":
            // prefab, start, end, hang and curve midpoint.
            var data = string.Join("|", new[] {
                "vine", PrefabName(vine.gameObject), Vec(from), Vec(to),
                hang.ToString("0.###", CultureInfo.InvariantCulture), Vec(mid) });
            // Keyed by ViewID, so rebuilding the same vine overwrites its entry. The default Dirty
            // flag lets the next SendPending send it without waiting for a scan.
            Instance._own["v" + vine.photonView.ViewID] = new OwnPlacement { Source = vine, Data = data };
            RankedLog.Info("[Placed] Eigene Ranke/Kette gesetzt: " + data);
        }

        /// <summary>

        /// Ein eigener eingeschlagener Kletterhaken, gemeldet mit Prefab, Einschlagpunkt und Drehung.

        /// </summary>

        public static void OnPitonHammered(Character character, string prefab, Vector3 point, Quaternion rotation)

        {

            // Only the local character's pitons are stored, and a missing prefab name ignores the
            // call.
            if (Instance == null || character == null || !character.IsLocal || string.IsNullOrEmpty(prefab)) return;

            var data = string.Join("|", new[] { "obj", prefab, Vec(point), Rot(rotation) });

            // A running counter gives each piton a fresh id. The source is the character, so
            // SendPending withdraws all pitons once that character object is destroyed.
            Instance._own["p" + Instance._pitonCount++] = new OwnPlacement { Source = character, Data = data };

            RankedLog.Info("[Placed] Eigener Kletterhaken gesetzt: " + data);

        }



        private void ScanOwnAnchors()

        {

            // Anchors are polled rather than reported, so moving or removing them is noticed by
            // the next scan.
            foreach (var anchor in UnityEngine.Object.FindObjectsByType<RopeAnchor>(FindObjectsSortMode.None))

            {

                var pv = anchor.photonView;

                // Views not owned here, room views and anchors flagged isGhost are skipped.
                if (pv == null || !pv.IsMine || pv.IsRoomView || anchor.isGhost) continue;

                var t = pv.transform;

                var data = string.Join("|", new[] { "obj", PrefabName(pv.gameObject), Vec(t.position), Rot(t.rotation) });

                // The "a" prefix plus ViewID keeps anchor ids apart from rope ("r") and vine ("v")
                // ids of the same view.
                UpdateOwn("a" + pv.ViewID, anchor, data, "Anker");

            }

        }



        private void ScanOwnBeanVines()

        {

            foreach (var bean in UnityEngine.Object.FindObjectsByType<MagicBeanVine>(FindObjectsSortMode.None))

            {

                // A bean is skipped while it lacks its vine origin, since the record needs that
                // origin's scale.
                var pv = bean.GetComponent<PhotonView>();

                if (pv == null || !pv.IsMine || bean.vineOriginTransform == null) continue;

                // The origin's local scale goes into the record so the ghost grows along with the
                // real vine.
                var scale = bean.vineOriginTransform.localScale;

                var data = string.Join("|", new[] { "bean", PrefabName(bean.gameObject), Vec(bean.transform.position),
                    Rot(bean.transform.rotation), Vec(scale) });

                UpdateOwn("b" + pv.ViewID, bean, data, "Bohnenranke");

            }

        }



        private void UpdateOwn(string id, UnityEngine.Object source, string data, string what)

        {

            // A new entry starts with null Data, so its first record passes the throttle below
            // immediately.
            if (!_own.TryGetValue(id, out var own)) { own = new OwnPlacement { Source = source }; _own[id] = own; RankedLog.Info($"[Placed] Eigene(r) {what} gesetzt: {data}"); }

            if (own.Data == data) return;

            // Aenderungen hoechstens einmal pro RopeResendSeconds seit dem letzten Senden uebernehmen.

            if (own.Data != null && Time.realtimeSinceStartup - own.SentAt < RopeResendSeconds) return;

            // Dirty hands the record to SendPending, which stamps SentAt and so starts the next
            // throttle window.
            own.Data = data; own.Dirty = true;

        }



        /// <summary>Eigener Ballonstand, nach jeder Aenderung an alle.</summary>
        private void ScanOwnBalloons(RaceLiveConnection connection)
        {
            // Without a local character or its balloon reference, the list stays empty and any
            // earlier balloon record is withdrawn.
            var balloons = Character.localCharacter != null && Character.localCharacter.refs != null
                ? Character.localCharacter.refs.balloons : null;

            var tied = new List<string>();

            if (balloons != null && balloons.tiedBalloons != null)

                foreach (var b in balloons.tiedBalloons)

                    if (b != null) tied.Add(b.colorIndex.ToString(CultureInfo.InvariantCulture));

            // For example, color indices 0, 2 and 2 give "0,2,2", in the order of tiedBalloons.
            var text = string.Join(",", tied);

            // Nur bei Aenderung.
            if (text == _ownBalloons) return;
            _ownBalloons = text;
            // Withdrawal is sent at once here, instead of waiting for SendPending, which would
            // find no entry to handle.
            if (text.Length == 0)

            {

                _own.Remove("balloons");

                connection?.SendUnplaced("balloons");

                RaiseOwnChanged("balloons", null);

                return;

            }

            // A fresh entry for each change starts dirty, so SendPending sends it in this same
            // tick.
            _own["balloons"] = new OwnPlacement { Source = balloons, Data = "balloons|" + text };

        }



        /// <summary>

        /// Eigene verankerte Seile mit allen Knochen. Gesendet wird, sobald sich ein Knochen bewegt hat,

        /// hoechstens einmal pro RopeResendSeconds.

        /// </summary>

        private void ScanOwnRopes()
        {
            // Ropes are polled every scan because their bones move continuously while hanging.
            foreach (var rope in UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None))
            {
                var pv = rope.photonView;
                if (pv == null || !pv.IsMine || pv.IsRoomView) continue;
                // Ropes are only tracked once anchored.
                if (rope.attachmenState != Rope.ATTACHMENT.anchored) continue;
                var boneVisualizer = rope.ropeBoneVisualizer;
                if (boneVisualizer == null || boneVisualizer.boneRoot == null || boneVisualizer.meshRenderer == null) continue;
                // Bone positions are copied into a new array so they can be compared with the last
                // sent set.
                var bones = RopeBones(boneVisualizer.boneRoot.transform);
                var key = "r" + pv.ViewID;
                if (!_own.TryGetValue(key, out var own))
                {
                    own = new OwnPlacement { Source = rope };
                    _own[key] = own;
                    RankedLog.Info($"[Placed] Eigenes Seil verankert: {PrefabName(rope.gameObject)}, {bones.Length} Knochen.");
                }
                var now = new Vector3[bones.Length];
                for (var i = 0; i < bones.Length; i++) now[i] = bones[i].position;
                // Skip unless the record is dirty, for example after a reconnect, or a bone has
                // moved beyond RopeResendDistance.
                if (!own.Dirty && !Moved(own.Bones, now)) continue;
                // Throttled to one send per RopeResendSeconds, except for the very first record,
                // when Bones is still null.
                if (Time.realtimeSinceStartup - own.SentAt < RopeResendSeconds && own.Bones != null) continue;

                // Falls back to 1 when the material lacks the cutoff property.
                var cutoff = (boneVisualizer.meshRenderer.sharedMaterial != null
                    && boneVisualizer.meshRenderer.sharedMaterial.HasProperty(RopeCutoffId))
                    ? boneVisualizer.meshRenderer.sharedMaterial.GetFloat(RopeCutoffId) : 1f;
                own.Bones = now;
                // The record reads "rope|prefab|cutoff|base64". Base64 never contains '|', so
                // OnPlaced's split always yields exactly four parts.
                own.Data = string.Join("|", new[] { "rope", PrefabName(rope.gameObject),
                    cutoff.ToString("0.####", CultureInfo.InvariantCulture), EncodeBones(bones) });
                own.Dirty = true;
            }
        }

        /// <summary>
        /// Example: a bone that moved 0.02 m gives a squared distance of 0.0004, which stays under
        /// 0.0009, so no resend. At 0.04 m it gives 0.0016 and counts as moved. A changed bone
        /// count always counts.
        /// </summary>
        private static bool Moved(Vector3[] before, Vector3[] now)
        {
            if (before == null || before.Length != now.Length) return true;
            for (var i = 0; i < now.Length; i++)
                if ((before[i] - now[i]).sqrMagnitude > RopeResendDistance * RopeResendDistance) return true;
            return false;
        }

        /// <summary>Alle Knochen unter der Wurzel, ohne die Wurzel selbst.</summary>
        private static Transform[] RopeBones(Transform boneRoot)
        {
            // GetComponentsInChildren lists the root's own transform first, so copying from index
            // 1 drops exactly the root.
            var all = boneRoot.GetComponentsInChildren<Transform>(true);
            var bones = new Transform[Math.Max(0, all.Length - 1)];
            Array.Copy(all, 1, bones, 0, bones.Length);
            return bones;
        }

        /// <summary>Lage, Drehung und Sichtbarkeit aller Knochen, binaer und als Base64.</summary>
        private static string EncodeBones(Transform[] bones)
        {
            // Layout is a ushort count, then per bone three floats for position, four shorts for
            // rotation and one visibility byte: 21 bytes each. Ten bones give 212 bytes, or 284
            // Base64 characters.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // ApplyRope reads this count back with ReadUInt16, so the count field is limited
                // to 65535.
                writer.Write((ushort)bones.Length);
                foreach (var bone in bones)
                {
                    var position = bone.position;
                    var rotation = bone.rotation;
                    writer.Write(position.x);
                    writer.Write(position.y);
                    writer.Write(position.z);
                    writer.Write(ToShort(rotation.x));
                    writer.Write(ToShort(rotation.y));
                    writer.Write(ToShort(rotation.z));
                    writer.Write(ToShort(rotation.w));
                    // A bone counts as visible when its x scale is above 0.5. ApplyRope turns the
                    // flag back into scale 1 or 0.
                    writer.Write((byte)(bone.localScale.x > 0.5f ? 1 : 0));
                }
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Quaternion components lie in [-1, 1] and are scaled to 16 bits. Example: 0.7071 × 32767
        /// = 23169.6, rounded to 23170; decoding gives 0.70711. The clamp keeps -32768 unused, so
        /// decoding stays symmetric.
        /// </summary>
        private static short ToShort(float v)
        {
            return (short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32767, 32767);
        }

        private void SendPending(RaceLiveConnection connection)
        {
            // Entries whose source died are collected and removed after the loop, since _own
            // cannot change while enumerated.
            var gone = new List<string>();
            foreach (var pair in _own)
            {
                var own = pair.Value;
                // Unity's null check is also true for destroyed objects, so removed anchors, ropes
                // and vines are caught here.
                if (own.Source == null) { gone.Add(pair.Key); continue; }
                if (!own.Dirty || own.Data == null) continue;
                // Without a connection (recording only) the record still reaches OwnChanged and is
                // marked as sent.
                connection?.SendPlaced(pair.Key, own.Data);
                RaiseOwnChanged(pair.Key, own.Data);
                own.Dirty = false;
                own.SentAt = Time.realtimeSinceStartup;
            }
            foreach (var gid in gone)
            {
                // Withdrawal mirrors sending: peers are told when connected, and listeners always.
                connection?.SendUnplaced(gid);
                RaiseOwnChanged(gid, null);
                _own.Remove(gid);
                RankedLog.Info($"[Placed] Eigenes Objekt {gid} ist weg.");
            }
        }

        private static void RaiseOwnChanged(string id, string data)
        {
            try { OwnChanged?.Invoke(id, data); }
            catch (Exception e) { RankedLog.Warning($"[Placed] Aufzeichnung von {id} fehlgeschlagen: {e.Message}"); }
        }

        private void OnPlaced(byte slot, string id, string data)
        {
            try
            {
                // The first part is the kind, and the part count must match it exactly. Anything
                // else falls through without effect, and parse errors land in the catch below.
                var parts = data.Split('|');
                var key = (slot, id);
                _visuals.TryGetValue(key, out var visual);
                // Live slots use the ghost manager's slot color and recorded ones the stored owner
                // color; alpha always comes from the opacity option.
                var color = slot == RecordedSlot ? _recordedColor : LiveGhostManager.SlotColor(slot);
                color.a = PlacedOpacity;
                if (parts[0] == "rope" && parts.Length == 4)
                {
                    // An existing rope visual is reused and only retargeted, so bones glide
                    // smoothly between updates.
                    if (visual == null || visual.Root == null || visual.Kind != "rope")
                    {
                        Remove(key);
                        visual = BuildRope(parts[1], color);
                        if (visual == null) return;
                        _visuals[key] = visual;
                        visual.Tag = GhostNameTag.Create(OwnerName(slot), false, null);
                        RankedLog.Info($"[Placed] Seil von Slot {slot} ({parts[1]}) erscheint.");
                    }
                    // Received cutoff and bone data are applied to the visual, whether it was just
                    // built or reused.
                    ApplyRope(visual, float.Parse(parts[2], CultureInfo.InvariantCulture), parts[3]);
                    return;
                }
                if (parts[0] == "vine" && parts.Length == 6)
                {
                    // Vines are rebuilt every time, because the tube mesh depends on all three
                    // points.
                    Remove(key);
                    visual = BuildVine(parts[1], ParseVec(parts[2]), ParseVec(parts[3]), ParseVec(parts[5]), color);
                    if (visual == null) return;
                    _visuals[key] = visual;
                    visual.Tag = GhostNameTag.Create(OwnerName(slot), false, null);
                    RankedLog.Info($"[Placed] Kette/Ranke von Slot {slot} ({parts[1]}) erscheint.");
                    return;
                }
                if ((parts[0] == "obj" && parts.Length == 4) || (parts[0] == "bean" && parts.Length == 5))
                {
                    // Objects and beans are rebuilt only when their kind changed or their clone
                    // was destroyed; otherwise only the pose is updated.
                    if (visual == null || visual.Root == null || visual.Kind != parts[0])
                    {
                        Remove(key);
                        visual = BuildObject(parts[0], parts[1], color);
                        if (visual == null) return;
                        _visuals[key] = visual;
                        visual.Tag = GhostNameTag.Create(OwnerName(slot), false, null);
                        RankedLog.Info($"[Placed] {(parts[0] == "bean" ? "Bohnenranke" : parts[1])} von Slot {slot} erscheint.");
                    }
                    // For plain objects both end points are the placement point, which
                    // AnimateVisuals uses for the distance check.
                    var point = ParseVec(parts[2]);
                    visual.Root.transform.SetPositionAndRotation(point, ParseRot(parts[3]));
                    visual.PointA = point; visual.PointB = point;
                    // Only beans have a ScaleTarget and a fifth part carrying the origin scale.
                    if (visual.ScaleTarget != null && parts.Length == 5)
                    {
                        visual.ScaleTarget.localScale = ParseVec(parts[4]);
                        // PointB becomes the top of the scaled vine, and the three Points let the
                        // name tag follow the nearest stretch.
                        visual.PointB = visual.ScaleTarget.position
                            + visual.ScaleTarget.up * visual.ScaleTarget.lossyScale.y;
                        visual.Points = new[] { visual.PointA, (visual.PointA + visual.PointB) * 0.5f, visual.PointB };
                    }
                    return;
                }
                // Balloons carry no name tag; AnimateBalloons pins them above the owner's head.
                if (parts[0] == "balloons" && parts.Length == 2)
                {
                    Remove(key);
                    visual = BuildBalloons(slot, parts[1]);
                    if (visual == null) return;
                    _visuals[key] = visual;
                    return;
                }
            }
            catch (Exception e)
            {
                // Any malformed record is caught here and logged with its id and slot.
                RankedLog.Warning($"[Placed] Objekt {id} von Slot {slot} nicht darstellbar: {e.Message}");
            }
        }

        private const float BalloonHeight = 1.6f;
        private const float BalloonSpread = 0.35f;

        private void AnimateVisuals()
        {
            var character = Character.localCharacter;
            var ownPosition = character != null ? character.Center : Vector3.zero;
            // The smoothing does not depend on frame rate. At 60 fps the factor is 1 − e^(−4/60) ≈
            // 0.065, so each frame closes about 6.5 % of the remaining gap.
            var factor = 1f - Mathf.Exp(-RopeFollowRate * Time.deltaTime);

            foreach (var visual in _visuals.Values)
            {
                if (visual.Root == null) continue;
                if (visual.Kind == "balloons") { AnimateBalloons(visual); continue; }
                // Without a local character every visual counts as near.
                var near = character == null
                    || Mathf.Min(Vector3.Distance(ownPosition, visual.PointA),
                        Vector3.Distance(ownPosition, visual.PointB)) <= PlacedDistance;
                if (visual.Root.activeSelf != near) visual.Root.SetActive(near);
                if (visual.Tag != null)
                {
                    // The tag sits 0.3 m above the visual's point closest to the camera and is
                    // only highlighted while near and looked at.
                    var markPoint = NearestPoint(visual) + Vector3.up * 0.3f;
                    visual.Tag.Update(markPoint, near && GhostNameTag.IsLookedAt(markPoint));
                }
                // Only ropes carry bone targets, and far-away ropes are not moved at all.
                if (near && visual.TargetPosition != null)
                    for (var i = 0; i < visual.Bones.Length && i < visual.TargetPosition.Length; i++)
                    {
                        var bone = visual.Bones[i];
                        bone.SetPositionAndRotation(
                            Vector3.Lerp(bone.position, visual.TargetPosition[i], factor),
                            Quaternion.Slerp(bone.rotation, visual.TargetRotation[i], factor));
                    }
            }
        }

        /// <summary>
        /// Deckkraft der gesetzten Dinge aus den Optionen, begrenzt auf 5 bis 100 %.
        /// </summary>
        private static float PlacedOpacity => Mathf.Clamp(Plugin.GhostItemOpacity.Value, 0.05f, 1f);

        private void ApplyOpacityIfChanged()
        {
            var opacity = PlacedOpacity;
            // _appliedOpacity starts at −1, so the first call always applies. Changes smaller than
            // 0.01 are ignored.
            if (Mathf.Abs(opacity - _appliedOpacity) < 0.01f) return;
            _appliedOpacity = opacity;
            foreach (var visual in _visuals.Values)
            {
                // Balloon materials come from GhostTransparency.Apply, so the same helper adjusts
                // them.
                if (visual.Kind == "balloons") { GhostTransparency.SetOpacity(visual.Materials, opacity); continue; }
                foreach (var material in visual.Materials)
                {
                    if (material == null) continue;
                    // URP-style materials keep their tint in _BaseColor; others use the main
                    // color.
                    var hasBaseColor = material.HasProperty("_BaseColor");
                    var color = hasBaseColor ? material.GetColor("_BaseColor") : material.color;
                    color.a = opacity;
                    if (hasBaseColor) material.SetColor("_BaseColor", color);
                    else material.color = color;
                }
            }
        }

        private void OnUnplaced(byte slot, string id) { Remove((slot, id)); }

        private void DropVisualsOfGonePeers(RaceLiveConnection connection)
        {
            // The list is only allocated when a departed peer is actually found.
            List<(byte, string)> gone = null;
            foreach (var key in _visuals.Keys)
                if (key.Slot != RecordedSlot && !connection.PeerNames.ContainsKey(key.Slot))
                    (gone ?? (gone = new List<(byte, string)>())).Add(key);
            if (gone == null) return;
            foreach (var key in gone) Remove(key);
        }

        private void Remove((byte Slot, string Id) key)
        {
            // The Visual cleans up its own Unity objects through DestroyVisual before it leaves
            // the dictionary.
            if (!_visuals.TryGetValue(key, out var visual)) return;
            DestroyVisual(visual);
            _visuals.Remove(key);
        }

        /// <summary>
        /// With keepRecorded, replayed visuals survive; this is the path UpdateCore takes when live
        /// peers go away.
        /// </summary>
        private void ClearVisuals(string reason, bool keepRecorded = false)
        {
            var keys = new List<(byte, string)>();
            foreach (var key in _visuals.Keys)
                if (!keepRecorded || key.Slot != RecordedSlot) keys.Add(key);
            if (keys.Count > 0) RankedLog.Info($"[Placed] {keys.Count} gesetzte(s) Objekt(e) abgeraeumt ({reason}).");
            foreach (var key in keys) Remove(key);
        }

        private static void DestroyVisual(Visual visual)
        {
            // Root takes its children with it. Owned lists the separately created materials and
            // meshes, which destroying the GameObject would not release.
            if (visual.Root != null) UnityEngine.Object.Destroy(visual.Root);
            visual.Tag?.Destroy();
            foreach (var owned in visual.Owned)
                if (owned != null) UnityEngine.Object.Destroy(owned);
        }

        // ---- Darstellung ----

        /// <summary>
        /// Prefab eines gesetzten Gegenstands: aus den Resources, sonst die eingeschlagene Fassung eines
        /// Kletterhakens aus der Item-Datenbank.
        /// </summary>
        private static GameObject LoadPlacedPrefab(string prefabName)
        {
            // The name is tried in the Resources root, then under "0_Items/", and finally as the
            // hammered version of a climbing spike in the item database.
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) prefab = Resources.Load<GameObject>("0_Items/" + prefabName);
            if (prefab != null) return prefab;
            try
            {
                // Errors during the database search are swallowed and treated as not found.
                var database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
                if (database == null || database.itemLookup == null) return null;
                foreach (var item in database.itemLookup.Values)
                {
                    var spike = item != null ? item.GetComponent<ClimbingSpikeComponent>() : null;
                    if (spike != null && spike.hammeredVersionPrefab != null
                        && spike.hammeredVersionPrefab.name == prefabName)
                        return spike.hammeredVersionPrefab;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Builds a tinted, physics-free copy of a placed object.
        /// </summary>
        private static Visual BuildObject(string kind, string prefabName, Color color)
        {
            var prefab = LoadPlacedPrefab(prefabName);
            if (prefab == null)
            {
                RankedLog.Warning("[Placed] Prefab '" + prefabName + "' nicht ladbar.");
                return null;
            }
            var holder = new GameObject("RankedPeak_PlacedHolder");
            // The clone is created under an inactive holder so its scripts do not wake before
            // StripToVisual has removed the behaviour.
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
            clone.name = "RankedPeak_Ghost_" + prefabName;
            var visual = new Visual { Kind = kind };
            var anchor = clone.GetComponentInChildren<RopeAnchor>(true);
            if (anchor != null)
            {
                // Anchors are shown with their normal part, not their ghost part.
                if (anchor.ghostPart != null) anchor.ghostPart.SetActive(false);
                if (anchor.normalPart != null) anchor.normalPart.SetActive(true);
            }
            var bean = clone.GetComponentInChildren<MagicBeanVine>(true);
            // Remembered so OnPlaced can apply the received origin scale to the clone.
            if (bean != null) visual.ScaleTarget = bean.vineOriginTransform;
            StripToVisual(clone);
            var material = GhostModelFactory.CreateMaterial(color);
            // Setting _Cull to 0 disables face culling, so thin parts stay visible from behind.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            // Owned marks the material for destruction with the visual, and Materials exposes it
            // to opacity changes.
            visual.Owned.Add(material);
            visual.Materials.Add(material);
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Every non-mesh renderer, such as particles or lines, is switched off.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    renderer.enabled = false;
                    continue;
                }
                // Every material slot gets the ghost material, with at least one slot.
                var materials = new Material[Math.Max(1, renderer.sharedMaterials.Length)];
                for (var i = 0; i < materials.Length; i++) materials[i] = material;
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
            // The clone is detached with its world pose kept before the holder is destroyed.
            clone.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
            visual.Root = clone;
            return visual;
        }

        private static Visual BuildBalloons(byte slot, string colorList)
        {
            // The colors come from the local character's balloon palette, so peers' balloons are
            // tinted from this client's palette.
            var prefab = Resources.Load<GameObject>("TiedBalloon");
            var colors = Character.localCharacter != null && Character.localCharacter.refs != null
                && Character.localCharacter.refs.balloons != null
                ? Character.localCharacter.refs.balloons.balloonColors : null;
            if (prefab == null)
            {
                RankedLog.Warning("[Placed] Ballon-Prefab 'TiedBalloon' nicht ladbar.");
                return null;
            }
            var visual = new Visual { Kind = "balloons", Slot = slot };
            visual.Root = new GameObject("RankedPeak_GhostBalloons");
            foreach (var entry in colorList.Split(','))
            {
                // Entries that do not parse as integers are skipped.
                if (!int.TryParse(entry, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorIndex)) continue;
                var holder = new GameObject("RankedPeak_PlacedHolder");
                holder.SetActive(false);
                var clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
                clone.name = "RankedPeak_GhostBalloon";
                var tied = clone.GetComponent<TiedBalloon>();
                var attach = tied != null && tied.rb != null ? tied.rb.transform : clone.transform;
                var line = tied != null ? tied.lr : null;
                var balloonRenderer = tied != null ? tied.balloonRenderer : null;
                // Indices outside the palette keep the prefab's material.
                if (balloonRenderer != null && colors != null && colorIndex >= 0 && colorIndex < colors.Length)
                    balloonRenderer.sharedMaterial = colors[colorIndex];
                StripToVisual(clone);
                var renderers = new List<Renderer>();
                foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // The line renderer stays on; AnimateBalloons uses it as the string.
                    if (renderer is LineRenderer) continue;
                    if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) renderer.enabled = false;
                    else renderers.Add(renderer);
                }
                GhostTransparency.Apply(renderers, PlacedOpacity, visual.Owned, visual.Materials, null);
                if (line != null)
                {
                    line.useWorldSpace = true;
                    line.positionCount = 2;
                    line.shadowCastingMode = ShadowCastingMode.Off;
                }
                // Balloons are parented under one root, so hiding the root hides them all.
                clone.transform.SetParent(visual.Root.transform, true);
                UnityEngine.Object.Destroy(holder);
                visual.Balloons.Add((clone, attach, line));
            }
            // With no usable entry the empty root is destroyed and nothing is registered.
            if (visual.Balloons.Count == 0)
            {
                UnityEngine.Object.Destroy(visual.Root);
                return null;
            }
            RankedLog.Info($"[Placed] {visual.Balloons.Count} Ballon(s) ueber Slot {slot}.");
            return visual;
        }

        /// <summary>Die gefaerbten Luftballons ueber dem Kopf des Besitzers schweben lassen.</summary>
        private static void AnimateBalloons(Visual visual)
        {
            Vector3 head = Vector3.zero;
            bool known;
            // Recorded balloons follow the replay head delegate; live ones follow the ghost
            // manager's head for that slot.
            if (visual.Slot == RecordedSlot)
            {
                var recorded = RecordedHead?.Invoke();
                known = recorded != null;
                if (recorded != null) head = recorded.Value;
            }
            else
            {
                var manager = LiveGhostManager.Instance;
                known = manager != null && manager.TryGetHeadPosition(visual.Slot, out head);
            }
            if (!known)
            {
                if (visual.Root.activeSelf) visual.Root.SetActive(false);
                return;
            }
            if (!visual.Root.activeSelf) visual.Root.SetActive(true);
            // Example with three balloons: they sit 0.5 + 1.6 = 2.1 m above the head, on a 0.35 m
            // ring at 0°, 120° and 240°, and each sways up to 0.08 m with its own phase.
            var anchor = head + Vector3.up * 0.5f;
            var count = visual.Balloons.Count;
            for (var i = 0; i < count; i++)
            {
                var (balloon, attach, line) = visual.Balloons[i];
                if (balloon == null) continue;
                // A single balloon stays centred with no ring offset.
                var angle = count > 1 ? i * Mathf.PI * 2f / count : 0f;
                var orbit = count > 1 ? new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * BalloonSpread : Vector3.zero;
                var sway = Mathf.Sin(Time.time * 1.3f + i * 1.7f) * 0.08f;
                var point = anchor + Vector3.up * BalloonHeight + orbit + new Vector3(sway, 0f, -sway);
                // The balloon object sits at the knot while its body is moved to the floating
                // point, and the line joins the two.
                balloon.transform.position = anchor;
                attach.position = point;
                if (line != null)
                {
                    line.SetPosition(0, anchor);
                    line.SetPosition(1, point);
                }
            }
        }

        private static Visual BuildRope(string prefabName, Color color)
        {
            // Builds a tinted rope whose bones ApplyRope poses later.
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                RankedLog.Warning("[Placed] Seil-Prefab '" + prefabName + "' nicht ladbar.");
                return null;
            }
            var holder = new GameObject("RankedPeak_PlacedHolder");
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
            clone.name = "RankedPeak_GhostRope";
            var visual = new Visual { Kind = "rope" };
            var boneVisualizer = clone.GetComponentInChildren<RopeBoneVisualizer>(true);
            var skinned = clone.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // A rope prefab without bones cannot be posed, so its clone is discarded together with
            // the holder.
            if (boneVisualizer == null || boneVisualizer.boneRoot == null || skinned == null)
            {
                UnityEngine.Object.Destroy(holder);
                RankedLog.Warning("[Placed] Seil-Prefab '" + prefabName + "' ohne Knochen-Visualisierung.");
                return null;
            }
            // Bones are collected in the same order as RopeBones uses when encoding, so the
            // indices match.
            visual.Bones = RopeBones(boneVisualizer.boneRoot.transform);
            StripToVisual(clone);
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = renderer == skinned;
            var material = GhostModelFactory.CreateMaterial(color);
            visual.Owned.Add(material);
            visual.Materials.Add(material);
            var materials = new Material[Math.Max(1, skinned.sharedMaterials.Length)];
            for (var i = 0; i < materials.Length; i++) materials[i] = material;
            skinned.sharedMaterials = materials;
            skinned.shadowCastingMode = ShadowCastingMode.Off;
            // Skinned bounds are recomputed offscreen, so a rope whose bones moved is not culled
            // by stale bounds.
            skinned.updateWhenOffscreen = true;
            clone.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
            visual.Root = clone;
            return visual;
        }

        /// <summary>Knochenlagen eines empfangenen Seils als Ziel setzen; beim ersten Mal sofort.</summary>
        private static void ApplyRope(Visual visual, float cutoff, string encoded)
        {
            // The decoder reads exactly the layout written by EncodeBones.
            using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(encoded))))
            {
                var count = reader.ReadUInt16();
                for (var i = 0; i < count; i++)
                {
                    var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var rotation = new Quaternion(reader.ReadInt16() / 32767f, reader.ReadInt16() / 32767f,
                        reader.ReadInt16() / 32767f, reader.ReadInt16() / 32767f);
                    var visible = reader.ReadByte() != 0;
                    // All fields of a bone are read before it is skipped, so the stream stays
                    // aligned when more bones arrive than the local prefab has.
                    if (i >= visual.Bones.Length) continue;
                    if (visual.TargetPosition == null) visual.TargetPosition = new Vector3[visual.Bones.Length];
                    if (visual.TargetRotation == null) visual.TargetRotation = new Quaternion[visual.Bones.Length];
                    visual.TargetPosition[i] = position;
                    visual.TargetRotation[i] = Quaternion.Normalize(rotation);
                    // The first packet snaps the bones into place. Later packets only set targets,
                    // which AnimateVisuals approaches smoothly.
                    if (!visual.Posed) visual.Bones[i].SetPositionAndRotation(position, visual.TargetRotation[i]);
                    visual.Bones[i].localScale = visible ? Vector3.one : Vector3.zero;
                    // PointA is the first bone and PointB the last visible one, which gives the
                    // rope's near-check end points.
                    if (i == 0) visual.PointA = position;
                    if (visible) visual.PointB = position;
                }
                // Target arrays are created on first use with the local bone count, so received
                // bones beyond it never index past them.
                visual.Posed = true;
                var skinned = visual.Root.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skinned != null && skinned.sharedMaterial != null && skinned.sharedMaterial.HasProperty(RopeCutoffId))
                    skinned.sharedMaterial.SetFloat(RopeCutoffId, cutoff);
            }
        }

        /// <summary>
        /// The chain or vine is drawn as a generated tube along the quadratic Bezier through from,
        /// mid and to.
        /// </summary>
        private static Visual BuildVine(string prefabName, Vector3 from, Vector3 to, Vector3 mid, Color color)
        {
            var root = new GameObject("RankedPeak_GhostVine");
            root.transform.position = Vector3.zero;
            var filter = root.AddComponent<MeshFilter>();
            var renderer = root.AddComponent<MeshRenderer>();
            var visual = new Visual { Kind = "vine", PointA = from, PointB = to, Root = root };
            // Fifty points sampled along the curve let the name tag attach to the part nearest the
            // camera.
            visual.Points = new Vector3[VineSegments + 1];
            for (var i = 0; i <= VineSegments; i++)
                visual.Points[i] = Bezier(from, mid, to, i / (float)VineSegments);
            // The mesh is created at runtime, so it goes into Owned and is destroyed with the
            // visual.
            var mesh = BuildTube(from, mid, to);
            visual.Owned.Add(mesh);
            filter.sharedMesh = mesh;
            var material = GhostModelFactory.CreateMaterial(color);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            visual.Owned.Add(material);
            visual.Materials.Add(material);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Failing fittings leave the tube itself visible.
            try { AddVineFittings(visual, prefabName, from, to, material); }
            catch (Exception e) { RankedLog.Warning("[Placed] Halter der Kette '" + prefabName + "' nicht baubar: " + e.Message); }
            return visual;
        }

        /// <summary>Die Halter an den Enden der Kette aus dem echten Prefab, die Kette selbst ausgeblendet.</summary>
        private static void AddVineFittings(Visual visual, string prefabName, Vector3 from, Vector3 to, Material material)
        {
            var prefab = LoadPlacedPrefab(prefabName);
            if (prefab == null) return;
            var holder = new GameObject("RankedPeak_PlacedHolder");
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
            clone.name = "RankedPeak_GhostVineFittings";
            var vine = clone.GetComponent<JungleVine>();
            // The prefab's mesh length scales its end pieces, with 40 used when the prefab gives
            // none.
            var meshLength = vine != null && vine.meshLength > 0.01f ? vine.meshLength : 40f;
            var vineRenderer = clone.GetComponentInChildren<Renderer>(true);
            StripToVisual(clone);
            clone.transform.SetPositionAndRotation(from, Quaternion.identity);
            var meshChild = clone.transform.Find("Mesh");
            if (meshChild != null)
            {
                // Example: ends 10 m apart with a mesh length of 40 scale the child by 0.25 and
                // point it from start to end.
                meshChild.rotation = Quaternion.LookRotation(to - from);
                meshChild.localScale = Vector3.one * (Vector3.Distance(from, to) / meshLength);
            }
            var kept = new List<string>();
            var hidden = new List<string>();
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that draw the chain itself (the first renderer found and any whose
                // material has _Hang) are hidden along with non-mesh renderers; the rest are kept
                // as fittings.
                if (renderer == vineRenderer
                    || (renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Hang"))
                    || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    renderer.enabled = false;
                    hidden.Add(renderer.name);
                    continue;
                }
                var materials = new Material[Math.Max(1, renderer.sharedMaterials.Length)];
                for (var i = 0; i < materials.Length; i++) materials[i] = material;
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                kept.Add(renderer.name);
            }
            clone.transform.SetParent(visual.Root.transform, true);
            UnityEngine.Object.Destroy(holder);
            // HashSet.Add is true only for a new name, so each prefab's kept/hidden lists are
            // logged once.
            if (LoggedVineFittings.Add(prefabName))
                RankedLog.Info("[Placed] Kette '" + prefabName + "': Halter [" + string.Join(", ", kept)
                    + "], ausgeblendet [" + string.Join(", ", hidden) + "], Mesh-Kind "
                    + (meshChild != null ? "ja" : "nein") + ".");
        }

        /// <summary>Ein Schlauch entlang der Bezier-Kurve von from ueber mid nach to.</summary>
        private static Mesh BuildTube(Vector3 from, Vector3 mid, Vector3 to)
        {
            // Geometry: 50 rings × 8 sides give 400 vertices, and 49 segments × 8 quads × 6
            // indices give 2352 triangle indices.
            var rings = VineSegments + 1;
            var vertices = new Vector3[rings * VineSides];
            var normals = new Vector3[vertices.Length];
            var triangles = new int[VineSegments * VineSides * 6];
            var up = Vector3.up;
            for (var ring = 0; ring < rings; ring++)
            {
                var t = ring / (float)VineSegments;
                var center = Bezier(from, mid, to, t);
                // The tangent is a central difference clamped to the curve's ends, with a forward
                // fallback when it is zero.
                var tangent = Bezier(from, mid, to, Mathf.Min(1f, t + 0.01f)) - Bezier(from, mid, to, Mathf.Max(0f, t - 0.01f));
                var forward = tangent.sqrMagnitude > 1e-08f ? tangent.normalized : Vector3.forward;
                var side = Vector3.Cross(forward, up);
                // When the tangent runs parallel to up, the cross product vanishes, so right is
                // used instead.
                if (side.sqrMagnitude < 1e-06f) side = Vector3.Cross(forward, Vector3.right);
                side.Normalize();
                var normal = Vector3.Cross(side, forward).normalized;
                // Each ring reuses the previous ring's normal as up, which keeps the rings from
                // twisting along the curve.
                up = normal;
                for (var k = 0; k < VineSides; k++)
                {
                    var angle = k / (float)VineSides * Mathf.PI * 2f;
                    var direction = normal * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                    vertices[ring * VineSides + k] = center + direction * VineRadius;
                    normals[ring * VineSides + k] = direction;
                }
            }
            var index = 0;
            for (var segment = 0; segment < VineSegments; segment++)
            {
                for (var k = 0; k < VineSides; k++)
                {
                    // Each quad joins side k and k+1 of one ring to the next ring. Example:
                    // segment 2, side 7 gives a = 23, b = 16 (wrapping to side 0), c = 31, d = 24.
                    var a = segment * VineSides + k;
                    var b = segment * VineSides + (k + 1) % VineSides;
                    var c = a + VineSides;
                    var d = b + VineSides;
                    triangles[index++] = a;
                    triangles[index++] = c;
                    triangles[index++] = b;
                    triangles[index++] = b;
                    triangles[index++] = c;
                    triangles[index++] = d;
                }
            }
            // Normals are set by hand from the ring directions, so only the bounds are
            // recalculated.
            var mesh = new Mesh { name = "RankedPeak_GhostVineTube", vertices = vertices, normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static string OwnerName(byte slot)
        {
            // A stored recorded owner name takes precedence for RecordedSlot; otherwise the peer
            // list is used, and the localized anonymous label is the fallback.
            if (slot == RecordedSlot && Instance != null && Instance._recordedOwner.Length > 0)
                return Instance._recordedOwner;
            var connection = RaceLiveConnection.Instance;
            if (connection == null || !connection.PeerNames.TryGetValue(slot, out var name))
                return Loc.T("common.anonymous");
            return name;
        }

        /// <summary>Der Punkt der Darstellung, der der Kamera am naechsten liegt.</summary>
        private static Vector3 NearestPoint(Visual visual)
        {
            // Without a main camera PointA serves as the reference, so the first point nearest to
            // it is chosen.
            var cameraPosition = MainCamera.instance != null ? MainCamera.instance.transform.position : visual.PointA;
            // Vines and beans provide Points; ropes fall back to their bone targets; plain objects
            // have neither and return PointA.
            var points = visual.Points ?? visual.TargetPosition;
            if (points == null || points.Length == 0) return visual.PointA;
            var best = points[0];
            var bestDistance = float.MaxValue;
            foreach (var point in points)
            {
                var distance = (point - cameraPosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = point;
                }
            }
            return best;
        }

        private static Vector3 Bezier(Vector3 a, Vector3 m, Vector3 b, float t)
        {
            // Quadratic Bezier. At t = 0.5 it gives 0.25·a + 0.5·m + 0.25·b, so the curve only
            // approaches m without passing through it.
            var u = 1f - t;
            return u * u * a + 2f * u * t * m + t * t * b;
        }

        private static void StripToVisual(GameObject clone)
        {
            GhostStrip.ToVisual(clone);
        }



        private static string Rot(Quaternion q)

        {

            // Four decimals in invariant culture, so a comma never appears inside a number and the
            // comma split in ParseRot stays valid.
            return string.Join(",", new[] { q.x.ToString("0.####", CultureInfo.InvariantCulture), q.y.ToString("0.####", CultureInfo.InvariantCulture), q.z.ToString("0.####", CultureInfo.InvariantCulture), q.w.ToString("0.####", CultureInfo.InvariantCulture) });

        }



        private static Quaternion ParseRot(string text)

        {

            var p = text.Split(',');

            // Rounding leaves the quaternion slightly off unit length, so it is normalized after
            // parsing.
            return Quaternion.Normalize(new Quaternion(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture)));

        }



        private static string Vec(Vector3 v)
        {
            // Three decimals in invariant culture, for example (1.23456, 0, −2) gives
            // "1.235,0,-2".
            return string.Join(",", new[] {
                v.x.ToString("0.###", CultureInfo.InvariantCulture),
                v.y.ToString("0.###", CultureInfo.InvariantCulture),
                v.z.ToString("0.###", CultureInfo.InvariantCulture) });
        }



        private static Vector3 ParseVec(string text)
        {
            // Expects exactly the comma form written by Vec; a malformed text throws, which
            // OnPlaced catches.
            var p = text.Split(',');
            return new Vector3(
                float.Parse(p[0], CultureInfo.InvariantCulture),
                float.Parse(p[1], CultureInfo.InvariantCulture),
                float.Parse(p[2], CultureInfo.InvariantCulture));
        }

        private static string PrefabName(GameObject instance)
        {
            // Cuts the "(Clone)" suffix Unity adds to instantiated objects, so "Foo(Clone)" gives
            // "Foo", matching the name Resources.Load expects.
            var n = instance.name;
            var cloneAt = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (cloneAt >= 0 ? n.Substring(0, cloneAt) : n).Trim();
        }

        /// <summary>
        /// One own record: its live source object, the last record text, the bone positions last
        /// sent for ropes, the send time and dirty flag, and the race time at creation.
        /// </summary>
        private sealed class OwnPlacement
        {
            public UnityEngine.Object Source;
            public string Data;
            public UnityEngine.Vector3[] Bones;
            /// <summary>
            /// −999 keeps the first change from being throttled.
            /// </summary>
            public float SentAt = -999f;
            public bool Dirty = true;
            public long CreatedMs = NowMs();
        }

        /// <summary>
        /// One drawn record. Root is the clone or tube, and Bones with their targets drive ropes.
        /// PointA and PointB feed the distance check, Points feeds the tag position, and Slot is
        /// used for balloon heads.
        /// </summary>
        private sealed class Visual
        {
            public GameObject Root;
            public string Kind;
            public Transform[] Bones;
            public Vector3[] TargetPosition;
            public Quaternion[] TargetRotation;
            public bool Posed;
            public Vector3 PointA, PointB;
            public GhostNameTag Tag;
            public Vector3[] Points;
            public Transform ScaleTarget;
            public byte Slot;
            /// <summary>
            /// Owned is what DestroyVisual must destroy explicitly, and Materials is what opacity
            /// changes touch.
            /// </summary>
            public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
            public readonly List<Material> Materials = new List<Material>();
            public readonly List<(GameObject Holder, Transform Attach, LineRenderer Line)> Balloons = new List<(GameObject, Transform, LineRenderer)>();
        }
    }
}
