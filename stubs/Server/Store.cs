// Stand-in for the ranked server (store): runs, climbs, ratings and lists in memory, boards and Elo computed from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Stubs.Server;

/// <summary>
/// Keeps runs, climbs, per-season ratings, settled cup days and lists in memory and derives boards
/// and Elo from them. A run reaches a board only when Counts holds, and Best keeps each key's
/// fastest counting run, with ties broken by creation time. CupField applies Best per player to the
/// StaticDaily runs of one rotation day. Settle takes the past, unsettled cup dates oldest first,
/// computes CupDeltas from the ratings as they stand before that day, adds them and records the
/// date in Settled, so no day is applied twice. The order matters because each day's expected
/// scores use the Elo left by earlier days.
/// </summary>
public class Climb
{
    public string id, levelId, playerName, biomeName, pointData, animData, itemData, stateData, inventoryData, motionData, lookData, placedData, modVersion;
    public float duration;
    public int compressionVersion, ascentLevel;
    public bool isSuccessful;
}

public class Run
{
    public string id, playerName, mode, mapName, startTimeUtc, result, modVersion, climbId, steamId, gameVersion, biomeId, mapSetHash, routeBiomeName, modSetHash, itemBlocklistVersion;
    public int seed, deaths, ascentLevel, playerCount, levelIndex, route;
    public bool randomSeed, customRules;
    public long totalMs, realElapsedMs;
    public JsonNode splits, mods, integrityData;
    public Climb climbPayload;
    [JsonIgnore] public DateTime CreatedAt;

    /// <summary>Auf die Boards kommt nur ein geschaffter Lauf ohne Tod und ohne eigene Regeln.</summary>
    [JsonIgnore] public bool Counts => result is "Finished" or "Completed" or "Victory" && totalMs > 0 && deaths == 0 && !customRules;
    [JsonIgnore] public string Player => string.IsNullOrEmpty(steamId) ? playerName : steamId;
}

public class Rating
{
    public string SteamId, PlayerName;
    public int Elo = 1000, Games, DuelWins, DuelLosses;
    public bool Ranked => Games >= Store.PlacementGames;
}

public class Store
{
    public const int PlacementGames = 3;
    public readonly object Lock = new();
    public readonly Dictionary<string, Run> Runs = new();
    public readonly Dictionary<string, Climb> Climbs = new();
    /// <summary>Saison -> Spieler -> Wertung.</summary>
    public readonly Dictionary<string, Dictionary<string, Rating>> Ratings = new();
    /// <summary>Abgerechnete Cup-Tage: Datum -> Spieler -> (Delta, ELO danach).</summary>
    public readonly Dictionary<string, Dictionary<string, (int delta, int after)>> Settled = new();
    public readonly Dictionary<string, object> DuelResults = new();
    public readonly Dictionary<string, JsonNode> Catalogs = new();
    public readonly Dictionary<string, Race> Races = new();
    public List<string> Allowlist = new();
    public List<(string name, string note)> Blocklist = new();
    public string NewestVersion;

    public string BlocklistVersion => Hex(string.Join("\n", Blocklist.Select(b => b.name.ToLowerInvariant()).OrderBy(n => n, StringComparer.Ordinal)), 8);

    // ----- Zeit: der Tag wechselt um 17:00 UTC, die Saison am 1. um 17:00 UTC -----

    public static string RotationDate(DateTime utc) => utc.AddHours(-17).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string SeasonOf(string date)
    {
        var d = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return "S" + (Math.Max(0, (d.Year - 2026) * 12 + d.Month - 8) + 1);
    }

    public static int SeasonNumber(string season) => int.TryParse(season.TrimStart('S'), out int n) ? n : 0;

    public static int DailySeed(string date)
    {
        uint h = 2166136261;
        foreach (char c in date) h = (h ^ c) * 16777619;
        int seed = (int)(h & 0x7fffffff);
        return seed == 0 ? 1 : seed;
    }

    public static string Hex(string text, int bytes) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, bytes).ToLowerInvariant();

    // ----- Tiers -----

    private static readonly string[] Tiers = { "Scout", "Hiker", "Climber", "Alpinist", "Sherpa", "Peak Legend" };

    /// <summary>Baender zu 400 Punkten ab 800 (Scout darunter, Peak Legend ab 2400), je drei Unterstufen.</summary>
    public static (string tier, int sub) TierOf(int elo)
    {
        int band = Math.Clamp((elo - 400) / 400, 0, Tiers.Length - 1);
        return (Tiers[band], Math.Clamp((elo - 400 - band * 400) * 3 / 400, 0, 2) + 1);
    }

    public static object RatingJson(Rating r)
    {
        var (tier, sub) = TierOf(r.Elo);
        return new
        {
            steamId = r.SteamId, playerName = r.PlayerName, elo = r.Elo, tier, sub, ranked = r.Ranked,
            placementGames = Math.Min(r.Games, PlacementGames), placementRemaining = Math.Max(0, PlacementGames - r.Games),
            duelWins = r.DuelWins, duelLosses = r.DuelLosses,
        };
    }

    public Rating RatingOf(string season, string player, string name = null)
    {
        if (!Ratings.TryGetValue(season, out var table)) Ratings[season] = table = new();
        if (!table.TryGetValue(player, out var r)) table[player] = r = new Rating { SteamId = player, PlayerName = name ?? player };
        if (!string.IsNullOrEmpty(name)) r.PlayerName = name;
        return r;
    }

    public int EloOf(string season, string player)
        => Ratings.TryGetValue(season, out var t) && player != null && t.TryGetValue(player, out var r) ? r.Elo : 1000;

    public static double Expected(int elo, int other) => 1.0 / (1.0 + Math.Pow(10, (other - elo) / 400.0));

    // ----- Boards -----

    /// <summary>Bester Lauf je Schluessel (Spieler, ggf. mit Karte), nach Zeit sortiert.</summary>
    public static List<Run> Best(IEnumerable<Run> runs, Func<Run, string> key)
        => runs.Where(r => r.Counts).GroupBy(key)
            .Select(g => g.OrderBy(r => r.totalMs).ThenBy(r => r.CreatedAt).First())
            .OrderBy(r => r.totalMs).ThenBy(r => r.CreatedAt).ToList();

    public static List<T> Page<T>(List<T> list, int? limit, int? offset)
        => list.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 50, 0, 500)).ToList();

    public bool HasGhost(Run r) => r.climbId != null && Climbs.ContainsKey(r.climbId);

    public List<Run> CupField(string date)
        => Best(Runs.Values.Where(r => r.mode == "StaticDaily" && RotationDate(r.CreatedAt) == date), r => r.Player);

    public List<string> CupDates()
        => Runs.Values.Where(r => r.mode == "StaticDaily" && r.Counts).Select(r => RotationDate(r.CreatedAt))
            .Distinct().OrderByDescending(d => d, StringComparer.Ordinal).ToList();

    /// <summary>
    /// ELO-Schritt eines Cup-Tages: jeder gegen jeden (schneller = Sieg), K = 64, gemittelt ueber
    /// die Gegner. Allein am Tag gibt es nichts.
    /// </summary>
    public int[] CupDeltas(List<Run> field, string season)
    {
        var elo = field.Select(r => EloOf(season, r.Player)).ToArray();
        var deltas = new int[field.Count];
        for (int i = 0; i < field.Count && field.Count > 1; i++)
        {
            double sum = 0;
            for (int j = 0; j < field.Count; j++)
            {
                if (j == i) continue;
                double score = field[i].totalMs < field[j].totalMs ? 1 : field[i].totalMs > field[j].totalMs ? 0 : 0.5;
                sum += score - Expected(elo[i], elo[j]);
            }
            deltas[i] = (int)Math.Round(64 * sum / (field.Count - 1));
        }
        return deltas;
    }

    /// <summary>Rechnet jeden vergangenen, noch offenen Cup-Tag in die Saisonwertung ein.</summary>
    public void Settle()
    {
        string today = RotationDate(RankedServer.Now());
        foreach (string date in CupDates().Where(d => string.CompareOrdinal(d, today) < 0 && !Settled.ContainsKey(d)).OrderBy(d => d, StringComparer.Ordinal))
        {
            var field = CupField(date);
            string season = SeasonOf(date);
            var deltas = CupDeltas(field, season);
            var done = new Dictionary<string, (int, int)>();
            for (int i = 0; i < field.Count; i++)
            {
                var rating = RatingOf(season, field[i].Player, field[i].playerName);
                rating.Elo += deltas[i];
                rating.Games++;
                done[field[i].Player] = (deltas[i], rating.Elo);
            }
            Settled[date] = done;
        }
    }

    /// <summary>Cup-Teilnahmen und Medaillen je Spieler in einer Saison.</summary>
    public Dictionary<string, int[]> Cups(string season)
    {
        var cups = new Dictionary<string, int[]>();
        foreach (string date in CupDates().Where(d => SeasonOf(d) == season))
        {
            var field = CupField(date);
            for (int i = 0; i < field.Count; i++)
            {
                if (!cups.TryGetValue(field[i].Player, out var c)) cups[field[i].Player] = c = new int[4];
                c[0]++;
                if (i < 3) c[i + 1]++;
            }
        }
        return cups;
    }

    public List<Rating> RankedList(string season)
        => Ratings.TryGetValue(season, out var t)
            ? t.Values.Where(r => r.Ranked).OrderByDescending(r => r.Elo).ThenByDescending(r => r.DuelWins).ThenBy(r => r.PlayerName, StringComparer.Ordinal).ToList()
            : new List<Rating>();

    /// <summary>Versionen numerisch vergleichen ("1.10.0" > "1.9.2"), Zusaetze nach '-' zaehlen nicht.</summary>
    public static int CompareVersions(string a, string b)
    {
        int[] Parts(string v) => (v ?? "").Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        var x = Parts(a); var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }
}
