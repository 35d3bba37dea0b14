// Stand-in for an OMT source device and discovery server, to try OMT Monitor without the network's
// real sources. Serves each named source on 127.0.0.1 to the stand-in libomtnet (stubs/libomtnet):
// 640x360 colour bars with a moving bar at 30 fps, and a 1 kHz stereo sine tone whose peak is --level.
//   dotnet run --project stubs/OMTSource -- --port 6399 --level 0.5 "STUDIO (Cam 1)" "STUDIO (Cam 2)"
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

int discoveryPort = 6399;
float level = 0.5f;
var names = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") discoveryPort = int.Parse(args[++i]);
    else if (args[i] == "--level") level = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
    else names.Add(args[i]);
}
if (names.Count == 0) names.Add("STUDIO (Cam 1)");

const int Width = 640, Height = 360, Fps = 30, SampleRate = 48000, Channels = 2;
const int SamplesPerFrame = SampleRate / Fps;

var lines = new List<string>();
foreach (var name in names)
{
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    lines.Add($"{((IPEndPoint)listener.LocalEndpoint).Port} {name}");
    new Thread(() =>
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }) { IsBackground = true }.Start();
    Console.WriteLine($"Serving {name}");
}

var discovery = new TcpListener(IPAddress.Loopback, discoveryPort);
discovery.Start();
Console.WriteLine($"Discovery server: omt://127.0.0.1:{discoveryPort}");
while (true)
{
    using var client = discovery.AcceptTcpClient();
    using var writer = new StreamWriter(client.GetStream());
    foreach (var line in lines) writer.Write(line + "\n");
}

// Bars left to right: white, yellow, cyan, green, magenta, red, blue, black; below them a white
// block moves over black.
byte[] Bars(long frame)
{
    uint[] colours = [0xFFFFFF, 0xFFFF00, 0x00FFFF, 0x00FF00, 0xFF00FF, 0xFF0000, 0x0000FF, 0x000000];
    var bgra = new byte[Width * Height * 4];
    int blockX = (int)(frame * 8 % Width);
    for (int y = 0; y < Height; y++)
    for (int x = 0; x < Width; x++)
    {
        uint rgb = y < Height * 5 / 6 ? colours[x * 8 / Width] : x >= blockX && x < blockX + 40 ? 0xFFFFFFu : 0;
        int p = (y * Width + x) * 4;
        bgra[p] = (byte)rgb; bgra[p + 1] = (byte)(rgb >> 8); bgra[p + 2] = (byte)(rgb >> 16); bgra[p + 3] = 255;
    }
    return bgra;
}

byte[] Tone(long frame)
{
    var pcm = new byte[SamplesPerFrame * Channels * 4];
    for (int s = 0; s < SamplesPerFrame; s++)
    {
        var value = level * (float)Math.Sin(2 * Math.PI * 1000 * (frame * SamplesPerFrame + s) / SampleRate);
        for (int c = 0; c < Channels; c++)
            BitConverter.TryWriteBytes(pcm.AsSpan((c * SamplesPerFrame + s) * 4), value);
    }
    return pcm;
}

// The receiver first sends the frame types it wants (OMTFrameType: Video = 2, Audio = 4). Each frame
// is then written as the stand-in libomtnet reads it.
void Serve(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        var wanted = new BinaryReader(stream).ReadInt32();
        var w = new BinaryWriter(new BufferedStream(stream));
        var clock = Stopwatch.StartNew();
        for (long frame = 0; ; frame++)
        {
            var wait = frame * 1000 / Fps - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
            long timestamp = frame * 10_000_000 / Fps;
            if ((wanted & 2) != 0)
                Write(w, 2, timestamp, [Width, Height, Fps, 1, 709, 0, 0, 0], Bars(frame));
            if ((wanted & 4) != 0)
                Write(w, 4, timestamp, [0, 0, 0, 0, 0, SampleRate, Channels, SamplesPerFrame], Tone(frame));
            w.Flush();
        }
    }
    catch (IOException) { }
}

static void Write(BinaryWriter w, int type, long timestamp, int[] fields, byte[] data)
{
    w.Write(type);
    w.Write(timestamp);
    foreach (var f in fields) w.Write(f);
    w.Write(data.Length);
    w.Write(data);
}
