/*
 * Carries log output to the UI: UiLogSink takes each Serilog event, renders its text, maps its
 * Serilog level onto the Microsoft.Extensions.Logging scale and sends the result as a LogMessage
 * through the weak-reference messenger it was given, so every recipient registered there for
 * LogMessage receives it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.App.Logging;

public class LogMessage
{
    public string Message { get; }
    public LogLevel Level { get; }

    public LogMessage(string message, LogLevel level)
    {
        Message = message;
        Level = level;
    }
}

public class UiLogSink : Serilog.Core.ILogEventSink
{
    private readonly WeakReferenceMessenger _messenger;

    public UiLogSink(WeakReferenceMessenger messenger)
    {
        _messenger = messenger;
    }

    public void Emit(Serilog.Events.LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();
        // Serilog's six levels map one to one: Verbose becomes Trace and Fatal becomes Critical.
        // Any other value falls back to Information.
        var level = logEvent.Level switch
        {
            Serilog.Events.LogEventLevel.Verbose => LogLevel.Trace,
            Serilog.Events.LogEventLevel.Debug => LogLevel.Debug,
            Serilog.Events.LogEventLevel.Information => LogLevel.Information,
            Serilog.Events.LogEventLevel.Warning => LogLevel.Warning,
            Serilog.Events.LogEventLevel.Error => LogLevel.Error,
            Serilog.Events.LogEventLevel.Fatal => LogLevel.Critical,
            _ => LogLevel.Information
        };

        _messenger.Send(new LogMessage(message, level));
    }
}
