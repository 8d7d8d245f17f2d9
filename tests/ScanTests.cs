/*
 * Runs HardwareReader.Read against a made-up gaming desktop held in the WMI and registry stubs,
 * then checks how raw values become the scan's records. xUnit builds a new instance for each test,
 * so the constructor resets the shared static stub state and refills the baseline machine before
 * every test. Each test adds, removes or clears only the entries its rule needs, then reads the
 * whole scan again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Lanronex.Hardware;
using Microsoft.Win32;
using Xunit;

namespace Lanronex.Tests;

// HardwareReader.Read on a stand-in machine: WMI and the registry come from stubs/, while user32,
// cfgmgr32 and powrprof are missing off Windows, so those probes leave their fallbacks.
public class ScanTests
{
    const string VideoClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    // A gaming desktop; each test changes what its rule needs.
    public ScanTests()
    {
        Wmi.Clear();
        // The stub roots are static and shared by every test, so whole trees are dropped here;
        // otherwise values set by an earlier test would leak into the next one.
        Registry.CurrentUser.DeleteSubKeyTree("Software");
        Registry.LocalMachine.DeleteSubKeyTree("SYSTEM");

        // Counts and clock speed are uint because the stub hands values back exactly as given, and
        // WMI reports these properties as uint32.
        Wmi.Add("Win32_Processor", new() { ["Name"] = "AMD Ryzen 7 5800X3D", ["NumberOfCores"] = 8u, ["NumberOfLogicalProcessors"] = 16u, ["MaxClockSpeed"] = 3400u });
        Wmi.Add("Win32_VideoController", Video("NVIDIA GeForce RTX 3080", @"PCI\VEN_10DE&DEV_2206&SUBSYS_38971462&REV_A1\4&2283F625&0&0019", 2560, 1440));
        // Chassis type 3 alone is expected to come out as "desktop".
        Wmi.Add("Win32_SystemEnclosure", new() { ["ChassisTypes"] = new ushort[] { 3 } });
        Wmi.Add("Win32_ComputerSystem", new() { ["Manufacturer"] = "Dell Inc.", ["Model"] = "XPS 8950", ["PCSystemType"] = (ushort)1 });
        // 16UL << 30 bytes is expected as 16 GB; the configured 2133 MHz is expected to win over
        // the rated 3200 MHz.
        Wmi.Add("Win32_PhysicalMemory", Module(16UL << 30, 2133, 3200));
        Wmi.Add("Win32_BaseBoard", new() { ["Manufacturer"] = "ASUSTeK COMPUTER INC.", ["Product"] = "ROG STRIX B550-F GAMING" });
        Wmi.Add("Win32_BIOS", new() { ["SMBIOSBIOSVersion"] = "2803", ["ReleaseDate"] = "20220413000000.000000+000" });
        // 1_000_204_886_016 bytes is about 1000.2 decimal GB, which the scan is expected to report
        // as 1000.
        Wmi.Add("MSFT_PhysicalDisk", Disk("Samsung SSD 980 PRO 1TB", 0, 17, 1_000_204_886_016));

        var video = Registry.LocalMachine.CreateSubKey(VideoClass + @"\0000");
        video.SetValue("DriverDesc", "NVIDIA GeForce RTX 3080");
        // Stored as a long, 10L << 30 bytes, expected as 10240 MB of VRAM instead of AdapterRAM's
        // smaller value.
        video.SetValue("HardwareInformation.qwMemorySize", 10L << 30);
        var gameBar = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\GameBar");
        gameBar.SetValue("AutoGameModeEnabled", 0);
        // A HwSchMode of 2 is expected to appear as 1 in GameSettings.
        Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers").SetValue("HwSchMode", 2);
    }

    /// <summary>
    /// AdapterRAM 4293918720 bytes divided by 1048576 gives exactly 4095 MB, the value the scan is
    /// expected to report for an adapter missing from the registry.
    /// </summary>
    static Dictionary<string, object?> Video(string name, string pnp, uint width, uint height) => new()
    {
        ["Name"] = name, ["PNPDeviceID"] = pnp, ["DriverVersion"] = "31.0.15.3623", ["DriverDate"] = "20230615000000.000000-000",
        ["AdapterRAM"] = 4293918720u, ["CurrentHorizontalResolution"] = width, ["CurrentVerticalResolution"] = height
    };

    /// <summary>
    /// Memory type 26 is expected to read as "DDR4" and 34 as "DDR5"; the part number's trailing
    /// spaces are expected to be trimmed.
    /// </summary>
    static Dictionary<string, object?> Module(ulong capacity, uint configured, uint speed, uint type = 26) => new()
    {
        ["Capacity"] = capacity, ["ConfiguredClockSpeed"] = configured, ["Speed"] = speed, ["DeviceLocator"] = "DIMM 1",
        ["BankLabel"] = "BANK 0", ["PartNumber"] = "F4-3200C16-16GVK   ", ["SMBIOSMemoryType"] = type
    };

    /// <summary>
    /// Media and bus come as ushort, the type MSFT_PhysicalDisk uses; media 0 leaves the kind to be
    /// named from the bus.
    /// </summary>
    static Dictionary<string, object?> Disk(string name, ushort media, ushort bus, ulong size) => new()
    {
        ["FriendlyName"] = name, ["MediaType"] = media, ["BusType"] = bus, ["Size"] = size
    };

    [Fact]
    public void Read_ReportsTheMachine()
    {
        var scan = HardwareReader.Read();

        Assert.Equal(new CpuInfo("AMD Ryzen 7 5800X3D", 8, 16, 3400), scan.Cpu);
        Assert.Equal(new GpuInfo("NVIDIA GeForce RTX 3080", "31.0.15.3623", "2023-06-15", 10240, 0, 0, false, 0, 0), Assert.Single(scan.Gpus));
        Assert.Equal(new MemoryModule(16, 2133, 3200, "DIMM 1", "BANK 0", "F4-3200C16-16GVK", "DDR4"), Assert.Single(scan.Ram));
        // The board maker "ASUSTeK COMPUTER INC." is expected to be shortened to "ASUS", and the
        // system maker "Dell Inc." to "Dell".
        Assert.Equal(new BoardInfo("ASUS", "ROG STRIX B550-F GAMING"), scan.Board);
        Assert.Equal(new BiosInfo("2803", "2022-04-13"), scan.Bios);
        Assert.Equal(new DiskInfo("Samsung SSD 980 PRO 1TB", "SSD", "NVMe", 1000), Assert.Single(scan.Disks));
        Assert.Equal(new SystemInfo("desktop", "Dell", "XPS 8950"), scan.System);
        // AutoGameModeEnabled 0 passes through as 0, and HwSchMode 2 maps to 1.
        Assert.Equal(new GameSettings(0, 1), scan.GameSettings);
        Assert.Null(scan.PowerPlan);
    }

    [Fact]
    public void Gpus_LeaveOutBasicAndVirtualAdapters_AndTheScreenFallsBackToTheTallestWmiResolution()
    {
        // This adapter is expected to be dropped from Gpus, yet its 3840x2160 is the tallest WMI
        // resolution, so the screen takes it.
        Wmi.Add("Win32_VideoController", Video("Microsoft Basic Display Adapter", @"PCI\VEN_1414&DEV_008C\3&1", 3840, 2160));
        // An adapter on the VMBUS rather than PCI is expected to be dropped as virtual.
        Wmi.Add("Win32_VideoController", Video("Microsoft Hyper-V Video", @"VMBUS\{02780ADA-77E3-4E67-B6C8-2A4D2D9B5E0E}", 1920, 1080));
        // Not in the registry, so its memory is AdapterRAM's 4 GB cap.
        Wmi.Add("Win32_VideoController", Video("AMD Radeon RX 580", @"PCI\VEN_1002&DEV_67DF&SUBSYS_E3871DA2&REV_E7\4&1", 1920, 1080));

        var scan = HardwareReader.Read();

        Assert.Equal(new[] { ("NVIDIA GeForce RTX 3080", 10240L), ("AMD Radeon RX 580", 4095L) }, scan.Gpus.Select(g => (g.Name, g.VramMb)));
        Assert.Equal(new ScreenInfo(3840, 2160, 0, 0), scan.Screen);
    }

    [Fact]
    public void System_LaptopChassisWinsOverDesktop_AndAnUnknownMakerIsLeftEmpty()
    {
        Wmi.Clear();
        // Chassis type 10 is listed after 3 but is still expected to give "laptop".
        Wmi.Add("Win32_SystemEnclosure", new() { ["ChassisTypes"] = new ushort[] { 3, 10 } });
        // Both placeholder strings are expected to become empty.
        Wmi.Add("Win32_ComputerSystem", new() { ["Manufacturer"] = "To Be Filled By O.E.M.", ["Model"] = "To Be Filled By O.E.M.", ["PCSystemType"] = (ushort)1 });

        Assert.Equal(new SystemInfo("laptop", "", ""), HardwareReader.Read().System);
    }

    [Fact]
    public void Memory_RunsAtItsRatedSpeedWithoutAConfiguredOne_AndEmptySlotsAreSkipped()
    {
        // A module with zero capacity is expected to be skipped as an empty slot.
        Wmi.Add("Win32_PhysicalMemory", Module(0, 0, 0));
        // With no configured speed, the rated 4800 MHz is used.
        Wmi.Add("Win32_PhysicalMemory", Module(8UL << 30, 0, 4800, 34));

        Assert.Equal(new[] { (16.0, 2133, "DDR4"), (8.0, 4800, "DDR5") }, HardwareReader.Read().Ram.Select(m => (m.Gb, m.Mhz, m.Type)));
    }

    [Fact]
    public void Disks_DropUsb_AndNameTheKindFromMediaOrBus()
    {
        // Media 3 on bus 11 is expected as HDD on SATA, and 2_000_398_934_016 bytes as 2000 GB; it
        // is listed after the NVMe disk added in the constructor.
        Wmi.Add("MSFT_PhysicalDisk", Disk("WDC WD20EZRZ", 3, 11, 2_000_398_934_016));
        // Bus 7 marks this disk as USB, so it is expected to be left out even though its media
        // says SSD.
        Wmi.Add("MSFT_PhysicalDisk", Disk("SanDisk Ultra USB 3.0", 4, 7, 64_000_000_000));

        Assert.Equal(new[] { ("SSD", "NVMe", 1000.0), ("HDD", "SATA", 2000.0) }, HardwareReader.Read().Disks.Select(d => (d.MediaKind, d.Bus, d.Gb)));
    }

    [Fact]
    public void GameSettings_MissingValuesMeanGameModeOnAndSchedulingUnknown()
    {
        Registry.CurrentUser.DeleteSubKeyTree("Software");
        Registry.LocalMachine.DeleteSubKeyTree("SYSTEM");

        // With no registry values, game mode is taken as on (1) and scheduling as unknown (-1).
        Assert.Equal(new GameSettings(1, -1), HardwareReader.Read().GameSettings);
    }

    [Fact]
    public void AProbeThatThrows_LeavesItsFallbackAndTheRestOfTheScan()
    {
        // WMI knows no Win32_Processor here, so its query throws.
        Wmi.Classes.Remove("Win32_Processor");

        var scan = HardwareReader.Read();

        // The CPU probe's failure yields an empty CpuInfo while the board is still read.
        Assert.Equal(new CpuInfo("", 0, 0, 0), scan.Cpu);
        Assert.Equal(new BoardInfo("ASUS", "ROG STRIX B550-F GAMING"), scan.Board);
    }
}
