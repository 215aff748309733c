// Stand-in for the ranked server (see ../shared/SERVER.md): in memory, nothing fixed.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Stubs.Server;

RankedServer.Build(args).Run();

namespace Stubs.Server
{
    public static class RankedServer
    {
        /// <summary>Die Uhr des Servers; Tests duerfen sie ersetzen.</summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;
        public static long NowMs => new DateTimeOffset(Now()).ToUnixTimeMilliseconds();
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };

        /// <summary>
        /// Baut den Server. Optionen: --urls, --newest VERSION (Update-Hinweis), --allowlist guid,guid,
        /// --blocklist name[=note],name. Der Store liegt in app.Services.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.IncludeFields = true);
            var store = new Store
            {
                NewestVersion = builder.Configuration["newest"],
                Allowlist = Split(builder.Configuration["allowlist"]).ToList(),
                Blocklist = Split(builder.Configuration["blocklist"]).Select(e => (e.Split('=')[0], e.Contains('=') ? e[(e.IndexOf('=') + 1)..] : null)).ToList(),
            };
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            app.UseWebSockets();
            MapSeedsAndLists(app);
            MapRuns(app);
            MapBoards(app);
            MapDuels(app);
            Races.Map(app);
            Live.Map(app);
            // Uhrzeit-getriebene Rennwechsel (Countdown -> running, Auto-Ende) laufen ohne Anfrage weiter.
            app.Lifetime.ApplicationStarted.Register(() => Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
                try { while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping)) Races.Tick(store); }
                catch (OperationCanceledException) { }
            }));
            return app;
        }

        private static string[] Split(string list)
            => (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        private static IResult Error(int status, string message) => Results.Json(new { error = message, message }, Json, statusCode: status);

        private static void MapSeedsAndLists(WebApplication app)
        {
            app.MapGet("/ranked/daily", () =>
            {
                DateTime now = Now();
                string date = Store.RotationDate(now);
                var rotation = DateTime.SpecifyKind(DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).AddHours(17), DateTimeKind.Utc);
                var month = new DateTime(now.Year, now.Month, 1, 17, 0, 0, DateTimeKind.Utc);
                if (month <= now) month = month.AddMonths(1);
                return Results.Json(new
                {
                    date, seed = Store.DailySeed(date), secondsUntilRotation = (int)(rotation - now).TotalSeconds,
                    season = Store.SeasonOf(date), secondsUntilSeasonReset = (int)(month - now).TotalSeconds,
                }, Json);
            });
            app.MapGet("/ranked/mods/allowlist", (Store s) => { lock (s.Lock) return Results.Json(new { mods = s.Allowlist.Select(g => new { guid = g }) }, Json); });
            app.MapGet("/ranked/items/blocklist", (Store s) =>
            {
                lock (s.Lock) return Results.Json(new { items = s.Blocklist.Select(b => new { b.name, b.note }), version = s.BlocklistVersion }, Json);
            });
            app.MapPost("/ranked/items/catalog", (JsonObject body, Store s) =>
            {
                string reporter = (string)body["reporter"];
                if (string.IsNullOrEmpty(reporter) || body["items"] is not JsonArray items) return Error(400, "reporter and items required");
                lock (s.Lock) s.Catalogs[reporter] = items;
                return Results.Json(new { reporter, stored = items.Count }, Json);
            });
            app.MapGet("/ranked/updates/check/{version}", (string version, Store s) =>
            {
                bool newer = !string.IsNullOrEmpty(s.NewestVersion) && Store.CompareVersions(version, s.NewestVersion) < 0;
                return Results.Json(new
                {
                    hasUpdate = newer,
                    message = newer ? $"RankedPeak {s.NewestVersion} is out (you have {version})." : null,
                    type = newer ? "update" : null,
                }, Json);
            });
        }

        private static void MapRuns(WebApplication app)
        {
            app.MapPost("/api/climbs", (Climb climb, Store s) =>
            {
                if (string.IsNullOrEmpty(climb?.id) || string.IsNullOrEmpty(climb.pointData)) return Error(400, "id and pointData required");
                lock (s.Lock) s.Climbs[climb.id] = climb;
                return Results.Json(new { climb.id }, Json, statusCode: 201);
            });
            app.MapPost("/ranked/runs", (Run run, Store s) =>
            {
                if (string.IsNullOrEmpty(run?.id) || string.IsNullOrEmpty(run.mode) || run.totalMs < 0) return Error(400, "id, mode and totalMs required");
                lock (s.Lock)
                {
                    if (s.Runs.ContainsKey(run.id)) return Results.Json(new { status = "duplicate", runId = run.id }, Json);
                    if (!string.IsNullOrEmpty(run.climbPayload?.id) && !string.IsNullOrEmpty(run.climbPayload.pointData))
                    {
                        s.Climbs[run.climbPayload.id] = run.climbPayload;
                        run.climbId = run.climbPayload.id;
                    }
                    run.climbPayload = null;
                    run.CreatedAt = Now();
                    // Neue Bestzeit des Spielers auf derselben Karte, im selben Modus und auf derselben Route.
                    bool pb = run.Counts && !s.Runs.Values.Any(r => r.Counts && r.Player == run.Player && r.mode == run.mode
                        && r.mapName == run.mapName && r.route == run.route && r.totalMs <= run.totalMs);
                    s.Runs[run.id] = run;
                    return Results.Json(new { status = pb ? "personal_best" : "ok", runId = run.id }, Json);
                }
            });
            app.MapGet("/ranked/ghosts/{runId}", (string runId, Store s) =>
            {
                lock (s.Lock)
                {
                    s.Runs.TryGetValue(runId, out var run);
                    string climbId = run != null ? run.climbId : runId;
                    if (climbId == null || !s.Climbs.TryGetValue(climbId, out var c)) return Error(404, "no ghost for " + runId);
                    return Results.Json(new
                    {
                        runId, c.pointData, c.animData, c.itemData, c.stateData, c.inventoryData, c.motionData, c.lookData, c.placedData,
                        splits = run?.splits, playerName = run?.playerName ?? c.playerName, totalMs = run?.totalMs,
                    }, Json);
                }
            });
        }

        private static object BoardEntry(Store s, Run r, int rank) => new
        {
            rank, runId = r.id, r.steamId, r.playerName, r.totalMs, r.seed, createdAt = r.CreatedAt.ToString("o"), r.mapName, r.gameVersion,
            r.biomeId, r.mapSetHash, hasGhost = s.HasGhost(r), r.levelIndex, r.route, r.mode, r.randomSeed, r.routeBiomeName,
        };

        private static void MapBoards(WebApplication app)
        {
            app.MapGet("/ranked/leaderboards", (string? mode, int? playerCount, string? period, int? limit, int? offset, Store s) =>
            {
                lock (s.Lock)
                {
                    string today = Store.RotationDate(Now());
                    var best = Store.Best(s.Runs.Values.Where(r => (mode == null || r.mode == mode) && (playerCount == null || r.playerCount == playerCount)
                        && (period != "daily" || Store.RotationDate(r.CreatedAt) == today)), r => r.Player);
                    int start = Math.Max(0, offset ?? 0);
                    return Results.Json(new { total = best.Count, entries = Store.Page(best, limit, offset).Select((r, i) => BoardEntry(s, r, start + i + 1)) }, Json);
                }
            });
            app.MapGet("/ranked/speedrun", (int? limit, int? offset, string? gameVersion, string? routeBiome, int? route, Store s) =>
            {
                lock (s.Lock)
                {
                    var inVersion = s.Runs.Values.Where(r => r.Counts && (gameVersion == null || r.gameVersion == gameVersion)).ToList();
                    var best = Store.Best(inVersion.Where(r => routeBiome != null
                        ? r.route > 0 && string.Equals(r.routeBiomeName, routeBiome, StringComparison.OrdinalIgnoreCase)
                        : route == null || (route <= 0 ? r.route <= 0 : r.route == route)), r => r.Player + "|" + r.mapName);
                    var routes = inVersion.Where(r => r.route > 0 && !string.IsNullOrEmpty(r.routeBiomeName)).Select(r => r.routeBiomeName)
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(b => b, StringComparer.Ordinal).Select(b => new { biomeName = b });
                    int start = Math.Max(0, offset ?? 0);
                    return Results.Json(new { total = best.Count, entries = Store.Page(best, limit, offset).Select((r, i) => BoardEntry(s, r, start + i + 1)), routes }, Json);
                }
            });
            app.MapGet("/ranked/daily/dates", (int? limit, Store s) =>
            {
                lock (s.Lock) return Results.Json(new { dates = Store.Page(s.CupDates(), limit, 0).Select(d => new { date = d }) }, Json);
            });
            app.MapGet("/ranked/daily/results", (string? date, Store s) =>
            {
                lock (s.Lock)
                {
                    s.Settle();
                    date ??= Store.RotationDate(Now());
                    var field = s.CupField(date);
                    s.Settled.TryGetValue(date, out var settled);
                    // Ein laufender Tag zeigt das vorlaeufige Delta, erst der abgerechnete auch die ELO danach.
                    var provisional = s.CupDeltas(field, Store.SeasonOf(date));
                    return Results.Json(new
                    {
                        date,
                        entries = field.Select((r, i) =>
                        {
                            (int delta, int after) done = default;
                            bool isSettled = settled != null && settled.TryGetValue(r.Player, out done);
                            return new
                            {
                                rank = i + 1, r.playerName, r.steamId, r.totalMs, runId = r.id,
                                eloDelta = isSettled ? done.delta : provisional[i], eloAfter = isSettled ? done.after : (int?)null,
                            };
                        }),
                    }, Json);
                }
            });
            app.MapGet("/ranked/rating/mine", (string? steamId, Store s) =>
            {
                lock (s.Lock)
                {
                    s.Settle();
                    string season = Store.SeasonOf(Store.RotationDate(Now()));
                    if (string.IsNullOrEmpty(steamId) || !s.Ratings.TryGetValue(season, out var t) || !t.TryGetValue(steamId, out var r))
                        return Error(404, "no rating yet");
                    return Results.Json(Store.RatingJson(r), Json);
                }
            });
            app.MapGet("/ranked/ratings", (int? limit, int? offset, Store s) =>
            {
                lock (s.Lock)
                {
                    s.Settle();
                    var list = s.RankedList(Store.SeasonOf(Store.RotationDate(Now())));
                    int start = Math.Max(0, offset ?? 0);
                    return Results.Json(new
                    {
                        total = list.Count,
                        entries = Store.Page(list, limit, offset).Select((r, i) =>
                        {
                            var (tier, sub) = Store.TierOf(r.Elo);
                            return new { rank = start + i + 1, r.PlayerName, r.SteamId, r.Elo, tier, sub, r.DuelWins, r.DuelLosses };
                        }),
                    }, Json);
                }
            });
            app.MapGet("/ranked/seasons", (Store s) =>
            {
                lock (s.Lock)
                {
                    s.Settle();
                    string current = Store.SeasonOf(Store.RotationDate(Now()));
                    var seasons = s.Ratings.Keys.Concat(s.CupDates().Select(Store.SeasonOf)).Append(current).Distinct()
                        .OrderByDescending(Store.SeasonNumber).Select(x => new { season = x, is_active = x == current ? 1 : 0 });
                    return Results.Json(new { seasons }, Json);
                }
            });
            app.MapGet("/ranked/halloffame", (int? limit, string? season, Store s) =>
            {
                lock (s.Lock)
                {
                    s.Settle();
                    season ??= Store.SeasonOf(Store.RotationDate(Now()));
                    var cups = s.Cups(season);
                    return Results.Json(new
                    {
                        season,
                        entries = Store.Page(s.RankedList(season), limit, 0).Select((r, i) =>
                        {
                            var c = cups.TryGetValue(r.SteamId, out var x) ? x : new int[4];
                            return new
                            {
                                rank = i + 1, r.PlayerName, r.SteamId, r.Elo, tier = Store.TierOf(r.Elo).tier, r.DuelWins, r.DuelLosses,
                                cups = c[0], cupGold = c[1], cupSilver = c[2], cupBronze = c[3],
                            };
                        }),
                    }, Json);
                }
            });
        }

        private static void MapDuels(WebApplication app)
        {
            app.MapGet("/ranked/duel/match", (string? steamId, string? mapSetHash, string? gameVersion, Store s) =>
            {
                if (string.IsNullOrEmpty(steamId)) return Error(400, "steamId required");
                lock (s.Lock)
                {
                    s.Settle();
                    string season = Store.SeasonOf(Store.RotationDate(Now()));
                    int mine = s.EloOf(season, steamId);
                    var pool = s.Runs.Values.Where(r => r.Counts && s.HasGhost(r) && r.Player != steamId).ToList();
                    var strict = pool.Where(r => (mapSetHash == null || string.Equals(r.mapSetHash, mapSetHash, StringComparison.OrdinalIgnoreCase))
                        && (gameVersion == null || r.gameVersion == gameVersion)).ToList();
                    // Gegner mit der naechsten ELO; ohne passenden Kartensatz einer aus dem ganzen Bestand.
                    var ghost = (strict.Count > 0 ? strict : pool)
                        .OrderBy(r => Math.Abs(s.EloOf(season, r.Player) - mine)).ThenByDescending(r => r.CreatedAt).FirstOrDefault();
                    if (ghost == null) return Error(404, "no opponent with a ghost yet");
                    return Results.Json(new
                    {
                        ghostRunId = ghost.id, ghostPlayerName = ghost.playerName, ghostElo = s.EloOf(season, ghost.Player),
                        ghostTotalMs = ghost.totalMs, ghost.mapName, ghost.seed, ghost.levelIndex, ghost.mapSetHash,
                        fallback = strict.Count > 0 ? "none" : "any",
                    }, Json);
                }
            });
            app.MapPost("/ranked/duel/result", (JsonObject body, Store s) =>
            {
                string steamId = (string)body["steamId"], runId = (string)body["runId"], ghostRunId = (string)body["ghostRunId"];
                if (string.IsNullOrEmpty(steamId) || body["won"] == null) return Error(400, "steamId and won required");
                bool won = (bool)body["won"];
                lock (s.Lock)
                {
                    // Derselbe Lauf wird nur einmal gewertet.
                    if (runId != null && s.DuelResults.TryGetValue(runId, out var earlier)) return Results.Json(earlier, Json);
                    s.Settle();
                    string season = Store.SeasonOf(Store.RotationDate(Now()));
                    int ghostElo = s.Runs.TryGetValue(ghostRunId ?? "", out var ghost) ? s.EloOf(season, ghost.Player) : 1000;
                    var r = s.RatingOf(season, steamId, (string)body["playerName"]);
                    int old = r.Elo;
                    int delta = (int)Math.Round(32 * ((won ? 1 : 0) - Store.Expected(old, ghostElo)));
                    r.Elo += delta;
                    r.Games++;
                    if (won) r.DuelWins++; else r.DuelLosses++;
                    var (tier, sub) = Store.TierOf(r.Elo);
                    object answer = new
                    {
                        oldElo = old, newElo = r.Elo, delta, won, placementGames = Math.Min(r.Games, Store.PlacementGames),
                        placementRemaining = Math.Max(0, Store.PlacementGames - r.Games), tier, sub, ranked = r.Ranked,
                    };
                    if (runId != null) s.DuelResults[runId] = answer;
                    return Results.Json(answer, Json);
                }
            });
        }
    }
}
