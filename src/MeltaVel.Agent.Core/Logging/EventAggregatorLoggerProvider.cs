/*
 * Gives the logging framework the event-aggregator loggers, caching one per category name so
 * repeated requests for a category return the same instance, all sharing the single aggregator
 * passed in.
 */
using System.Collections.Concurrent;
using Caliburn.Micro;
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Logging;

public class EventAggregatorLoggerProvider : ILoggerProvider
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ConcurrentDictionary<string, ILogger> _loggers = new();

    public EventAggregatorLoggerProvider(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return _loggers.GetOrAdd(categoryName,
            name => new EventAggregatorLogger(name, _eventAggregator));
    }

    public void Dispose()
    {
        // Only empties the cache; loggers already handed out keep publishing.
        _loggers.Clear();
    }
}
