namespace Lanronex.Hardware;

/// <summary>
/// Immutable snapshot of one connected screen. Hz can be below MaxHz when a slower mode is applied,
/// and AdapterId links it to its graphics card.
/// </summary>
public sealed record DisplayInfo(
    string Adapter,   // GPU name the display hangs off
    string AdapterId, // "vendor:device" — e.g. 10de:13c2
    int Width,        // native panel width
    int Height,       // native panel height
    int Hz,          // active refresh rate — currently-applied mode
    int MaxHz,       // highest hz across modes at the native resolution
    bool Primary       // primary display
);
