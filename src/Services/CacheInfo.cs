/*
 * Measures and empties the cache folder kept under a data directory. TotalBytes sums the size of
 * every file below the cache root, and returns whatever it has added so far if the scan throws.
 * ClearDirectory removes files first, then subfolders from the deepest up, and keeps the given
 * directory itself.
 */
using System;
using System.IO;
using System.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Centralised cache at `{dataDirectory}/.Cache/`.
    /// </summary>
    public static class CacheInfo
    {
        public const string DirName = ".Cache";

        public static string RootFor(string dataDirectory) => Path.Combine(dataDirectory, DirName);

        public static long TotalBytes(string dataDirectory)
        {
            long total = 0;
            try
            {
                string root = RootFor(dataDirectory);
                if (!Directory.Exists(root)) return 0;
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Each file has its own try, so one vanished file does not stop the sum.
                    try { total += new FileInfo(file).Length; }
                    catch { /* file may have been deleted; skip */ }
                }
            }
            catch (Exception ex) { Logger.Error("Cache scan failed", ex); }
            return total;
        }

        /// <summary>Deletes everything under the folder, skipping (and logging) files that are in use.</summary>
        public static void ClearDirectory(string directory)
        {
            if (!Directory.Exists(directory)) return;
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(file); }
                catch (Exception ex) { Logger.Warn("Cannot delete " + file + ": " + ex.Message); }
            }
            // A child path is always longer than its parent, so "a/b" sorts before "a" and is
            // emptied first.
            foreach (string folder in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                // Without the recursive flag this fails on a non-empty folder, so it and its
                // ancestors stay.
                try { Directory.Delete(folder); }
                catch (Exception) { /* still holds a file in use */ }
            }
        }
    }
}
