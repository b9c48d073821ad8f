/*
 * Subscribes the test class itself as a handler on a Caliburn.Micro EventAggregator, then logs
 * through EventAggregatorLoggerProvider. It checks which entries reach the aggregator, how their
 * text is formatted, and that loggers are cached by category.
 */
using Caliburn.Micro;
using MeltaVel.Agent.Core.Logging;
using Microsoft.Extensions.Logging;
using Xunit;

namespace MeltaVel.Tests.Agent;

public class EventAggregatorLoggerTests : IHandle<LogMessageEvent>
{
    private readonly List<LogMessageEvent> _received = new();

    Task IHandle<LogMessageEvent>.HandleAsync(LogMessageEvent message, CancellationToken cancellationToken)
    {
        _received.Add(message);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task PublishesInformationAndAbove_WithTheirLevel_OneLoggerPerCategory()
    {
        var aggregator = new EventAggregator();
        // Handling on the published thread means each message is added to _received on the thread
        // that publishes it.
        aggregator.SubscribeOnPublishedThread(this);
        using var provider = new EventAggregatorLoggerProvider(aggregator);
        var logger = provider.CreateLogger("Agent");

        logger.LogDebug("ignoré");
        logger.LogWarning("Disque {Drive} plein", "C:");

        await AgentApi.WaitUntil(() => _received.Count > 0, 2);
        var message = Assert.Single(_received);
        // The template is filled in and prefixed with the level in brackets. The Debug entry never
        // arrives, so the Warning is the only message.
        Assert.Equal(new LogMessageEvent("[Warning] Disque C: plein", LogLevel.Warning), message);
        Assert.Same(logger, provider.CreateLogger("Agent"));
    }
}
