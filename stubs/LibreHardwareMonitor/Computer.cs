// Stand-in for LibreHardwareMonitorLib's LibreHardwareMonitor.Hardware (Computer, IHardware, ISensor,
// HardwareType): only the members the agent's HardwareInfoService uses. This Computer reads no sensor
// driver, so it finds no hardware; the callers then keep the values they got from WMI.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Network
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsGpuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>
    /// Opens the enabled device groups. No device driver is available to this stand-in, so none is found.
    /// </summary>
    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}
