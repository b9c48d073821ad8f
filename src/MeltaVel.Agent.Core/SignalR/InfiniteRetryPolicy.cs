using System;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.SignalR;

public class InfiniteRetryPolicy : IRetryPolicy
{
    private readonly ILogger<InfiniteRetryPolicy> _logger;

    public InfiniteRetryPolicy(ILogger<InfiniteRetryPolicy> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Never returns null, so SignalR never stops reconnecting; retryContext is ignored, so every
    /// attempt waits the same five seconds.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // Tampilkan log warning jika koneksi terputus
        _logger.LogWarning("Connection lost to Server SignalR. Retrying in 5s...");
        
        // Mengembalikan durasi TimeSpan agar dihitung terus-menerus selamanya
        return TimeSpan.FromSeconds(5);
    }
}
