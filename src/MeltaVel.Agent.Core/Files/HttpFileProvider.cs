/*
 * Implements the HTTPS file provider using plain HTTP requests: existence checks send HEAD, and
 * reads send GET and return the body only on a success status. The Try variants wrap those two
 * calls, turning any exception into a logged warning and a false or null result instead of letting
 * it propagate. Deletion is unsupported; it logs an error and returns false. Each request creates
 * and disposes its own HttpClient.
 */
using Microsoft.Extensions.Logging;
using System.Threading;

namespace MeltaVel.Agent.Core.Files
{
    public class HttpFileProvider : IFileProvider
    {
        private readonly ILogger<HttpFileProvider> _logger;

        public HttpFileProvider(ILogger<HttpFileProvider> logger)
        {
            _logger = logger;
        }

        public FileTransferProtocol Protocol => FileTransferProtocol.Https;

        public async Task<bool> ExistsAsync(string url, CancellationToken token = default)
        {
            using var client = new HttpClient();
            // A non-success status such as 404 gives false, but network failures throw here.
            var response = await client.SendAsync(
                new HttpRequestMessage(HttpMethod.Head, url),
                token
            );
            return response.IsSuccessStatusCode;
        }

        public async Task<string?> ReadTextAsync(string url, CancellationToken token = default)
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(url, token);

            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStringAsync(token);

            // The null result is what TryReadTextAsync turns into Exists = false.
            return null;
        }

        public async Task<(bool Exists, string? Content)> TryReadTextAsync(string url, CancellationToken token = default)
        {
            try
            {
                var content = await ReadTextAsync(url, token);
                // An empty body still counts as existing: "" gives (true, "").
                return (content != null, content);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Impossible de lire le fichier HTTP : {Url} — {Message}", url, ex.Message);
                return (false, null);
            }
        }

        public async Task<bool> TryExistsAsync(string url, CancellationToken token = default)
        {
            try
            {
                // Awaiting inside the try lets exceptions thrown by the request reach the catch
                // below.
                return await ExistsAsync(url, token);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Erreur lors de la vérification de l'existence du fichier HTTP : {Url} — {Message}", url, e.Message);
                return false;
            }
        }

        public Task<bool> DeleteIfExistsAsync(string path, CancellationToken token = default)
        {
            _logger.LogError("La suppression de fichiers n'existe pas  en {x}", Protocol);
            return Task.FromResult(false);
        }
    }
}
