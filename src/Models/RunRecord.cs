using System;
using System.Collections.Generic;
using RankedPeak.Tracking;

namespace RankedPeak.Models
{
    /// <summary>
    /// Ein beendeter Lauf, angelegt von RaceTimer.EndRun und in runs.json gespeichert.
    /// </summary>
    public class RunRecord
    {
        public Guid Id { get; set; }
        public GameMode Mode { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public string MapName { get; set; } = string.Empty;
        public List<SplitRecord> Splits { get; set; } = new List<SplitRecord>();
        /// <summary>Spielzeit (Time.time) in ms; das Ergebnis.</summary>
        public long TotalMs { get; set; }
        /// <summary>Wanduhr-Zeit in ms, neben dem Ergebnis mitgefuehrt.</summary>
        public long RealElapsedMs { get; set; }
        public RunResult Result { get; set; }
        public int AscentLevel { get; set; }
        public int PlayerCount { get; set; } = 1;
        public int Seed { get; set; }
        public bool RandomSeed { get; set; }
        public bool CustomRules { get; set; }
        public int Deaths { get; set; }
        public string GameVersion { get; set; } = string.Empty;
        public int LevelIndex { get; set; }
        public string BiomeId { get; set; } = string.Empty;
        public string MapSetHash { get; set; } = string.Empty;
        /// <summary>0 = das ganze Spiel, sonst eine Mini-Strecke.</summary>
        public int RouteIndex { get; set; }
        public string RouteBiomeName { get; set; } = string.Empty;
        /// <summary>Null, wenn das Versiegeln fehlschlug.</summary>
        public IntegrityReport Integrity { get; set; }
    }
}
