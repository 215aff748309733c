using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RankedPeak.Models
{
    /// <summary>
    /// Modus eines Laufs. Die Config, die Pin- und PB-Schluessel und der Server kennen ihn beim
    /// Namen, runs.json speichert ihn ebenfalls als Namen: ein Umbenennen bricht alle drei.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GameMode
    {
        StaticDaily,
        RankedDuel,
        Speedrun,
        GhostTraining,
        LiveRace,
        Vanilla,
        CasualGamble
    }
}
