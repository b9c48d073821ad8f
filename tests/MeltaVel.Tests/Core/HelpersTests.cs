/*
 * Unit tests for shared helpers: reading disk space and formatting sizes, deserializing a
 * SteamGrid game payload, MachineSpecs JSON and its hash, and ProcessHelper's output capture and
 * timeout. They run against the local machine and expect a Unix shell with sh and sleep available.
 */
using MeltaVel.Agent.Core.Hardware;
using System.Text.Json;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MeltaVel.Tests.CoreSuite;

public class HelpersTests
{
    [Fact]
    public void DiskSpaceHelper_ReadsTheDriveOfAPath()
    {
        var helper = new DiskSpaceHelper();
        var (total, free, used) = helper.GetDiskSpace(Path.GetTempPath());
        Assert.Equal(new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).TotalSize, total);
        // Free space must be positive and used space must equal total minus free.
        Assert.True(free > 0 && used == total - free);
        // A path of only whitespace has no drive and throws ArgumentException.
        Assert.Throws<ArgumentException>(() => helper.GetDiskSpace(" "));
    }

    /// <summary>
    /// Each unit is 1024 times the one before and TB is the largest: 2^50 bytes shows as 1024 TB
    /// rather than moving to a bigger unit.
    /// </summary>
    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(5L << 30, "5 GB")]
    [InlineData(1L << 50, "1024 TB")]
    public void DiskSpaceHelper_FormatSize(long bytes, string expected) => Assert.Equal(expected, new DiskSpaceHelper().FormatSize(bytes));

    [Fact]
    public void GamePayload_WithDefaultOptions_KeepsItsTypes()
    {
        // Default serializer options match property names case-sensitively, so the lowercase keys
        // bind only because the model maps them itself.
        var response = JsonSerializer.Deserialize<SteamGridGameApiResponse>(
            """{"success":true,"data":{"game":{"id":7,"name":"Portal","types":["steam","gog"]}}}""")!;

        Assert.Equal(["steam", "gog"], response.Data.Game.Types);
    }

    [Fact]
    public void MachineSpecs_JsonRoundTripKeepsTheHash_AChangeChangesIt()
    {
        var specs = new MachineSpecs
        {
            Cpu = new CpuInfo { Name = "Ryzen 7", Cores = 8, LogicalProcessors = 16 },
            Gpus = [new GpuInfo { Name = "RTX", Vram = new SizeInfo { Size = 8, SizeType = "GB", Bytes = 8UL << 30 } }],
            Memory = new MemoryInfo { SlotCount = 2, Modules = [new MemoryModuleInfo { SpeedMHz = 3200 }] },
            Disks = [new DiskInfo { Model = "NVMe 1TB", IsSsd = true }],
            Monitors = [new MonitorInfo { IsPrimary = true, DpiX = 96 }]
        };
        var json = specs.ToJson();

        var back = MachineSpecs.FromJson(json)!;

        // The hash follows the content: a JSON round trip keeps it, and changing one disk model
        // changes it.
        Assert.Equal(MachineSpecs.GetMd5Hash(specs), MachineSpecs.GetMd5Hash(back));
        Assert.Equal(("Ryzen 7", 16, 8UL << 30, 3200u, true), (back.Cpu.Name, back.Cpu.LogicalProcessors, back.Gpus[0].Vram!.Bytes,
            back.Memory.Modules[0].SpeedMHz, back.Disks[0].IsSsd));
        Assert.NotEqual(MachineSpecs.GetMd5Hash(specs), MachineSpecs.GetMd5Hash(MachineSpecs.FromJson(json.Replace("NVMe 1TB", "NVMe 2TB"))!));
        // Malformed JSON and a JSON null both give null instead of an exception.
        Assert.Null(MachineSpecs.FromJson("{oops"));
        Assert.Null(MachineSpecs.FromJson("null"));
    }

    [Fact]
    public async Task ProcessHelper_ReturnsOutputAndKillsPastTimeout()
    {
        var helper = new ProcessHelper(NullLogger<ProcessHelper>.Instance);
        // The shell prints its working directory, so stdout must equal the temp folder without its
        // trailing slash. Stderr and exit code 3 come back separately.
        var done = await helper.RunAsync("sh", "-c \"pwd; echo oups >&2; exit 3\"", Path.GetTempPath());
        Assert.Equal((3, Path.GetTempPath().TrimEnd('/') + "\n", "oups\n", false), (done.ExitCode, done.StandardOutput, done.StandardError, done.TimedOut));
        var started = DateTime.UtcNow;
        // A 300 ms timeout on a 30 s sleep must end with TimedOut set, well within ten seconds. A
        // null working directory is accepted.
        var slow = await helper.RunAsync("sleep", "30", null, TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut && DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }
}
