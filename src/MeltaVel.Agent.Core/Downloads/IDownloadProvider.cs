/*
 * A transfer backend declares its Type, downloads a request while updating the given status, and
 * runs post-install steps on a game directory.
 */
using MeltaVel.Agent.Core.Downloads.Progress;

namespace MeltaVel.Agent.Core.Downloads;

public interface IDownloadProvider
{
    DownloadType Type { get; }
    Task DownloadAsync(DownloadRequest request, DownloadStatus status, CancellationToken token);
    Task RunPostInstall(string gameSlug, string gameDir, CancellationToken token);
}
