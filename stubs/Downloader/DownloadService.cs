// Stands for the Downloader NuGet package (a resumable HTTP file downloader), which is not served here:
// only the members the agent uses, downloading for real through HttpClient and resuming a saved
// DownloadPackage with a Range request.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Downloader;

public class DownloadConfiguration
{
}

/// <summary>
/// What a download has reached; saved as JSON, it lets a later DownloadService resume the same file.
/// </summary>
public class DownloadPackage
{
    public string[] Urls { get; set; } = [];
    public string FileName { get; set; } = "";
    public long TotalFileSize { get; set; }
    public long ReceivedBytesSize { get; set; }
    public bool IsSaveComplete { get; set; }
}

public class DownloadStartedEventArgs(string fileName, long totalBytesToReceive) : EventArgs
{
    public string FileName { get; } = fileName;
    public long TotalBytesToReceive { get; } = totalBytesToReceive;
}

public class DownloadProgressChangedEventArgs(long receivedBytesSize, long totalBytesToReceive, double bytesPerSecondSpeed) : EventArgs
{
    public long ReceivedBytesSize { get; } = receivedBytesSize;
    public long TotalBytesToReceive { get; } = totalBytesToReceive;
    public double BytesPerSecondSpeed { get; } = bytesPerSecondSpeed;
}

public class DownloadService(DownloadConfiguration configuration) : IDisposable
{
    private readonly HttpClient _client = new();

    public DownloadPackage Package { get; set; } = new();

    public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;
    public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;
    public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

    /// <summary>
    /// Ends once the file is written, the download failed or was canceled; errors and cancellation are
    /// not thrown but reported by DownloadFileCompleted, as the package does.
    /// </summary>
    public async Task DownloadFileTaskAsync(string address, string fileName, CancellationToken cancellationToken = default)
    {
        Exception? error = null;
        var cancelled = false;
        try
        {
            await DownloadAsync(address, fileName, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, Package));
    }

    private async Task DownloadAsync(string address, string fileName, CancellationToken token)
    {
        // A package of this same URL and file resumes after the bytes it kept, if they are still on disk.
        var start = Package.FileName == fileName && Package.Urls.Contains(address) && File.Exists(fileName)
            ? Math.Min(Package.ReceivedBytesSize, new FileInfo(fileName).Length)
            : 0;
        Package = new DownloadPackage { Urls = [address], FileName = fileName, ReceivedBytesSize = start };

        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        if (start > 0) request.Headers.Range = new RangeHeaderValue(start, null);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.PartialContent) start = 0; // range ignored: from the start
        Package.ReceivedBytesSize = start;
        Package.TotalFileSize = response.Content.Headers.ContentRange?.Length
                                ?? start + (response.Content.Headers.ContentLength ?? 0);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
        await using (var file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write))
        {
            file.SetLength(start);
            file.Position = start;
            DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(fileName, Package.TotalFileSize));

            await using var body = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[81920];
            var watch = Stopwatch.StartNew();
            int read;
            while ((read = await body.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                Package.ReceivedBytesSize += read;
                var speed = (Package.ReceivedBytesSize - start) / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                DownloadProgressChanged?.Invoke(this,
                    new DownloadProgressChangedEventArgs(Package.ReceivedBytesSize, Package.TotalFileSize, speed));
            }
        }
        Package.IsSaveComplete = true;
    }

    public void Dispose() => _client.Dispose();
}
