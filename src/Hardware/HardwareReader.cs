using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Lanronex.Hardware;

/// <summary>
/// Reads the machine's hardware directly from Windows - WMI, the registry and the power
/// API - so the hardware values the build is judged against are measured rather than guessed.
///
/// One scan per analysis (see <see cref="HardwareScan"/>). Failure is per-section, not
/// fatal: a probe that throws leaves the fallback value in place of what it would have filled.
/// </summary>
public static class HardwareReader
{
    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey,
                                                    out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll", CharSet = CharSet.Unicode)]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey,
                                                     ref Guid schemeGuid,
                                                     IntPtr subGroup,
                                                     IntPtr setting,
                                                     IntPtr buffer,
                                                     ref uint bufferSize);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static HardwareScan Read()
    {
        // Displays are read first because ReadGpus matches each adapter against them, counting
        // outputs and finding the primary screen.
        var displays = Safe(Displays.Read, new List<DisplayInfo>());

        // GPUs and screen come from one probe so that a throw inside ReadGpus resets both
        // together, to no GPUs and a 0x0 screen at 0 Hz.
        var (gpus, screen) = Safe(() => ReadGpus(displays), (new List<GpuInfo>(), new ScreenInfo(0, 0, 0, 0)));

        return new HardwareScan(
            Cpu:          Safe(ReadCpu, new CpuInfo("", 0, 0, 0)),
            Gpus:         gpus,
            Ram:          Safe(ReadMemory, new List<MemoryModule>()),
            Board:        Safe(ReadBoard, new BoardInfo("", "")),
            Bios:         Safe(ReadBios, new BiosInfo("", null)),
            Screen:       screen,
            Disks:        Safe(ReadDisks, new List<DiskInfo>()),
            SystemDrive:  Safe(ReadSystemDrive, null),
            PowerPlan:    Safe(ReadPowerPlan, null),
            Displays:     displays,
            System:       Safe(ReadSystem, new SystemInfo("", "", "")),
            GameSettings: Safe(ReadGameSettings, new GameSettings(GameMode: 1, Hags: -1)));
    }

    // ---------------------------------------------------------------- CPU

    private static CpuInfo ReadCpu()
    {
        // Only the first processor instance is used, which on multi-socket machines describes one
        // socket.
        foreach (var o in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
            return new CpuInfo(
                Str(o, "Name"),
                Int(o, "NumberOfCores"),
                Int(o, "NumberOfLogicalProcessors"),
                Int(o, "MaxClockSpeed"));

        return new CpuInfo("", 0, 0, 0);
    }

    // ---------------------------------------------------------------- GPU

    private static (List<GpuInfo> Gpus, ScreenInfo Screen) ReadGpus(List<DisplayInfo> displays)
    {
        var vram = ReadVramFromRegistry();

        var gpus = new List<GpuInfo>();

        var screenW = 0;
        var screenH = 0;

        foreach (var o in Query("SELECT Name, PNPDeviceID, DriverVersion, DriverDate, AdapterRAM, CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
        {
            var name = Str(o, "Name");

            // Read for every adapter, virtual ones included - a remote session's display is still
            // at least part of what the user is playing on.
            if (Int(o, "CurrentVerticalResolution") > screenH)
            {
                // Keeps the adapter with the tallest vertical resolution, and takes the width from
                // that same adapter so the pair stays consistent.
                screenH = Int(o, "CurrentVerticalResolution");
                screenW = Int(o, "CurrentHorizontalResolution");
            }

            // Adapters filtered here are still counted above for screen size, which is why that
            // check comes first.
            if (name.Length == 0 ||
                name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Remote",        StringComparison.OrdinalIgnoreCase))
                continue;

            var pnp = Str(o, "PNPDeviceID");

            // Real adapters are PCI. Hyper-V, Remote Display and similar appear as VMBUS and
            // would otherwise read as a GPU that cannot be uprated.
            if (pnp.Length > 0 && !pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                continue;

            // AdapterRAM is a uint32 and tops out at 4 GB.
            var memoryMb = vram.TryGetValue(name, out var reg)
                ? reg
                : (o["AdapterRAM"] is uint direct ? direct / 1048576 : 0);

            // An adapter drives a display when its PNP ID begins with that display's adapter ID.
            // Displays with an empty ID are skipped, since every string starts with the empty
            // string.
            var connected = displays.Where(d => d.AdapterId.Length > 0 &&
                pnp.StartsWith(d.AdapterId, StringComparison.OrdinalIgnoreCase)).ToList();

            // Link width is probed apart from the rest, so a failed PCI read gives 0/0 for this
            // adapter without losing the GPU entry.
            var (maxWidth, current) = Safe(() => Pci.LinkWidth(pnp), (0, 0));

            gpus.Add(new GpuInfo(
                name,
                Str(o, "DriverVersion"),
                CimDate(o, "DriverDate"),
                memoryMb,
                Safe(() => Pci.LargestMemoryRangeMb(pnp), 0L),
                Displays:        connected.Count,
                Primary:         connected.Any(d => d.Primary),
                LinkWidth:       current,
                MaxLinkWidth:    maxWidth));
        }

        // The display feeding the user (see Displays.Read), not a display-adapter instance.
        // Fall back to the WMI view only where no display could be queried.
        var primary = displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();
        // The WMI resolution is used only when no display was found at all, and then refresh rates
        // stay 0.
        var screen  = primary != null
            ? new ScreenInfo(primary.Width, primary.Height, primary.Hz, primary.MaxHz)
            : new ScreenInfo(screenW, screenH, 0, 0);

        return (gpus, screen);
    }

    // ---------------------------------------------------------------- system

    // Chassis type codes 30-32 are the tablet/convertible chassis types.
    private static readonly int[] LaptopChassis  = { 8, 9, 10, 11, 14, 30, 31, 32 };
    private static readonly int[] DesktopChassis = { 3, 4, 5, 6, 7, 13, 15, 16, 24, 35, 36 };

    private static readonly (string Match, string Maker)[] PcMakers =
    {
        ("HP",          "HP"),
        ("Hewlett",     "HP"),
        ("Dell",        "Dell"),
        ("Alienware",   "Alienware"),
        ("Lenovo",      "Lenovo"),
        ("Acer",        "Acer"),
        ("Medion",      "Medion"),
        ("Fujitsu",     "Fujitsu"),
        ("Packard Bell","Packard Bell"),
        ("Apple",       "Apple"),
        ("Microsoft",   "Microsoft"),
        ("Toshiba",     "Toshiba"),
        ("Dynabook",    "Dynabook"),
        ("Samsung",     "Samsung")
    };

    private static SystemInfo ReadSystem()
    {
        var kind = "";

        foreach (var o in Query("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
        {
            if (o["ChassisTypes"] is not ushort[] types) continue;

            // Laptop codes win over desktop codes within one enclosure. With several enclosures
            // the last one that matches either list decides.
            if (types.Any(t => LaptopChassis.Contains(t)))       kind = "laptop";
            else if (types.Any(t => DesktopChassis.Contains(t))) kind = "desktop";
        }

        var maker = "";
        var model = "";

        foreach (var o in Query("SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem"))
        {
            // PCSystemType 2 is a laptop; better than nothing where the chassis code is ambiguous.
            if (kind == "" && Int(o, "PCSystemType") == 2) kind = "laptop";

            var raw = Str(o, "Manufacturer");

            // The manufacturer string is a maker plus OEM suffix; only known PC makers are kept.
            var known = PcMakers.FirstOrDefault(p => raw.StartsWith(p.Match, StringComparison.OrdinalIgnoreCase));
            // A default tuple has a null Maker, which means no known maker matched. Unknown makers
            // leave both maker and model empty instead of recording the raw string.
            if (known.Maker == null) continue;

            maker = known.Maker;
            model = Str(o, "Model");
        }

        return new SystemInfo(kind, maker, model);
    }

    // ---------------------------------------------------------------- gaming settings

    /// <summary>
    /// AutoGameModeEnabled is a per-user value read from the current user's hive; a missing
    /// value counts as on. Hardware scheduling is -1 where the mode is not set.
    /// </summary>
    private static GameSettings ReadGameSettings()
    {
        using var user    = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar");
        // The result is 0 only when the value exists as a DWORD equal to 0; a missing key, missing
        // value or non-DWORD counts as on (1).
        var       autoGame = user?.GetValue("AutoGameModeEnabled") is not int g || g != 0 ? 1 : 0;

        using var machine = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
        // A HwSchMode of 2 means on (1) and 1 means off (0). Anything else, including a missing
        // key, gives -1.
        var       sched   = machine?.GetValue("HwSchMode") switch
        {
            1 => 0,
            2 => 1,
            _ => -1
        };

        return new GameSettings(autoGame, sched);
    }

    /// <summary>
    /// AdapterRAM in Win32_VideoController is uint32 and tops out at 4 GB. HardwareInformation
    /// keeps the true figure per adapter class in the display registry hive.
    /// </summary>
    private static Dictionary<string, long> ReadVramFromRegistry()
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        using var cls = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");

        if (cls == null) return result;

        // Only the numeric instance subkeys such as 0000 and 0001 are adapters; any other subkey
        // is skipped.
        foreach (var key in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
        {
            try
            {
                using var k = cls.OpenSubKey(key);
                if (k?.GetValue("DriverDesc") is not string desc) continue;

                // qwMemorySize is written as binary; MemorySize as DWORD.
                long bytes = k.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l                    => l,
                    byte[] { Length: >= 8 } b => BitConverter.ToInt64(b, 0),
                    _                         => k.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int i                     => (uint)i,
                        byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b, 0),
                        _                         => 0L
                    }
                };

                // Keyed by the trimmed DriverDesc so lookup by the WMI Name matches
                // case-insensitively. Two adapters with the same description share one entry, and
                // the later key wins. Example: 8589934592 bytes / 1048576 = 8192 MB.
                if (bytes > 0) result[desc.Trim()] = bytes / (1024 * 1024);
            }
            catch (Exception) { /* skip unreadable adapter keys */ }
        }

        return result;
    }

    // ---------------------------------------------------------------- RAM

    private static List<MemoryModule> ReadMemory()
    {
        var modules = new List<MemoryModule>();

        foreach (var o in Query(
            "SELECT Capacity, ConfiguredClockSpeed, Speed, DeviceLocator, BankLabel, PartNumber, SMBIOSMemoryType " +
            "FROM Win32_PhysicalMemory"))
        {
            var size = o["Capacity"] is ulong u ? (long)u : 0L;
            // A Capacity that is missing or not a ulong also reads as 0 and is skipped.
            if (size == 0) continue;                             // empty slot

            var speed      = Int(o, "Speed");
            var configured = Int(o, "ConfiguredClockSpeed");

            modules.Add(new MemoryModule(
                Math.Round(size / (1024.0 * 1024 * 1024), 1),
                configured > 0 ? configured : speed,                       // what it actually runs at
                speed,
                Str(o, "DeviceLocator"),
                Str(o, "BankLabel"),
                Str(o, "PartNumber"),
                Int(o, "SMBIOSMemoryType") switch { 26 => "DDR4", 34 => "DDR5", 24 => "DDR3", _ => "" }));
        }

        return modules;
    }

    // ---------------------------------------------------------------- board

    private static BoardInfo ReadBoard()
    {
        // Only the first baseboard instance is reported.
        foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            return new BoardInfo(
                Maker(Str(o, "Manufacturer")),
                Str(o, "Product"));

        return new BoardInfo("", "");
    }

    /// <summary>Collapse corporate suffixes to the brand name.</summary>
    private static string Maker(string maker)
    {
        if (maker.StartsWith("ASUSTeK",      StringComparison.OrdinalIgnoreCase)) return "ASUS";
        if (maker.StartsWith("Micro-Star",   StringComparison.OrdinalIgnoreCase)) return "MSI";
        if (maker.StartsWith("Gigabyte",     StringComparison.OrdinalIgnoreCase)) return "Gigabyte";
        if (maker.StartsWith("ASRock",       StringComparison.OrdinalIgnoreCase)) return "ASRock";

        // Unknown makers keep only their first word, and an empty or all-space string gives "".
        return maker.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }

    private static BiosInfo ReadBios()
    {
        foreach (var o in Query("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
            return new BiosInfo(Str(o, "SMBIOSBIOSVersion"), CimDate(o, "ReleaseDate"));

        return new BiosInfo("", null);
    }

    // ---------------------------------------------------------------- storage

    private static List<DiskInfo> ReadDisks()
    {
        var disks = new List<DiskInfo>();

        // Physical disks from the Storage management namespace, which reports media and bus type.
        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"),
            new ObjectQuery("SELECT FriendlyName, MediaType, BusType, Size FROM MSFT_PhysicalDisk"));

        foreach (var o in searcher.Get())
        {
            var bus            = Int(o, "BusType");
            // BusType is read before anything else so USB disks are dropped without further work.
            if (bus == 7) continue;                              // USB drives are not in this box

            // Disk size is in decimal GB (1e9), the same unit drive labels use, so 512110190592
            // bytes becomes 512.
            double gb = o["Size"] is ulong size ? size / 1e9 : 0;

            var kind = Int(o, "MediaType") switch
            {
                3 => "HDD",
                4 => "SSD",
                _ => ""
            };

            var busName = bus switch { 11 => "SATA", 17 => "NVMe", _ => "" };

            // BusType can say NVMe while MediaType stays Unspecified.
            if (busName == "NVMe" && kind == "") kind = "SSD";

            disks.Add(new DiskInfo(
                Str(o, "FriendlyName"),
                MediaKind: kind,
                Bus:       busName,
                Gb:        Math.Round(gb)));
        }

        return disks;
    }

    private static DriveSpace? ReadSystemDrive()
    {
        // Windows is not always installed on C:.
        var path  = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var drive = new DriveInfo(path);

        // A drive that is not ready, such as an empty removable drive, gives null rather than zero
        // sizes.
        return drive.IsReady
            ? new DriveSpace(path, Math.Round(drive.TotalSize / 1e9), Math.Round(drive.AvailableFreeSpace / 1e9))
            : null;
    }

    // ---------------------------------------------------------------- power

    private static PowerPlan? ReadPowerPlan()
    {
        // A non-zero return means no scheme GUID was handed back, so nothing needs freeing; once
        // it succeeds, the finally block below releases the pointer on every path out.
        if (PowerGetActiveScheme(IntPtr.Zero, out var ptr) != 0) return null;
        try
        {
            var guid = Marshal.PtrToStructure<Guid>(ptr);

            uint size = 0;
            // The first call passes a null buffer with size 0 only to learn the required byte
            // count; the second call fills a buffer of exactly that size, and a failure there
            // leaves the name empty while the GUID is still returned.
            PowerReadFriendlyName(IntPtr.Zero, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref size);

            var name = "";
            if (size > 0)
            {
                var buf = Marshal.AllocHGlobal((int)size);
                try
                {
                    if (PowerReadFriendlyName(IntPtr.Zero, ref guid, IntPtr.Zero, IntPtr.Zero, buf, ref size) == 0)
                        name = Marshal.PtrToStringUni(buf) ?? "";
                }
                finally { Marshal.FreeHGlobal(buf); }
            }

            return new PowerPlan(guid.ToString(), name);
        }
        finally { LocalFree(ptr); }
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// One probe must not take the rest of the scan down with it. On a failed read the
    /// caller's <paramref name="fallback"/> is what the scan uses.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        // Every exception is caught, so a failing probe cannot be told apart from one that
        // returned its fallback.
        try { return read(); }
        catch (Exception) { return fallback; }
    }

    private static IEnumerable<ManagementBaseObject> Query(string wql)
    {
        using var searcher = new ManagementObjectSearcher(wql);
        // The searcher is disposed only when enumeration finishes or the caller stops early, as in
        // ReadCpu's return inside foreach, which disposes it through the iterator.
        foreach (var o in searcher.Get()) yield return o;
    }

    private static string Str(ManagementBaseObject o, string prop) =>
        (o[prop]?.ToString() ?? "").Trim();

    private static int Int(ManagementBaseObject o, string prop) =>
        o[prop] is { } v && int.TryParse(v.ToString(), out var i) ? i : 0;

    private static string? CimDate(ManagementBaseObject o, string prop)
    {
        var raw = Str(o, prop);

        // CIM datetimes begin with yyyymmdd, so anything shorter than 8 characters cannot be
        // converted and is treated as no date.
        if (raw.Length < 8) return null;

        try   { return ManagementDateTimeConverter.ToDateTime(raw).ToString("yyyy-MM-dd"); }
        catch (Exception) { return null; }
    }
}

/// <summary>The processor as reported by WMI.</summary>
public sealed record CpuInfo(string Name, int Cores, int Threads, int MaxMhz);
