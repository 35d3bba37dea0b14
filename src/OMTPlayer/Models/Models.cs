namespace OMTPlayer.Models;

public enum ColorSpace { BT601, BT709, BT2020 }

[Flags]
public enum FrameType
{
    Video    = 1,

    Audio    = 2,

    Metadata = 4,
}

public enum PreferredVideoFormat
{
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
