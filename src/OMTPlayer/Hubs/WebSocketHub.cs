/*
 * Pushes live state to browser WebSocket clients and takes simple JSON commands from them. The
 * constructor subscribes to discovery and receiver events and turns each into a broadcast.
 * Sources, stats, levels and connection changes go out as {type, data} JSON text, while video
 * JPEGs and audio PCM go out as binary packets. HandleAsync owns one client from accept to close:
 * it registers the socket in the shared client table, sends a catch-up snapshot, then reads
 * commands until the socket closes. Broadcasts walk that same table and prune dead sockets, and
 * each ClientEntry lets only one send run on its socket at a time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using OMTPlayer.Models;
using OMTPlayer.Services;

namespace OMTPlayer.Hubs;

public sealed class WebSocketHub : IDisposable
{
    private readonly ILogger<WebSocketHub> _logger;
    private readonly ConcurrentDictionary<string, ClientEntry> _clients = new();
    /// <summary>
    /// Holds, per source, the UtcNow tick of the last video frame that passed the rate limit; the
    /// value is 0 until the first frame.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastFrameTick = new();
    private readonly DiscoveryService _discovery;
    private readonly ReceiverService _receiver;
    /// <summary>
    /// Either 0 or 1, switched with Interlocked. It is 1 while a video broadcast for any source is
    /// running.
    /// </summary>
    private int _broadcastBusy;

    /// <summary>
    /// Camel case makes WsMessage serialise as type and data. The same options are used to read
    /// incoming connect data.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    // ~15 fps cap per source; binary packets are fan-out across all clients
    private static readonly long FrameIntervalTicks = TimeSpan.FromMilliseconds(66).Ticks;

    // Per-client send lock — slow clients drop frames instead of blocking
    private sealed class ClientEntry : IDisposable
    {
        public WebSocket Socket { get; }
        /// <summary>
        /// Allows one send at a time per socket, because a WebSocket permits only one outstanding
        /// SendAsync. Without it, a broadcast and a direct reply to the same client could overlap.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public ClientEntry(WebSocket socket) => Socket = socket;

        /// <summary>
        /// Drops the message without throwing when the socket is not open or the lock is not free
        /// within 500 ms, so callers cannot tell a dropped message from a sent one.
        /// </summary>
        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            if (Socket.State != WebSocketState.Open) return;
            // Try-acquire with timeout, so one slow client can't stall the whole fan-out
            bool got = await _sendLock.WaitAsync(500);   // 500ms max wait for slow client
            if (!got) return;
            try
            {
                // Checked again after the wait, because the socket may have closed while this call
                // was queued.
                if (Socket.State != WebSocketState.Open) return;
                using var cts = new CancellationTokenSource(2000);
                await Socket.SendAsync(new ArraySegment<byte>(data), type, true, cts.Token);
            }
            catch (OperationCanceledException) { /* stalled 2 s: cancelling aborts the socket, and the next broadcast drops the client */ }
            finally { _sendLock.Release(); }
        }

        public void Dispose() => _sendLock.Dispose();
    }

    public WebSocketHub(ILogger<WebSocketHub> logger, DiscoveryService discovery, ReceiverService receiver)
    {
        _logger = logger;
        _discovery = discovery;
        _receiver = receiver;

        // These handlers discard the Task that BroadcastJson returns, so each event starts a
        // broadcast and returns at once, and several broadcasts can run together.
        _discovery.SourcesChanged += list => BroadcastJson("sources_updated", list);
        _receiver.VideoFrame      += (id, jpeg) => SendVideoFrame(id, jpeg);
        _receiver.AudioData       += (id, pcm, sr, ch, spc) => SendAudioData(id, pcm, sr, ch, spc);
        _receiver.AudioLevels     += (id, lvl) => BroadcastJson("audio_levels", new { sourceId = id, levels = lvl });
        _receiver.StatsUpdated    += (id, s)  => BroadcastJson("stats", s);
        _receiver.ConnectionChanged += (id, c) => BroadcastJson(c ? "connected" : "disconnected", new { sourceId = id });
        _receiver.AudioDiagnostic += (id, diag) => BroadcastJson("audio_diagnostic", new { sourceId = id, diag });
    }

    public async Task HandleAsync(HttpContext ctx, WebSocket ws)
    {
        // A short id for logs and the client table: the first 8 hex digits of a new GUID.
        var cid = Guid.NewGuid().ToString("N")[..8];
        var entry = new ClientEntry(ws);
        _clients.TryAdd(cid, entry);
        _logger.LogInformation("WS client {Id} connected", cid);

        try
        {
            // Catch-up: send current state so late/new clients don't miss sources/stats
            await SendJson(entry, "sources_updated", _discovery.GetSources());
            // Only connected receivers are announced, each as a connected message followed by its
            // stats, which are the same messages a live client gets from the events.
            foreach (var s in _receiver.GetAllStats())
            {
                if (s.Connected)
                {
                    await SendJson(entry, "connected", new { sourceId = s.SourceId });
                    await SendJson(entry, "stats", s);
                }
            }

            var buf = new byte[4096];
            while (ws.State == WebSocketState.Open)
            {
                // With CancellationToken.None, the loop ends only when the client sends Close or
                // the socket fails; a failure throws out to the catches below.
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    var raw = Encoding.UTF8.GetString(buf, 0, r.Count);
                    // Commands are awaited one at a time, so a slow command delays reading this
                    // client's next message.
                    await HandleMessage(entry, cid, raw);
                }
            }
        }
        catch (WebSocketException) { /* client closed abruptly */ }
        catch (Exception ex) { _logger.LogError(ex, "WS error {Id}", cid); }
        finally
        {
            // The entry is removed before it is disposed, so broadcasts started afterwards no
            // longer find it.
            _clients.TryRemove(cid, out _);
            entry.Dispose();
            _logger.LogInformation("WS client {Id} disconnected", cid);
            // A close is attempted only if neither side has already finished the socket, and any
            // error while closing is ignored.
            if (ws.State != WebSocketState.Closed && ws.State != WebSocketState.Aborted)
            {
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch { }
            }
        }
    }

    private async Task HandleMessage(ClientEntry client, string cid, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A missing type or data property throws, and the catch below reports that back to
            // this client as an error. A message with an unknown type is ignored.
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";

            switch (type)
            {
                case "connect":
                    var data = doc.RootElement.GetProperty("data");
                    // JsonOpts has no enum converter, so mode, quality, preferredFormat and flags
                    // must arrive as numbers. A null result falls back to a request with an empty
                    // SourceId.
                    var req  = JsonSerializer.Deserialize<ConnectRequest>(data.GetRawText(), JsonOpts) ?? new ConnectRequest();
                    // Only a failed connect gets a reply here; a successful one sends nothing
                    // directly to the caller.
                    if (!_receiver.Connect(req.SourceId, req))
                        await SendJson(client, "error", new { message = "Failed to connect to source" });
                    break;

                case "disconnect":
                    var sid = doc.RootElement.GetProperty("data").GetProperty("sourceId").GetString() ?? "";
                    _receiver.Disconnect(sid);
                    break;

                case "get_sources":
                    await SendJson(client, "sources_updated", _discovery.GetSources());
                    break;

                case "get_stats":
                    var sid2 = doc.RootElement.GetProperty("data").GetProperty("sourceId").GetString() ?? "";
                    var stats = _receiver.GetStats(sid2);
                    if (stats != null) await SendJson(client, "stats", stats);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Message handling error from {Id}", cid);
            // The exception text goes only to the client whose message failed.
            await SendJson(client, "error", new { message = ex.Message });
        }
    }

    private void SendVideoFrame(string sourceId, byte[] jpeg)
    {
        // Rate limit per source with a 66 ms interval: of frames at 0, 30, 70 and 100 ms, only
        // those at 0 and 70 pass, which gives about 15 per second at most.
        var now  = DateTime.UtcNow.Ticks;
        var last = _lastFrameTick.GetOrAdd(sourceId, 0L);
        if (now - last < FrameIntervalTicks) return;
        // The timestamp is stored before the busy check, so a frame dropped as busy still starts a
        // new 66 ms interval for its source.
        _lastFrameTick[sourceId] = now;

        // Drop frame if another broadcast is in progress — prevents 100 Tasks from queuing
        if (Interlocked.CompareExchange(ref _broadcastBusy, 1, 0) != 0) return;

        // Video packet layout is a four-byte marker, the id length as a uint at offset 4, the
        // UTF-8 id from offset 8, then the JPEG. For the id cam1 the header is 12 bytes and the
        // JPEG starts at 12.
        var idBytes = Encoding.UTF8.GetBytes(sourceId);
        int headerSize = 8 + idBytes.Length;
        var packet = new byte[headerSize + jpeg.Length];
        packet[0] = 0x4F; packet[1] = 0x4D; packet[2] = 0x54; packet[3] = 0x56;
        BitConverter.GetBytes((uint)idBytes.Length).CopyTo(packet, 4);
        idBytes.CopyTo(packet, 8);
        jpeg.CopyTo(packet, headerSize);
        // The flag is cleared when the whole fan-out finishes, whether it succeeded or failed, so
        // only one video packet is being broadcast at a time.
        BroadcastRaw(packet, WebSocketMessageType.Binary).ContinueWith(_ => Interlocked.Exchange(ref _broadcastBusy, 0));
    }

    private void SendAudioData(string sourceId, byte[] pcmBytes, int sampleRate, int channels, int samplesPerChannel)
    {
        var idBytes = Encoding.UTF8.GetBytes(sourceId);
        int nameLen = idBytes.Length;
        // Rounds the id length up to a multiple of 4, for example 5 to 8, so the three uint fields
        // and the PCM all start on 4-byte offsets. The padding bytes stay zero because the array
        // is new.
        int namePad = (nameLen + 3) & ~3;
        // For a 5-byte id the header is 8 + 8 + 12 = 28 bytes, with sample rate at 16, channels at
        // 20, samples per channel at 24 and the PCM from 28.
        int headerSize = 8 + namePad + 4 + 4 + 4;
        var packet = new byte[headerSize + pcmBytes.Length];
        // Uses the same marker as video except for the fourth byte, which tells audio packets
        // apart.
        packet[0] = 0x4F; packet[1] = 0x4D; packet[2] = 0x54; packet[3] = 0x41;
        BitConverter.GetBytes((uint)nameLen).CopyTo(packet, 4);
        idBytes.CopyTo(packet, 8);
        int p = 8 + namePad;
        BitConverter.GetBytes((uint)sampleRate).CopyTo(packet, p);
        BitConverter.GetBytes((uint)channels).CopyTo(packet, p + 4);
        BitConverter.GetBytes((uint)samplesPerChannel).CopyTo(packet, p + 8);
        pcmBytes.CopyTo(packet, headerSize);
        // Audio is neither rate limited nor gated by the busy flag, and this Task is not awaited,
        // so audio broadcasts can overlap each other and video ones.
        BroadcastRaw(packet, WebSocketMessageType.Binary);
    }

    private async Task SendJson(ClientEntry client, string type, object data)
    {
        // Used for replies to one client; unlike BroadcastRaw, it does not remove the client when
        // its socket is closed.
        if (client.Socket.State != WebSocketState.Open) return;
        var json  = JsonSerializer.Serialize(new WsMessage { Type = type, Data = data }, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(json);
        await client.SendAsync(bytes, WebSocketMessageType.Text);
    }

    private async Task BroadcastJson(string type, object data)
    {
        var json  = JsonSerializer.Serialize(new WsMessage { Type = type, Data = data }, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(json);
        await BroadcastRaw(bytes, WebSocketMessageType.Text);
    }

    /// <summary>
    /// Clients are served one after another, so each slow client can hold up the next by its 500 ms
    /// lock wait plus the 2 s send timeout.
    /// </summary>
    private async Task BroadcastRaw(byte[] data, WebSocketMessageType msgType)
    {
        var dead = new List<string>();
        foreach (var (id, client) in _clients)
        {
            if (client.Socket.State != WebSocketState.Open) { dead.Add(id); continue; }
            try { await client.SendAsync(data, msgType); }
            catch { dead.Add(id); }
        }
        // Removal waits until the loop ends. TryRemove fails if HandleAsync already removed the
        // id, so this path disposes only entries it actually removed.
        foreach (var id in dead)
            if (_clients.TryRemove(id, out var stale))
                stale.Dispose();
    }

    /// <summary>
    /// Disposes every client's send lock and empties the table; the sockets themselves are not
    /// closed here.
    /// </summary>
    public void Dispose()
    {
        foreach (var (_, client) in _clients)
            client.Dispose();
        _clients.Clear();
    }
}
