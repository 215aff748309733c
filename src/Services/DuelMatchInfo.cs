/*
 * Data holder for a duel: the opposing ghost run with its player, rating, tier and total time,
 * plus the map, seed, level slot and map set to play.
 */
namespace RankedPeak.Services
{
    public class DuelMatchInfo
    {
        public string DuelId { get; set; }
        public string GhostRunId { get; set; }
        public string GhostPlayerName { get; set; }
        public int GhostElo { get; set; }
        public string GhostTier { get; set; }
        public long GhostTotalMs { get; set; }
        public string MapName { get; set; }
        public int Seed { get; set; }
        public int LevelIndex { get; set; }
        public string MapSetHash { get; set; }
        public string Fallback { get; set; }
    }
}
