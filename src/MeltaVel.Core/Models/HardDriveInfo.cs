namespace MeltaVel.Core.Models
{
    /// <summary>
    /// Un lecteur de la machine (nom, label, format et espace en octets), servi par l'API de l'agent.
    /// </summary>
    public class HardDriveInfo
    {
        public string Letter { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Format { get; set; } = null!;
        public long TotalSpace { get; set; }
        public long FreeSpace { get; set; }
        public long UsedSpace { get; set; }
    }
}
