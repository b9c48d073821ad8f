namespace MeltaVel.Agent.Core.Files;

/// <summary>
/// The Try variants report success through their result, and the text read is paired with a success
/// flag.
/// </summary>
public interface IFileProvider
{
    FileTransferProtocol Protocol { get; }
    Task<bool> ExistsAsync(string path, CancellationToken token = default);
    Task<string> ReadTextAsync(string path, CancellationToken token = default);
    Task<(bool success, string content)> TryReadTextAsync(string path, CancellationToken token = default);
    Task<bool> TryExistsAsync(string path, CancellationToken token = default);
    Task<bool> DeleteIfExistsAsync(string path, CancellationToken token = default);
}
