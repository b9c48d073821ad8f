using Microsoft.Extensions.Logging;

namespace MeltaVel.Agent.Core.Files;

/// <summary>
/// Reads, writes and deletes files through the IFileProvider of the protocol asked; failures are
/// logged and reported by the result.
/// </summary>
public class FileService(IEnumerable<IFileProvider> providers, ILogger<FileService> logger)
{
    private IFileProvider? Provider(FileTransferProtocol protocol)
    {
        var provider = providers.FirstOrDefault(p => p.Protocol == protocol);
        if (provider is null) logger.LogError("Aucun fournisseur de fichiers pour {Protocol}", protocol);
        return provider;
    }

    public async Task<(bool Exists, string? Content)> TryReadTextAsync(FileTransferProtocol protocol, string path, CancellationToken token = default) =>
        Provider(protocol) is { } provider ? await provider.TryReadTextAsync(path, token) : (false, null);

    public async Task<bool> DeleteIfExistsAsync(FileTransferProtocol protocol, string path, CancellationToken token = default)
    {
        try
        {
            return Provider(protocol) is { } provider && await provider.DeleteIfExistsAsync(path, token);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Impossible de supprimer {Path} — {Message}", path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only local files can be written: the text goes to a temporary file, then is moved into place.
    /// </summary>
    public async Task<bool> WriteTextSafeAsync(FileTransferProtocol protocol, string path, string content, CancellationToken token = default)
    {
        if (Provider(protocol) is not LocalFileProvider local)
        {
            logger.LogError("L'écriture de fichiers n'existe pas en {Protocol}", protocol);
            return false;
        }
        try
        {
            await local.WriteTextSafeAsync(path, content, token);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning("Impossible d'écrire {Path} — {Message}", path, ex.Message);
            return false;
        }
    }
}
