namespace Lanronex.Hardware;

/// <summary>One installed memory module.</summary>
public sealed record MemoryModule(
    double Gb, int Mhz, int RatedMhz,
    string Slot, string Bank, string Part, string Type);

/// <summary>The motherboard maker and product.</summary>
public sealed record BoardInfo(string Maker, string Product);

/// <summary>The BIOS version and release date.</summary>
public sealed record BiosInfo(string Version, string Date);

/// <summary>The current display mode, with the highest refresh rate available.</summary>
public sealed record ScreenInfo(int Width, int Height, int Hz, int MaxHz);
