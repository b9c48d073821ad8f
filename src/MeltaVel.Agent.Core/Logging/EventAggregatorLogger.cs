/*
 * Adapts Microsoft logging to Caliburn.Micro's event aggregator: each message at Information level
 * or higher is formatted, prefixed with its level and published as a LogMessageEvent on the UI
 * thread for subscribers to show.
 */
using Caliburn.Micro;
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Logging;

public class EventAggregatorLogger(string category, IEventAggregator? aggregator) : ILogger
{
    private readonly IEventAggregator? _aggregator = aggregator;
    private readonly string _category = category;

    public IDisposable BeginScope<TState>(TState state)
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel >= LogLevel.Information;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var message = formatter(state, exception);
        // The publish task is not awaited, and with a null aggregator nothing is sent; for example
        // a Warning with text "disk full" is published as "[Warning] disk full".
        _aggregator?.PublishOnUIThreadAsync(new LogMessageEvent($"[{logLevel}] {message}", logLevel));
    }
}
