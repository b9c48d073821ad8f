namespace MeltaVel.Agent.Core.Hardware;

/// <summary>
/// LibreHardwareMonitor enrichment stays off unless the caller asks for it.
/// </summary>
public interface IHardwareInfoService
{
    /// <summary>
    /// Collecte les infos hardware
    /// </summary>
    /// <param name="enrichWithLibreHardwareMonitor">Devrait-on ajouter les infos avec LibreHardwareMonitor (ex: température)?</param>
    Task<MachineSpecs> GetAsync(bool enrichWithLibreHardwareMonitor = false);
}
