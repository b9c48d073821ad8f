/*
 * Saves, reloads and deletes a Downloader package per game slug; loading may yield null.
 */
using Downloader;

namespace MeltaVel.Agent.Core.Downloads;

public interface IDownloadPersistence
{
    void SavePackage(string gameSlug, DownloadPackage package);
    DownloadPackage? LoadPackage(string gameSlug);
    void RemovePackage(string gameSlug);
}
