using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace Lanronex.Hardware;

/// <summary>
/// PCI Express facts about one device, by its PNP device ID: how many lanes it has and how large
/// a memory window the firmware gave it. Either read may throw; the caller wraps each in Safe.
/// </summary>
public static class Pci
{
    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid Fmtid;
        public uint Pid;
    }

    // DEVPKEY_PciDevice_*: the property set the PCI bus driver fills for every PCIe device.
    private static readonly Guid PciDeviceProperties = new("3ab22e31-8264-4b4e-9af5-a8d2d8e33e62");
    private const uint CurrentLinkWidthPid = 10;
    private const uint MaxLinkWidthPid     = 12;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key, out uint type,
                                                       byte[] buffer, ref uint size, uint flags);

    /// <summary>(lanes the card supports, lanes in use now); 0 where Windows has no value.</summary>
    public static (int Max, int Current) LinkWidth(string pnp)
    {
        if (CM_Locate_DevNodeW(out var node, pnp, 0) != 0) return (0, 0);

        return (Read(node, MaxLinkWidthPid), Read(node, CurrentLinkWidthPid));
    }

    private static int Read(uint node, uint pid)
    {
        var key    = new DevPropKey { Fmtid = PciDeviceProperties, Pid = pid };
        var buffer = new byte[4];
        var size   = (uint)buffer.Length;

        // Both link widths are DEVPROP_TYPE_UINT32 lane counts (1, 2, 4, 8, 16).
        return CM_Get_DevNode_PropertyW(node, ref key, out _, buffer, ref size, 0) == 0
            ? BitConverter.ToInt32(buffer, 0)
            : 0;
    }

    /// <summary>
    /// The largest memory range given to the device, in MB: its largest BAR, which is 256 MB
    /// without resizable BAR and the whole VRAM with it. 0 when it has none.
    /// </summary>
    public static long LargestMemoryRangeMb(string pnp)
    {
        // Backslashes in an object path are escaped, as WQL string literals need.
        using var searcher = new ManagementObjectSearcher(
            "ASSOCIATORS OF {Win32_PnPEntity.DeviceID='" + pnp.Replace(@"\", @"\\") + "'} " +
            "WHERE ResultClass = Win32_DeviceMemoryAddress");

        return searcher.Get().Cast<ManagementBaseObject>()
            .Select(o => o["StartingAddress"] is ulong start && o["EndingAddress"] is ulong end && end >= start
                ? (long)((end - start + 1) / (1024 * 1024))
                : 0L)
            .DefaultIfEmpty(0L)
            .Max();
    }
}
