using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Disk, file-system, controller and CPU events from the System log. Matched on the Source
    /// column, not display strings, so the match holds in every UI language. Returns an
    /// explanatory line instead of throwing where the log cannot be read.
    /// </summary>
    public static class HardwareEvents
    {
        private const int DaysBack = 30;        // a fault dump is about a recent event, not the box's history
        private const int MaxScanned = 20000;   // bound the walk on a busy server; newest first so nothing is lost
        private const int MaxReported = 200;    // a disk with a dying sector can produce thousands in a week

        public static List<string> Collect()
        {
            var lines = new List<string>();

            if (EnvironmentInfo.IsWine)
            {
                lines.Add("Not available under Wine (no Windows event log).");
                return lines;
            }

            EventLog system = null;
            try
            {
                system = new EventLog("System");
                int total = system.Entries.Count;
                DateTime cutoff = DateTime.Now.AddDays(-DaysBack);

                int scanned = 0;
                int reported = 0;
                DateTime oldest = DateTime.Now;
                for (int i = total - 1; i >= 0 && scanned < MaxScanned && reported < MaxReported; i--)
                {
                    EventLogEntry entry;
                    try { entry = system.Entries[i]; }
                    catch { continue; } // a record rotated out between Count and the read

                    scanned++;
                    oldest = entry.TimeGenerated;
                    if (entry.TimeGenerated < cutoff) { break; } // entries are stored oldest-first

                    if (entry.EntryType != EventLogEntryType.Error && entry.EntryType != EventLogEntryType.Warning) { continue; }

                    string source = (entry.Source ?? string.Empty).ToLowerInvariant();
                    if (!Sources.Any(known => source.StartsWith(known, StringComparison.Ordinal))) { continue; }

                    reported++;
                    lines.Add(entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        + "  " + entry.EntryType + "  " + entry.Source + "  id=" + (entry.InstanceId & 0xFFFF)
                        + "  " + FirstLine(entry.Message));
                }

                lines.Insert(0, "System event log: " + total + " entries total. Scanned the " + scanned + " newest, covering "
                    + oldest.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " .. now"
                    + (scanned >= MaxScanned ? " (stopped at the scan limit)" : "") + ".");
                lines.Add(reported == 0
                    ? "No storage or hardware faults in that window - the machine looks healthy."
                    : reported + " entr" + (reported == 1 ? "y" : "ies") + " found"
                        + (reported >= MaxReported ? " (report limit reached, there may be more)" : "") + ".");
            }
            catch (Exception exception)
            {
                lines.Add("Could not read the System event log: " + exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                try { system?.Dispose(); } catch { }
            }

            return lines;
        }

        /// <summary>
        /// First line of a localized message, cut off and joined onto one physical line so several
        /// events stay distinguishable in the report.
        /// </summary>
        private static string FirstLine(string message)
        {
            if (string.IsNullOrEmpty(message)) { return "(no message)"; }

            string single = message.Replace("\r", " ").Replace("\n", " ").Trim();
            while (single.Contains("  ")) { single = single.Replace("  ", " "); }

            return single.Length > MaxReported ? single.Substring(0, MaxReported) + "..." : single;
        }

        // Lower-case prefixes matched against EventLogEntry.Source - storage first, then the
        // controllers underneath it, CPU errors, bug checks and display drivers.
        private static readonly string[] Sources =
        {
            "disk", "ntfs", "volmgr", "volsnap", "storahci", "stornvme", "iastor",
            "whea-logger", "microsoft-windows-whea-logger",
            "bugcheck",
            "nvlddmkm", "amdkmdag", "atikmdag", "igfx", "display"
        };
    }
}
