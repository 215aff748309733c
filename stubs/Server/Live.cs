// Stand-in for the ranked server (live socket): slots, hello, relayed state frames as [2][count] bundles, chat and the other text messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Server;

/// <summary>Eine offene Leitung; gesendet wird der Reihe nach aus einer Warteschlange.</summary>
public class Conn(WebSocket socket)
{
    public readonly WebSocket Socket = socket;
    private readonly Channel<(byte[] data, WebSocketMessageType type)> _out = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();

    public void Send(object message) => _out.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(message, RankedServer.Json), WebSocketMessageType.Text));
    public void Send(byte[] frame) => _out.Writer.TryWrite((frame, WebSocketMessageType.Binary));
    public void Complete() => _out.Writer.TryComplete();

    public async Task Pump()
    {
        await foreach (var (data, type) in _out.Reader.ReadAllAsync())
        {
            try { await Socket.SendAsync(new ArraySegment<byte>(data), type, true, default); }
            catch (Exception) { return; }
        }
    }
}

public static class Live
{
    private const int ProtocolVersion = 3;
    /// <summary>Bytes je Feld eines LiveFrame (Zeit, Fortschritt, Position, Anim, Vitalwerte, Status, Hand, Guertel, Rucksack, Zustand, Rang, Flags, Blick, Pose).</summary>
    private static readonly int[] FieldBytes = { 4, 2, 12, 11, 2, 15, 2, 6, 10, 1, 1, 1, 7, 74 };
    private static readonly int[] FieldOffset = FieldBytes.Select((_, i) => FieldBytes.Take(i).Sum()).ToArray();

    private static IEnumerable<Member> Connected(Race r) => r.Members.Where(m => m.Socket != null);

    private static object Slots(Race r, Member self)
        => Connected(r).Where(m => m != self).Select(m => new { slot = m.Slot, name = m.PlayerName, steamId = m.SteamId }).ToList();

    private static void ToOthers(Race r, Member from, Func<Member, object> message)
    {
        foreach (var m in Connected(r).Where(m => m != from)) m.Socket.Send(message(m));
    }

    /// <summary>Der volle Rennstand als state-Nachricht an jede offene Leitung des Rennens.</summary>
    public static void SendState(Race r)
    {
        if (!Connected(r).Any()) return;
        var state = JsonSerializer.SerializeToNode(Races.StateJson(r), RankedServer.Json).AsObject();
        state.Insert(0, "t", "state");
        foreach (var m in Connected(r)) m.Socket.Send(state);
    }

    /// <summary>Der bekannte Stand eines Mitglieds als ein LiveFrame mit allen je empfangenen Feldern.</summary>
    private static byte[] FullFrame(Member m)
    {
        var frame = new List<byte> { (byte)m.Known, (byte)(m.Known >> 8) };
        for (int f = 0; f < FieldBytes.Length; f++)
            if ((m.Known & (1 << f)) != 0) frame.AddRange(m.Fields.AsSpan(FieldOffset[f], FieldBytes[f]).ToArray());
        return frame.ToArray();
    }

    private static int U16(byte[] b, int at) => b[at] | b[at + 1] << 8;

    /// <summary>Uebernimmt die Felder eines [1][LiveFrame] in den Stand des Mitglieds; false bei falscher Laenge.</summary>
    private static bool Merge(Member m, byte[] data)
    {
        if (data.Length < 3 || data[0] != 1) return false;
        int mask = U16(data, 1) & 0x3fff, at = 3;
        if (data.Length != 3 + Enumerable.Range(0, FieldBytes.Length).Where(f => (mask & (1 << f)) != 0).Sum(f => FieldBytes[f])) return false;
        for (int f = 0; f < FieldBytes.Length; f++)
        {
            if ((mask & (1 << f)) == 0) continue;
            Buffer.BlockCopy(data, at, m.Fields, FieldOffset[f], FieldBytes[f]);
            at += FieldBytes[f];
        }
        m.Known |= mask;
        // Was die HTTP-Antwort davon zeigt: Fortschritt, Vitalwerte und Inventar.
        var b = m.Fields;
        if ((m.Known & 1 << 1) != 0) m.Progress = U16(b, FieldOffset[1]) / 65535f;
        if ((m.Known & 1 << 4) != 0) { m.Stamina = b[FieldOffset[4]] / 255f; m.ExtraStamina = b[FieldOffset[4] + 1] / 255f; }
        if ((m.Known & 1 << 6) != 0) m.HandItem = U16(b, FieldOffset[6]);
        if ((m.Known & 1 << 7) != 0) m.Belt = Enumerable.Range(0, 3).Select(i => U16(b, FieldOffset[7] + 2 * i)).ToArray();
        if ((m.Known & 1 << 8) != 0)
        {
            m.BackpackType = b[FieldOffset[8]];
            m.BackpackSlots = b[FieldOffset[8] + 1];
            m.Pack = Enumerable.Range(0, 4).Select(i => U16(b, FieldOffset[8] + 2 + 2 * i)).ToArray();
        }
        return true;
    }

    public static void Map(WebApplication app)
    {
        app.Map("/ranked/races/{code}/live", async (HttpContext ctx, string code, Store s) =>
        {
            string steamId = ctx.Request.Query["steamId"], name = ctx.Request.Query["name"];
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest(new { error = "websocket expected" });
            if (ctx.Request.Query["proto"] != ProtocolVersion.ToString()) return Results.BadRequest(new { error = "proto " + ProtocolVersion + " expected" });
            Race race;
            Member me;
            lock (s.Lock)
            {
                s.Races.TryGetValue(code.ToUpperInvariant(), out race);
                me = race?.Find(steamId);
            }
            if (me == null) return Results.NotFound(new { error = "not a member of race " + code });

            var conn = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
            var pump = conn.Pump();
            Conn replaced;
            lock (s.Lock)
            {
                replaced = me.Socket;
                me.Socket = conn;
                if (me.Slot < 0) me.Slot = race.NextSlot++;
                if (!string.IsNullOrEmpty(name)) me.PlayerName = name;
                var hello = JsonSerializer.SerializeToNode(Races.StateJson(race), RankedServer.Json).AsObject();
                hello.Insert(0, "t", "hello");
                hello["slot"] = me.Slot;
                hello["ghostsVisible"] = race.GhostsVisible;
                hello["slots"] = JsonSerializer.SerializeToNode(Slots(race, me), RankedServer.Json);
                var others = Connected(race).Where(m => m != me).ToList();
                hello["looks"] = JsonSerializer.SerializeToNode(others.Where(m => m.Look != null).Select(m => new { slot = m.Slot, d = m.Look }), RankedServer.Json);
                hello["placed"] = JsonSerializer.SerializeToNode(others.SelectMany(m => m.Placed.Select(p => new { slot = m.Slot, id = p.Key, d = p.Value })), RankedServer.Json);
                conn.Send(hello);
                // Der letzte Stand der anderen in einem Buendel, damit der Neue sie sofort sieht.
                var known = others.Where(m => m.Known != 0).Take(255).ToList();
                if (known.Count > 0)
                    conn.Send(new byte[] { 2, (byte)known.Count }.Concat(known.SelectMany(m => new[] { (byte)m.Slot }.Concat(FullFrame(m)))).ToArray());
                if (replaced == null)
                {
                    ToOthers(race, me, m => new { t = "joined", slots = Slots(race, m) });
                    ToOthers(race, me, _ => new { t = "sys", name = me.PlayerName, k = "join" });
                }
            }
            if (replaced != null) { replaced.Complete(); replaced.Socket.Abort(); }

            try
            {
                var buffer = new byte[16 * 1024];
                while (conn.Socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await conn.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    lock (s.Lock)
                    {
                        if (result.MessageType == WebSocketMessageType.Binary) OnFrame(race, me, message.ToArray());
                        else OnText(race, me, Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch (Exception) { /* Leitung weg */ }
            finally
            {
                lock (s.Lock)
                {
                    // Eine durch eine neue Leitung ersetzte meldet keinen Abgang.
                    if (me.Socket == conn)
                    {
                        me.Socket = null;
                        ToOthers(race, me, m => new { t = "gone", slot = me.Slot, slots = Slots(race, m), id = me.SteamId });
                        ToOthers(race, me, _ => new { t = "sys", name = me.PlayerName, k = "leave" });
                    }
                }
                conn.Complete();
                await pump;
                try
                {
                    if (conn.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await conn.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
                }
                catch (Exception) { }
            }
            return Results.Empty;
        });
    }

    private static void OnFrame(Race race, Member me, byte[] data)
    {
        // Wer zuschaut, steht nicht mehr auf dem Berg: sein Stand geht an niemanden.
        if (!Merge(me, data) || me.Watching) return;
        var bundle = new byte[data.Length + 2];
        bundle[0] = 2;
        bundle[1] = 1;
        bundle[2] = (byte)me.Slot;
        Buffer.BlockCopy(data, 1, bundle, 3, data.Length - 1);
        foreach (var m in Connected(race).Where(m => m != me)) m.Socket.Send(bundle);
    }

    private static void OnText(Race race, Member me, string text)
    {
        JsonObject msg;
        try { msg = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (msg == null) return;
        string id = msg["id"] is JsonValue i && i.TryGetValue(out string x) ? x : null;
        string d = msg["d"] is JsonValue v && v.TryGetValue(out string y) ? y : null;
        switch (msg["t"] is JsonValue t && t.TryGetValue(out string type) ? type : null)
        {
            case "ping":
                me.Socket.Send(new { t = "pong", c = msg["c"]?.DeepClone() });
                break;
            case "spectate":
                me.Watching = msg["on"] is JsonValue on && on.TryGetValue(out bool watching) && watching;
                break;
            case "placed" when !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(d):
                me.Placed[id] = d;
                ToOthers(race, me, _ => new { t = "placed", slot = me.Slot, id, d });
                break;
            case "unplaced" when !string.IsNullOrEmpty(id):
                me.Placed.Remove(id);
                ToOthers(race, me, _ => new { t = "unplaced", slot = me.Slot, id });
                break;
            case "look" when !string.IsNullOrEmpty(d):
                me.Look = d;
                ToOthers(race, me, _ => new { t = "look", slot = me.Slot, d });
                break;
            case "chat":
                string m = (msg["m"] is JsonValue c && c.TryGetValue(out string body) ? body : "").Trim();
                if (m.Length == 0) break;
                if (m.Length > 200) m = m[..200];
                // Auch an den Absender: sein Chatfenster zeigt die eigene Zeile erst mit dem Echo.
                foreach (var member in Connected(race)) member.Socket.Send(new { t = "chat", id = me.SteamId, name = me.PlayerName, m });
                break;
        }
    }
}
