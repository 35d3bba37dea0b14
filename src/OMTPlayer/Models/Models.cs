/*
 * Shared data types for the player. The enums describe frame kinds, pixel formats, colour spaces
 * and quality. ConnectRequest carries a client's connect options, SourceInfo describes one
 * discovered source, WsMessage is the {type, data} envelope sent to WebSocket clients, and
 * ReceiverStats is a per-receiver snapshot.
 */
namespace OMTPlayer.Models;

public enum ColorSpace { BT601, BT709, BT2020 }

/// <summary>
/// Values combine as bits, so Video | Audio is 3 and all three kinds together is 7.
/// </summary>
[Flags]
public enum FrameType
{
    Video    = 1,
    Audio    = 2,
    Metadata = 4,
}

public enum PreferredVideoFormat
{
    /// <summary>
    /// These values are 0 to 3 in declaration order and do not match PixelFormat's numbers; for
    /// example, BGRA is 1 here but 2 there.
    /// </summary>
    UYVY,
    BGRA,
    P216,
    PA16,
}

public enum PixelFormat
{
    UYVY = 0,
    UYVA = 1,
    BGRA = 2,
    P216 = 3,
    PA16 = 4,
    YUY2 = 5,
    NV12 = 6,
    YV12 = 7,
}

public enum Quality
{
    Default = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

[Flags]
public enum ReceiveFlags
{
    None = 0,
}

public sealed class SourceInfo
{
    public string Id { get; init; } = "";
    public string FullName { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string SourceName { get; init; } = "";
    public bool IsAvailable { get; set; }
    public DateTime DiscoveredAt { get; init; }
}

public sealed class ConnectRequest
{
    public string SourceId { get; set; } = "";
    /// <summary>
    /// Defaults to video and audio, value 3, when the request leaves Mode out.
    /// </summary>
    public FrameType Mode { get; set; } = FrameType.Video | FrameType.Audio;
    public Quality Quality { get; set; } = Quality.Default;
    public PreferredVideoFormat PreferredFormat { get; set; } = PreferredVideoFormat.UYVY;
    public ReceiveFlags Flags { get; set; } = ReceiveFlags.None;
}

public sealed class WsMessage
{
    public string Type { get; set; } = "";
    public object? Data { get; set; }
}

/// <summary>
/// A snapshot of one receiver. Fps is measured over the last second; FrameRate is what the source
/// declares.
/// </summary>
public sealed record ReceiverStats(
    string SourceId, bool Connected, int Width, int Height, double FrameRate,
    PixelFormat PixelFormat, ColorSpace ColorSpace, long VideoFrames, long AudioFrames,
    double Fps, int SampleRate, int Channels);
