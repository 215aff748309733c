using System;
using Newtonsoft.Json;

namespace RankedPeak.Models
{
    /// <summary>
    /// Die Aufzeichnung eines Laufs (Pfad, Animation, Items, Leisten, Inventar, Aussehen), angelegt
    /// von ClimbTrackingService und in climbs.json gespeichert. Bewegungsspur und gesetzte
    /// Gegenstaende liegen in der Replay-Datei (ClimbStorageService) und kommen erst mit
    /// LoadReplay zurueck in den Datensatz.
    /// </summary>
    public class ClimbRecord
    {
        public Guid Id { get; set; }
        /// <summary>Der Lauf, zu dem die Aufzeichnung gehoert.</summary>
        public Guid RunId { get; set; }
        public DateTime CreationTime { get; set; }
        public string BiomeName { get; set; } = string.Empty;
        public string MapName { get; set; } = string.Empty;
        public float DurationInSeconds { get; set; }
        public int AscentLevel { get; set; }
        public bool WasDeathClimb { get; set; }
        public GameMode Mode { get; set; }
        public RunResult Result { get; set; }
        public int Seed { get; set; }
        public string GameVersion { get; set; } = string.Empty;
        public string MapSetHash { get; set; } = string.Empty;
        public int RouteIndex { get; set; }
        /// <summary>Base64 der komprimierten Pfadpunkte.</summary>
        public string PointData { get; set; }
        public string AnimData { get; set; }
        public string ItemData { get; set; }
        public string StateData { get; set; }
        public string InventoryData { get; set; }
        public string LookData { get; set; }
        /// <summary>True, sobald die Replay-Datei geschrieben ist.</summary>
        public bool HasReplay { get; set; }

        [JsonIgnore]
        public string MotionData { get; set; }

        [JsonIgnore]
        public string PlacedData { get; set; }
    }
}
