using System.Text.Json;
using Downloader;

namespace MeltaVel.Agent.Core.Downloads;

/// <summary>
/// Keeps the resumable packages in downloads.json, in the agent's local folder, keyed by game slug.
/// </summary>
public class DownloadPersistence : IDownloadPersistence
{
    /// <summary>
    /// Static, so every instance in the process shares one lock around the single file.
    /// </summary>
    private static readonly object FileLock = new();
    private readonly string _file = Path.Combine(Const.BelneBexLocalAppDataDir, "downloads.json");

    public void SavePackage(string gameSlug, DownloadPackage package) => Update(all => all[gameSlug] = package);

    public DownloadPackage? LoadPackage(string gameSlug)
    {
        lock (FileLock) return ReadAll().GetValueOrDefault(gameSlug);
    }

    public void RemovePackage(string gameSlug) => Update(all => all.Remove(gameSlug));

    /// <summary>
    /// The whole file is read, changed and rewritten under the lock, so concurrent saves for
    /// different slugs keep each other's entries.
    /// </summary>
    private void Update(Action<Dictionary<string, DownloadPackage>> change)
    {
        lock (FileLock)
        {
            var all = ReadAll();
            change(all);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(all, Const.JsonSerializerSettings));
        }
    }

    /// <summary>
    /// A missing file, or one holding JSON null, gives an empty map.
    /// </summary>
    private Dictionary<string, DownloadPackage> ReadAll() => File.Exists(_file)
        ? JsonSerializer.Deserialize<Dictionary<string, DownloadPackage>>(File.ReadAllText(_file)) ?? []
        : [];
}
