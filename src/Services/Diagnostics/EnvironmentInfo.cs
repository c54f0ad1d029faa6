/*
 * Builds the text lines that describe the machine for the log and the diagnostic report, and
 * detects Wine by looking for Wine's exports in ntdll. The lazy Wine field calls wine_get_version
 * once and caches the string or null, which IsWine and WineVersion read and WineHost checks first.
 * Collect passes each reading through a local Probe helper that turns an exception into an
 * "unknown" line. Each probe therefore yields exactly one line, and a Wine line is added after
 * them only under Wine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Lines describing the machine for the log and the diagnostic report, and whether the app runs
    /// under Wine. Each probe is guarded on its own, so one that fails only loses its own line.
    /// </summary>
    public static class EnvironmentInfo
    {
        /// <summary>
        /// The lookup and the native call run at most once per process; later reads return the
        /// cached version string, or null outside Wine or when the call threw.
        /// </summary>
        private static readonly Lazy<string> Wine = new Lazy<string>(() => CallWine("wine_get_version"));

        /// <summary>True when ntdll exports Wine's version call.</summary>
        public static bool IsWine => WineVersion != null;

        /// <summary>The Wine version, or null outside Wine.</summary>
        public static string WineVersion => Wine.Value;

        /// <summary>The host system under Wine (e.g. "Linux 6.1.0"), or null.</summary>
        public static string WineHost
        {
            get
            {
                try
                {
                    // The host export is looked up only once the version export has been found, so
                    // outside Wine this getter returns null without another lookup in ntdll.
                    IntPtr proc = IsWine ? GetProcAddress(GetModuleHandle("ntdll.dll"), "wine_get_host_version") : IntPtr.Zero;
                    if (proc == IntPtr.Zero) return null;
                    // The export returns nothing itself and fills two ANSI string pointers through
                    // its out parameters; the Cdecl delegate declared below gives the call that
                    // shape.
                    Marshal.GetDelegateForFunctionPointer<HostVersion>(proc)(out IntPtr sysname, out IntPtr release);
                    // Trim removes the joining space when one part is null or empty, so a sysname
                    // of "Linux" with a null release gives "Linux", not "Linux ".
                    return (Marshal.PtrToStringAnsi(sysname) + " " + Marshal.PtrToStringAnsi(release)).Trim();
                }
                catch (Exception) { return null; }
            }
        }

        public static List<string> Collect()
        {
            var lines = new List<string>();
            // Each label gets exactly one line: its value on success, or "unknown" plus the
            // exception message when the reading throws.
            void Probe(string label, Func<string> read)
            {
                try { lines.Add(label + ": " + read()); }
                catch (Exception ex) { lines.Add(label + ": unknown (" + ex.Message + ")"); }
            }

            Probe("Windows", () => Environment.OSVersion.VersionString + " " +
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", ""));
            Probe("64-bit", () => "OS " + Environment.Is64BitOperatingSystem + ", process " + Environment.Is64BitProcess);
            Probe(".NET Framework", () => Environment.Version + ", release " +
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", "?"));
            Probe("CPU", () => Wmi("Win32_Processor", "Name") + " (" + Environment.ProcessorCount + " logical)");
            // Shifting right by 20 divides by 1,048,576, which turns bytes into whole megabytes
            // rounded down: 17,179,869,184 bytes >> 20 = 16384 MB.
            Probe("Memory", () => (ulong.Parse(Wmi("Win32_ComputerSystem", "TotalPhysicalMemory"), CultureInfo.InvariantCulture) >> 20) + " MB");
            Probe("Display", () => string.Join("; ", System.Windows.Forms.Screen.AllScreens.Select(s => s.Bounds.Width + "x" + s.Bounds.Height + (s.Primary ? " primary" : ""))));
            Probe("Culture", () => CultureInfo.CurrentCulture.Name + ", UI " + CultureInfo.CurrentUICulture.Name);
            // Only fixed drives that report ready are listed, and shifting by 30 gives whole
            // gigabytes rounded down: 53,687,091,200 bytes >> 30 = 50 GB.
            Probe("Free disk", () => string.Join("; ", DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .Select(d => d.Name + " " + (d.AvailableFreeSpace >> 30) + " GB")));
            if (IsWine)
                lines.Add("Wine: " + WineVersion + (string.IsNullOrEmpty(WineHost) ? "" : " on " + WineHost));
            return lines;
        }

        /// <summary>
        /// Reads one property from every row of a WMI class and joins the trimmed values with ", ",
        /// so a machine with two processor rows yields both names in one string.
        /// </summary>
        private static string Wmi(string table, string property)
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + table);
            using var results = searcher.Get();
            return string.Join(", ", results.Cast<ManagementBaseObject>().Select(o => Convert.ToString(o[property], CultureInfo.InvariantCulture)?.Trim()));
        }

        /// <summary>
        /// Returns null both when ntdll lacks the export and when the call throws, which is what
        /// makes IsWine false outside Wine.
        /// </summary>
        private static string CallWine(string export)
        {
            try
            {
                IntPtr proc = GetProcAddress(GetModuleHandle("ntdll.dll"), export);
                return proc == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(Marshal.GetDelegateForFunctionPointer<WineString>(proc)());
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Matches an export that takes no arguments and returns a pointer to an ANSI string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr WineString();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void HostVersion(out IntPtr sysname, out IntPtr release);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}
