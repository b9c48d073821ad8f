/*
 * Two client kinds: AGENT has underlying value 0 and WEB has 1.
 */
namespace MeltaVel.Core.Enums;

public enum ClientConnectionType
{
    AGENT,
    WEB
}
