using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The catalog action that needs administrator rights: the process priority of the game's executables
    /// (Brand.ProcessPriorityExecutables), a machine-wide setting under Image File Execution Options. The manager
    /// starts itself again elevated with "--catalog-elevated priority &lt;value&gt;"; that copy writes the value
    /// and exits with 0 (done), 1 (failed) or 2 (not a command it knows).
    /// </summary>
    internal static class CatalogActionInstaller
    {
        private const string Flag = "--catalog-elevated";
        private const string PriorityVerb = "priority";
        private const string None = "-";
        private const string OptionsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
        private const string PriorityValue = "CpuPriorityClass";
        // CpuPriorityClass: 1 idle, 2 normal, 3 high, 5 below normal, 6 above normal.
        private static readonly string[] Priorities = { "1", "2", "3", "5", "6" };

        /// <summary>False for every ordinary command line; true, with the exit code, for the elevated copy's.</summary>
        public static bool TryHandleElevatedCommand(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (args == null || args.Length == 0 || !string.Equals(args[0], Flag, StringComparison.Ordinal))
                return false;
            if (args.Length != 3 || args[1] != PriorityVerb || !(args[2] == None || Priorities.Contains(args[2])))
            {
                exitCode = 2;
                return true;
            }

            try
            {
                foreach (string exe in Brand.ProcessPriorityExecutables)
                {
                    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = machine.CreateSubKey(OptionsKey + exe + @"\PerfOptions"))
                    {
                        if (args[2] == None) key.DeleteValue(PriorityValue, false);
                        else key.SetValue(PriorityValue, int.Parse(args[2], CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception)
            {
                exitCode = 1;
            }

            return true;
        }

        /// <summary>The priority set for the game's executable; empty when none is.</summary>
        public static string ReadPriority()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(OptionsKey + Brand.ProcessPriorityExecutables[0] + @"\PerfOptions"))
            {
                object value = key?.GetValue(PriorityValue);
                return value is int number ? number.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        /// <summary>Sets (or, with an empty value, removes) the priority through the elevated copy.</summary>
        public static void SetPriority(string value)
        {
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                Flag + " " + PriorityVerb + " " + (string.IsNullOrEmpty(value) ? None : value))
            {
                Verb = "runas",
                UseShellExecute = true
            };
            try
            {
                using (var process = Process.Start(start))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("the elevated helper ended with code " + process.ExitCode);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                throw new UnauthorizedAccessException("administrator rights were refused", ex);
            }
        }
    }
}
