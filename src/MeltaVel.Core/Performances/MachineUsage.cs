using System.Runtime.InteropServices;

namespace MeltaVel.Core.Performances;

/// <summary>
/// Utilisation de la machine à un instant : processeur et mémoire en pourcentage, mémoire en octets.
/// </summary>
public record PerformanceData(double CpuUsage, double MemoryUsage, long MemoryUsedBytes, long MemoryTotalBytes);

/// <summary>
/// Lit l'utilisation du processeur et de la mémoire de la machine : GetSystemTimes et GlobalMemoryStatusEx
/// sous Windows, /proc/stat et /proc/meminfo ailleurs. Le processeur se mesure entre deux lectures.
/// </summary>
public class MachineUsage
{
    private ulong _lastIdle, _lastTotal;

    public MachineUsage() => ReadCpuTimes(out _lastIdle, out _lastTotal);

    public PerformanceData Read()
    {
        ReadCpuTimes(out var idle, out var total);
        var totalDelta = total - _lastTotal;
        var cpu = totalDelta == 0 ? 0 : 100.0 * (totalDelta - (idle - _lastIdle)) / totalDelta;
        (_lastIdle, _lastTotal) = (idle, total);

        var (memTotal, memAvailable) = ReadMemory();
        var used = memTotal - memAvailable;
        return new PerformanceData(Math.Round(cpu, 1), memTotal == 0 ? 0 : Math.Round(100.0 * used / memTotal, 1), used, memTotal);
    }

    private static void ReadCpuTimes(out ulong idle, out ulong total)
    {
        if (OperatingSystem.IsWindows())
        {
            // Le temps noyau comprend le temps d'inactivité.
            GetSystemTimes(out var idleTime, out var kernelTime, out var userTime);
            idle = idleTime;
            total = kernelTime + userTime;
            return;
        }

        // Première ligne : "cpu  user nice system idle iowait irq softirq steal ..."
        var fields = File.ReadLines("/proc/stat").First()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
        idle = fields[3] + fields[4];
        total = fields.Aggregate(0UL, (sum, v) => sum + v);
    }

    private static (long Total, long Available) ReadMemory()
    {
        if (OperatingSystem.IsWindows())
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref status);
            return ((long)status.ullTotalPhys, (long)status.ullAvailPhys);
        }

        var kb = File.ReadLines("/proc/meminfo")
            .Select(l => l.Split(':', 2))
            .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
        return (kb["MemTotal"] * 1024, kb["MemAvailable"] * 1024);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
