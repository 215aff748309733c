using System.Collections.Generic;

namespace RankedPeak.Live
{
    /// <summary>
    /// Zwischenzeiten je Spieler für dieses Rennen: Eintrag n ist die Zeit,
    /// zu der Abschnitt n+1 erreicht war.
    /// </summary>
    public static class LiveSplitTrack
    {
        /// <summary>
        /// Per SteamID, entry n is the time segment n+1 was reached. A list only grows, so the
        /// first time seen for a segment is kept.
        /// </summary>
        private static readonly Dictionary<string, List<long>> _splits = new Dictionary<string, List<long>>();

        /// <summary>
        /// Hält fest, dass jemand den Abschnitt Nummer <paramref name="segmentsLit"/>
        /// in der Zeit <paramref name="timeMs"/> abgeschlossen hat. Fehlende frühere
        /// Abschnitte bekommen dieselbe Zeit.
        /// </summary>
        public static void Observe(string steamId, int segmentsLit, long timeMs)
        {
            // Zero or negative segments or times are ignored and leave the list unchanged.
            if (string.IsNullOrEmpty(steamId) || segmentsLit <= 0 || timeMs <= 0L) return;
            if (!_splits.TryGetValue(steamId, out var list))
            {
                list = new List<long>();
                _splits[steamId] = list;
            }
            while (list.Count < segmentsLit) list.Add(timeMs);
        }

        public static IReadOnlyList<long> For(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && _splits.TryGetValue(steamId, out var list)
                ? list : System.Array.Empty<long>();
        }

        /// <summary>
        /// The segment number counts from 1. Returns null when no racer has reached it.
        /// </summary>
        public static long? BestFor(int segment)
        {
            long? best = null;
            foreach (var times in _splits.Values)
                if (times.Count >= segment)
                {
                    long t = times[segment - 1];
                    if (best == null || t < best.Value) best = t;
                }
            return best;
        }

        /// <summary>Alle Zwischenzeiten verwerfen.</summary>
        public static void Clear() => _splits.Clear();
    }
}
