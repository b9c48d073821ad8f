/*
 * Connect first, then send commands and await text replies, possibly null.
 */
namespace MeltaVel.Server.Detector.Core.Rcon;

public interface IRconClient : IAsyncDisposable
{
    Task<bool> ConnectAsync(CancellationToken token = default);
    Task<string?> SendAsync(string command, CancellationToken token = default);
}
