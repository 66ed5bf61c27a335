namespace Oblatia.CENC.Model;

/// <summary>
/// Direct access port range: ports at or above minPort, never one of excluedPorts.
/// </summary>
public class DirectAccessSettingsPoolSettings
{
    public ushort minPort { get; set; }
    public ushort[] excluedPorts { get; set; } = Array.Empty<ushort>();
}
