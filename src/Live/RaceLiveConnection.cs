/*
 * Keeps one WebSocket link to a race's live endpoint, sends the local player's state and small
 * JSON messages, and turns what arrives into peer state, slot tables and events. Connect only
 * records the wanted invite code; Update opens the socket when a retry is due, pings, and reports
 * the local look. The receive loop runs as an async method that only pushes Incoming items into a
 * concurrent queue, and DrainIncoming empties that queue inside Update, so the dictionaries are
 * changed and the events raised from Update's thread. Each control item carries its socket and is
 * ignored once that socket is no longer current; a close or error leads to a retry after a growing
 * wait. All sends wait on one semaphore, so only one SendAsync runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RankedPeak.Services;
using Newtonsoft.Json.Linq;
using RankedPeak.Localization;
using UnityEngine;

namespace RankedPeak.Live
{
    /// <summary>
    /// Die offene Direktverbindung zum laufenden Rennen.
    ///
    /// Kommt die Leitung nicht zustande oder reisst sie ab, läuft das Rennen über HTTP weiter.
    /// </summary>
    public class RaceLiveConnection : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the component that woke up most recently.
        /// </summary>
        public static RaceLiveConnection Instance { get; private set; }

        /// <summary>
        /// Rate for SampleDue: at 10 per second, two true results are at least 0.1 s apart.
        /// </summary>
        private const float SendHz = 10f;
        /// <summary>
        /// Seconds between pings while connected; the first ping after __open also waits this long.
        /// </summary>
        private const float PingSeconds = 5f;

        /// <summary>
        /// HTTP base address of the API; BeginConnect swaps its scheme for ws or wss.
        /// </summary>
        private static string LiveBaseUrl => RankedConfig.ApiBaseUrl;
        /// <summary>
        /// Sent as the X-API-Key request header, or as a key query parameter if setting the header
        /// throws.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";
        private const int ProtocolVersion = 3;

        /// <summary>
        /// First byte of each outgoing state frame; ApplyBundle accepts only incoming frames that
        /// start with FrameTypeBundle.
        /// </summary>
        private const byte FrameTypeState = 1;
        private const byte FrameTypeBundle = 2;

        // Welcher Steckbrief hier gerade gilt. Ohne den würde er nur einmal beim
        // Beitritt gesendet, und wer die Figur wechselt, würde für die
        // anderen weiter in der alten Montur erscheinen.
        private string _sentLook;
        /// <summary>
        /// Time before which SendLookIfChanged does nothing; reset to zero on hello so the look
        /// goes out on the next Update.
        /// </summary>
        private float _nextLookCheck;
        private const float LookCheckSeconds = 3f;

        /// <summary>
        /// Current socket, null between attempts; DrainIncoming compares control items against it
        /// by reference.
        /// </summary>
        private ClientWebSocket _socket;
        /// <summary>
        /// Cancels the current receive loop; CloseSocket hands it to its close task, which cancels
        /// and disposes it.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Upper-cased invite code; while it is not null, UpdateCore keeps reconnecting.
        /// </summary>
        private string _wantedCode;
        /// <summary>
        /// Set by the server's hello; IsConnected needs it, so nothing is sent between socket open
        /// and hello.
        /// </summary>
        private bool _helloSeen;
        /// <summary>
        /// True from BeginConnect until the __open item or CloseSocket.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// Attempts since the last __open or Connect; indexes BackoffSeconds.
        /// </summary>
        private int _attempt;
        /// <summary>
        /// Earliest realtimeSinceStartup at which UpdateCore may call BeginConnect.
        /// </summary>
        private float _retryAt;
        private float _nextSend;
        private float _nextPing;
        /// <summary>
        /// Diff base for SendState; BeginConnect sets it to null, so the first state on a new
        /// socket is compared against null.
        /// </summary>
        private LiveState _lastSent;

        /// <summary>
        /// Peer states by server slot; ApplyBundle creates entries on first sight and fills them in
        /// place, a gone message removes them.
        /// </summary>
        private readonly Dictionary<byte, LiveState> _peers = new Dictionary<byte, LiveState>();
        private readonly Dictionary<byte, string> _peerNames = new Dictionary<byte, string>();
        private readonly Dictionary<byte, string> _peerSteamIds = new Dictionary<byte, string>();
        private readonly Dictionary<byte, string> _peerLooks = new Dictionary<byte, string>();
        /// <summary>
        /// Filled by the receive loop's continuations, emptied by DrainIncoming in Update.
        /// </summary>
        private readonly ConcurrentQueue<Incoming> _incoming = new ConcurrentQueue<Incoming>();
        /// <summary>
        /// One permit: SendBinary and SendText wait here, since ClientWebSocket allows only one
        /// send in progress at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Type byte plus a full state; SendState grows it when MaskedBytes asks for more.
        /// </summary>
        private byte[] _sendBuffer = new byte[1 + LiveFrame.FullBytes];

        /// <summary>
        /// Raised with the whole JObject of every hello and state message.
        /// </summary>
        public static event Action<JObject> ServerState;
        public static event Action<ChatEntry> ChatEntryReceived;
        /// <summary>
        /// Arguments are slot, placement id and data; raised for live placed messages and for those
        /// listed in hello.
        /// </summary>
        public static event Action<byte, string, string> PlacedReceived;
        public static event Action<byte, string> UnplacedReceived;

        /// <summary>
        /// Needs an open socket and a hello received on it.
        /// </summary>
        public bool IsConnected => _socket != null && _socket.State == WebSocketState.Open && _helloSeen;

        /// <summary>
        /// True while a race is wanted, also while waiting for a retry.
        /// </summary>
        public bool IsActive => _wantedCode != null;
        public bool GhostsVisible { get; private set; }

        /// <summary>Zuletzt eingegangener Zustand je anderem Spieler.</summary>
        public IReadOnlyDictionary<byte, LiveState> Peers => _peers;

        /// <summary>Anzeigenamen der Mitspieler, je Slot. Kommt vom Server.</summary>
        public IReadOnlyDictionary<byte, string> PeerNames => _peerNames;

        /// <summary>
        /// SteamIDs der Mitspieler, je Slot. Die Live-Nachrichten tragen keine
        /// eigene Kennung; zum Verknüpfen braucht es diese Zuordnung.
        /// </summary>
        public IReadOnlyDictionary<byte, string> PeerSteamIds => _peerSteamIds;

        /// <summary>Gemeldetes Aussehen der Mitspieler, je Slot.</summary>
        public IReadOnlyDictionary<byte, string> PeerLooks => _peerLooks;

        /// <summary>
        /// Own slot from hello, -1 when unknown; placed, unplaced and look messages are only sent
        /// once it is 0 or more.
        /// </summary>
        public int MySlot { get; private set; } = -1;
        /// <summary>
        /// Milliseconds from the latest pong; -1 before the first.
        /// </summary>
        public long LastRttMs { get; private set; } = -1;

        /// <summary>Wartezeiten zwischen den Versuchen; danach bleibt es bei der letzten.</summary>
        private static readonly float[] BackoffSeconds = { 1, 2, 4, 8, 15 };

        /// <summary>
        /// One item from the receive loop: DrainIncoming routes on Binary first, then Control, else
        /// Text; Socket is set only on control items, and AtMs is stamped in Enqueue.
        /// </summary>
        private struct Incoming
        {
            public string Control;
            public string Text;
            public byte[] Binary;
            public long AtMs;
            public ClientWebSocket Socket;
        }

        private void Awake() { Instance = this; }

        // ------------------------------------------------------------------ öffentlich

        public void Connect(string inviteCode)
        {
            if (string.IsNullOrEmpty(inviteCode)) return;
            // Codes are compared upper-cased, so "ab12" after "AB12" is the same race and the call
            // returns early.
            string code = inviteCode.ToUpperInvariant();
            if (_wantedCode == code) return; // schon dabei

            // Runs before the new code is stored, because Disconnect sets _wantedCode to null.
            Disconnect("Wechsel des Races");
            _wantedCode = code;
            // Counter and retry time reset, so the next UpdateCore opens a socket at once.
            _attempt = 0;
            _retryAt = 0f;
            RankedLog.Info("[Live] Verbinde mit Race " + code + ".");
        }

        public void Disconnect(string reason)
        {
            // A second call with nothing wanted and no socket returns here.
            if (_wantedCode == null && _socket == null) return;
            if (_wantedCode != null) RankedLog.Info("[Live] Verbindung beendet (" + reason + ").");

            // Cleared before closing. A late "__closed" from this socket then schedules no retry.
            _wantedCode = null;
            // Clearing _wantedCode first matters: ScheduleRetry checks it after its own
            // CloseSocket and gives up.
            CloseSocket();
            _peers.Clear();
            _peerNames.Clear();
            _peerSteamIds.Clear();
            _peerLooks.Clear();
            _sentLook = null;
            MySlot = -1;
            GhostsVisible = false;
        }

        public void SendState(LiveState state)
        {
            if (!IsConnected) return;

            // Bit mask of fields that differ from the last state sent; zero means no frame.
            int mask = LiveFrame.DiffMask(_lastSent, state);
            if (mask == 0) return; // nichts geändert

            // Frame length is one type byte plus the bytes of the masked fields.
            int size = 1 + LiveFrame.MaskedBytes(mask);
            if (_sendBuffer.Length < size) _sendBuffer = new byte[size];
            _sendBuffer[0] = FrameTypeState;
            LiveFrame.Write(_sendBuffer, 1, mask, state);

            // Der Puffer wird nächstes Mal überschrieben, bevor der Versand abgeschlossen sein muss.
            var copy = new byte[size];
            // SendBinary is async, so it gets its own copy instead of the shared buffer.
            Buffer.BlockCopy(_sendBuffer, 0, copy, 0, size);
            SendBinary(copy);

            // The base is taken from state.Copy() rather than the caller's object, so the next
            // diff compares against what was written.
            _lastSent = state.Copy();
        }

        /// <summary>Zuschauen an oder aus.</summary>
        public void SendSpectate(bool on)
        {
            if (!IsConnected) return;
            SendText(new JObject { ["t"] = "spectate", ["on"] = on }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void SendPlaced(string id, string data)
        {
            // Placement messages need a known slot, as the server's echoes are keyed by slot.
            if (!IsConnected || MySlot < 0) return;
            SendText(new JObject { ["t"] = "placed", ["id"] = id, ["d"] = data }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void SendUnplaced(string id)
        {
            if (!IsConnected || MySlot < 0) return;
            SendText(new JObject { ["t"] = "unplaced", ["id"] = id }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void SendChat(string text)
        {
            if (!IsConnected || string.IsNullOrWhiteSpace(text)) return;
            var trimmed = text.Trim();
            // Trimmed text longer than ChatEntry.MaxLength is cut to its first MaxLength
            // characters.
            if (trimmed.Length > ChatEntry.MaxLength) trimmed = trimmed.Substring(0, ChatEntry.MaxLength);
            SendText(new JObject { ["t"] = "chat", ["m"] = trimmed }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Ob der nächste Zustand fällig ist, höchstens <see cref="SendHz"/> Mal je Sekunde.</summary>
        public bool SampleDue()
        {
            if (Time.realtimeSinceStartup < _nextSend) return false;
            // Next due time counts from now: a true result at 5.00 s means the next true comes at
            // 5.10 s or later.
            _nextSend = Time.realtimeSinceStartup + 1f / SendHz;
            return true;
        }

        // ------------------------------------------------------------------ Ablauf

        private void Update() => UpdateCore();

        private void UpdateCore()
        {
            // Drained first, so an __open or __closed from this frame is applied before deciding
            // whether to connect.
            DrainIncoming();

            if (_wantedCode == null) return;

            // Starts an attempt only with no socket, no attempt pending and the backoff time
            // reached.
            if (_socket == null && !_connecting && Time.realtimeSinceStartup >= _retryAt)
            {
                BeginConnect();
            }

            if (IsConnected && Time.realtimeSinceStartup >= _nextPing)
            {
                // The send time rides in field c; ApplyText's pong case subtracts it from the
                // pong's arrival time.
                _nextPing = Time.realtimeSinceStartup + PingSeconds;
                // Die Sendezeit mitschicken: das pong bringt sie zurück, daraus ergibt sich die Laufzeit.
                SendText(string.Format("{{\"t\":\"ping\",\"c\":{0}}}",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            }

            // Called every frame; it limits itself to one check per LookCheckSeconds.
            SendLookIfChanged();
        }

        private void OnDestroy() => Disconnect("Beenden");

        // ------------------------------------------------------------------ Leitung

        private void BeginConnect()
        {
            string baseUrl = LiveBaseUrl;
            string wsBase = baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "wss://" + baseUrl.Substring("https://".Length)
                : "ws://" + baseUrl.Substring("http://".Length);

            var steamId = SteamIdentity.GetSteamId64();
            var name = ReadPlayerName();
            // Race code, own SteamID and protocol version go into the query; the name is added
            // escaped only when not empty.
            var url = string.Format("{0}/ranked/races/{1}/live?steamId={2}&proto={3}",
                wsBase, _wantedCode, steamId, ProtocolVersion);
            if (!string.IsNullOrEmpty(name)) url += "&name=" + Uri.EscapeDataString(name);

            _connecting = true;
            // A new socket needs a new hello, a fresh diff base and fresh peer states; names and
            // looks are replaced by the next hello.
            _helloSeen = false;
            _lastSent = null;
            _peers.Clear();

            var socket = new ClientWebSocket();
            // If setting the header throws, the key is appended to the URL instead.
            try { socket.Options.SetRequestHeader("X-API-Key", ApiKey); }
            catch (Exception) { url += "&key=" + Uri.EscapeDataString(ApiKey); }
            // Assigned before the loop starts, so the control items this socket enqueues match
            // _socket in DrainIncoming.
            _socket = socket;
            _cancel = new CancellationTokenSource();
            RunReceiveLoop(url, socket, _cancel.Token);
        }

        /// <summary>
        /// Runs until a close frame, cancellation or an error; close and error each enqueue one
        /// control item, cancellation enqueues nothing.
        /// </summary>
        private async void RunReceiveLoop(string url, ClientWebSocket socket, CancellationToken token)
        {
            // 8 KiB receive buffer reused for every read; longer messages arrive in several reads.
            var buffer = new byte[8 * 1024];
            try
            {
                await socket.ConnectAsync(new Uri(url), token);
                Enqueue(new Incoming { Control = "__open", Text = "{\"t\":\"__open\"}", Socket = socket });

                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var chunks = new List<byte[]>();
                    int total = 0;
                    WebSocketReceiveResult result;
                    // Each fragment is copied out because the buffer is reused; a 20000-byte
                    // message comes as parts of up to 8192, 8192 and 3616 bytes, then joined by
                    // length.
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        // A close frame ends the inner loop, then the outer loop, and __closed is
                        // queued.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        var part = new byte[result.Count];
                        Buffer.BlockCopy(buffer, 0, part, 0, result.Count);
                        chunks.Add(part);
                        total += result.Count;
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;

                    var frame = new byte[total];
                    int at = 0;
                    foreach (var part in chunks) { Buffer.BlockCopy(part, 0, frame, at, part.Length); at += part.Length; }

                    if (result.MessageType == WebSocketMessageType.Binary)
                        Enqueue(new Incoming { Binary = frame });
                    else
                        Enqueue(new Incoming { Text = Encoding.UTF8.GetString(frame) });
                }
                Enqueue(new Incoming { Control = "__closed", Text = "{\"t\":\"__closed\"}", Socket = socket });
            }
            catch (OperationCanceledException) { /* beabsichtigt */ }
            catch (Exception ex)
            {
                // Double quotes in the message become single quotes so the text stays one JSON
                // string.
                Enqueue(new Incoming { Control = "__error", Text = "{\"t\":\"__error\",\"m\":\"" + ex.Message.Replace("\"", "'") + "\"}", Socket = socket });
            }
        }

        private void Enqueue(Incoming incoming)
        {
            // Arrival stamp in Unix milliseconds; the pong case uses it, so time spent waiting in
            // the queue is not counted in the round trip.
            incoming.AtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _incoming.Enqueue(incoming);
        }

        private void CloseSocket()
        {
            var socket = _socket;
            var cancel = _cancel;
            // Fields are cleared at once so a new attempt can start; closing and disposal run in a
            // background task.
            _socket = null;
            _cancel = null;
            _connecting = false;
            _helloSeen = false;
            if (socket == null) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only an open socket gets a close handshake; the finally block cancels and
                    // disposes either way.
                    if (socket.State == WebSocketState.Open)
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                }
                catch (Exception) { /* schon zu */ }
                finally { cancel?.Cancel(); socket.Dispose(); cancel?.Dispose(); }
            });
        }

        private void ScheduleRetry(string reason)
        {
            CloseSocket();
            if (_wantedCode == null) return;
            // Waits by attempt: 0 to 4 give 1, 2, 4, 8 and 15 s; attempt 5 and later stay at 15 s.
            float wait = BackoffSeconds[Mathf.Min(_attempt, BackoffSeconds.Length - 1)];
            _attempt++;
            _retryAt = Time.realtimeSinceStartup + wait;
            RankedLog.Warning(string.Format("[Live] Verbindung weg ({0}) - neuer Versuch in {1:0.#} s. ", reason, wait)
                + "Bis dahin laeuft das Rennen ueber HTTP weiter.");
        }

        // ------------------------------------------------------------------ Eingang

        private void DrainIncoming()
        {
            while (_incoming.TryDequeue(out var incoming))
            {
                // A control item from a replaced socket is dropped, so an old __closed schedules
                // no retry for the new one.
                if (incoming.Binary != null) ApplyBundle(incoming.Binary);
                else if (incoming.Control != null) { if (incoming.Socket == _socket) ApplyControl(incoming.Control, incoming.Text); }
                else ApplyText(incoming.Text, incoming.AtMs);
            }
        }

        private void ApplyControl(string control, string text)
        {
            switch (control)
            {
                // Opening resets the counter, so a later drop waits 1 s again.
                case "__open": _connecting = false; _attempt = 0; _nextPing = Time.realtimeSinceStartup + PingSeconds; return;
                case "__closed": ScheduleRetry("Gegenstelle hat geschlossen"); return;
                case "__error": ScheduleRetry(text); return;
            }
        }

        private void ApplyBundle(byte[] frame)
        {
            // Layout: type byte, entry count, then per entry one slot byte followed by what
            // LiveFrame.Read takes.
            if (frame.Length < 2 || frame[0] != FrameTypeBundle) return;
            byte count = frame[1];
            int at = 2;
            for (int i = 0; i < count; i++)
            {
                // The count byte announced more entries than the frame holds; entries already read
                // stay applied.
                if (at >= frame.Length)
                {
                    RankedLog.Warning("[Live] Bundle endet vor dem angekuendigten Eintrag.");
                    return;
                }
                byte slot = frame[at++];
                // Read writes into the existing object for that slot.
                if (!_peers.TryGetValue(slot, out var state))
                {
                    state = new LiveState();
                    _peers[slot] = state;
                }
                try
                {
                    // Read returns the offset where the next entry starts.
                    at = LiveFrame.Read(frame, at, state);
                }
                catch (FormatException ex)
                {
                    RankedLog.Warning("[Live] Bundle verworfen: " + ex.Message);
                    return;
                }

                // Local receive time of this entry, in realtimeSinceStartup seconds.
                state.ReceivedAt = Time.realtimeSinceStartup;
            }
        }

        private void ApplyText(string text, long arrivedAtMs)
        {
            JObject msg;
            try
            {
                msg = JObject.Parse(text);
            }
            catch (Exception ex)
            {
                RankedLog.Warning("[Live] Nachricht nicht lesbar: " + ex.Message);
                return;
            }
            // Messages with an unknown or missing t are ignored.
            switch (msg["t"]?.ToString())
            {
                case "hello":
                {
                    _helloSeen = true;
                    // A missing slot gives -1.
                    MySlot = (int?)msg["slot"] ?? -1;
                    GhostsVisible = (bool?)msg["ghostsVisible"] ?? false;
                    ReadSlots(msg["slots"] as JArray);
                    ReadLooks(msg["looks"] as JArray);

                    // Placements already on the server are raised through PlacedReceived with the
                    // same checks as a live placed message.
                    var placed = msg["placed"] as JArray;
                    if (placed != null)
                    foreach (var p in placed)
                    {
                        int slot = (int?)p["slot"] ?? -1;
                        string id = p["id"]?.ToString();
                        string data = p["d"]?.ToString();
                        if (slot >= 0 && !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(data))
                            PlacedReceived?.Invoke((byte)slot, id, data);
                    }

                    // Forces SendLookIfChanged to report the look on the new connection.
                    _sentLook = null;            // neue Verbindung, neu melden.
                    _nextLookCheck = 0f;
                    RankedLog.Info(string.Format("[Live] Verbunden mit {0}: Slot {1}, ", _wantedCode, MySlot)
                        + $"Ghosts {(GhostsVisible ? "an" : "aus")}, " +
                        $"{_peerNames.Count} Mitspieler.");
                    ServerState?.Invoke(msg);
                    return;
                }
                case "state":
                    // Keeps the current value when the message lacks race.ghostsVisible.
                    GhostsVisible = ((bool?)msg["race"]?["ghostsVisible"]) ?? GhostsVisible;
                    ServerState?.Invoke(msg);
                    return;
                case "joined":
                    ReadSlots(msg["slots"] as JArray);
                    return;
                case "placed":
                    {
                        int slot = (int?)msg["slot"] ?? -1;
                        string id = msg["id"]?.ToString();
                        string data = msg["d"]?.ToString();
                        if (slot < 0 || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(data)) break;
                        PlacedReceived?.Invoke((byte)slot, id, data);
                        break;
                    }
                case "unplaced":
                    {
                        int slot = (int?)msg["slot"] ?? -1;
                        string id = msg["id"]?.ToString();
                        if (slot < 0 || string.IsNullOrEmpty(id)) break;
                        UnplacedReceived?.Invoke((byte)slot, id);
                        break;
                    }
                case "look":
                    {
                        int slot = (int?)msg["slot"] ?? -1;
                        string d = msg["d"]?.ToString();
                        if (slot < 0 || string.IsNullOrEmpty(d)) break;
                        _peerLooks[(byte)slot] = d;
                        RankedLog.Info(string.Format("[Live] Aussehen von Slot {0}: {1}", slot, d));
                        break;
                    }
                case "gone":
                    {
                        int slot = (int?)msg["slot"] ?? -1;
                        if (slot >= 0)
                        {
                            // State and look go away; names and SteamIDs are replaced below when
                            // the message carries slots.
                            _peers.Remove((byte)slot);
                            _peerLooks.Remove((byte)slot);
                        }
                        ReadSlots(msg["slots"] as JArray);
                        RankedLog.Info(string.Format("[Live] Mitspieler {0} ist weg (Slot {1}).", msg["id"], slot));
                        break;
                    }
                case "chat":
                    {
                        // Mine is true when the sender's id equals the own SteamID.
                        string steamId = msg["id"]?.ToString() ?? string.Empty;
                        ChatEntryReceived?.Invoke(new ChatEntry
                        {
                            Kind = ChatEntryKind.Player,
                            SteamId = steamId,
                            Name = msg["name"]?.ToString() ?? Loc.T("common.anonymous"),
                            Body = msg["m"]?.ToString() ?? string.Empty,
                            Mine = steamId == SteamIdentity.GetSteamId64(),
                            ReceivedAt = Time.realtimeSinceStartup,
                        });
                        break;
                    }
                case "sys":
                    {
                        string name = msg["name"]?.ToString() ?? Loc.T("common.anonymous");
                        // k equal to "leave" gives the leave text; anything else, even a missing
                        // k, gives the join text.
                        string body = msg["k"]?.ToString() == "leave"
                            ? Loc.T("chat.sys.leave", name)
                            : Loc.T("chat.sys.join", name);
                        ChatEntryReceived?.Invoke(new ChatEntry { Kind = ChatEntryKind.System, Body = body, ReceivedAt = Time.realtimeSinceStartup });
                        break;
                    }
                case "pong":
                    {
                        long sentAtMs = (long?)msg["c"] ?? 0L;
                        // Both times come from DateTimeOffset.UtcNow here: sent at 1000 and queued
                        // at 1042 gives 42 ms.
                        LastRttMs = arrivedAtMs - sentAtMs;
                        break;
                    }
            }
        }

        private void ReadLooks(JArray looks)
        {
            // Cleared even for a null array, unlike ReadSlots, which then keeps its tables.
            _peerLooks.Clear();
            if (looks == null) return;
            foreach (var l in looks)
            {
                int slot = (int?)l["slot"] ?? -1;
                string d = l["d"]?.ToString();
                if (slot >= 0 && !string.IsNullOrEmpty(d)) _peerLooks[(byte)slot] = d;
            }
            if (_peerLooks.Count > 0) RankedLog.Info($"[Live] Aussehen von {_peerLooks.Count} Mitspieler(n) aus dem hello.");
        }

        /// <summary>
        /// Den eigenen Steckbrief melden, einmalig und auch dann wenn die Figur
        /// sich waehrend des Rennens geaendert hat.
        /// </summary>
        private void SendLookIfChanged()
        {
            if (!IsConnected || MySlot < 0) return;
            if (Time.realtimeSinceStartup < _nextLookCheck) return;
            // At most one capture every LookCheckSeconds.
            _nextLookCheck = Time.realtimeSinceStartup + LookCheckSeconds;

            string now = RankedPeak.Tracking.GhostAppearance.CaptureLocal()?.Encode();
            // Nothing is sent when no look is captured or the encoding equals the last one sent.
            if (now == null || now == _sentLook) return;

            _sentLook = now;
            SendText(new JObject { ["t"] = "look", ["d"] = now }.ToString(Newtonsoft.Json.Formatting.None));
            RankedLog.Info("[Live] Eigenes Aussehen gemeldet: " + now);
        }

        private void ReadSlots(JArray slots)
        {
            // A message without slots leaves names and SteamIDs as they are.
            if (slots == null) return;
            _peerNames.Clear();
            _peerSteamIds.Clear();
            foreach (var s in slots)
            {
                int slot = (int?)s["slot"] ?? -1;
                if (slot < 0) continue;
                _peerNames[(byte)slot] = s["name"]?.ToString() ?? Loc.T("common.anonymous");
                _peerSteamIds[(byte)slot] = s["steamId"]?.ToString() ?? string.Empty;
            }
        }

        // ------------------------------------------------------------------ Versand

        private async void SendBinary(byte[] payload)
        {
            // The socket current at call time is used.
            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open) return;
            await _sendLock.WaitAsync();
            // Send errors are swallowed; the receive loop queues the close or error.
            try { await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, CancellationToken.None); }
            catch (Exception) { /* die Empfangsschleife meldet den Abbruch */ }
            finally { _sendLock.Release(); }
        }

        private async void SendText(string text)
        {
            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            await _sendLock.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { }
            finally { _sendLock.Release(); }
        }

        // ------------------------------------------------------------------ Bekannt

        /// <summary>Der Anzeigename, den die anderen von mir bekommen.</summary>
        private static string ReadPlayerName()
        => PlayerNameSanitizer.Current(null);
    }
}
