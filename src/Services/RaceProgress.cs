/*
 * Computes the local player's climb progress as a value from 0 to 1 using the game's progress
 * points, and keeps its state in static fields shared across calls. SetRoute decides whether
 * progress spans the whole mountain or a single segment. Reset clears the baseline and the
 * once-only log flags, so the next Current call takes a fresh starting point. Current rebases the
 * raw value so that first reading becomes zero. RawProgress interpolates by distance between the
 * highest reached point and the next one. When the ascent requires the nadir and the player is in
 * the void, it adds one more leg toward the NADIR point. Failures return -1, which ReportProgress
 * treats as no sample.
 */
using RankedPeak.Models;
using UnityEngine;
using Zorro.Core;

namespace RankedPeak.Services
{
    public static class RaceProgress
    {
        /// <summary>
        /// Raw value at the first Current call after Reset. Later readings are rescaled from here
        /// up to 1.
        /// </summary>
        private static float _baseline;

        private static bool _hasBaseline;

        private static bool _singleSegment;

        private static bool _pointsLogged;

        private static bool _nadirWarned;

        /// <summary>
        /// Where the void was first detected. It anchors the nadir leg's length until Reset clears
        /// it.
        /// </summary>
        private static Vector3? _voidEntry;



        public static void SetRoute(int routeIndex)
        {
            // Route 0, or any negative index, measures the whole mountain. Any positive index
            // measures only the current leg.
            _singleSegment = routeIndex > 0;
            RankedLog.Info("[RaceProgress] Bezugsgroesse: " + (_singleSegment ? "einzelner Abschnitt" : "ganzer Berg") + ".");
        }



        public static void Reset()
        {
            _baseline = 0f;
            _hasBaseline = false;
            _voidEntry = null;
            _pointsLogged = false;
            _nadirWarned = false;
        }



        /// <summary>
        /// Returns true only for a non-spectator in a running race whose highest reached point is
        /// titled GLOOM. The biome check is used only when there are no progress points. Any
        /// exception gives false.
        /// </summary>
        public static bool OwnDisplayHidden()
        {
            try
            {
                RaceService rs = RaceService.Instance;
                if (rs == null || !rs.InRace || rs.IsSpectator)
                {
                    return false;
                }
                MountainProgressHandler mph = Singleton<MountainProgressHandler>.Instance;
                MountainProgressHandler.ProgressPoint[] points = ((mph != null) ? mph.progressPoints : null);
                if (points != null && points.Length != 0)
                {
                    int reached = mph.maxProgressPointReached;
                    // A reached index of -1, or one past the array, counts as not hidden.
                    return reached >= 0 && reached < points.Length
                        && string.Equals(points[reached]?.title, "GLOOM", System.StringComparison.OrdinalIgnoreCase);
                }
                MapHandler mapHandler = Singleton<MapHandler>.Instance;
                return mapHandler != null && mapHandler.GetCurrentBiome() == Biome.BiomeType.Shadow;
            }
            catch (System.Exception)
            {
            }
            return false;
        }



        public static float Current()
        {
            float raw = RawProgress();
            if (raw < 0f)
            {
                return -1f;
            }
            // The baseline is taken lazily here, so a Reset at the start makes the player's
            // position at that moment the zero point.
            if (!_hasBaseline)
            {
                _baseline = raw;
                _hasBaseline = true;
                RankedLog.Info($"[RaceProgress] Nullpunkt gesetzt (roh {raw:0.000}).");
            }
            float span = 1f - _baseline;
            // With baseline 0.2 and raw 0.6, span is 0.8 and the result is 0.4/0.8 = 0.5. Raw
            // below the baseline clamps to 0. If the baseline is within 0.001 of 1, raw is
            // returned clamped instead.
            return Mathf.Clamp01(span > 0.001f ? ((raw - _baseline) / span) : raw);
        }



        private static float RawProgress()
        {
            try
            {
                Character character = Character.localCharacter;
                if (character == null)
                {
                    return -1f;
                }
                MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
                MountainProgressHandler.ProgressPoint[] points = ((handler != null) ? handler.progressPoints : null);
                if (points == null || points.Length < 2)
                {
                    return -1f;
                }
                LogPointsOnce(points);
                Vector3 position = character.Center;
                int n = points.Length - 1;
                // Trailing NADIR points are dropped so the summit is the last regular point. For
                // example, five points with the last titled NADIR give n = 3.
                while (n > 0 && IsNadirPoint(points[n]))
                {
                    n--;
                }
                // The Max keeps at least one leg, so the divisions below never use zero.
                int summit = Mathf.Max(1, n);
                bool withNadir = NadirRequired();
                // The nadir adds one extra leg. With summit 3, range becomes 4, and being halfway
                // to the nadir in the void gives (3 + 0.5) / 4 = 0.875.
                int range = summit + (withNadir ? 1 : 0);
                if (withNadir && InVoid())
                {
                    return (summit + NadirProgress(position, points)) / range;
                }
                // Clamped to the summit, so reaching it yields summit/range. That is 1 without the
                // nadir and 0.75 with summit 3 when the nadir is still pending.
                int reachedPoint = Mathf.Clamp(handler.maxProgressPointReached, 0, summit);
                if (reachedPoint >= summit)
                {
                    return (float)summit / range;
                }
                Transform from = points[reachedPoint]?.transform;
                Transform to = points[reachedPoint + 1]?.transform;
                if (from == null || to == null)
                {
                    // If either endpoint transform is missing, the player is credited only with
                    // whole legs completed, and single-segment mode reports 0.
                    return _singleSegment ? 0f : ((float)reachedPoint / range);
                }
                float length = Vector3.Distance(from.position, to.position);
                // Leg 100 long and 25 from the next point gives 0.75. Standing farther away than
                // the leg length clamps to 0, and legs under 0.5 give 0 instead of dividing by a
                // near-zero length.
                float fraction = ((length < 0.5f) ? 0f : Mathf.Clamp01(1f - (Vector3.Distance(position, to.position) / length)));
                // In whole-mountain mode, reached point 1 plus 0.75 over range 3 gives about
                // 0.583.
                return _singleSegment ? fraction : Mathf.Clamp01((reachedPoint + fraction) / range);
            }
            catch (System.Exception ex)
            {
                RankedLog.Warning("[RaceProgress] Nicht ermittelbar: " + ex.Message);
            }
            return -1f;
        }



        /// <summary>
        /// Measures from the recorded void entry to the first NADIR point that has a transform. If
        /// no such point exists, it returns 0, so progress holds at the summit.
        /// </summary>
        private static float NadirProgress(Vector3 position, MountainProgressHandler.ProgressPoint[] points)
        {
            if (!_voidEntry.HasValue)
            {
                _voidEntry = position;
                RankedLog.Info($"[RaceProgress] Nadir betreten bei y={position.y:0}, z={position.z:0}.");
            }
            Transform nadir = null;
            foreach (MountainProgressHandler.ProgressPoint point in points)
            {
                if (IsNadirPoint(point) && point.transform != null)
                {
                    nadir = point.transform;
                    break;
                }
            }
            if (nadir == null)
            {
                // Warns only once per Reset, since this runs on every sample.
                if (!_nadirWarned)
                {
                    _nadirWarned = true;
                    RankedLog.Warning("[RaceProgress] Kein Etappenpunkt NADIR - der Fortschritt bleibt am Gipfel stehen.");
                }
                return 0f;
            }
            float length = Vector3.Distance(_voidEntry.Value, nadir.position);
            return (length < 0.5f) ? 0f : Mathf.Clamp01(1f - (Vector3.Distance(position, nadir.position) / length));
        }



        private static bool IsNadirPoint(MountainProgressHandler.ProgressPoint point)
            => point != null && string.Equals(point.title, "NADIR", System.StringComparison.OrdinalIgnoreCase);



        /// <summary>
        /// Any exception reading the ascent setting counts as no nadir required.
        /// </summary>
        private static bool NadirRequired()
        {
            try
            {
                return Ascents.shouldRequireNadir;
            }
            catch (System.Exception)
            {
            }
            return false;
        }



        /// <summary>
        /// Any exception counts as not being in the void, so the regular point interpolation is
        /// used.
        /// </summary>
        private static bool InVoid()
        {
            try
            {
                MapHandler handler = Singleton<MapHandler>.Instance;
                return handler != null && handler.GetCurrentSegment() == Segment.The_Void;
            }
            catch (System.Exception)
            {
            }
            return false;
        }



        /// <summary>
        /// Logs the point list once per Reset cycle; errors while formatting it are ignored.
        /// </summary>
        private static void LogPointsOnce(MountainProgressHandler.ProgressPoint[] points)
        {
            if (_pointsLogged)
            {
                return;
            }
            _pointsLogged = true;
            try
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < points.Length; i++)
                {
                    MountainProgressHandler.ProgressPoint point = points[i];
                    Vector3 at = ((point?.transform != null) ? point.transform.position : Vector3.zero);
                    builder.Append((i == 0) ? string.Empty : ", ")
                        .Append(point?.title ?? "?")
                        .Append($"(x={at.x:0} y={at.y:0} z={at.z:0})");
                }
                RankedLog.Info($"[RaceProgress] {points.Length} Etappenpunkte: {builder}");
            }
            catch (System.Exception)
            {
            }
        }
    }
}
