using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WelveNor.Ui;

/// <summary>
/// Detecta PCs con poca RAM (para el modo rendimiento). Lee /proc/meminfo en Linux y
/// GlobalMemoryStatusEx en Windows; si no puede medir, no considera el equipo de poca memoria.
/// </summary>
internal static class HostMemoryProfile
{
    /// <summary>Un equipo de 4 GB informa algo menos de 4096 MB, así que cuenta como poca memoria.</summary>
    private const long LowMemoryThresholdMb = 4096;
    private static bool? _isLow;

    public static bool IsLowMemoryHost => _isLow ??= IsLow(TotalPhysicalMb());

    private static bool IsLow(long totalMb) => totalMb > 0 && totalMb <= LowMemoryThresholdMb;

    private static long TotalPhysicalMb()
    {
        try
        {
            if (File.Exists("/proc/meminfo"))
                return ParseMemTotalMb(File.ReadAllLines("/proc/meminfo"));
            return WindowsTotalMb();
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>Línea "MemTotal:  8048576 kB"; 0 si no está.</summary>
    private static long ParseMemTotalMb(string[] lines)
    {
        foreach (var line in lines)
        {
            if (!line.StartsWith("MemTotal:", StringComparison.Ordinal)) continue;
            var parts = line.Substring(9).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 && long.TryParse(parts[0], out var kb) ? kb / 1024 : 0;
        }
        return 0;
    }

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

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    private static long WindowsTotalMb()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
        return GlobalMemoryStatusEx(ref status) ? (long)(status.TotalPhys / (1024 * 1024)) : 0;
    }
}
