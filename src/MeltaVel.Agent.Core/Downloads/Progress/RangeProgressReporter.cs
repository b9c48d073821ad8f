/*
 * Maps a sub-task's 0–100 progress into a slice of overall progress and sends it to all hub
 * clients as TotalProgressChanged, rounded to whole percent and sent only when that rounded value
 * changes.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using MeltaVel.Core.Hubs;

namespace MeltaVel.Agent.Core.Downloads.Progress;

public class RangeProgressReporter(
    ILogger logger, 
    string gameSlug, 
    IHubContext<AgentHub> hub, 
    double basePercent, 
    double rangePercent, 
    CancellationToken token) : IProgressReporter
{
    private readonly ILogger _logger = logger;
    private readonly string _gameSlug = gameSlug;
    private readonly IHubContext<AgentHub> _hub = hub;
    private readonly CancellationToken _token = token;
    private readonly double _base = basePercent;
    private readonly double _range = rangePercent;
    /// <summary>
    /// Starts at -1, which no rounded result from non-negative input can equal, so the first such
    /// report is sent.
    /// </summary>
    private double _lastReported = -1;

    public async Task ReportAsync(double progress01to100)
    {
        // Example: base 40, range 50 and progress 30 give 40 + 30 * 50 / 100 = 55; progress 100
        // reaches 90.
        var reportedProgress = Math.Round(_base + progress01to100 * _range / 100);
        if (reportedProgress != _lastReported)
        {
            _lastReported = reportedProgress;
            await _hub.Clients.All.SendAsync("TotalProgressChanged", _gameSlug, reportedProgress, _token);
        }
    }
}
