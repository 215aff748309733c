using Newtonsoft.Json;

namespace RankedPeak.Models
{
    /// <summary>
    /// Das Rang-Rating des Spielers, wie der Server es auf /ranked/rating/mine liefert.
    /// </summary>
    public class PlayerRating
    {
        [JsonProperty("elo")] public int Elo { get; set; }
        /// <summary>Rangname, z. B. "Hiker"; "UNRANKED" vor der Einstufung.</summary>
        [JsonProperty("tier")] public string Tier { get; set; }
        /// <summary>Unterstufe 1-3, sonst null.</summary>
        [JsonProperty("sub")] public int? Sub { get; set; }
        [JsonProperty("placementGames")] public int PlacementGames { get; set; }
        [JsonProperty("ranked")] public bool Ranked { get; set; }
        [JsonProperty("duelWins")] public int DuelWins { get; set; }
        [JsonProperty("duelLosses")] public int DuelLosses { get; set; }

        /// <summary>Rang in Grossbuchstaben mit roemischer Unterstufe, z. B. "HIKER II".</summary>
        [JsonIgnore]
        public string FormattedTierName
        {
            get
            {
                if (string.IsNullOrEmpty(Tier) || string.Equals(Tier, "UNRANKED", System.StringComparison.OrdinalIgnoreCase))
                    return "UNRANKED";
                string division = Sub switch { 1 => " I", 2 => " II", 3 => " III", _ => string.Empty };
                return Tier.ToUpperInvariant() + division;
            }
        }

        /// <summary>Kurzform fuer das Log: Rang und ELO, oder der Platzierungsstand.</summary>
        [JsonIgnore]
        public string FormattedHeaderSignText => Ranked && FormattedTierName != "UNRANKED"
            ? $"{FormattedTierName} {Elo} ELO"
            : $"UNRANKED ({PlacementGames}/3)";
    }
}
