/*
 * HTTP GET endpoints under api/Machine report the host's local drives and a combined hardware
 * summary. GetPhysicalConfig builds on GetHardDrives and on CPU and GPU lookups.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.IO;

namespace MeltaVel.AgentApp.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class MachineController(ILogger<MachineController> logger, MeltaVel.Core.Storage storage) : ControllerBase
    {
        [HttpGet("GetHardDrives")]
        public IEnumerable<MeltaVel.Core.Models.HardDriveInfo> GetHardDrives()
        {
            // CD-ROM and network drives are left out, so only locally attached drives are listed.
            var null_drives = new List<DriveType>() { DriveType.CDRom, DriveType.Network }.ToList();

            var drives = from d in DriveInfo.GetDrives()
                         where !null_drives.Contains(d.DriveType)
                         select d;

            var drive_infos = new List<Core.Models.HardDriveInfo>();

            foreach (var drive in drives)
            {
                // Drives that are not ready, such as an empty card reader, are skipped because
                // reading their label, format or sizes throws.
                if (drive.IsReady)
                {
                    // Letter drops the backslash from the root name, so "C:\" becomes "C:".
                    // UsedSpace is total size minus the space available to the current user: 500
                    // GB total with 120 GB available gives 380 GB, which counts quota-limited
                    // space as used.
                    drive_infos.Add(new MeltaVel.Core.Models.HardDriveInfo
                    {
                        Letter = drive.Name.Replace("\\", null),
                        Name = drive.VolumeLabel,
                        Format = drive.DriveFormat,
                        TotalSpace = drive.TotalSize,
                        FreeSpace = drive.AvailableFreeSpace,
                        UsedSpace = drive.TotalSize - drive.AvailableFreeSpace,
                    });
                }
            }

            return drive_infos;
        }

        [HttpGet("GetPhysicalConfig")]
        public MeltaVel.Core.Models.PhysicalDevices GetPhysicalConfig()
        {
            return new MeltaVel.Core.Models.PhysicalDevices
            {
                CPU = Core.Processes.PerformanceInfo.GetCPU(),
                GPUs = Core.Processes.PerformanceInfo.GetGPUInfos(),
                HardDrives = GetHardDrives().ToList()
            };
        }
    }
}
