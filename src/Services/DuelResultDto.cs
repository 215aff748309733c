/*
 * Data holder for a duel outcome: rating before and after with the change, win flag, placement
 * counts, tier, Sub and ranked flag.
 */
namespace RankedPeak.Services
{
    public class DuelResultDto
    {
        public int OldElo { get; set; }
        public int NewElo { get; set; }
        public int Delta { get; set; }
        public bool Won { get; set; }
        public int PlacementGames { get; set; }
        public int PlacementRemaining { get; set; }
        public string Tier { get; set; }
        public int? Sub { get; set; }
        public bool Ranked { get; set; }
    }
}
