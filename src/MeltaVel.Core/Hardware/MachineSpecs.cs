/*
 * Describes a Windows machine's hardware and OS as a JSON-serializable tree and fingerprints it
 * with an MD5 hex digest. Constructing MachineSpecs queries WMI and the registry for OS details.
 * The hardware sections and lists start empty unless they are set in an initializer or by
 * deserialization. ToJson and FromJson share one options object, while GetMd5Hash serializes with
 * default options, so the text it hashes differs from ToJson's output.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeltaVel.Agent.Core.Hardware;

public sealed class MachineSpecs
{
    public List<MonitorInfo> Monitors { get; init; } = new();
    public MotherboardInfo Motherboard { get; init; } = new();
    public CpuInfo Cpu { get; init; } = new();
    public List<GpuInfo> Gpus { get; init; } = new();
    public MemoryInfo Memory { get; init; } = new();
    public List<DiskInfo> Disks { get; init; } = new();
    /// <summary>
    /// Defaults to the current machine's name, and keeps that default after FromJson when the JSON
    /// lacks ComputerName.
    /// </summary>
    public string ComputerName { get; init; } = Environment.MachineName;
    public OsInfos OsInfos { get; set; }


    /// <summary>
    /// Runs on every construction, including each FromJson call. OS details are therefore read from
    /// the local machine and are overwritten only if the JSON carries OsInfos.
    /// </summary>
    public MachineSpecs()
    {
        var (name, version, arch, build, revision, marketing) = GetOsInfo();
        OsInfos = new OsInfos
        {
            OsName = name,
            OsVersion = version,
            OsArchitecture = arch,
            OsBuild = build?.ToString(),
            OsRevision = revision,
            OsMarketing = marketing
        };
    }

    /// <summary>
    /// Writes indented output and drops nulls for ToJson. On reading, property names match
    /// regardless of case and unknown JSON members are ignored.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    public string ToJson() => JsonSerializer.Serialize(this, jsonOptions);

    /// <summary>
    /// Returns null for malformed JSON, after logging it to the console, and also for the JSON
    /// literal null.
    /// </summary>
    public static MachineSpecs? FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<MachineSpecs>(json, jsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur de désérialisation des specs: " + ex);
            return null;
        }
    }
    /// <summary>
    /// Default options keep nulls, a compact layout and declaration order, so equal field values
    /// hash the same. Any added or reordered property changes the digest.
    /// </summary>
    public static string GetMd5Hash(MachineSpecs specs)
    {
            var json = JsonSerializer.Serialize(specs);
            var bytes = Encoding.UTF8.GetBytes(json);
            return Convert.ToHexStringLower(MD5.HashData(bytes));
    }

    /// <summary>
    /// Any WMI failure, or no Win32_OperatingSystem row, yields the fallback ("Unknown", "?", "?",
    /// null, null, null). Individual missing fields fall back to the same placeholders.
    /// </summary>
    private static (string OsName, string OsVersion, string OsArch, int? Build, string? Revision, string? Marketing) GetOsInfo()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
            var mo = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            if (mo != null)
            {
                string? name = mo["Caption"]?.ToString();
                string? version = mo["Version"]?.ToString();
                string? arch = mo["OSArchitecture"]?.ToString();
                int? build = ExtractBuild(version);
                string? revision = GetBuildRevision(); // UBR
                string? marketing = MapBuildToMarketing(build);
                return (name ?? "Unknown", version ?? "?", arch ?? "?", build, revision, marketing);
            }
        }
        catch
        {
            // ignore
        }
        return ("Unknown", "?", "?", null, null, null);
    }

    /// <summary>
    /// Takes the third dot-separated part, so "10.0.19045" gives 19045. Fewer than three parts, or
    /// a non-numeric third part, gives null.
    /// </summary>
    private static int? ExtractBuild(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        // Format typique: 10.0.19045
        var segments = version.Split('.');
        if (segments.Length >= 3 && int.TryParse(segments[2], out var build)) return build;
        return null;
    }

    /// <summary>
    /// Returns null when the key or the UBR value is missing or the read fails. The value's text is
    /// appended after the build in OsInfos.ToString.
    /// </summary>
    private static string? GetBuildRevision()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // UBR (Update Build Revision)
            object? ubr = key?.GetValue("UBR");
            return ubr?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Checks the thresholds from the highest down, so the first bound not above the build wins.
    /// 22631 and 22700 both give "23H2", 19045 gives "22H2" like 22621 does, and anything below
    /// 10240 gives null.
    /// </summary>
    private static string? MapBuildToMarketing(int? build)
    {
        if (build == null) return null;
        int b = build.Value;
        // Mapping simplifié des builds majeurs
        // Pour Windows 11 21H2=22000, 22H2=22621, 23H2=22631, 24H2=26100
        if (b >= 26100) return "24H2";
        if (b >= 22631) return "23H2";
        if (b >= 22621) return "22H2";
        if (b >= 22000) return "21H2";
        // Windows 10 (exemples)
        if (b >= 19045) return "22H2"; // W10 22H2
        if (b >= 19044) return "21H2"; // W10 21H2
        if (b >= 19043) return "21H1"; // W10 21H1
        if (b >= 19042) return "20H2"; // W10 20H2
        if (b >= 19041) return "2004"; // W10 2004
        if (b >= 18363) return "1909";
        if (b >= 18362) return "1903";
        if (b >= 17763) return "1809";
        if (b >= 17134) return "1803";
        if (b >= 16299) return "1709";
        if (b >= 15063) return "1703";
        if (b >= 14393) return "1607";
        if (b >= 10586) return "1511";
        if (b >= 10240) return "1507"; // Release initiale
        return null;
    }

}

/// <summary>
/// Build and revision are kept as text; ToString joins them with a dot only when OsRevision has
/// content.
/// </summary>
public sealed class OsInfos
{
    public string OsName { get; init; }
    public string OsVersion { get; init; }
    public string OsArchitecture { get; init; }
    public string OsBuild { get; init; }
    public string OsRevision { get; init; }
    public string OsMarketing { get; init; }

    public override string ToString()
    {
        // For example, OsBuild "19045" with OsRevision "3803" gives "19045.3803". A null
        // OsMarketing leaves an empty spot before the closing parenthesis.
        string build = string.IsNullOrWhiteSpace(OsRevision) ? OsBuild : $"{OsBuild}.{OsRevision}";
        return $"{OsName} ({OsArchitecture}) v{OsVersion} (Build {build}, {OsMarketing})";
    }
}

public sealed class MonitorInfo
{
    public string? Manufacturer {get;init;}
    public string? Model {get;init;}
    public string? SerialNumber {get;init;}
    public string? UserFriendlyName {get;init;}
    public string? PnpDeviceId {get;init;}
    public string? Connection {get;init;}
    public int? PhysicalWidthCm {get;init;}
    public int? PhysicalHeightCm {get;init;}
    public int? CurrentResolutionWidth {get;init;}
    public int? CurrentResolutionHeight {get;init;}

    /// <summary>
    /// Unlike the fields above, these are not nullable, so an unset monitor reads as non-primary
    /// with 0 DPI.
    /// </summary>
    public bool IsPrimary { get; init; }
    public int DpiX { get; init; }
    public int DpiY { get; init; }
}

public sealed class MotherboardInfo
{
    public string? Manufacturer {get;init;}
    public string? Product {get;init;}
    public string? SerialNumber {get;init;}
    public string? Version {get;init;}
}

public sealed class CpuInfo
{
    public string? Name { get; init; }
    public string? ProcessorId {get;init;}
    public int? Cores {get;init;}
    public int? LogicalProcessors {get;init;}
    public int? MaxClockMHz {get;init;}
}


/// <summary>
/// Pairs a Size/SizeType value with a raw Bytes count. Each part is nullable, so any of them may be
/// absent.
/// </summary>
public sealed class SizeInfo
{
    public double? Size {get;init;}
    public string? SizeType {get;init;}
    public ulong? Bytes {get;init;}
}

public sealed class GpuInfo
{
    public string? Name {get;init;}
    public string? PnpDeviceId {get;init;}
    public SizeInfo? Vram {get;init;}
    public string? DriverVersion {get;init;}
}

public sealed class MemoryInfo
{
    public int? SlotCount {get;init;}
    public SizeInfo? Total {get;init;}
    /// <summary>
    /// Starts empty rather than null, so callers can add modules without a null check.
    /// </summary>
    public List<MemoryModuleInfo> Modules { get; init; } = new();
}

public sealed class MemoryModuleInfo
{
    public string? BankLabel { get; init; }
    public string? DeviceLocator { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public string? SerialNumber { get; init; }
    public uint? SpeedMHz { get; init; }
    public SizeInfo? Capacity { get; init; }
}

public sealed class DiskInfo
{
    // Identifiant physique (ex: \\.\PHYSICALDRIVE0)
    public string? DeviceId { get; set; }

    // Modèle renvoyé par Win32_DiskDrive
    public string? Model { get; set; }

    // Numéro de série renvoyé par Win32_DiskDrive
    public string? SerialNumber { get; set; }

    // Type d’interface : SATA, NVMe, etc.
    public string? InterfaceType { get; set; }

    // Taille utilisable (en octets) + version formatée
    public SizeInfo? Size { get; set; }

    // Détection SSD/HDD
    public bool? IsSsd { get; set; }

    // Source de l’information "MediaType" (ex : "SSD", "Fixed hard disk media", ...)
    public string? MediaType { get; set; }

    // Bus type (NVMe, SATA, RAID, USB…) – Peut être plus fiable que InterfaceType
    public string? BusType { get; set; }

    // Vitesse rotation pour HDD (en RPM) — null pour SSD ou NVMe
    public uint? SpindleSpeedRpm { get; set; }

    // Nom "friendly" (souvent vide côté WMI mais utile en fallback)
    public string? FriendlyName { get; set; }
}
