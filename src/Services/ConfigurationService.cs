/*
 * Loads and saves the application settings as an XML-serialized AppConfig. The constructor fixes
 * DataDirectory from the registry or common application data and points ConfigPath there. Load may
 * switch ConfigPath to a per-user file, restore a missing file from its .bak spare, read and
 * migrate the settings, clear leftover .tmp files and, when reading the per-user file, try to move
 * the settings back to the data folder. Save keeps the spare one save behind and tries a temp-file
 * swap, then a plain overwrite, then the per-user path. ConfigPath, UsingFallbackLocation and
 * LoadedFromDisk carry state from Load into Save; Save without Load writes defaults and leaves the
 * spare alone.
 */
using Calvomex.ModManager.Models;
using Microsoft.Win32;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Keeps the settings file outside the install directory. The data folder comes from the
    /// registry (per user first, then machine wide) or defaults to common program data. A
    /// settings file in the per-user folder wins over the data folder; a folder that refuses
    /// writes falls back to the per-user folder.
    /// </summary>
    public class ConfigurationService
    {
        /// <summary>
        /// Fixed at construction; the data folder file lives here even while ConfigPath points
        /// elsewhere.
        /// </summary>
        public string DataDirectory { get; }
        /// <summary>
        /// Where settings are read and written now, the data folder file or the per-user file; both
        /// Load and Save can switch it.
        /// </summary>
        public string ConfigPath { get; private set; }
        /// <summary>
        /// True while ConfigPath is the per-user file.
        /// </summary>
        public bool UsingFallbackLocation { get; private set; }
        /// <summary>
        /// Set only when no save attempt at any location succeeded; the next successful save clears
        /// it.
        /// </summary>
        public bool SaveIsBroken { get; private set; }
        /// <summary>
        /// Holds defaults until Load reads a file, and again when reading fails.
        /// </summary>
        public AppConfig Config { get; private set; } = new AppConfig();

        public ConfigurationService()
        {
            DataDirectory = ResolveDataDirectory();
            ConfigPath = Path.Combine(DataDirectory, "Calvomex.WoWsModManager.config");
        }

        private static string FallbackConfigPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Calvomex", "WoWsModManager", "Calvomex.WoWsModManager.config");
            }
        }

        private static string ResolveDataDirectory()
        {
            try
            {
                const string RegistryPath = @"Software\Calvomex\WoWsModManager";
                // Per-user registry first, so a user value overrides the machine-wide one.
                var roots = new[] { Registry.CurrentUser, Registry.LocalMachine };
                foreach (var root in roots)
                {
                    using (var key = root.OpenSubKey(RegistryPath))
                    {
                        // A blank or non-string DataDir is passed over. Any registry error ends
                        // the search and leaves the default below.
                        var dir = key?.GetValue("DataDir") as string;
                        if (!string.IsNullOrWhiteSpace(dir))
                        {
                            return dir;
                        }
                    }
                }
            }
            catch
            {
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Calvomex", "WoWsModManager");
        }

        public void Load()
        {
            try
            {
                try
                {
                    // A folder that cannot be created is only logged; Save falls back to the
                    // per-user path when writing fails.
                    Directory.CreateDirectory(DataDirectory);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not create the data folder " + DataDirectory + ": " + ex.Message);
                }

                // An account settings file is an explicit choice and wins over the machine
                // path; without one the machine path stands and a folder that refuses the
                // write falls back to the account area in Save.
                var fallback = FallbackConfigPath;
                // Kept so TryReturnToPrimary can aim at the data folder after ConfigPath has
                // moved.
                var machinePath = ConfigPath;
                if (File.Exists(fallback))
                {
                    ConfigPath = fallback;
                    UsingFallbackLocation = true;
                    Logger.Info("Settings read from the per-user folder: " + fallback);
                }

                // The spare is ConfigPath plus .bak, so after the switch above it is the per-user
                // file's spare.
                if (!File.Exists(ConfigPath))
                {
                    Logger.Info("No settings file at " + ConfigPath);
                    TryRestoreFromSpare();
                }

                // A file that fails to deserialize throws to the outer catch. Defaults are then
                // used and LoadedFromDisk stays false, so the next Save does not copy the
                // unreadable file over the spare.
                if (File.Exists(ConfigPath))
                {
                    var serializer = new XmlSerializer(typeof(AppConfig));
                    using (var stream = File.OpenRead(ConfigPath))
                    {
                        Config = (AppConfig)serializer.Deserialize(stream);
                    }
                    LoadedFromDisk = true;
                    // Runs on every load from disk, but changes only settings that still carry the
                    // old flag.
                    MigrateAccent();
                }
                else
                {
                    Logger.Info("Starting with default settings - nothing to read and nothing to restore");
                }

                // Removes .tmp files that interrupted saves left behind.
                CleanStaleTempFiles();

                if (UsingFallbackLocation)
                {
                    // Reading from the per-user file triggers a save to the data folder on every
                    // load; when it succeeds, the per-user file is deleted.
                    TryReturnToPrimary(machinePath, fallback);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load configuration, falling back to defaults", ex);
                // ConfigPath may already point at the per-user file when this runs.
                Config = new AppConfig();
            }
        }

        /// <summary>The Windows accent tick became one value of the choice.</summary>
        private void MigrateAccent()
        {
            // Clearing the flag keeps the migration from repeating once the settings are saved.
            if (!Config.Options.UseSystemAccent)
            {
                return;
            }

            Config.Options.AccentChoice = "System";
            Config.Options.UseSystemAccent = false;
            Logger.Info("Accent setting migrated: the Windows accent tick is now a choice");
        }

        /// <summary>
        /// When the primary folder takes a save again, the settings move back to it and
        /// the per-user copy is removed.
        /// </summary>
        private void TryReturnToPrimary(string primary, string fallback)
        {
            var previous = ConfigPath;
            // ConfigPath points at the primary during the attempt, and goes back to the per-user
            // path when both save methods fail.
            ConfigPath = primary;
            if (TryAtomicSave(primary) || TryDirectSave(primary))
            {
                UsingFallbackLocation = false;
                // Deleted only after the primary save succeeded; if it remained, the next Load
                // would find it and switch back to it.
                TryDelete(fallback);
                Logger.Info("Data folder is writable again; settings moved back to " + primary);
                return;
            }

            ConfigPath = previous;
        }

        private void CleanStaleTempFiles()
        {
            try
            {
                // While no fallback is in use both entries are the same path, and the second check
                // finds nothing. An error on the first stops the check of the second.
                foreach (var target in new[]
                {
                    ConfigPath,
                    Path.Combine(DataDirectory, "Calvomex.WoWsModManager.config"),
                })
                {
                    var temp = target + ".tmp";
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                        Logger.Info("Removed a leftover settings temp file: " + temp);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not remove leftover settings temp files", ex);
            }
        }

        /// <summary>
        /// Follows ConfigPath, so the data folder file and the per-user file each have their own
        /// spare.
        /// </summary>
        private string SparePath { get { return ConfigPath + ".bak"; } }
        /// <summary>
        /// True only after a settings file was read and deserialized in this session.
        /// </summary>
        public bool LoadedFromDisk { get; private set; }

        private void TryRestoreFromSpare()
        {
            try
            {
                var spare = SparePath;
                if (!File.Exists(spare))
                {
                    return;
                }

                // Check the spare is readable before putting it in place.
                var serializer = new XmlSerializer(typeof(AppConfig));
                using (var stream = File.OpenRead(spare))
                {
                    // A spare that fails to deserialize throws here and is not copied, so Load
                    // goes on with defaults.
                    serializer.Deserialize(stream);
                }
                // Load reads the copied file in its next step.
                File.Copy(spare, ConfigPath, true);
                Logger.Info("Settings file was gone; restored from the spare copy: " + spare);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not restore the settings from the spare copy", ex);
            }
        }

        /// <summary>
        /// The spare follows the deserialized copy only: when this session did not load
        /// the settings from disk, the existing spare is left as it is.
        /// </summary>
        private void RefreshSpare()
        {
            try
            {
                if (!LoadedFromDisk || !File.Exists(ConfigPath))
                {
                    return;
                }
                // Copies the file as last saved before the new save overwrites it, so the spare
                // trails the current file by one save.
                File.Copy(ConfigPath, SparePath, true);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not refresh the spare settings copy: " + ex.Message);
            }
        }

        public void Save()
        {
            // The spare is refreshed first, while ConfigPath still holds the previous save.
            RefreshSpare();

            if (TryAtomicSave(ConfigPath))
            {
                SaveIsBroken = false;
                return;
            }

            // Some Windows 11 setups refuse the temp file swap but allow a direct write.
            if (TryDirectSave(ConfigPath))
            {
                SaveIsBroken = false;
                Logger.Info("Settings saved without the atomic swap (folder refused it): " + ConfigPath);
                return;
            }

            var fallback = FallbackConfigPath;
            // Skipped when ConfigPath already is the per-user path, which has just failed twice.
            if (!ConfigPath.Equals(fallback, StringComparison.OrdinalIgnoreCase)
                && (TryAtomicSave(fallback) || TryDirectSave(fallback)))
            {
                Logger.Info("Settings folder is not writable; settings moved to " + fallback);
                // ConfigPath moves only after the per-user save succeeded; later loads find that
                // file first.
                ConfigPath = fallback;
                UsingFallbackLocation = true;
                SaveIsBroken = false;
                return;
            }

            // Config stays in memory; only the disk writes failed.
            SaveIsBroken = true;
            Logger.Error(
                "Settings could not be saved to any location; changes will be lost on exit",
                new IOException("No writable settings location: " + ConfigPath + " / " + fallback));
        }

        /// <summary>Write a temp file, flush it, then swap it over the target.</summary>
        private bool TryAtomicSave(string path)
        {
            var tempPath = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                var serializer = new XmlSerializer(typeof(AppConfig));
                // FileShare.None keeps other handles off the temp file while it is written.
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, Config);
                    // Flush(true) asks the OS to put the data on disk before the swap.
                    stream.Flush(true);
                }

                if (File.Exists(path))
                {
                    // Replace swaps the new content over the target; null means no backup file.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Atomic settings save failed for " + path, ex);
                // A half-written temp file is removed; anything left after a crash is cleared by
                // CleanStaleTempFiles on the next load.
                TryDelete(tempPath);
                return false;
            }
        }

        private bool TryDirectSave(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var serializer = new XmlSerializer(typeof(AppConfig));
                // FileMode.Create truncates the existing file before the settings are written into
                // it.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, Config);
                    stream.Flush(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Direct settings save failed for " + path, ex);
                return false;
            }
        }

        /// <summary>
        /// Errors are swallowed; a file that stays behind is tolerated.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
