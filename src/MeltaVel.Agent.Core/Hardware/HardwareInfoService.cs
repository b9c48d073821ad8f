/*
 * Collects a machine inventory on Windows (motherboard, processor, video adapters, memory modules,
 * disks and monitors) and returns it as one MachineSpecs. GetAsync runs each probe through Safe,
 * so a probe that throws is logged and replaced by an empty result, and the other probes still
 * run. Most probes query WMI classes and turn raw byte counts into rounded MB/GB/TB values with
 * Normalize. Disks are also matched against the storage namespace, and video memory can optionally
 * be raised from LibreHardwareMonitor sensors. Monitors combine Win32 monitor enumeration, the
 * DisplayConfig topology, WMI monitor tables and registry EDID blocks, joined by converting device
 * paths into one key form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MeltaVel.Agent.Core.Hardware;

using System.Threading.Tasks;

/// <summary>
/// The only instance state is the logger. All probe methods are static, and the instance members
/// GetAsync and Safe exist to run them and log their failures.
/// </summary>
public sealed class HardwareInfoService : IHardwareInfoService
{
    /// <summary>
    /// Used only by Safe, to report a probe that threw.
    /// </summary>
    private ILogger<HardwareInfoService> _logger;

    /// <summary>
    /// Passed to both GetDisplayConfigBufferSizes and QueryDisplayConfig. The two calls must use
    /// the same flag so that the sizes from the first fit the data returned by the second.
    /// </summary>
    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;

    public HardwareInfoService(ILogger<HardwareInfoService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs one probe and turns any exception into a logged error plus the given fallback, so the
    /// caller always receives a value. The name only labels the log entry. The fallbacks GetAsync
    /// passes are new empty objects, new lists or false.
    /// </summary>
    private T Safe<T>(Func<T> action, T fallback, string name)
    {
        try
        {
            return action();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Hardware probe '{Name}' failed.", name);

            return fallback;
        }
    }

    /// <summary>
    /// Runs the probes one after another on the calling thread and wraps the finished result in a
    /// completed task, so awaiting it never yields. Each property gets its own Safe call, so a WMI
    /// failure in GetDisks, for example, still leaves CPU and memory filled. The parameter defaults
    /// to false, which keeps the LibreHardwareMonitor step opt-in.
    /// </summary>
    public Task<MachineSpecs> GetAsync(bool enrichWithLibreHardwareMonitor = false)
    {
        var specs = new MachineSpecs
        {
            Motherboard = Safe(GetMotherboard, new MotherboardInfo(), "Motherboard"),
            Cpu = Safe(GetCpu, new CpuInfo(), "CPU"),
            Gpus = Safe(GetGpus, new List<GpuInfo>(), "GPUs"),
            Memory = Safe(GetMemory, new MemoryInfo(), "Memory"),
            Disks = Safe(GetDisks, new List<DiskInfo>(), "Disks"),
            Monitors = Safe(GetMonitors, new List<MonitorInfo>(), "Monitors")
        };

        // Enrichment needs at least one GPU from WMI, because TryEnrichGpuWithLhm only replaces
        // existing entries matched by name and never adds new ones. It replaces items inside the
        // same list, so specs sees the updated entries.
        if (enrichWithLibreHardwareMonitor && specs.Gpus.Count > 0)
        {
            // Safe needs a return value, so the void enrichment is wrapped in a lambda that
            // returns true, and the result is discarded.
            Safe(() =>
            {
                TryEnrichGpuWithLhm(specs.Gpus);

                return true;
            }, false, "LHM Enrich");
        }

        return Task.FromResult(specs);
    }

    #region Units & Normalization

    /// <summary>
    /// Binary units: sizes are divided by powers of 1024, so 1 GB here means 1073741824 bytes.
    /// </summary>
    private const double OneMB = 1048576.0; // 1024^2
    private const double OneGB = 1073741824.0; // 1024^3
    private const double OneTB = 1099511627776.0; // 1024^4

    /// <summary>
    /// Turns a byte count into a whole number in the largest unit that keeps it below 1024, and
    /// keeps the exact bytes alongside for later summing or comparison. A null input stays null.
    /// Example: 17179869184 bytes is 16384 MB, which is not below 1024, so it becomes 16 GB.
    /// </summary>
    private static SizeInfo? Normalize(ulong? bytes)
    {
        if (bytes == null)
        {
            return null;
        }

        double b = bytes.Value;
        string unit;
        double value;

        var inMB = b / OneMB;

        // Anything below 1024 MB stays in MB, including zero, so Normalize(0) yields 0 MB.
        if (inMB < 1.0 || inMB < 1024)
        {
            unit = "MB";
            value = inMB;
        }
        else
        {
            // Values from 1 GB up to just under 1024 GB use GB. A 2000398934016-byte disk is about
            // 1863 GB, which is at least 1024, so it falls through to TB, about 1.82.
            var inGB = b / OneGB;

            if (inGB < 64 || inGB < 1024)
            {
                unit = "GB";
                value = inGB;
            }
            else
            {
                unit = "TB";
                value = b / OneTB;
            }
        }

        // Rounding half away from zero turns 1.5 into 2. Small values can round down to nothing:
        // 1.82 TB becomes 2 TB, but 0.4 MB becomes 0 MB.
        value = Math.Round(value, 0, MidpointRounding.AwayFromZero); // always integer per spec

        return new SizeInfo
        {
            Size = value,
            SizeType = unit,
            Bytes = bytes
        };
    }

    /// <summary>
    /// Accepts whatever WMI boxed for a numeric property. Null, non-numeric text, negative numbers
    /// and values too large for ulong all come back as null instead of throwing, because
    /// Convert.ToUInt64 failures are caught.
    /// </summary>
    private static ulong? ToULong(object? o)
    {
        try
        {
            return o == null ? null : Convert.ToUInt64(o);
        }
        catch
        {
            return null;
        }
    }

    #endregion

    #region Motherboard / CPU / GPU via WMI

    /// <summary>
    /// Reads only the first Win32_BaseBoard row. If WMI returns none, mo is null and every field
    /// stays null through the null-conditional chain.
    /// </summary>
    private static MotherboardInfo GetMotherboard()
    {
        using var searcher =
            new ManagementObjectSearcher("SELECT Manufacturer, Product, SerialNumber, Version FROM Win32_BaseBoard");
        var mo = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

        return new MotherboardInfo
        {
            Manufacturer = mo?["Manufacturer"]?.ToString(),
            Product = mo?["Product"]?.ToString(),
            SerialNumber = mo?["SerialNumber"]?.ToString(),
            Version = mo?["Version"]?.ToString()
        };
    }

    /// <summary>
    /// Only the first Win32_Processor row is read, so on a machine with several processor packages
    /// the counts describe one of them. Numeric properties go through ToULong, so a missing or
    /// unconvertible value becomes null instead of failing the probe.
    /// </summary>
    private static CpuInfo GetCpu()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, ProcessorId, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
        var mo = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

        return new CpuInfo
        {
            Name = mo?["Name"]?.ToString(),
            ProcessorId = mo?["ProcessorId"]?.ToString(),
            Cores = (int?)ToULong(mo?["NumberOfCores"]),
            LogicalProcessors = (int?)ToULong(mo?["NumberOfLogicalProcessors"]),
            MaxClockMHz = (int?)ToULong(mo?["MaxClockSpeed"])
        };
    }

    /// <summary>
    /// Produces one entry per Win32_VideoController row, in WMI order. AdapterRAM is normalized
    /// like any other size, and a missing value leaves Vram null. TryEnrichGpuWithLhm may later
    /// replace entries with a larger video memory figure.
    /// </summary>
    private static List<GpuInfo> GetGpus()
    {
        using var searcher =
            new ManagementObjectSearcher("SELECT Name, PNPDeviceID, AdapterRAM, DriverVersion FROM Win32_VideoController");

        return searcher.Get().Cast<ManagementObject>().Select(mo => new GpuInfo
        {
            Name = mo["Name"]?.ToString(),
            PnpDeviceId = mo["PNPDeviceID"]?.ToString(),
            Vram = Normalize(ToULong(mo["AdapterRAM"])),
            DriverVersion = mo["DriverVersion"]?.ToString()
        }).ToList();
    }

    #endregion

    #region Memory (Modules + Total + Slots)

    /// <summary>
    /// The slot count comes from the first Win32_PhysicalMemoryArray row and the modules from
    /// Win32_PhysicalMemory. The total is derived from the modules rather than queried separately.
    /// With no module rows, the list is empty and the total is 0 bytes, normalized to 0 MB.
    /// </summary>
    private static MemoryInfo GetMemory()
    {
        var modules = new List<MemoryModuleInfo>();
        int? slotCount = null;

        // Slots from array
        using (var arrSearcher =
               new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
        {
            var arr = arrSearcher.Get()
                .Cast<ManagementObject>()
                .FirstOrDefault();

            // A missing array row leaves arr null, so slotCount stays null rather than becoming
            // zero.
            slotCount = (int?)ToULong(arr?["MemoryDevices"]);
        }

        using var modSearcher = new ManagementObjectSearcher(
            "SELECT BankLabel, DeviceLocator, Manufacturer, PartNumber, SerialNumber, Speed, Capacity FROM Win32_PhysicalMemory");

        // Each module keeps both its normalized size and its raw bytes. Speed is taken only if WMI
        // boxed it as uint; any other type leaves SpeedMHz null.
        foreach (ManagementObject mo in modSearcher.Get())
        {
            var capRaw = ToULong(mo["Capacity"]);

            modules.Add(new MemoryModuleInfo
            {
                BankLabel = mo["BankLabel"]?.ToString(),
                DeviceLocator = mo["DeviceLocator"]?.ToString(),
                Manufacturer = mo["Manufacturer"]?.ToString(),
                PartNumber = mo["PartNumber"]?.ToString()?.Trim(),
                SerialNumber = mo["SerialNumber"]?.ToString(),
                SpeedMHz = mo["Speed"] as uint?,
                Capacity = Normalize(capRaw)
            });
        }

        // Summing the raw bytes kept in each SizeInfo avoids adding rounded values. Two modules of
        // 8589934592 bytes total 17179869184 bytes, normalized to 16 GB. A module with unknown
        // capacity adds nothing.
        var totalBytes =
            modules.Aggregate(0UL, (sum, m) => sum + (m.Capacity?.Bytes ?? 0UL)); // sum bytes (avoid rounding issues)

        return new MemoryInfo
        {
            SlotCount = slotCount,
            Modules = modules,
            Total = Normalize(totalBytes)
        };
    }

    #endregion

    #region Disks (DeviceID + Serial + SSD detection)

    /// <summary>
    /// Lists physical drives from Win32_DiskDrive and attaches serial numbers from
    /// Win32_PhysicalMedia by matching its Tag to the drive's DeviceID. It guesses SSD from the
    /// text fields, then passes the list to TryEnrichDisksWithMsftPhysicalDisk to fill
    /// storage-namespace details. Drive order follows WMI.
    /// </summary>
    private static List<DiskInfo> GetDisks()
    {
        var disks = new List<DiskInfo>();

        using var diskSearcher = new ManagementObjectSearcher(
            "SELECT DeviceID, Model, InterfaceType, Size, MediaType FROM Win32_DiskDrive");

        // Materialized before the second query so that both result sets are available while the
        // drives are built.
        var driveMos = diskSearcher.Get().Cast<ManagementObject>().ToList();

        // Build a map from any physical media serial (Win32_PhysicalMedia) to grab serials where drive’s own Serial isn’t exposed.
        var serialByDevice = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Keys compare case-insensitively, so a tag and a DeviceID match even if their letter case
        // differs. A later row with the same tag overwrites an earlier one.
        using (var psearcher =
               new ManagementObjectSearcher("SELECT Tag, SerialNumber FROM Win32_PhysicalMedia"))
        {
            foreach (ManagementObject mo in psearcher.Get().Cast<ManagementObject>())
            {
                // Tag is often like "\\.\PHYSICALDRIVE0"
                var tag = mo["Tag"]?.ToString();
                // Serials are trimmed, and a blank serial is stored as null so later code treats
                // it as absent.
                var ser = mo["SerialNumber"]?.ToString()?.Trim();

                if (!string.IsNullOrWhiteSpace(tag))
                {
                    // Rows without a tag cannot be matched to a drive and are skipped.
                    serialByDevice[tag] = string.IsNullOrWhiteSpace(ser) ? null : ser;
                }
            }
        }

        foreach (ManagementObject mo in driveMos)
        {
            var deviceId = mo["DeviceID"]?.ToString(); // e.g. \\.\PHYSICALDRIVE0
            var sizeRaw = ToULong(mo["Size"]);
            var model = mo["Model"]?.ToString();
            var iface = mo["InterfaceType"]?.ToString();
            var mediaType = mo["MediaType"]?.ToString();

            // A drive without a DeviceID looks up the empty string. That never matches, because
            // blank tags were never stored, so serial stays null.
            serialByDevice.TryGetValue(deviceId ?? "", out var serial);

            disks.Add(new DiskInfo
            {
                DeviceId = deviceId,
                Model = model,
                SerialNumber = serial,
                InterfaceType = iface,
                Size = Normalize(sizeRaw),
                IsSsd = GuessIsSsd(mediaType, model)
            });
        }

        // Runs last because its serial matching relies on the serials just attached. It only fills
        // fields that are still null.
        TryEnrichDisksWithMsftPhysicalDisk(disks);

        return disks;
    }

    /// <summary>
    /// Fills friendly name, media type, bus type and spindle speed for each disk from
    /// MSFT_PhysicalDisk in the storage namespace. A disk is matched by serial first, then by a
    /// model-name and size check. Any exception ends the whole step and leaves the disks not yet
    /// processed unchanged; this includes a failed connection and duplicate serials making
    /// ToDictionary throw.
    /// </summary>
    private static void TryEnrichDisksWithMsftPhysicalDisk(List<DiskInfo> disks)
    {
        try
        {
            var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            scope.Connect();

            var q = new ObjectQuery(
                "SELECT FriendlyName, SerialNumber, MediaType, Size, BusType, SpindleSpeed FROM MSFT_PhysicalDisk");

            using var s = new ManagementObjectSearcher(scope, q);

            var phys = s.Get().Cast<ManagementObject>().ToList();

            // Rows with blank serials are left out of the lookup. Two rows with the same trimmed
            // serial, compared case-insensitively, make ToDictionary throw, and that aborts the
            // enrichment before any disk is touched.
            var bySerial = phys.Select(m => new { Mo = m, Serial = (m["SerialNumber"]?.ToString() ?? "").Trim() })
                .Where(x => !string.IsNullOrWhiteSpace(x.Serial))
                .ToDictionary(x => x.Serial, x => x.Mo, StringComparer.OrdinalIgnoreCase);

            foreach (var d in disks)
            {
                ManagementObject? match = null;

                if (!string.IsNullOrWhiteSpace(d.SerialNumber))
                {
                    bySerial.TryGetValue(d.SerialNumber, out match);
                }

                // Fallback match: the first row whose FriendlyName contains the model, or is
                // contained in it, and whose size lies within 1000000 bytes of the drive's raw
                // size. An empty FriendlyName passes the name test, since every string contains
                // the empty string, which leaves size to decide. A drive with unknown size never
                // matches here.
                match ??= phys.FirstOrDefault(m =>
                {
                    var friendly = m["FriendlyName"]?.ToString() ?? "";
                    var size = ToULong(m["Size"]) ?? 0UL;
                    var nameMatch = !string.IsNullOrWhiteSpace(d.Model) && (friendly.Contains(d.Model!, StringComparison.OrdinalIgnoreCase) || d.Model!.Contains(friendly, StringComparison.OrdinalIgnoreCase));
                    // Subtracting ulongs wraps when the storage size is the larger one, but
                    // casting to long turns that back into a small negative number. For example,
                    // 500107862016 minus 500107866112 wraps, casts to -4096, and Math.Abs gives
                    // 4096, which is within tolerance.
                    var sizeNear = d.Size?.Bytes is { } bytes && Math.Abs((long)(bytes - size)) < 1_000_000L; // ~1MB tolerance

                    return nameMatch && sizeNear;
                });

                if (match is not null)
                {
                    var mediaType = MapMediaType(match["MediaType"]);
                    var busType = MapBusType(match["BusType"]);
                    var spindle = match["SpindleSpeed"] as uint?;

                    // The ??= assignments keep any value already present and only fill gaps.
                    d.FriendlyName ??= match["FriendlyName"]?.ToString();
                    d.MediaType ??= mediaType;     // HDD/SSD/SCM/Unspecified
                    d.BusType ??= busType;            // NVMe/SATA/...
                    d.SpindleSpeedRpm ??= spindle;

                    // The text heuristic from GuessIsSsd wins when it reached a decision.
                    // Otherwise SSD gives true, HDD gives false, and SCM, Unspecified or Other
                    // leave IsSsd null.
                    if (d.IsSsd == null && mediaType != null)
                    {
                        d.IsSsd = mediaType.Equals("SSD", StringComparison.OrdinalIgnoreCase) ? true :
                            mediaType.Equals("HDD", StringComparison.OrdinalIgnoreCase) ? false : null;
                    }
                }
            }
        }
        catch
        {
            /* optional */
        }
    }

    /// <summary>
    /// Converts the numeric MediaType of MSFT_PhysicalDisk to a label. Null or non-numeric input
    /// gives null, so the caller leaves the field empty. Any numeric code not listed becomes Other
    /// rather than null.
    /// </summary>
    private static string? MapMediaType(object? o)
    {
        if (o == null)
        {
            return null;
        }

        int code;

        try
        {
            code = Convert.ToInt32(o);
        }
        catch
        {
            return null;
        }

        return code switch
        {
            3 => "HDD",
            4 => "SSD",
            5 => "SCM",
            0 => "Unspecified",
            _ => "Other",
        };
    }

    /// <summary>
    /// Follows the same pattern as MapMediaType, for BusType: null or unconvertible input gives
    /// null, listed codes get their label, and every other number becomes Other.
    /// </summary>
    private static string? MapBusType(object? o)
    {
        if (o == null)
        {
            return null;
        }

        int code;

        try
        {
            code = Convert.ToInt32(o);
        }
        catch
        {
            return null;
        }

        return code switch
        {
            1 => "SCSI",
            2 => "ATAPI",
            3 => "ATA",
            4 => "IEEE1394",
            5 => "SSA",
            6 => "FibreChannel",
            7 => "USB",
            8 => "RAID",
            9 => "iSCSI",
            10 => "SAS",
            11 => "SATA",
            12 => "SD",
            13 => "MMC",
            14 => "Virtual",
            15 => "FileBackedVirtual",
            16 => "Spaces",
            17 => "NVMe",
            0 => "Unknown",
            18 => "MicrosoftReserved",
            _ => "Other",
        };
    }

    /// <summary>
    /// Keyword guess from the WMI media type and model text, made case-insensitive by uppercasing.
    /// SSD keywords are tested first, so text containing both SSD and HDD counts as SSD. With both
    /// inputs null the text is a single space and the result is null. A media type such as Fixed
    /// hard disk media contains HARD DISK and gives false.
    /// </summary>
    private static bool? GuessIsSsd(string? mediaType, string? model)
    {
        var text = (mediaType + " " + model).ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.Contains("SSD") || text.Contains("NVME") || text.Contains("SOLID STATE"))
        {
            return true;
        }

        if (text.Contains("HDD") || text.Contains("HARD DISK"))
        {
            return false;
        }

        return null;
    }

    #endregion

    #region LHM enrichment for GPU VRAM (optional)

    /// <summary>
    /// For every WMI GPU, scans all GPU hardware reported by LibreHardwareMonitor for a sensor
    /// whose name contains both Memory and Total. When the WMI name contains the hardware name, the
    /// entry is replaced with a copy whose Vram is the larger of the sensor value and the WMI
    /// value. Any failure is swallowed.
    /// </summary>
    private static void TryEnrichGpuWithLhm(List<GpuInfo> gpus)
    {
        try
        {
            var comp = new Computer { IsGpuEnabled = true };
            // Open must come before Hardware is enumerated. Update is then called for each device
            // so sensor values are populated before they are read.
            comp.Open();

            for (int i = 0; i < gpus.Count; i++)
            {
                var g = gpus[i];

                foreach (var hw in comp.Hardware)
                {
                    if (hw.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                    {
                        hw.Update();
                        var gpuName = hw.Name?.Trim();

                        var memSensor = hw.Sensors.FirstOrDefault(s =>
                            s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase) &&
                            s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase));

                        if (memSensor?.Value is { } mbF && mbF > 0)
                        {
                            // The sensor reading is treated as megabytes and rounded before
                            // scaling. A value of 8192 becomes 8589934592 bytes, which Normalize
                            // reports as 8 GB. Rounding happens on the float, so 8191.6 also
                            // becomes 8192.
                            var bytes = (ulong)Math.Round(mbF) * 1024 * 1024; // assuming MiB readouts

                            // Matching checks whether the WMI name contains the hardware name,
                            // ignoring case. Each replacement is built from g, the entry as it was
                            // before this scan. If several devices match, the last one wins, and
                            // its value is still compared with the original WMI size.
                            if (gpuName != null && g.Name != null &&
                                g.Name.Contains(gpuName, StringComparison.OrdinalIgnoreCase))
                            {
                                gpus[i] = new GpuInfo
                                {
                                    Name = g.Name,
                                    PnpDeviceId = g.PnpDeviceId,
                                    Vram = Normalize(Math.Max(bytes, g.Vram?.Bytes ?? 0)),
                                    DriverVersion = g.DriverVersion
                                };
                            }
                        }
                    }
                }
            }

            comp.Close();
        }
        catch
        {
            // silent fallback
        }
    }

    #endregion

    #region Monitors and their physical sizes

    // Monitor info (name + EDID size) from WMI + registry (no COM casting issues)

    public static List<MonitorInfo> GetMonitors()
    {
        // Builds one MonitorInfo per monitor handle, with the primary first and the rest ordered
        // by GDI device name. Native enumeration supplies resolution, primary flag and DPI. The
        // topology links each GDI name to a device path and connection type. That path, converted
        // to the DISPLAY\ form, keys the WMI identity, size and connection tables and the registry
        // EDID lookup. Values parsed from the EDID take precedence over WMI values field by field.
        var natives = new List<_NativeMonitor>();

        // Callback for EnumDisplayMonitors, called once per monitor. It appends to natives through
        // the closure and returns true so enumeration continues. Monitors whose GetMonitorInfo
        // call fails are left out.
        bool Cb(nint hMon, nint hdc, ref RECT rc, nint data)
        {
            // cbSize must be set to the size of the extended structure so that GetMonitorInfo
            // fills szDevice, the GDI name later used to join with the topology.
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };

            if (GetMonitorInfo(hMon, ref mi))
            {
                (int dpiX, int dpiY) = GetDpiFor(hMon);

                natives.Add(new _NativeMonitor
                {
                    Hmon = hMon,
                    GdiDeviceName = mi.szDevice,
                    Width = mi.rcMonitor.right - mi.rcMonitor.left,
                    Height = mi.rcMonitor.bottom - mi.rcMonitor.top,
                    IsPrimary = (mi.dwFlags & 0x00000001) == 0x00000001,
                    DpiX = dpiX, DpiY = dpiY
                });
            }

            return true;
        }

        // The return value is ignored. If enumeration fails, natives stays empty and the method
        // returns an empty list. The delegate is only used during this synchronous call.
        _ = EnumDisplayMonitors(nint.Zero, nint.Zero, Cb, nint.Zero);


        var edidById = ReadEdidByInstance(); // DISPLAY\…\… -> (Mfg, Model, Serial, UserFriendly)

        // Each WMI table is read once up front and then looked up per monitor. Each reader returns
        // what it collected, possibly an empty dictionary, when its query fails.
        var sizeById = ReadPhysicalSizeByInstance();

        var connById = ReadConnectionByInstance();

        // If the DisplayConfig calls fail, the topology is empty. Monitors then get no device
        // path, and with it no EDID, size or connection data; only the native resolution, primary
        // flag and DPI remain.
        var topo = QueryDisplayTopology();
        
        var result = new List<MonitorInfo>();

        // For each GDI source (e.g., \\.\DISPLAY1), pull EDID via target's monitorDevicePath

        foreach (var n in natives.OrderBy(x => x.IsPrimary ? 0 : 1).ThenBy(x => x.GdiDeviceName))
        {
            // A missing topology entry leaves t null, and the null-conditional accesses below then
            // yield a null path and a null connection.
            topo.SourceToTarget.TryGetValue(n.GdiDeviceName, out var t);

            // The topology gives the \\?\DISPLAY#…#{GUID} interface path; WMI keys use DISPLAY\…\…
            var path = t?.MonitorDevicePath is { } devicePath ? ConvertPnPInterfaceToEnumPath(devicePath) : null; // DISPLAY\BenQ3242\…

            // The connection type from the topology is preferred; the WMI table is used only when
            // this is null.
            var conn = t?.OutputTechnologyFriendly;

            (string? Mfg, string? Model, string? Serial, string? UserFriendlyName)? edid = null;

            (int? WidthCm, int? HeightCm) size = (null, null);

            // Exact instance (with full suffix) first

            if (!string.IsNullOrEmpty(path) && edidById.TryGetValue(path, out var exact))
            {
                // Exact match on the full instance key, ignoring case.
                edid = exact;
            }

            if (!string.IsNullOrEmpty(path) && sizeById.TryGetValue(path, out var s0))
            {
                size = s0;
            }

            // If exact failed, try by prefix

            if (edid == null && !string.IsNullOrEmpty(path))
            {
                var prefix = ExtractDisplayPrefix(path); // DISPLAY\BenQ3242

                if (!string.IsNullOrEmpty(prefix))
                {
                    // The prefix fallback takes the first key, in dictionary enumeration order,
                    // that starts with the prefix. With two monitors of the same model, the
                    // identity may therefore come from the other one.
                    var first = edidById.FirstOrDefault(k => k.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                    if (!string.IsNullOrEmpty(first.Key))
                    {
                        edid = first.Value;

                        // Size is taken from the prefix-matched key only if the exact lookup found
                        // no size at all.
                        if (size is { WidthCm: null, HeightCm : null } && sizeById.TryGetValue(first.Key, out var s1))
                        {
                            size = s1;
                        }
                    }
                }
            }

            // Registry fallback
            byte[]? edidBytes = null;
            // The EDID is read from the registry whenever any device path exists, even if WMI
            // already matched. The converted path is preferred; otherwise the raw interface path
            // is used, and ReadEdidFromRegistryByEnumPath converts that itself.
            var pnpIface = path;

            if (string.IsNullOrEmpty(pnpIface))
            {
                if (!string.IsNullOrEmpty(t?.MonitorDevicePath))
                {
                    pnpIface = t!.MonitorDevicePath;
                }
            }

            if (!string.IsNullOrEmpty(pnpIface))
            {
                edidBytes = ReadEdidFromRegistryByEnumPath(pnpIface);
            }

            // ParseEdid returns null for short or malformed blocks, and then every field falls
            // back to the WMI values.
            var parsed = edidBytes != null ? ParseEdid(edidBytes) : null; // may be null on failure

            if (conn == null && !string.IsNullOrEmpty(path) && connById.TryGetValue(path, out var conn2))
            {
                conn = conn2; // fallback from WMI if topology failed
            }

            // PnpDeviceId falls back to the target's friendly name when no path exists. Physical
            // size from the EDID is used only when both dimensions are positive. ParseEdid already
            // turns zero sizes into null, and a lifted comparison with null is false, so the WMI
            // size is used instead.
            result.Add(new MonitorInfo
            {
                Manufacturer = parsed?.Manufacturer ?? edid?.Mfg,
                Model = parsed?.Model ?? edid?.Model,
                SerialNumber = parsed?.Serial ?? edid?.Serial,
                UserFriendlyName = parsed?.MonitorName ?? edid?.UserFriendlyName,
                PnpDeviceId = path ?? t?.MonitorFriendlyName,
                Connection = conn,
                PhysicalWidthCm = (parsed?.PhysicalWidthCm > 0 && parsed?.PhysicalHeightCm > 0)
                    ? parsed!.PhysicalWidthCm
                    : size.WidthCm,
                PhysicalHeightCm = (parsed?.PhysicalHeightCm > 0 && parsed?.PhysicalWidthCm > 0)
                    ? parsed!.PhysicalHeightCm
                    : size.HeightCm,
                CurrentResolutionWidth = n.Width,
                CurrentResolutionHeight = n.Height,
                IsPrimary = n.IsPrimary,
                DpiX = n.DpiX,
                DpiY = n.DpiY
            });
        }

        return result;
    }

    /// <summary>
    /// Looks up the raw EDID bytes under the monitor's Enum registry key. It accepts both DISPLAY\
    /// enum paths and \\?\DISPLAY# interface paths. It returns null if the converted path does not
    /// start with DISPLAY\ or has fewer than three segments, if the key or the EDID value is
    /// missing, or if anything throws.
    /// </summary>
    private static byte[]? ReadEdidFromRegistryByEnumPath(string displayEnumPathOrInterface)
    {
        // Accept either raw DISPLAY\...\... or the \\?\...#{GUID} PnP interface and convert
        var enumPath = displayEnumPathOrInterface;

        if (displayEnumPathOrInterface.StartsWith(@"\\?\DISPLAY#", StringComparison.OrdinalIgnoreCase))
        {
            enumPath = ConvertPnPInterfaceToEnumPath(displayEnumPathOrInterface);
        }

        if (string.IsNullOrWhiteSpace(enumPath) ||
            !enumPath.StartsWith(@"DISPLAY\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // enumPath: DISPLAY\<Vendor><Prod>[suffix...]\<Instance>\...
        var parts = enumPath.Split('\\');

        // Segments beyond the third are ignored; only the hardware id and the instance form the
        // key.
        if (parts.Length < 3)
        {
            return null;
        }

        var vendorAndProd = parts[1];               // BenQ3242 (may have suffix)
        var instance = parts[2];               // <Instance>

        // Opened read-only under HKEY_LOCAL_MACHINE. A value that is not a byte array comes back
        // as null through the as cast.
        var deviceKey = $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{vendorAndProd}\{instance}\Device Parameters";

        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(deviceKey, writable: false);

            return k?.GetValue("EDID") as byte[];
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Turns an interface path into its enum form by dropping the prefix and the trailing GUID
    /// segment. For example, \\?\DISPLAY#ABC1234#5&amp;1&amp;0&amp;UID1#{guid} becomes
    /// DISPLAY\ABC1234\5&amp;1&amp;0&amp;UID1. Input without the interface prefix is returned
    /// trimmed and otherwise unchanged.
    /// </summary>
    private static string ConvertPnPInterfaceToEnumPath(string pnpInterface)
    {
        // PnP interface: \\?\DISPLAY#<Bus>#<Instance>#{GUID}
        // We want:        DISPLAY\<Bus>\<Instance>
        try
        {
            var s = pnpInterface.Trim();

            if (!s.StartsWith(@"\\?\DISPLAY#", StringComparison.OrdinalIgnoreCase))
            {
                return s; // already enum style or other device – caller will check prefix
            }

            // strip leading \\?\DISPLAY#
            s = s.Substring(@"\\?\DISPLAY#".Length);

            // remove trailing #{GUID}
            var first = s.IndexOf('#');
            // Starting at first + 1 makes the second search begin past the first separator.
            var second = s.IndexOf('#', first + 1);

            // With fewer than two separators, or with one at the very start, the stripped
            // remainder is returned without a DISPLAY\ prefix, and ReadEdidFromRegistryByEnumPath
            // then rejects it.
            if (first <= 0 || second <= first)
            {
                return s;
            }

            var bus = s.Substring(0, first);
            var inst = s.Substring(first + 1, second - (first + 1));

            return @"DISPLAY\" + bus + @"\" + inst;
        }
        catch
        {
            return pnpInterface;
        }
    }

    /// <summary>
    /// Fields read from one EDID block; null means the block did not supply the value.
    /// </summary>
    private sealed class ParsedEdid
    {
        public string? Manufacturer { get; init; }
        public string? Model { get; init; }
        public string? Serial { get; init; }
        public string? MonitorName { get; init; }
        public int? PhysicalWidthCm { get; init; }
        public int? PhysicalHeightCm { get; init; }
    }

// Minimal EDID 1.x parser (128+ bytes)
    private static ParsedEdid? ParseEdid(byte[] edid)
    {
        // Blocks shorter than the 128-byte base block are rejected. Any out-of-range read or other
        // exception also yields null instead of a partial result.
        try
        {
            if (edid.Length < 128)
            {
                return null;
            }

            // Manufacturer ID (3 letters encoded in 2 bytes)
            var mfg = DecodeMfgId((ushort)((edid[8] << 8) | edid[9]));

            // Product code (little endian)
            var productRaw = (ushort)(edid[10] | (edid[11] << 8));
            // The product code becomes four uppercase hex digits, so bytes 0x34 then 0x12 give
            // 1234. It serves as Model when no name descriptor is found.
            var productHex = productRaw.ToString("X4");

            // Serial number (little endian DWORD)
            var serialDword = BitConverter.ToUInt32(edid, 12);
            // A nonzero numeric serial is kept as decimal text. Because serial is then non-null,
            // the descriptor loop never replaces it with an ASCII serial descriptor.
            string? serial = serialDword == 0 ? null : serialDword.ToString();

            // Size in cm
            int? wcm = edid[21] != 0 ? edid[21] : -1;
            // Zero size bytes become -1 here and null in the result, so unknown dimensions never
            // reach MonitorInfo as zero.
            int? hcm = edid[22] != 0 ? edid[22] : -1;

            // Four 18-byte descriptor blocks at 54..125
            string? monitorName = null;

            // Visits the four descriptors at offsets 54, 72, 90 and 108. Only those whose first
            // two bytes are zero carry a tag.
            for (var i = 54; i <= 108; i += 18)
            {
                if (edid[i] == 0 && edid[i + 1] == 0)
                {
                    var tag = edid[i + 3];

                    // 0xFC Monitor Name, 0xFF Serial (ASCII)
                    if (tag == 0xFC)
                    {
                        // The text starts five bytes into the descriptor and spans 13 bytes, the
                        // rest of the 18-byte slot.
                        var name = ExtractAscii(edid, i + 5, 13);

                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            monitorName = name;
                            // Once a name is found the loop stops, unless the serial is still
                            // missing and may come in a later descriptor.
                            if (serial != null) break; // prefer the friendly name
                        }
                    }
                    else if (tag == 0xFF && serial == null)
                    {
                        // Read only while no serial is known. A later name descriptor can still
                        // stop the loop once this has been set.
                        var sval = ExtractAscii(edid, i + 5, 13);

                        if (!string.IsNullOrWhiteSpace(sval))
                        {
                            serial = sval;
                        }
                    }
                }
            }

            // Model falls back to the hex product code, so it is never null for a parsed block,
            // while MonitorName stays null when there is no name descriptor.
            return new ParsedEdid
            {
                Manufacturer = mfg,
                Model = monitorName ?? productHex,
                Serial = serial,
                MonitorName = monitorName,
                PhysicalWidthCm = wcm <= 0 ? null : wcm,
                PhysicalHeightCm = hcm <= 0 ? null : hcm
            };
        }
        catch
        {
            return null;
        }
    }

// 16-bit code -> 3 letters (each letter = 5 bits with bias 'A'-1)
    private static string DecodeMfgId(ushort raw)
    {
        // Each letter is a 5-bit field shifted into place, and the top bit is ignored. A field
        // value of 1 maps to A, so raw 1057 (fields 1, 1, 1) gives AAA, while a zero field gives
        // @.
        var c1 = (char)(('A' + ((raw >> 10) & 0x1F) - 1));
        var c2 = (char)(('A' + ((raw >> 5) & 0x1F) - 1));
        var c3 = (char)(('A' + ((raw >> 0) & 0x1F) - 1));

        return $"{c1}{c2}{c3}";
    }

    /// <summary>
    /// Copies exactly len bytes, and reading past the array end throws, which ParseEdid catches.
    /// NUL bytes are removed and surrounding whitespace, including line breaks, is trimmed.
    /// </summary>
    private static string ExtractAscii(byte[] arr, int offset, int len)
    {
        var buf = new byte[len];
        Array.Copy(arr, offset, buf, 0, len);

        return Encoding.ASCII.GetString(buf).Replace("\0", "").Trim().TrimEnd('\n', '\r', ' ');
    }

    #region WmiMonitorID: friendly identity
    /// <summary>
    /// Maps each active monitor's WMI instance name to identity strings decoded from WmiMonitorID.
    /// Entries whose Active property is missing, not a bool or false are skipped, and a later
    /// duplicate instance overwrites an earlier one. If the query fails, whatever was collected so
    /// far is returned.
    /// </summary>
    private static Dictionary<string, (string? Mfg, string? Model, string? Serial, string? UserFriendlyName)> ReadEdidByInstance()
    {
        var dict = new Dictionary<string, (string?, string?, string?, string?)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var s = new System.Management.ManagementObjectSearcher("root\\WMI",
                "SELECT InstanceName, ManufacturerName, ProductCodeID, SerialNumberID, UserFriendlyName, Active FROM WmiMonitorID");

            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            {
                if (mo["Active"] is not bool active || !active)
                {
                    continue;
                }

                var instanceName = mo["InstanceName"]?.ToString() ?? ""; // DISPLAY\HWP8C35\...__0

                // Properties that are not ushort arrays decode to null.
                string? Dec(object? arr) => DecodeEdidUShortArray(arr as ushort[]);

                var mfg = Dec(mo["ManufacturerName"]);
                var prod = Dec(mo["ProductCodeID"]);
                var serial = Dec(mo["SerialNumberID"]);
                var user = Dec(mo["UserFriendlyName"]);

                if (!string.IsNullOrWhiteSpace(instanceName))
                {
                    dict[instanceName] = (mfg, prod, serial, user);
                }
            }
        }
        catch
        {
            /* ignore */
        }

        return dict;
    }

    /// <summary>
    /// Maps every instance name in WmiMonitorBasicDisplayParams, active or not, to its maximum
    /// image size in centimetres. A value not boxed as byte becomes null. If the query fails,
    /// whatever was collected so far is returned.
    /// </summary>
    private static Dictionary<string, (int? WidthCm, int? HeightCm)> ReadPhysicalSizeByInstance()
    {
        var dict = new Dictionary<string, (int?, int?)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var s = new System.Management.ManagementObjectSearcher("root\\WMI",
                "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams");

            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            {
                var key = mo["InstanceName"]?.ToString() ?? "";
                var wcm = mo["MaxHorizontalImageSize"] is byte b1 ? (int?)b1 : null;
                var hcm = mo["MaxVerticalImageSize"] is byte b2 ? (int?)b2 : null;

                if (!string.IsNullOrWhiteSpace(key))
                {
                    dict[key] = (wcm, hcm);
                }
            }
        }
        catch
        {
            /* ignore */
        }

        return dict;
    }

    #endregion

    #region WmiMonitorConnectionParams: technology

    /// <summary>
    /// Maps instance names to connection labels from WmiMonitorConnectionParams. GetMonitors uses
    /// it only when the topology gave no connection. Unlisted technology codes store a null label.
    /// </summary>
    private static Dictionary<string, string?> ReadConnectionByInstance()
    {
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var s = new System.Management.ManagementObjectSearcher("root\\WMI",
                "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams");

            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            {
                var key = mo["InstanceName"]?.ToString() ?? "";
                var tech = (int?)ToULong(mo["VideoOutputTechnology"]);

                if (!string.IsNullOrWhiteSpace(key))
                {
                    dict[key] = MapVideoOutputTechnology(tech);
                }
            }
        }
        catch
        {
            /* ignore */
        }

        return dict;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Casts each nonzero word to a char, stopping at the first zero word. For example, 0x41, 0x42,
    /// 0, 0x43 gives AB. An array that is empty, starts with zero or holds only spaces gives null.
    /// </summary>
    private static string? DecodeEdidUShortArray(ushort[]? data)
    {
        if (data == null || data.Length == 0)
        {
            return null;
        }

        // Typical format: 16-bit words stream of ASCII; stop at 0x0000.
        var s = new string(data.TakeWhile(u => u != 0).Select(u => (char)u).ToArray()).Trim();

        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Keeps the first two backslash-separated segments, so DISPLAY\ABC1234\5&amp;1&amp;0 gives
    /// DISPLAY\ABC1234. Input with no backslash is returned whole. Blank input gives an empty
    /// string, which GetMonitors treats as having no prefix.
    /// </summary>
    private static string ExtractDisplayPrefix(string instanceName)
    {
        // INPUT: DISPLAY\HWP8C35\6&4BEDE62&0&UID262_0  or …\UID262_0&_{guid}
        // OUTPUT: DISPLAY\HWP8C35
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return string.Empty;
        }

        var parts = instanceName.Split('\\'); // ["DISPLAY","HWP8C35","6&...","UID262_0"]

        return parts.Length < 2
            ? instanceName
            : (parts[0] + "\\" + parts[1]); // “DISPLAY\HWP8C35” is good enough to match any UID after it
    }

    /// <summary>
    /// The codes mirror the DisplayConfig output technology values, so the WMI and topology sources
    /// give the same label for the same connection. Unlike MapOutputTechnology, there is no
    /// Internal label here, and 2147483647 stands in for the Other entry.
    /// </summary>
    private static string? MapVideoOutputTechnology(int? tech)
    {
        return tech switch
        {
            0 => "VGA", // MM_VIDEO_OUTPUT_TECHNOLOGY_VGA
            1 => "S-Video", // SVIDEO
            2 => "Composite", // COMPOSITE_VIDEO
            3 => "Component", // COMPONENT_VIDEO
            4 => "DVI", // DVI
            5 => "HDMI", // HDMI
            6 => "LVDS", // LVDS
            8 => "D-JPN", // JAPAN_D_JPN
            9 => "SDI", // SDI
            10 or 11 or 18 => "DisplayPort", // DP_*
            12 or 13 => "UDI", // UDI_*
            14 => "SDTV Dongle",
            15 => "Miracast",
            16 => "Indirect (Wired)",
            17 => "Indirect (Virtual)",
            2147483647 => "Other",
            _ => null // includes 7 (MM_VIDEO_OUTPUT_TECHNOLOGY_HD15 / “Other”)
        };
    }

    #endregion

    /// <summary>
    /// Enumerates monitors with a null device context and a null clip, calling the callback once
    /// for each monitor.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum,
        nint dwData);

    /// <summary>
    /// The Unicode char set makes szDevice marshal as UTF-16, matching the layout of MONITORINFOEX.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    /// <summary>
    /// Returns an HRESULT; 0 means success.
    /// </summary>
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Returns a Win32 error code. On 0, the out counts are the array sizes that QueryDisplayConfig
    /// needs.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    /// <summary>
    /// Fills caller-allocated arrays and writes back the number of elements actually used, which
    /// may be fewer than were allocated.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathInfoArray,
        ref uint modeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        nint currentTopologyId);

    /// <summary>
    /// The two overloads share one native entry point. The header's type and size fields tell the
    /// function which structure it received, so both must match the struct passed.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    #region Win32

    /// <summary>
    /// Field order and types mirror the Win32 structure; reordering or changing them would break
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);

    /// <summary>
    /// cbSize, the two rectangles and the flags come before the 32-character device name. A dwFlags
    /// value of 1 marks the primary monitor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    #endregion

    #region DisplayConfig

    /// <summary>
    /// Values match the native enumeration. INTERNAL and OTHER sit at the top of the 32-bit range,
    /// which is why the enum is backed by uint.
    /// </summary>
    private enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
    {
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xFFFFFFFF,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 = 0, // VGA
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO = 1,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO = 2,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO = 3,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI = 4,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI = 5,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS = 6,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN = 8,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI = 9,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL = 10,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL = 12,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE = 14,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST = 15,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_WIRED = 16,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_VIRTUAL = 17,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_USB_TUNNEL = 18,
        DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000
    }

    private enum DISPLAYCONFIG_ROTATION : uint
    {
        IDENTITY = 1, ROTATE90 = 2, ROTATE180 = 3, ROTATE270 = 4
    }

    private enum DISPLAYCONFIG_SCALING : uint
    {
        IDENTITY = 1, CENTERED = 2, STRETCHED = 3, ASPECTRATIOCENTEREDMAX = 4
    }

    private enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
    {
        UNSPECIFIED = 0, PROGRESSIVE = 1, INTERLACED = 2
    }

    /// <summary>
    /// Only the source-name and target-name requests are used here.
    /// </summary>
    private enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint
    {
        DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2
    }

    private enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
    {
        SOURCE = 1,
        TARGET = 2,
        DESKTOP_IMAGE = 3
    }

    [Flags]
    private enum DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS : uint
    {
        NONE = 0,
        FRIENDLY_NAME_FROM_EDID = 0x00000001,
        EDID_IDS_VALID = 0x00000002
    }

    /// <summary>
    /// Identifies the adapter a path belongs to, and is copied unchanged into the device info
    /// requests.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_2D_REGION
    {
        public uint cx, cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator, Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
        public DISPLAYCONFIG_ROTATION rotation;
        public DISPLAYCONFIG_SCALING scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        /// <summary>
        /// Default bool marshalling uses the 4-byte Win32 BOOL, which keeps this struct's size
        /// matching the native one.
        /// </summary>
        public bool targetAvailable;
        public uint statusFlags;
    }

    /// <summary>
    /// One active source-to-target connection; QueryDisplayConfig returns an array of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
    {
        public ulong pixelRate;
        public DISPLAYCONFIG_RATIONAL hSyncFreq;
        public DISPLAYCONFIG_RATIONAL vSyncFreq;
        public DISPLAYCONFIG_2D_REGION activeSize;
        public DISPLAYCONFIG_2D_REGION totalSize;
        public uint videoStandard;
        public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINTL
    {
        public int x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_TARGET_MODE
    {
        public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint width;
        public uint height;
        public uint pixelFormat;
        public uint positionx;
        public uint positiony;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DESKTOP_IMAGE_INFO
    {
        public POINTL PathSourceSize;
        public POINTL DesktopImageRegionPosition;
        public POINTL DesktopImageClip;
    }

    /// <summary>
    /// Every member starts at offset 0, so the union is as large as its largest member, matching
    /// the native union inside DISPLAYCONFIG_MODE_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DISPLAYCONFIG_MODE_INFO_UNION
    {
        [FieldOffset(0)] public DISPLAYCONFIG_TARGET_MODE targetMode;
        [FieldOffset(0)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        [FieldOffset(0)] public DISPLAYCONFIG_DESKTOP_IMAGE_INFO desktopImageInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
        public uint id;
        public LUID adapterId;
        public DISPLAYCONFIG_MODE_INFO_UNION info;
    }

    /// <summary>
    /// Every DisplayConfigGetDeviceInfo request starts with this header, and size must be the full
    /// size of the enclosing request struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    /// <summary>
    /// Fixed-length UTF-16 buffers of 64 and 128 characters follow the numeric fields, and their
    /// lengths are part of the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
        public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath; // e.g. DISPLAY\BNQ78AA\5&1A2B3C4D&0
    }

    #endregion

    #region Types

    /// <summary>
    /// Per-monitor snapshot from EnumDisplayMonitors. Width and Height are the extent of the
    /// monitor rectangle, and GdiDeviceName is the key used to join with the topology.
    /// </summary>
    private class _NativeMonitor
    {
        public nint Hmon;
        public string GdiDeviceName = ""; // e.g. \\.\DISPLAY1
        public int Width, Height;
        public bool IsPrimary;
        public int DpiX, DpiY;
    }

    #endregion

    /// <summary>
    /// Asks for the effective DPI. When the call fails, it reports 96 by 96, the baseline for 100
    /// percent scaling.
    /// </summary>
    private static (int DpiX, int DpiY) GetDpiFor(nint hmon)
    {
        // SHCore.GetDpiForMonitor(hmonitor, MDT_EFFECTIVE_DPI=0)
        if (GetDpiForMonitor(hmon, 0, out var x, out var y) == 0)
        {
            return ((int)x, (int)y);
        }

        return (96, 96);
    }

    /// <summary>
    /// When several paths share one source, only the last path processed is kept, because later
    /// assignments overwrite earlier ones.
    /// </summary>
    private sealed class DisplayTopology
    {
        // key = GDI device (e.g., "\\.\DISPLAY1"), value = target info
        public Dictionary<string, TargetName> SourceToTarget { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Queries in two steps: the sizes first, then the arrays. Zero paths or any failing call
    /// returns the empty topology. For each returned path, the source's GDI name and the target's
    /// friendly name and device path are requested separately, and a path where either request
    /// fails is skipped.
    /// </summary>
    private static DisplayTopology QueryDisplayTopology()
    {
        // Buffer sizes
        var topo = new DisplayTopology();

        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0 ||
            pathCount == 0)
        {
            return topo;
        }

        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];

        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes,
                nint.Zero) != 0)
        {
            return topo;
        }

        // Loops to the count written back by QueryDisplayConfig, not to the allocated length.
        for (uint i = 0; i < pathCount; i++)
        {
            var p = paths[i];

            // Source -> GDI device name (e.g., \\.\DISPLAY1)
            DISPLAYCONFIG_SOURCE_DEVICE_NAME srcName = default;
            srcName.header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                adapterId = p.sourceInfo.adapterId,
                id = p.sourceInfo.id
            };

            if (DisplayConfigGetDeviceInfo(ref srcName) != 0)
            {
                continue;
            }

            var gdiDevice = srcName.viewGdiDeviceName; // \\.\DISPLAY1 etc.

            // Target -> Friendly name + MonitorDevicePath
            DISPLAYCONFIG_TARGET_DEVICE_NAME tgtName = default;
            tgtName.header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                adapterId = p.targetInfo.adapterId,
                id = p.targetInfo.id
            };

            if (DisplayConfigGetDeviceInfo(ref tgtName) != 0)
            {
                continue;
            }

            // The connection label comes from the path's target info, not from
            // tgtName.outputTechnology.
            var conn = MapOutputTechnology(p.targetInfo.outputTechnology); // e.g., "HDMI", "DVI", "DisplayPort", "VGA", "Internal"

            topo.SourceToTarget[gdiDevice] = new TargetName
            {
                MonitorFriendlyName = string.IsNullOrWhiteSpace(tgtName.monitorFriendlyDeviceName)
                    ? null
                    : tgtName.monitorFriendlyDeviceName,
                MonitorDevicePath = string.IsNullOrWhiteSpace(tgtName.monitorDevicePath)
                    ? null
                    : tgtName.monitorDevicePath, // DISPLAY\...\{GUID} (interface path!)
                OutputTechnologyFriendly = conn
            };
        }

        return topo;
    }
    
    /// <summary>
    /// Per-target data kept from DisplayConfig; blank native strings are stored as null.
    /// </summary>
    private sealed class TargetName
    {
        public string? MonitorFriendlyName { get; init; }
        public string? MonitorDevicePath { get; init; }
        public string? OutputTechnologyFriendly { get; init; }
    }

    /// <summary>
    /// Unlisted values give null, which lets GetMonitors fall back to the WMI connection table.
    /// </summary>
    private static string? MapOutputTechnology(DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY t) =>
        t switch
        {
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 => "VGA",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO => "S-Video",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO => "Composite",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO => "Component",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI => "DVI",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI => "HDMI",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS => "LVDS",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN => "D-JPN",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI => "SDI",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL
                or DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED
                or DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_USB_TUNNEL =>
                "DisplayPort",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL
                or DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED => "UDI",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE => "SDTV Dongle",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST => "Miracast",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_WIRED => "Indirect (Wired)",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_VIRTUAL =>
                "Indirect (Virtual)",
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL => "Internal", // laptops
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER => "Other",
            _ => null
        };

    #endregion
}
