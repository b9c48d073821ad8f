namespace MeltaVel.Server.Detector.Core.Models;

/// <summary>
/// One item of Rust's "playerlist" reply (a JSON array; other fields of the item are ignored).
/// </summary>
public class RustPlayerInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public string SteamID { get; set; } = string.Empty;
    public TimeSpan ConnectedTime { get; set; }

    /// <summary>
    /// Rust gives the connected time in whole seconds.
    /// </summary>
    public int ConnectedSeconds { set => ConnectedTime = TimeSpan.FromSeconds(value); }
}
