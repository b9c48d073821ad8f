using System.Management;
using MeltaVel.Agent.Core.Hardware;

namespace MeltaVel.Core.Processes;

/// <summary>
/// Lit le processeur et les cartes graphiques par WMI, comme HardwareInfoService. Une lecture qui échoue
/// (WMI absent hors Windows) donne des valeurs vides plutôt qu'une erreur.
/// </summary>
public static class PerformanceInfo
{
    public static CpuInfo GetCPU()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, ProcessorId, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            var mo = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

            return new CpuInfo
            {
                Name = mo?["Name"]?.ToString(),
                ProcessorId = mo?["ProcessorId"]?.ToString(),
                Cores = ToInt(mo?["NumberOfCores"]),
                LogicalProcessors = ToInt(mo?["NumberOfLogicalProcessors"]),
                MaxClockMHz = ToInt(mo?["MaxClockSpeed"])
            };
        }
        catch
        {
            return new CpuInfo();
        }
    }

    public static List<GpuInfo> GetGPUInfos()
    {
        try
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT Name, PNPDeviceID, AdapterRAM, DriverVersion FROM Win32_VideoController");

            return searcher.Get().Cast<ManagementObject>().Select(mo => new GpuInfo
            {
                Name = mo["Name"]?.ToString(),
                PnpDeviceId = mo["PNPDeviceID"]?.ToString(),
                Vram = ToSize(mo["AdapterRAM"]),
                DriverVersion = mo["DriverVersion"]?.ToString()
            }).ToList();
        }
        catch
        {
            return new List<GpuInfo>();
        }
    }

    private static int? ToInt(object? o) => o == null ? null : Convert.ToInt32(o);

    /// <summary>
    /// Même arrondi que HardwareInfoService : en MB sous 1 GB, en GB sous 1 TB, sinon en TB, à l'unité près.
    /// </summary>
    private static SizeInfo? ToSize(object? o)
    {
        if (o == null) return null;
        var bytes = Convert.ToUInt64(o);
        var (value, unit) = bytes < 1UL << 30 ? (bytes / 1048576.0, "MB")
            : bytes < 1UL << 40 ? (bytes / 1073741824.0, "GB") : (bytes / 1099511627776.0, "TB");
        return new SizeInfo { Size = Math.Round(value, 0, MidpointRounding.AwayFromZero), SizeType = unit, Bytes = bytes };
    }
}
