using System.Runtime.InteropServices;

namespace FanTray.Hardware;

/// <summary>
/// Ocupação da memória física do sistema, em GiB, via `GlobalMemoryStatusEx`.
/// </summary>
public static class SystemMemory
{
    private const double GibiByte = 1024d * 1024 * 1024;

    /// <summary>
    /// Total de RAM usada e capacidade total, em GiB — `null` quando a chamada falha
    /// (`GlobalMemoryStatusEx` devolve `false`) ou a capacidade é zero.
    /// </summary>
    public static (float usedRam, float totalRam)? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Length must hold the struct size before the call or GlobalMemoryStatusEx fails; here it
        // is 64 bytes (two uint plus seven ulong).
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys is 0)
            return null;

        // Used is total minus available: 16 GiB total with 6 GiB available gives (10, 16).
        return (
            (float)((status.TotalPhys - status.AvailPhys) / GibiByte),
            (float)(status.TotalPhys / GibiByte));
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// Sequential layout keeps the fields in declared order, which must match MEMORYSTATUSEX field
    /// for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
