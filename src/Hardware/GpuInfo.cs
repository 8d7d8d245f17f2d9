namespace Lanronex.Hardware;

/// <summary>
/// Immutable snapshot of one graphics card. Zero in BarMb, LinkWidth or MaxLinkWidth means unknown,
/// so compare lane counts only when both are nonzero.
/// </summary>
public sealed record GpuInfo(
    string Name,      // adapter name
    string Driver,     // driver version
    string DriverDate, // driver date
    long VramMb,      // dedicated VRAM, MB
    long BarMb,       // PCI resizable-BAR size, MB (0 if unknown)
    int Displays,    // attached-display count
    bool Primary,     // hosts the attached primary display
    int LinkWidth,   // PCIe lanes now in use (0 if unavailable)
    int MaxLinkWidth  // PCIe lanes the card supports (0 if unavailable)
);
