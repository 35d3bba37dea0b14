// Stand-in for libomtnet.dll and libvmx (Open Media Transport), with only the members OMT Monitor
// calls, under the real API's names and values. Discovery asks the stand-in discovery server named
// by the DiscoveryServer setting (omt://host:port) for its sources; with none set it finds nothing.
// OMTReceive takes BGRA video and planar float audio from a stand-in source (stubs/OMTSource) over
// TCP and hands them out through Receive in the format the real library would deliver.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace libomtnet;

[Flags] public enum OMTFrameType { None = 0, Metadata = 1, Video = 2, Audio = 4 }
public enum OMTPreferredVideoFormat { UYVY = 0, UYVYorBGRA = 1, BGRA = 2, UYVYorUYVA = 3, UYVYorUYVAorP216orPA16 = 4, P216 = 5 }
[Flags] public enum OMTReceiveFlags { None = 0, Preview = 1, IncludeCompressed = 2, CompressedOnly = 4 }
public enum OMTQuality { Default = 0, Low = 1, Medium = 50, High = 100 }
public enum OMTColorSpace { Undefined = 0, BT601 = 601, BT709 = 709 }
[Flags] public enum OMTVideoFlags { None = 0, Interlaced = 1, Alpha = 2, PreMultiplied = 4, Preview = 8, HighBitDepth = 16 }

public enum OMTCodec
{
    UYVY = 0x59565955, UYVA = 0x41565955, BGRA = 0x41524742, P216 = 0x36313250, PA16 = 0x36314150,
    YUY2 = 0x32595559, NV12 = 0x3231564E, YV12 = 0x32315659, FPA1 = 0x31415046,
}

[StructLayout(LayoutKind.Sequential)]
public struct OMTMediaFrame
{
    public OMTFrameType Type;
    public long Timestamp;
    public int Codec;
    public int Width;
    public int Height;
    public int Stride;
    public OMTVideoFlags Flags;
    public int FrameRateN;
    public int FrameRateD;
    public float AspectRatio;
    public OMTColorSpace ColorSpace;
    public int SampleRate;
    public int Channels;
    public int SamplesPerChannel;
    public IntPtr Data;
    public int DataLength;
}

public sealed class OMTSettings
{
    private static readonly OMTSettings Instance = new();
    private readonly ConcurrentDictionary<string, string> _values = new();

    public static OMTSettings GetInstance() => Instance;
    public void SetString(string name, string value) => _values[name] = value;
    public string GetString(string name) => _values.TryGetValue(name, out var v) ? v : "";
}

public sealed class OMTDiscovery
{
    private static readonly Lazy<OMTDiscovery> Instance = new(() => new OMTDiscovery());
    // As in the real library, the setting is read when the instance is created.
    private readonly string _server = OMTSettings.GetInstance().GetString("DiscoveryServer");

    public static OMTDiscovery GetInstance() => Instance.Value;

    public string[] GetAddresses() => Query().Keys.ToArray();

    /// <summary>The stand-in server answers one line "PORT NAME" a source, on the server's host.</summary>
    internal Dictionary<string, (string Host, int Port)> Query()
    {
        var found = new Dictionary<string, (string, int)>();
        if (!Uri.TryCreate(_server, UriKind.Absolute, out var uri)) return found;
        try
        {
            // A blocking connect: waiting on ConnectAsync from a busy thread pool could time out.
            using var client = new TcpClient(uri.Host, uri.Port);
            using var reader = new StreamReader(client.GetStream());
            while (reader.ReadLine() is { } line)
            {
                var parts = line.Split(' ', 2);
                found[parts[1]] = (uri.Host, int.Parse(parts[0]));
            }
        }
        catch (Exception e) when (e is SocketException or IOException) { }
        return found;
    }
}

public sealed class OMTReceive : IDisposable
{
    private readonly TcpClient _client = new();
    private readonly OMTPreferredVideoFormat _format;
    private readonly BlockingCollection<(OMTMediaFrame Frame, byte[] Data)> _frames = new(8);
    private GCHandle _held;

    public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags)
    {
        if (!OMTDiscovery.GetInstance().Query().TryGetValue(address, out var at))
            throw new ArgumentException("Source not found: " + address);
        _format = format;
        _client.Connect(at.Host, at.Port);
        var stream = _client.GetStream();
        stream.Write(BitConverter.GetBytes((int)frameTypes));
        new Thread(() => ReadLoop(new BinaryReader(new BufferedStream(stream)))) { IsBackground = true }.Start();
    }

    /// <summary>The stand-in source sends one quality.</summary>
    public void SetSuggestedQuality(OMTQuality quality) { }

    /// <summary>Frame data stays valid until the next call, as with the real library.</summary>
    public bool Receive(OMTFrameType frameTypes, int millisecondsTimeout, ref OMTMediaFrame frame)
    {
        if (_held.IsAllocated) _held.Free();
        var until = Environment.TickCount64 + millisecondsTimeout;
        while (_frames.TryTake(out var next, (int)Math.Max(0, until - Environment.TickCount64)))
        {
            if ((next.Frame.Type & frameTypes) == 0) continue;
            _held = GCHandle.Alloc(next.Data, GCHandleType.Pinned);
            frame = next.Frame;
            frame.Data = _held.AddrOfPinnedObject();
            return true;
        }
        return false;
    }

    // Each frame on the wire: type, timestamp, width, height, frame rate N and D, colour space,
    // sample rate, channels, samples per channel, data length, then BGRA or planar float data.
    private void ReadLoop(BinaryReader r)
    {
        try
        {
            while (true)
            {
                var f = new OMTMediaFrame
                {
                    Type = (OMTFrameType)r.ReadInt32(), Timestamp = r.ReadInt64(), Width = r.ReadInt32(),
                    Height = r.ReadInt32(), FrameRateN = r.ReadInt32(), FrameRateD = r.ReadInt32(),
                    ColorSpace = (OMTColorSpace)r.ReadInt32(), SampleRate = r.ReadInt32(),
                    Channels = r.ReadInt32(), SamplesPerChannel = r.ReadInt32(),
                };
                var data = r.ReadBytes(r.ReadInt32());
                if (f.Type == OMTFrameType.Audio) f.Codec = (int)OMTCodec.FPA1;
                else data = Decode(ref f, data);
                f.DataLength = data.Length;
                _frames.Add((f, data));
            }
        }
        catch { /* the source closed, or this receiver was disposed */ }
    }

    /// <summary>
    /// BGRA for BGRA, P216 for P216, else UYVY: the stand-in source has neither alpha nor high bit
    /// depth, so the "or" formats give UYVY.
    /// </summary>
    private byte[] Decode(ref OMTMediaFrame f, byte[] bgra)
    {
        f.AspectRatio = (float)f.Width / f.Height;
        if (_format == OMTPreferredVideoFormat.BGRA)
        {
            f.Codec = (int)OMTCodec.BGRA;
            f.Stride = f.Width * 4;
            return bgra;
        }
        bool p216 = _format == OMTPreferredVideoFormat.P216;
        f.Codec = (int)(p216 ? OMTCodec.P216 : OMTCodec.UYVY);
        f.Stride = f.Width * 2;
        var (kr, kb) = f.ColorSpace == OMTColorSpace.BT601 ? (0.299, 0.114) : (0.2126, 0.0722);
        var output = new byte[f.Stride * f.Height * (p216 ? 2 : 1)];
        int uvPlane = f.Stride * f.Height;
        for (int y = 0; y < f.Height; y++)
        for (int x = 0; x < f.Width; x += 2)
        {
            double cb = 0, cr = 0;
            for (int i = 0; i < 2; i++)
            {
                int p = (y * f.Width + x + i) * 4;
                double b = bgra[p] / 255.0, g = bgra[p + 1] / 255.0, r = bgra[p + 2] / 255.0;
                double luma = kr * r + (1 - kr - kb) * g + kb * b;
                cb += (b - luma) / (2 * (1 - kb)) / 2;
                cr += (r - luma) / (2 * (1 - kr)) / 2;
                double yv = 16 + 219 * luma;
                if (p216) Put16(output, y * f.Stride + (x + i) * 2, yv);
                else output[y * f.Stride + x * 2 + 1 + i * 2] = (byte)Math.Round(yv);
            }
            double u = 128 + 224 * cb, v = 128 + 224 * cr;
            if (p216)
            {
                Put16(output, uvPlane + y * f.Stride + x * 2, u);
                Put16(output, uvPlane + y * f.Stride + x * 2 + 2, v);
            }
            else
            {
                output[y * f.Stride + x * 2] = (byte)Math.Round(u);
                output[y * f.Stride + x * 2 + 2] = (byte)Math.Round(v);
            }
        }
        return output;
    }

    private static void Put16(byte[] to, int at, double eightBit) =>
        BitConverter.TryWriteBytes(to.AsSpan(at), (ushort)Math.Round(eightBit * 256));

    public void Dispose()
    {
        _client.Dispose();
        _frames.CompleteAdding();
        if (_held.IsAllocated) _held.Free();
    }
}
