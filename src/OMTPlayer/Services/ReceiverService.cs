using OMTPlayer.Models;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OMTPlayer.Services;

/// <summary>
/// Receives connected OMT sources through libomtnet's OMTReceive, one receive loop thread a source.
/// Video is converted to JPEG, audio is handed on as OMT delivers it (32-bit float planar) with its
/// per-channel peaks.
/// </summary>
public sealed class ReceiverService : IDisposable
{
    private readonly DiscoveryService _discovery;
    private readonly ILogger<ReceiverService> _logger;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    // The hub sends about 15 fps a source, so frames are not encoded faster than that.
    private static readonly long JpegIntervalTicks = TimeSpan.FromMilliseconds(66).Ticks;

    public event Action<string, byte[]>? VideoFrame;
    public event Action<string, byte[], int, int, int>? AudioData;
    public event Action<string, float[]>? AudioLevels;
    public event Action<string, ReceiverStats>? StatsUpdated;
    public event Action<string, bool>? ConnectionChanged;
    public event Action<string, object>? AudioDiagnostic;

    private sealed class Session
    {
        public required string Id;
        public required IDisposable Receiver;
        public required Thread Thread;
        public volatile bool Stopping;
        public int Width, Height, SampleRate, Channels, SamplesPerChannel;
        public double FrameRate, Fps;
        public PixelFormat PixelFormat;
        public ColorSpace ColorSpace;
        public long VideoFrames, AudioFrames, LastJpegTicks;
    }

    public ReceiverService(DiscoveryService discovery, ILogger<ReceiverService> logger)
    {
        _discovery = discovery;
        _logger = logger;
    }

    /// <summary>
    /// False for unknown or lost ids, or when libomtnet fails. Connecting an id that is connected
    /// replaces the old receiver.
    /// </summary>
    public bool Connect(string sourceId, ConnectRequest req)
    {
        var address = _discovery.ResolveAddress(sourceId);
        if (address is null) return false;
        Session session;
        try { session = Open(sourceId, address, req); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connect to {Address} failed", address);
            return false;
        }
        if (_sessions.TryGetValue(sourceId, out var old)) Stop(old);
        _sessions[sourceId] = session;
        session.Thread.Start();
        _logger.LogInformation("Connected: {Address}", address);
        ConnectionChanged?.Invoke(sourceId, true);
        return true;
    }

    public void Disconnect(string sourceId)
    {
        if (!_sessions.TryRemove(sourceId, out var session)) return;
        Stop(session);
        ConnectionChanged?.Invoke(sourceId, false);
    }

    public bool IsConnected(string sourceId) => _sessions.ContainsKey(sourceId);

    public ReceiverStats? GetStats(string sourceId) =>
        _sessions.TryGetValue(sourceId, out var s) ? Stats(s) : null;

    public List<ReceiverStats> GetAllStats() => _sessions.Values.Select(Stats).ToList();

    public void Dispose()
    {
        foreach (var id in _sessions.Keys) Disconnect(id);
    }

    private static ReceiverStats Stats(Session s) => new(
        s.Id, !s.Stopping, s.Width, s.Height, s.FrameRate, s.PixelFormat, s.ColorSpace,
        s.VideoFrames, s.AudioFrames, s.Fps, s.SampleRate, s.Channels);

    private static void Stop(Session s)
    {
        s.Stopping = true;
        if (s.Thread != Thread.CurrentThread && s.Thread.IsAlive) s.Thread.Join(2000);
        s.Receiver.Dispose();
    }

    /// <summary>
    /// NoInlining keeps libomtnet types out of Connect's compiled code, so a missing DLL throws
    /// inside its try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Session Open(string id, string address, ConnectRequest req)
    {
        var types = Enum.Parse<libomtnet.OMTFrameType>(req.Mode.ToString());
        // PA16 is delivered only by the format that allows all four.
        var format = req.PreferredFormat == PreferredVideoFormat.PA16
            ? libomtnet.OMTPreferredVideoFormat.UYVYorUYVAorP216orPA16
            : Enum.Parse<libomtnet.OMTPreferredVideoFormat>(req.PreferredFormat.ToString());
        var receiver = new libomtnet.OMTReceive(address, types, format,
            Enum.Parse<libomtnet.OMTReceiveFlags>(req.Flags.ToString()));
        receiver.SetSuggestedQuality(Enum.Parse<libomtnet.OMTQuality>(req.Quality.ToString()));
        Session? session = null;
        session = new Session
        {
            Id = id,
            Receiver = receiver,
            Thread = new Thread(() => ReceiveLoop(session!, receiver, types)) { IsBackground = true, Name = "OMT " + address },
        };
        return session;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReceiveLoop(Session s, libomtnet.OMTReceive receiver, libomtnet.OMTFrameType types)
    {
        var frame = new libomtnet.OMTMediaFrame();
        long lastVideoFrames = 0, lastTick = Environment.TickCount64;
        while (!s.Stopping)
        {
            try
            {
                if (receiver.Receive(types, 100, ref frame))
                {
                    if (frame.Type == libomtnet.OMTFrameType.Video) OnVideo(s, ref frame);
                    else if (frame.Type == libomtnet.OMTFrameType.Audio) OnAudio(s, ref frame);
                }
                var elapsed = Environment.TickCount64 - lastTick;
                if (elapsed >= 1000)
                {
                    s.Fps = Math.Round((s.VideoFrames - lastVideoFrames) * 1000.0 / elapsed, 1);
                    lastVideoFrames = s.VideoFrames;
                    lastTick += elapsed;
                    StatsUpdated?.Invoke(s.Id, Stats(s));
                }
            }
            catch (Exception ex) when (!s.Stopping)
            {
                _logger.LogError(ex, "Receive error on {Id}", s.Id);
            }
        }
    }

    private void OnVideo(Session s, ref libomtnet.OMTMediaFrame f)
    {
        s.VideoFrames++;
        s.Width = f.Width;
        s.Height = f.Height;
        s.FrameRate = f.FrameRateD == 0 ? 0 : Math.Round((double)f.FrameRateN / f.FrameRateD, 2);
        s.PixelFormat = Enum.Parse<PixelFormat>(((libomtnet.OMTCodec)f.Codec).ToString());
        bool bt709 = f.ColorSpace == libomtnet.OMTColorSpace.BT709
            || (f.ColorSpace == libomtnet.OMTColorSpace.Undefined && f.Height >= 720);
        s.ColorSpace = bt709 ? ColorSpace.BT709 : ColorSpace.BT601;

        var now = DateTime.UtcNow.Ticks;
        if (VideoFrame is null || now - s.LastJpegTicks < JpegIntervalTicks) return;
        s.LastJpegTicks = now;

        var data = new byte[f.DataLength];
        Marshal.Copy(f.Data, data, 0, data.Length);
        var info = new SKImageInfo(f.Width, f.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        int rowBytes = f.Stride;
        if (s.PixelFormat != PixelFormat.BGRA)
        {
            data = ToBgra(data, s.PixelFormat, f.Width, f.Height, f.Stride, bt709);
            rowBytes = f.Width * 4;
        }
        using var image = SKImage.FromPixelCopy(info, data, rowBytes);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 80);
        VideoFrame?.Invoke(s.Id, jpeg.ToArray());
    }

    /// <summary>
    /// UYVY (and UYVA, whose alpha plane a JPEG can't hold) or 16-bit P216 (and PA16) to BGRA.
    /// P216 is a Y plane, then an interleaved UV plane with the same stride.
    /// </summary>
    private static byte[] ToBgra(byte[] d, PixelFormat format, int width, int height, int stride, bool bt709)
    {
        var (kr, kb) = bt709 ? (0.2126, 0.0722) : (0.299, 0.114);
        bool p216 = format is PixelFormat.P216 or PixelFormat.PA16;
        int uvPlane = stride * height;
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int pair = y * stride + (x & ~1) * 2;
            double luma, cb, cr;
            if (p216)
            {
                luma = BitConverter.ToUInt16(d, y * stride + x * 2) / 256.0;
                cb = BitConverter.ToUInt16(d, uvPlane + pair) / 256.0;
                cr = BitConverter.ToUInt16(d, uvPlane + pair + 2) / 256.0;
            }
            else
            {
                luma = d[pair + 1 + (x & 1) * 2];
                cb = d[pair];
                cr = d[pair + 2];
            }
            double yn = (luma - 16) / 219, cbn = (cb - 128) / 224, crn = (cr - 128) / 224;
            double r = yn + 2 * (1 - kr) * crn, b = yn + 2 * (1 - kb) * cbn;
            double g = (yn - kr * r - kb * b) / (1 - kr - kb);
            int o = (y * width + x) * 4;
            bgra[o] = ToByte(b);
            bgra[o + 1] = ToByte(g);
            bgra[o + 2] = ToByte(r);
            bgra[o + 3] = 255;
        }
        return bgra;
    }

    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);

    private void OnAudio(Session s, ref libomtnet.OMTMediaFrame f)
    {
        s.AudioFrames++;
        if (f.SampleRate != s.SampleRate || f.Channels != s.Channels || f.SamplesPerChannel != s.SamplesPerChannel)
        {
            s.SampleRate = f.SampleRate;
            s.Channels = f.Channels;
            s.SamplesPerChannel = f.SamplesPerChannel;
            _logger.LogInformation("Audio format of {Id}: {Rate} Hz, {Channels} ch, {Samples} samples", s.Id, f.SampleRate, f.Channels, f.SamplesPerChannel);
            AudioDiagnostic?.Invoke(s.Id, new
            {
                sampleRate = f.SampleRate,
                channels = f.Channels,
                samplesPerChannel = f.SamplesPerChannel,
                codec = ((libomtnet.OMTCodec)f.Codec).ToString(),
            });
        }

        var pcm = new byte[f.DataLength];
        Marshal.Copy(f.Data, pcm, 0, pcm.Length);
        var samples = MemoryMarshal.Cast<byte, float>(pcm);
        var peaks = new float[f.Channels];
        for (int c = 0; c < f.Channels; c++)
            foreach (var v in samples.Slice(c * f.SamplesPerChannel, f.SamplesPerChannel))
                peaks[c] = Math.Max(peaks[c], Math.Abs(v));

        AudioData?.Invoke(s.Id, pcm, f.SampleRate, f.Channels, f.SamplesPerChannel);
        AudioLevels?.Invoke(s.Id, peaks);
    }
}
