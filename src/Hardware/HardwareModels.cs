using System.Collections.Generic;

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

/// <summary>One physical disk; MediaKind and Bus stay empty where Windows does not say.</summary>
public sealed record DiskInfo(string Name, string MediaKind, string Bus, double Gb);

/// <summary>Size and free space of the drive Windows runs from, in decimal GB like drive labels.</summary>
public sealed record DriveSpace(string Drive, double TotalGb, double FreeGb);

/// <summary>The active power scheme.</summary>
public sealed record PowerPlan(string Guid, string Name);

/// <summary>
/// One whole scan, as posted to the page. SystemDrive and PowerPlan are null where Windows
/// could not tell them.
/// </summary>
public sealed record HardwareScan(
    CpuInfo Cpu,
    List<GpuInfo> Gpus,
    List<MemoryModule> Ram,
    BoardInfo Board,
    BiosInfo Bios,
    ScreenInfo Screen,
    List<DiskInfo> Disks,
    DriveSpace? SystemDrive,
    PowerPlan? PowerPlan,
    List<DisplayInfo> Displays,
    SystemInfo System,
    GameSettings GameSettings);
