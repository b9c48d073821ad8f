/*
 * Contract for queuing download requests, then cancelling, removing, querying or awaiting each one
 * by game slug, optionally with a timeout.
 */
namespace MeltaVel.Agent.Core.Downloads
{
    public interface IDownloadManager
    {
        void Enqueue(DownloadRequest request);
        Task CancelAsync(string gameSlug);
        void Remove(string gameSlug);
        DownloadStatus GetStatus(string gameSlug);
        IEnumerable<DownloadStatus> GetAllStatuses();
        Task WaitUntilFinishedAsync(string gameSlug, TimeSpan? timeout = null);
    }
}
