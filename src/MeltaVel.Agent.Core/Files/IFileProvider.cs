using MeltaVel.Core.Services;
using Renci.SshNet;

namespace MeltaVel.Agent.Core.Files
{
    /// <summary>
    /// Contract for reading remote files; the Try variants report failure through their return
    /// value rather than throwing.
    /// </summary>
    public interface IFileProvider
    {
        FileTransferProtocol Protocol { get; }

        /// <summary>
        /// True only when the file is known to exist; absence and errors are not told apart here.
        /// </summary>
        Task<bool> ExistsAsync(string path, CancellationToken token = default);

        /// <summary>
        /// Reads the entire text file.
        /// </summary>
        Task<string?> ReadTextAsync(string path, CancellationToken token = default);

        /// <summary>
        /// Supprime un fichier s'il existe. Ne fait rien sinon.
        /// </summary>
        Task<bool> DeleteIfExistsAsync(string path, CancellationToken token = default);

        /// <summary>
        /// Lit le fichier s'il existe, sinon retourne (false, null)
        /// </summary>
        Task<(bool Exists, string? Content)> TryReadTextAsync(string path, CancellationToken token = default);

        /// <summary>
        /// Vérifie s'il existe, sinon retourne false
        /// </summary>
        Task<bool> TryExistsAsync(string path, CancellationToken token = default);
    }
}
