/*
 * Switches map sections on for a spectator, one section per Update call, after opening every wall
 * between sections once. Each section switched on, and its campfire plateau, is handed to
 * SpectatorHazards.SuppressUnder so its fog sources are silenced. The visit order puts sections
 * that peers report first, then every other section, and the void section only when a peer is in
 * it and NadirPossible is true. _enabled records only the sections this class activated, so
 * Restore switches off just those, never the current segment, and closes the walls again.
 */
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace RankedPeak.Live
{
    // Schaltet fuer den Zuschauer die Abschnitte der Karte ein und oeffnet die Trennwaende dazwischen.
    public class SpectatorSegments
    {
        /// <summary>
        /// Indices of sections this class switched on; Restore deactivates exactly these.
        /// </summary>
        private readonly HashSet<int> _enabled = new HashSet<int>();
        /// <summary>
        /// Visit order, rebuilt on every Update by CollectWanted.
        /// </summary>
        private readonly List<int> _wanted = new List<int>();
        /// <summary>
        /// Walls that OpenWalls deactivated; only walls that were active are recorded.
        /// </summary>
        private readonly List<GameObject> _openedWalls = new List<GameObject>();
        /// <summary>
        /// Latest hazards object passed to Update; it is set before OpenWalls runs, because
        /// OpenWalls uses it.
        /// </summary>
        private SpectatorHazards _hazards;

        public int OpenedWalls { get { return _openedWalls.Count; } }
        public int EnabledCount { get { return _enabled.Count; } }

        private bool _nadirAnnounced;
        private bool _wallsOpened;

        public void Update(RaceLiveConnection connection, SpectatorHazards hazards)
        {
            if (connection == null)
                return;

            var prioritySegments = new List<int>();
            // The section index sits above the low four bits of Flags: for example, 35 (0x23) >> 4
            // gives section 2; duplicates are removed later in CollectWanted.
            foreach (var pair in connection.Peers)
                prioritySegments.Add(pair.Value.Flags >> 4);

            Update(prioritySegments, hazards);
        }

        public void Update(List<int> prioritySegments, SpectatorHazards hazards)
        {
            _hazards = hazards;
            var handler = MapHandler.Instance;
            if (handler == null || handler.segments == null)
                return;

            // Wir zeigen alle Abschnitte, also sind die Trennwaende immer im Weg.
            OpenWalls(handler);

            CollectWanted(prioritySegments, handler);

            foreach (var index in _wanted)
            {
                // The current segment is left to the game; switching it off in Restore would also
                // be wrong, so it is never added to _enabled.
                if (_enabled.Contains(index) || index == handler.currentSegment)
                    continue;

                var parent = SegmentParent(handler, index);
                // Sections that are already active are skipped without being recorded, so Restore
                // will not switch them off; the loop then moves on to the next index.
                if (parent == null || parent.activeSelf)
                    continue;

                parent.SetActive(true);
                var fire = SegmentCampfire(handler, index);
                if (fire != null && !fire.activeSelf)
                    fire.SetActive(true);
                // The fire may be null, which SuppressUnder ignores.
                _hazards?.SuppressUnder(parent);
                _hazards?.SuppressUnder(fire);
                // The section can be active itself but still hidden by an inactive ancestor.
                var swallow = InactiveAncestor(parent);
                if (swallow != null)
                    RankedLog.Warning(
                        $"[Zuschauen] Abschnitt {index} ('{parent.name}') ist an, bleibt aber " +
                        $"unsichtbar: '{swallow.name}' darueber ist abgeschaltet.");

                _enabled.Add(index);
                RankedLog.Info($"[Zuschauen] Abschnitt {index} ('{parent.name}') eingeschaltet" +
                               (fire != null ? $" samt Plateau '{fire.name}'" : string.Empty) +
                               $" ({_enabled.Count} von {handler.segments.Length - 1} moeglichen).");
                // At most one section is switched on per call, which spreads the activation cost
                // over several calls.
                return;
            }
        }

        private void OpenWalls(MapHandler handler)
        {
            // Walls are opened once per suppression period; Restore clears the flag.
            if (_wallsOpened)
                return;
            _wallsOpened = true;

            foreach (var segment in handler.segments)
            {
                if (segment == null)
                    continue;
                // When two neighbouring sections share a wall, the second visit finds it already
                // inactive and skips it, so it is recorded only once.
                foreach (var wall in new[] { segment.wallNext, segment.wallPrevious })
                {
                    if (wall == null || !wall.activeSelf)
                        continue;
                    wall.SetActive(false);
                    _openedWalls.Add(wall);
                }
            }
            if (_openedWalls.Count > 0)
                RankedLog.Info($"[Zuschauen] {_openedWalls.Count} Trennwand/-waende geoeffnet - " +
                               "sie standen sonst quer durch die Aussicht.");
            // The loop in Update never switches on the current segment, so its fog is silenced
            // here, once.
            _hazards?.SuppressUnder(SegmentParent(handler, handler.currentSegment));
            _hazards?.SuppressUnder(SegmentCampfire(handler, handler.currentSegment));
        }

        // Zuerst die Abschnitte der Spieler, danach alle uebrigen. Der Nadir kommt nur dazu, wenn
        // jemand dort ist und der Aufstieg ihn ueberhaupt verlangt.
        private void CollectWanted(List<int> prioritySegments, MapHandler handler)
        {
            _wanted.Clear();

            foreach (var index in prioritySegments)
            {
                // Out-of-range indices, such as negative values from the peer flags, are dropped.
                if (index < 0 || index >= handler.segments.Length || _wanted.Contains(index))
                    continue;

                _wanted.Add(index);
            }

            var nadir = VoidSegmentIndex(handler);
            // Computed before the fill loop, so it depends only on whether a peer reported the
            // void section.
            var hasNadir = nadir >= 0 && _wanted.Contains(nadir) && NadirPossible();
            for (var index = 0; index < handler.segments.Length; index++)
            {
                if (index != nadir && !_wanted.Contains(index))
                    _wanted.Add(index);
            }

            // Example: with 5 segments, void index 4 and peers in [2, 4] while NadirPossible is
            // false, the list [2, 4, 0, 1, 3] becomes [2, 0, 1, 3].
            if (nadir >= 0 && !hasNadir)
                _wanted.Remove(nadir);
            else if (hasNadir && !_nadirAnnounced)
            {
                _nadirAnnounced = true;
                RankedLog.Info($"[Zuschauen] Jemand ist im Nadir - Abschnitt {nadir} wird mit eingeschaltet.");
            }
        }

        private static bool NadirPossible()
        {
            // Any exception while reading the flag is treated as "not required".
            try
            {
                return Ascents.shouldRequireNadir;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static int VoidSegmentIndex(MapHandler handler)
        {
            var biome = Peak.VoidBiome.instance;
            if (biome == null || biome.segment == null)
                return -1;
            for (var i = 0; i < handler.segments.Length; i++)
            {
                // ReferenceEquals compares object identity and bypasses Unity's overloaded
                // equality.
                if (ReferenceEquals(handler.segments[i], biome.segment))
                    return i;
            }
            return -1;
        }

        public void Restore()
        {
            foreach (var wall in _openedWalls)
            {
                if (wall != null)
                    wall.SetActive(true);
            }
            if (_openedWalls.Count > 0)
            {
                RankedLog.Info($"[Zuschauen] {_openedWalls.Count} Trennwand/-waende wieder geschlossen.");
                _openedWalls.Clear();
            }
            // Both flags are reset even if no wall was opened, so the next suppression starts
            // fresh.
            _wallsOpened = false;
            _nadirAnnounced = false;

            // Walls are handled before this early return, so they are always closed again.
            if (_enabled.Count == 0)
                return;

            var handler = MapHandler.Instance;
            if (handler != null && handler.segments != null)
            {
                foreach (var index in _enabled)
                {
                    // Skips a recorded section that has become the current segment in the
                    // meantime.
                    if (index == handler.currentSegment)
                        continue;
                    var parent = SegmentParent(handler, index);
                    if (parent != null)
                        parent.SetActive(false);
                    var fire = SegmentCampfire(handler, index);
                    if (fire != null)
                        fire.SetActive(false);
                }
            }

            RankedLog.Info($"[Zuschauen] {_enabled.Count} Abschnitt(e) wieder abgeschaltet.");
            _enabled.Clear();
        }

        // Liefert das abgeschaltete Elternobjekt, das einen eingeschalteten Abschnitt verschluckt.
        private static GameObject InactiveAncestor(GameObject target)
        {
            // An object that is active in the hierarchy has no hiding ancestor.
            if (target == null || target.activeInHierarchy)
                return null;
            for (Transform parent = target.transform.parent; parent != null; parent = parent.parent)
            {
                // Returns the nearest ancestor whose own activeSelf is false.
                if (!parent.gameObject.activeSelf)
                    return parent.gameObject;
            }
            return null;
        }

        private static GameObject SegmentCampfire(MapHandler handler, int index)
        {
            if (index < 0 || index >= handler.segments.Length)
                return null;
            var segment = handler.segments[index];
            if (segment == null)
                return null;
            return segment.segmentCampfire;
        }

        private static GameObject SegmentParent(MapHandler handler, int index)
        {
            if (index < 0 || index >= handler.segments.Length)
                return null;
            var segment = handler.segments[index];
            if (segment == null)
                return null;
            return segment.segmentParent;
        }
    }
}
