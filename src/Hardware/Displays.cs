using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanronex.Hardware;

/// <summary>
/// The screens attached to the desktop, read through user32. WMI only knows the adapters'
/// current resolution, not which screen hangs off which card or what refresh rates it can do.
/// </summary>
public static class Displays
{
    private const int AttachedToDesktop = 0x1;
    private const int PrimaryDevice     = 0x4;
    private const int CurrentSettings   = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // DEVMODEW as a display driver fills it; the printer-only fields are kept for the layout.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int   dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int   dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int   dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int modeNum, ref DevMode devMode);

    public static List<DisplayInfo> Read()
    {
        var result = new List<DisplayInfo>();
        var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };

        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
        {
            // Each desktop source is one screen; inactive outputs and mirror drivers are not.
            if ((device.StateFlags & AttachedToDesktop) == 0) continue;

            var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
            var hz   = EnumDisplaySettings(device.DeviceName, CurrentSettings, ref mode) ? mode.dmDisplayFrequency : 0;

            // The panel's native size is its largest mode, whatever is applied now; the highest
            // refresh rate only counts at that size, since a lower resolution can run faster.
            int width = 0, height = 0, maxHz = 0;
            for (var m = 0; EnumDisplaySettings(device.DeviceName, m, ref mode); m++)
            {
                if ((long)mode.dmPelsWidth * mode.dmPelsHeight > (long)width * height)
                    (width, height, maxHz) = (mode.dmPelsWidth, mode.dmPelsHeight, 0);
                if (mode.dmPelsWidth == width && mode.dmPelsHeight == height && mode.dmDisplayFrequency > maxHz)
                    maxHz = mode.dmDisplayFrequency;
            }

            result.Add(new DisplayInfo(
                device.DeviceString.Trim(),
                device.DeviceID.Trim(),
                width,
                height,
                hz,
                maxHz,
                (device.StateFlags & PrimaryDevice) != 0));
        }

        return result;
    }
}
