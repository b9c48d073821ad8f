/*
 * Reports the total size, the free space and the used space of the drive that holds a given path.
 * It also turns a byte count into a short readable string.
 */
namespace MeltaVel.Core.Helpers
{
    public class DiskSpaceHelper
    {
        public (long totalSize, long availableFreeSpace, long usedSpace) GetDiskSpace(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Le chemin est vide ou invalide.", nameof(path));

            // The path is made absolute first, so a relative path resolves against the current
            // directory's drive. DriveInfo is then built from that drive's root.
            string root = Path.GetPathRoot(Path.GetFullPath(path))
                          ?? throw new InvalidOperationException("Impossible de déterminer le disque.");

            DriveInfo drive = new DriveInfo(root);
            if (!drive.IsReady)
                throw new IOException($"Le disque {root} n'est pas prêt.");

            long total = drive.TotalSize;
            long free = drive.AvailableFreeSpace;
            // Used space is total minus the space available to the current user, so any space held
            // back by quotas counts as used.
            long used = total - free;
            return (total, free, used);
        }

        public string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 while the value is at least 1024 and below TB. For example, 1536
            // gives "1.5 KB", sizes beyond TB stay in TB, and negative input is left unchanged in
            // B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
