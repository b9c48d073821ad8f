/*
 * Plain data holder pairing a log message text with its severity level.
 */
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Logging;

public class LogItem
{
    public string Message { get; set; }
    public LogLevel Level { get; set; }
}
