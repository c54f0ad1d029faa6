/*
 * Describes one game client found on disk and builds the name shown for it.
 */
using System;
using System.IO;
using System.Management;

namespace Calvomex.ModManager.Services
{
    public class DetectedClient
    {
        public string Path { get; set; }
        public string Version { get; set; }
        public string DisplayVersion { get; set; }
        public string Region { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Region WW is hidden and DisplayVersion wins over Version; the double space an empty part
        /// leaves is collapsed and the ends are trimmed.
        /// </summary>
        public string DisplayName { get { return ("WoWs " + ShownRegion + " " + (string.IsNullOrEmpty(DisplayVersion) ? Version : DisplayVersion)).Replace("  ", " ").Trim(); } }
        private string ShownRegion { get { return string.Equals(Region, "WW", StringComparison.OrdinalIgnoreCase) ? string.Empty : Region; } }
    }
}
