/*
 * Names the two transfer kinds a download provider can declare: HTTP or FTP.
 */
namespace MeltaVel.Agent.Core.Downloads;

public enum DownloadType
{
    Http,
    Ftp
}
