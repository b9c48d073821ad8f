using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Files;

/// <summary>
/// Files on the local disk; the paths are local paths.
/// </summary>
public class LocalFileProvider(ILogger<LocalFileProvider> logger) : IFileProvider
{
    public FileTransferProtocol Protocol => FileTransferProtocol.Local;

    /// <summary>
    /// The token is not consulted, and the check runs synchronously.
    /// </summary>
    public Task<bool> ExistsAsync(string path, CancellationToken token = default) => Task.FromResult(File.Exists(path));

    public async Task<string?> ReadTextAsync(string path, CancellationToken token = default) =>
        File.Exists(path) ? await File.ReadAllTextAsync(path, token) : null;

    public async Task<(bool Exists, string? Content)> TryReadTextAsync(string path, CancellationToken token = default)
    {
        try
        {
            var content = await ReadTextAsync(path, token);
            // A null content means the file was absent, while an empty file gives (true, "").
            return (content != null, content);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Impossible de lire le fichier local : {Path} — {Message}", path, ex.Message);
            return (false, null);
        }
    }

    public async Task<bool> TryExistsAsync(string path, CancellationToken token = default)
    {
        try
        {
            return await ExistsAsync(path, token);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Erreur lors de la vérification du fichier local : {Path} — {Message}", path, ex.Message);
            return false;
        }
    }

    public Task<bool> DeleteIfExistsAsync(string path, CancellationToken token = default)
    {
        // File.Delete does not throw for a missing file, so a file removed between the check and
        // the delete still returns true.
        if (!File.Exists(path)) return Task.FromResult(false);
        File.Delete(path);
        logger.LogInformation("Fichier supprimé : {Path}", path);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Writes to a temporary file beside the target, then moves it into place, so the target is never
    /// left half-written.
    /// </summary>
    public async Task WriteTextSafeAsync(string path, string content, CancellationToken token = default)
    {
        // GetFullPath gives a bare file name a parent folder. GetDirectoryName of a bare name
        // alone is empty, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A .tmp left by a failed write is overwritten by the next write to the same path.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, content, token);
        File.Move(tmp, path, overwrite: true);
    }
}
