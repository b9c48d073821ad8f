/*
 * Pairs one log message's text with its Microsoft.Extensions.Logging severity level.
 */
using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Logging;

public record LogMessageEvent(string Message, LogLevel Level);
