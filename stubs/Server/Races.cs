// Stand-in for the ranked server (races): invite codes, lobby, loading, countdown, running and finished on the server's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

public class Member
{
    public string SteamId, PlayerName, State = "joined", Role = "player";
    public int? Rank, HandItem, TopStatus, BackpackType, BackpackSlots;
    public long? TotalMs;
    public int Deaths;
    public float Progress;
    public float? Health, Stamina, ExtraStamina;
    public int[] Belt, Pack;
    public bool IsRunner => Role == "player";
    public bool IsOut => State is "finished" or "dnf";

    // Live-Leitung: Slot, letzter Stand je Feld, Aussehen, gesetzte Objekte.
    public int Slot = -1;
    public Conn Socket;
    public bool Watching;
    public int Known;
    public readonly byte[] Fields = new byte[148];
    public string Look;
    public readonly Dictionary<string, string> Placed = new();
}

public class Race
{
    public string InviteCode, HostSteamId, Mode, Status = "lobby", VoiceRegion, GameVersion, MapSetHash;
    public int Seed, LevelIndex, Ascent, Route, MaxPlayers = 8, AutoEndMs, NextSlot;
    public bool AutoStart = true, GhostsVisible, SpectatorsAllowed = true, SecretSeed, VoiceChat, ReviveDead;
    public long? StartAt, EndAt;
    public JsonNode CustomRules;
    public readonly List<Member> Members = new();
    public IEnumerable<Member> Runners => Members.Where(m => m.IsRunner);
    public Member Find(string steamId) => Members.FirstOrDefault(m => m.SteamId == steamId);
}

/// <summary>Ein abgelehnter Rennaufruf: Code (run.err.&lt;code&gt;), Meldung, HTTP-Status.</summary>
public class RaceFail(int status, string code, string message, object extra = null) : Exception(message)
{
    public IResult Answer() => Results.Json(extra ?? new { code, message = Message, error = Message }, RankedServer.Json, statusCode: status);
}

public static class Races
{
    public const int CountdownMs = 5000;
    public const int MaxSpectators = 16;
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static object StateJson(Race r) => new
    {
        serverNow = RankedServer.NowMs,
        race = new
        {
            inviteCode = r.InviteCode, hostSteamId = r.HostSteamId, mode = r.Mode, seed = r.Seed, levelIndex = r.LevelIndex, ascent = r.Ascent,
            route = r.Route, maxPlayers = r.MaxPlayers, autoStart = r.AutoStart, ghostsVisible = r.GhostsVisible, spectatorsAllowed = r.SpectatorsAllowed,
            secretSeed = r.SecretSeed, status = r.Status, startAt = r.StartAt, autoEndMs = r.AutoEndMs, endAt = r.EndAt, customRules = r.CustomRules?.DeepClone(),
            voiceChat = r.VoiceChat, reviveDead = r.ReviveDead, voiceRegion = r.VoiceRegion, gameVersion = r.GameVersion,
        },
        participants = r.Members.Select(m => new
        {
            steamId = m.SteamId, playerName = m.PlayerName, state = m.State, role = m.Role, rank = m.Rank, totalMs = m.TotalMs, deaths = m.Deaths,
            progress = m.Progress, health = m.Health, stamina = m.Stamina, extraStamina = m.ExtraStamina, handItem = m.HandItem, topStatus = m.TopStatus,
            belt = m.Belt, backpackType = m.BackpackType, backpackSlots = m.BackpackSlots, pack = m.Pack,
        }),
    };

    private static int? Int(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out int i) ? i : b[key] is JsonValue d && d.TryGetValue(out double x) ? (int)x : null;
    private static long? Long(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out long i) ? i : b[key] is JsonValue d && d.TryGetValue(out double x) ? (long)x : null;
    private static float? Float(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out double x) ? (float)x : null;
    private static bool? Bool(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out bool x) ? x : null;
    private static string Str(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue(out string x) ? x : null;
    private static int[] Ints(JsonObject b, string key) => b[key] is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue(out int i) ? i : 65535).ToArray() : null;

    /// <summary>Die Einstellungen ab seed, wie Anlegen und config sie schicken; Fehlendes bleibt.</summary>
    private static void Configure(Race r, JsonObject b)
    {
        r.Seed = Int(b, "seed") ?? r.Seed;
        r.LevelIndex = Int(b, "levelIndex") ?? r.LevelIndex;
        r.Ascent = Int(b, "ascent") ?? r.Ascent;
        r.Route = Int(b, "route") ?? r.Route;
        r.MaxPlayers = Math.Clamp(Int(b, "maxPlayers") ?? r.MaxPlayers, 1, 32);
        r.AutoStart = Bool(b, "autoStart") ?? r.AutoStart;
        r.GhostsVisible = Bool(b, "ghostsVisible") ?? r.GhostsVisible;
        r.SecretSeed = Bool(b, "secretSeed") ?? r.SecretSeed;
        r.SpectatorsAllowed = Bool(b, "spectatorsAllowed") ?? r.SpectatorsAllowed;
        r.AutoEndMs = Math.Max(0, Int(b, "autoEndMs") ?? r.AutoEndMs);
        r.VoiceChat = Bool(b, "voiceChat") ?? r.VoiceChat;
        r.VoiceRegion = b.ContainsKey("voiceRegion") ? Str(b, "voiceRegion") : r.VoiceRegion;
        r.ReviveDead = Bool(b, "reviveDead") ?? r.ReviveDead;
        if (b.ContainsKey("customRules")) r.CustomRules = b["customRules"]?.DeepClone();
    }

    private static Member Need(Race r, JsonObject b)
        => r.Find(Str(b, "steamId") ?? "") ?? throw new RaceFail(404, "not_in_race", "you are not in this race");

    private static void CheckVersion(Race r, JsonObject b)
    {
        string game = Str(b, "gameVersion"), maps = Str(b, "mapSetHash");
        if ((!string.IsNullOrEmpty(r.GameVersion) && !string.IsNullOrEmpty(game) && r.GameVersion != game)
            || (!string.IsNullOrEmpty(r.MapSetHash) && !string.IsNullOrEmpty(maps) && !string.Equals(r.MapSetHash, maps, StringComparison.OrdinalIgnoreCase)))
        {
            string message = $"race runs game version {r.GameVersion}, you have {game}";
            throw new RaceFail(409, "version_mismatch", message,
                new { code = "version_mismatch", message, error = message, raceGameVersion = r.GameVersion, yourGameVersion = game });
        }
    }

    private static void NotOver(Race r)
    {
        if (r.Status == "finished") throw new RaceFail(409, "race_over", "the race is over");
    }

    /// <summary>Schlaegt das Rennen nach, wendet die Aenderung an, laesst die Uhr nachziehen und meldet den Stand.</summary>
    private static IResult With(Store s, string code, Action<Race> change)
    {
        lock (s.Lock)
        {
            if (!s.Races.TryGetValue(code.ToUpperInvariant(), out var r))
                return new RaceFail(404, "race_not_found", "no race with code " + code).Answer();
            try { change?.Invoke(r); }
            catch (RaceFail fail) { return fail.Answer(); }
            // Ein reines Nachlesen schickt den Stand nur, wenn die Uhr ihn bewegt hat.
            if (Advance(r) || change != null) Live.SendState(r);
            return Results.Json(StateJson(r), RankedServer.Json);
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/ranked/races", (JsonObject b, Store s) =>
        {
            string host = Str(b, "hostSteamId");
            if (string.IsNullOrEmpty(host)) return new RaceFail(400, "bad_request", "hostSteamId required").Answer();
            string code;
            lock (s.Lock)
            {
                do code = new string(Enumerable.Range(0, 6).Select(_ => CodeChars[Random.Shared.Next(CodeChars.Length)]).ToArray());
                while (s.Races.ContainsKey(code));
                var r = new Race
                {
                    InviteCode = code, HostSteamId = host, Mode = Str(b, "mode") ?? "CustomRace",
                    GameVersion = Str(b, "gameVersion"), MapSetHash = Str(b, "mapSetHash"),
                };
                Configure(r, b);
                r.Members.Add(new Member { SteamId = host, PlayerName = Str(b, "playerName") ?? host });
                s.Races[code] = r;
            }
            return With(s, code, null);
        });
        app.MapGet("/ranked/races/{code}", (string code, Store s) => With(s, code, null));
        app.MapPost("/ranked/races/{code}/config", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            if (Str(b, "steamId") != r.HostSteamId) throw new RaceFail(403, "not_host", "only the host can do that");
            NotOver(r);
            if (r.Status != "lobby") throw new RaceFail(409, "race_started", "the race has already started");
            int? max = Int(b, "maxPlayers");
            if (max != null && max < r.Runners.Count()) throw new RaceFail(409, "below_participants", "more players are in than that");
            Configure(r, b);
        }));
        app.MapPost("/ranked/races/{code}/join", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            string steamId = Str(b, "steamId");
            if (string.IsNullOrEmpty(steamId)) throw new RaceFail(400, "bad_request", "steamId required");
            var m = r.Find(steamId);
            if (m != null && m.IsRunner) { m.PlayerName = Str(b, "playerName") ?? m.PlayerName; return; }
            NotOver(r);
            if (r.Status != "lobby") throw new RaceFail(409, "race_started", "the race has already started");
            CheckVersion(r, b);
            if (r.Runners.Count() >= r.MaxPlayers) throw new RaceFail(409, "race_full", "the race is full");
            if (m == null) r.Members.Add(m = new Member { SteamId = steamId });
            m.Role = "player";
            m.PlayerName = Str(b, "playerName") ?? m.PlayerName ?? steamId;
        }));
        app.MapPost("/ranked/races/{code}/spectate", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            string steamId = Str(b, "steamId");
            if (string.IsNullOrEmpty(steamId)) throw new RaceFail(400, "bad_request", "steamId required");
            NotOver(r);
            var m = r.Find(steamId);
            if (m != null && m.IsRunner && !m.IsOut) throw new RaceFail(409, "already_racing", "you are racing in it");
            if (m != null) return;
            if (!r.SpectatorsAllowed) throw new RaceFail(409, "spectators_off", "the host turned spectators off");
            CheckVersion(r, b);
            if (r.Members.Count(x => !x.IsRunner) >= MaxSpectators) throw new RaceFail(409, "too_many_spectators", "too many spectators already");
            r.Members.Add(new Member { SteamId = steamId, PlayerName = Str(b, "playerName") ?? steamId, Role = "spectator" });
        }));
        app.MapPost("/ranked/races/{code}/start", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            if (Str(b, "steamId") != r.HostSteamId) throw new RaceFail(403, "not_host", "only the host can do that");
            NotOver(r);
            if (r.Status != "lobby") throw new RaceFail(409, "race_started", "the race has already started");
            r.Status = "loading";
        }));
        app.MapPost("/ranked/races/{code}/race-ready", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            var m = Need(r, b);
            if (m.IsRunner && m.State is "joined" or "loading") m.State = r.Status == "running" ? "running" : "race_ready";
        }));
        app.MapPost("/ranked/races/{code}/death", (string code, JsonObject b, Store s) => With(s, code, r => Need(r, b).Deaths++));
        app.MapPost("/ranked/races/{code}/progress", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            var m = Need(r, b);
            m.Progress = Float(b, "progress") ?? m.Progress;
            m.Health = Float(b, "health") ?? m.Health;
            m.Stamina = Float(b, "stamina") ?? m.Stamina;
            m.ExtraStamina = Float(b, "extraStamina") ?? m.ExtraStamina;
            m.HandItem = Int(b, "handItem") ?? m.HandItem;
            m.TopStatus = Int(b, "topStatus") ?? m.TopStatus;
            m.Belt = Ints(b, "belt") ?? m.Belt;
            m.BackpackType = Int(b, "backpackType") ?? m.BackpackType;
            m.BackpackSlots = Int(b, "backpackSlots") ?? m.BackpackSlots;
            m.Pack = Ints(b, "pack") ?? m.Pack;
        }));
        app.MapPost("/ranked/races/{code}/finish", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            var m = Need(r, b);
            NotOver(r);
            if (r.Status != "running" && !(r.Status == "countdown" && RankedServer.NowMs >= r.StartAt))
                throw new RaceFail(409, "race_not_running", "the race is not running");
            if (!m.IsRunner || m.IsOut) return;
            m.Deaths = Math.Max(m.Deaths, Int(b, "deaths") ?? 0);
            if (Str(b, "result") is "Finished" or "Completed" or "Victory")
            {
                long posted = Long(b, "totalMs") ?? 0;
                m.State = "finished";
                m.TotalMs = posted > 0 ? posted : RankedServer.NowMs - r.StartAt;
                m.Progress = 1f;
                // Das Auto-Ende laeuft ab dem ersten Zieleinlauf.
                if (r.AutoEndMs > 0 && r.EndAt == null) r.EndAt = RankedServer.NowMs + r.AutoEndMs;
            }
            else m.State = "dnf";
            int rank = 1;
            foreach (var f in r.Members.Where(x => x.State == "finished").OrderBy(x => x.TotalMs)) f.Rank = rank++;
        }));
        app.MapPost("/ranked/races/{code}/leave", (string code, JsonObject b, Store s) => With(s, code, r =>
        {
            var m = r.Find(Str(b, "steamId") ?? "");
            if (m == null || r.Status == "finished") return;
            if (m.IsRunner && r.Status == "running") { if (!m.IsOut) m.State = "dnf"; }
            else r.Members.Remove(m);
            if (m.SteamId == r.HostSteamId) r.HostSteamId = r.Runners.FirstOrDefault()?.SteamId ?? r.HostSteamId;
        }));
    }

    /// <summary>Zieht den Status nach der Uhr und den Meldungen nach; true, wenn sich etwas bewegt hat.</summary>
    public static bool Advance(Race r)
    {
        bool changed = false;
        while (Step(r, RankedServer.NowMs)) changed = true;
        return changed;
    }

    private static bool Step(Race r, long now)
    {
        var runners = r.Runners.ToList();
        switch (r.Status)
        {
            case "lobby" when r.AutoStart && runners.Count >= r.MaxPlayers:
                r.Status = "loading";
                return true;
            case "loading" when runners.Any(m => !m.IsOut) && runners.All(m => m.IsOut || m.State == "race_ready"):
                r.Status = "countdown";
                r.StartAt = now + CountdownMs;
                return true;
            case "countdown" when now >= r.StartAt:
                r.Status = "running";
                foreach (var m in runners.Where(m => m.State == "race_ready")) m.State = "running";
                return true;
            case "running" when runners.All(m => m.IsOut) || now >= r.EndAt:
                // Wer noch unterwegs ist, ist DNF; DNF reiht sich hinter den Zielankuenften nach Fortschritt ein.
                foreach (var m in runners.Where(m => !m.IsOut)) m.State = "dnf";
                int rank = runners.Count(m => m.State == "finished") + 1;
                foreach (var m in runners.Where(m => m.State == "dnf").OrderByDescending(m => m.Progress)) m.Rank = rank++;
                r.Status = "finished";
                return true;
        }
        return false;
    }

    public static void Tick(Store s)
    {
        lock (s.Lock)
            foreach (var r in s.Races.Values)
                if (Advance(r)) Live.SendState(r);
    }
}
