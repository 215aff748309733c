/*
 * Builds the reference a run's splits are compared against, for one mode, map and route. With
 * manual comparison on, a pinned run is used when one exists; otherwise the best run for the route
 * is used. Its splits, total time and start time are copied once at construction. Best segment
 * times are loaded by segment index. The lookups return null for an index out of range or without
 * data, and the sum of best is null unless every reference index has a best segment.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Models;
using RankedPeak.Services;

namespace RankedPeak.Timer
{
    /// <summary>
    /// Vergleichslauf fuer die Splits: angehefteter Lauf oder die Bestzeit der Strecke,
    /// dazu die besten Einzelsegmente.
    /// </summary>
    public class SplitComparison
    {
        private readonly Dictionary<int, long> _bestSegments;
        private readonly List<SplitRecord> _reference = new List<SplitRecord>();

        public SplitComparison(RunStorageService storage, GameMode mode, string mapName, int routeIndex = 0)
        {
            // Without storage, both lookups give null and there is no reference.
            RunRecord pinned = Plugin.ComparisonManual.Value
                ? storage?.GetPinnedComparison(mode, mapName, routeIndex)
                : null;
            RunRecord reference = pinned ?? storage?.GetBestRunForRoute(mode, mapName, routeIndex);

            IsPinned = pinned != null;
            // Without a reference, ReferenceTotalMs stays 0 and ReferenceStartedUtc stays at its
            // default value.
            if (reference != null)
            {
                _reference.AddRange(reference.Splits);
                ReferenceTotalMs = reference.TotalMs;
                ReferenceStartedUtc = reference.StartTimeUtc;
            }

            // Falls back to an empty map when storage is null or returns null.
            _bestSegments = storage?.GetBestSegmentTimes(mode, mapName, routeIndex) ?? new Dictionary<int, long>();
        }

        public bool IsPinned { get; }

        public DateTime ReferenceStartedUtc { get; }

        public long ReferenceTotalMs { get; }

        /// <summary>
        /// A reference run that has no splits counts as no reference.
        /// </summary>
        public bool HasReference => _reference.Count > 0;

        public long? GetReferenceElapsedMs(int index)
        {
            if (index < 0 || index >= _reference.Count)
            {
                return null;
            }
            return _reference[index].ElapsedMs;
        }

        public long? GetBestSegmentMs(int index)
        {
            long best;
            if (!_bestSegments.TryGetValue(index, out best))
            {
                return null;
            }
            return best;
        }

        public long? GetSumOfBest()
        {
            if (_reference.Count == 0)
            {
                return null;
            }

            long sum = 0L;
            // Only indices below the reference split count are summed. For example, three splits
            // with bests 4000, 3000 and 5000 give 12000, and a missing best for index 2 gives
            // null.
            for (int i = 0; i < _reference.Count; i++)
            {
                long best;
                if (!_bestSegments.TryGetValue(i, out best))
                {
                    return null;
                }
                sum += best;
            }
            return sum;
        }
    }
}
