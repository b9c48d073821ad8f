using MeltaVel.Agent.Core.Hardware;

namespace MeltaVel.Core.Models
{
    /// <summary>
    /// Configuration physique de la machine : processeur, cartes graphiques et lecteurs.
    /// </summary>
    public class PhysicalDevices
    {
        public CpuInfo CPU { get; set; } = new();
        public List<GpuInfo> GPUs { get; set; } = new();
        public List<HardDriveInfo> HardDrives { get; set; } = new();
    }
}
