namespace MeltaVel.Agent.Core.Downloads;

/// <summary>
/// Where a game's download stands; the provider fills it while it runs.
/// </summary>
public class DownloadStatus
{
    public string GameSlug { get; set; } = null!;
    public long TotalBytes { get; set; }
    public long BytesDownloaded { get; set; }
    public double SpeedMbps { get; set; }
    public TimeSpan? Eta { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsCanceled { get; set; }
    public string? Error { get; set; }
}
