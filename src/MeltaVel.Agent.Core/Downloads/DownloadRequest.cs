namespace MeltaVel.Agent.Core.Downloads;

/// <summary>
/// A game to install: DownloadType picks the provider; Url and DestinationPath (the local .7z) serve
/// the HTTP provider, the SFTP one copies the game's folder named by GameSlug.
/// </summary>
public class DownloadRequest
{
    public string GameSlug { get; set; } = null!;
    public string GameTitle { get; set; } = null!;
    public string Url { get; set; } = null!;
    public string DestinationPath { get; set; } = null!;
    public DownloadType DownloadType { get; set; }
}
