/*
 * Takes a progress value for a download and publishes it asynchronously.
 */
namespace MeltaVel.Agent.Core.Downloads.Progress;

public interface IProgressReporter
{
    Task ReportAsync(double progress);
}
