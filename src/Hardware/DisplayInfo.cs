namespace Lanronex.Hardware;

/// <summary>
/// Immutable snapshot of one connected screen. Hz can be below MaxHz when a slower mode is applied,
/// and AdapterId links it to its graphics card.
/// </summary>
public sealed record DisplayInfo(
    string Adapter,   // GPU name the display hangs off
    string AdapterId, // adapter device ID, a prefix of its PNP ID — e.g. PCI\VEN_10DE&DEV_13C2&SUBSYS_...&REV_A1
    int Width,        // native panel width
    int Height,       // native panel height
    int Hz,          // active refresh rate — currently-applied mode
    int MaxHz,       // highest hz across modes at the native resolution
    bool Primary       // primary display
);
