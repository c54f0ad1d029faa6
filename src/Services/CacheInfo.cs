using System;
using System.IO;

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
            long n = 0;
            try
            {
                string root = RootFor(dataDirectory);
                if (!Directory.Exists(root)) return 0;
                foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    try { n += new FileInfo(f).Length; }
                    catch { /* file may have been deleted; skip */ }
                }
            }
            catch (Exception ex) { Logger.Error("Cache scan failed", ex); }
            return n;
        }
    }
}
