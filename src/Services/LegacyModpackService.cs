/*
 * Carries a player's mod selection and already downloaded archives over from an older installer
 * into the current catalog. Detect reads the old uninstall entry from the registry, and
 * ParseSelectionFile reads a .preset or .reg file; both turn legacy component paths into catalog
 * mod ids through KnownIds and MapComponents. KnownIds must run first for each catalog, because it
 * rebuilds the static Shelves set that MapComponents checks to tell folder-like entries from
 * unknown mods. ImportClassicDownloads moves archives from the old cache and custom-mod folders
 * into the paths InstallService gives, never overwriting a file already there. Failures are logged
 * and give null or a partly filled result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calvomex.ModManager.Services.Catalog;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
    public class LegacyModpackInfo
    {
        /// <summary>
        /// Set by Detect to the registry's app path. Detect has already checked that this folder
        /// contains the game client executable.
        /// </summary>
        public string GamePath;
        /// <summary>Catalog ids the user had selected, in legacy components notation.</summary>
        public List<string> CatalogIds = new List<string>();
    }

    /// <summary>Result of parsing a selection file chosen by the player.</summary>
    public class SelectionFileResult
    {
        /// <summary>The file was written by a modpack installer.</summary>
        public bool Recognized;
        /// <summary>Game token the file was written for; null when the file doesn't say.</summary>
        public string SourceGame;
        /// <summary>
        /// Only a recognized file that names a game other than "WoWs" counts as foreign. A null or
        /// empty SourceGame gives false, so a file that names no game is still imported. For
        /// example, SourceGame "WoT" gives true, while "wows" gives false because the comparison
        /// ignores case.
        /// </summary>
        public bool IsOtherGame =>
            Recognized && !string.IsNullOrEmpty(SourceGame) &&
            !SourceGame.Equals("WoWs", StringComparison.OrdinalIgnoreCase);
        /// <summary>Catalog ids the file has selected.</summary>
        public List<string> Ids = new List<string>();
        /// <summary>Legacy components with no counterpart in this catalog.</summary>
        public List<string> Unmatched = new List<string>();
    }

    /// <summary>
    /// Counts what ImportClassicDownloads moved. Files that were skipped or failed to move are not
    /// counted.
    /// </summary>
    public class LegacyImportResult
    {
        public int Packages;
        public long PackageBytes;
        public int CustomFiles;
        /// <summary>
        /// PackageBytes is ignored here. The two counts decide emptiness on their own.
        /// </summary>
        public bool IsEmpty => Packages == 0 && CustomFiles == 0;
    }

    /// <summary>
    /// Compatibility with the legacy Inno Setup modpack installer.
    /// Reads the old installation and the selection files it left behind,
    /// and reuses the archives it already downloaded, so nothing that is
    /// already on disk is fetched a second time.
    /// </summary>
    public static class LegacyModpackService
    {
        /// <summary>
        /// Builds the uninstall subkey name that Detect looks up, with "_is1" appended.
        /// </summary>
        const string LegacyAppId = "Aslains_WoWs_Modpack_Installer";

        /// <summary>
        /// Reads the legacy installation from the registry (both HKLM views,
        /// then HKCU). Null when there is no legacy modpack or its selection
        /// can't be mapped.
        /// </summary>
        public static LegacyModpackInfo Detect(CatalogData catalog)
        {
            // Any exception, including a registry access error, is logged, and the method returns
            // null.
            try
            {
                if (catalog == null || string.IsNullOrEmpty(LegacyAppId)) return null;
                const string subKey =
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" +
                    LegacyAppId + "_is1";
                // BaseKeys is lazy, so a hive is only opened when it is reached. An early return
                // leaves the later hives unopened, and the using block disposes each hive that was
                // opened.
                foreach (RegistryKey baseKey in BaseKeys())
                {
                    using (baseKey)
                    using (RegistryKey key = baseKey.OpenSubKey(subKey))
                    {
                        if (key == null) continue;
                        string path = (key.GetValue("Inno Setup: App Path") as string)?.Trim();
                        string components = key.GetValue("Inno Setup: Selected Components") as string;
                        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(components))
                            continue;
                        // An entry whose app path no longer holds the game client is treated as
                        // stale, and the search moves on to the next hive.
                        if (!File.Exists(Path.Combine(path, Brand.GameClientExe)))
                            continue;

                        // The stored selection is one comma-separated string of component paths.
                        // KnownIds is called as an argument, so it refreshes Shelves before
                        // MapComponents reads that set.
                        List<string> ids = MapComponents(
                            components.Split(','), KnownIds(catalog));
                        // A selection that maps to no catalog mod is not counted as a match, so
                        // the next hive is tried.
                        if (ids.Count == 0) continue;

                        Logger.Info("Legacy modpack found: " + path +
                            " (" + ids.Count + " mods map)");
                        return new LegacyModpackInfo { GamePath = path, CatalogIds = ids };
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Legacy modpack detection failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads a selection saved by a previous modpack installation —
        /// a .preset file ([Components] section) or the .reg file the legacy
        /// installer wrote.
        /// </summary>
        public static SelectionFileResult ParseSelectionFile(CatalogData catalog, string path)
        {
            // Created before the try block, so every return, including one after an exception,
            // gives back an object that is not null. An unreadable file leaves Recognized false
            // and Ids empty.
            var result = new SelectionFileResult();
            try
            {
                if (catalog == null || string.IsNullOrEmpty(path) || !File.Exists(path))
                    return result;
                // Only .preset and .reg are parsed, without regard to case. Any other extension
                // returns the empty, unrecognized result.
                string ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
                string text = File.ReadAllText(path);
                if (ext == ".preset")
                    ParsePresetText(catalog, text, result);
                else if (ext == ".reg")
                    ParseRegText(catalog, text, result);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse selection file " + path, ex);
                return result;
            }
        }

        static void ParsePresetText(CatalogData catalog, string text, SelectionFileResult result)
        {
            var selected = new List<string>();
            bool inComponents = false;
            // Splitting on '\n' and then trimming also removes the '\r' of CRLF line endings.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("["))
                {
                    // Either section header marks the file as one of ours, even if no component is
                    // selected.
                    if (line.Equals("[Components]", StringComparison.OrdinalIgnoreCase) ||
                        line.Equals("[Meta]", StringComparison.OrdinalIgnoreCase))
                        result.Recognized = true;
                    // Any other section header ends the components block, so its key=value lines
                    // are only checked for Game.
                    inComponents = line.Equals("[Components]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Skips lines with no '=' as well as lines that start with '=' and so have an
                // empty key.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // Game is read from any line outside [Components], including lines before the
                // first header. A later Game line replaces an earlier one.
                if (!inComponents)
                {
                    if (key.Equals("Game", StringComparison.OrdinalIgnoreCase))
                        result.SourceGame = value;
                }
                else if (value == "1")
                {
                    // Only a value of exactly "1" selects a component. "0", "true" or anything
                    // else leaves it out.
                    selected.Add(key);
                }
            }
            // For a foreign file, Ids and Unmatched stay empty, and the caller can check
            // IsOtherGame.
            if (result.IsOtherGame || selected.Count == 0) return;
            result.Ids = MapComponents(selected, KnownIds(catalog), out var unmatched);
            result.Unmatched = unmatched;
        }

        /// <summary>The .reg keeps the exact CSV the installer received.</summary>
        static void ParseRegText(CatalogData catalog, string text, SelectionFileResult result)
        {
            // The pattern includes the opening quote of the data, so start + valueName.Length
            // points at the first character of the CSV.
            const string valueName = "\"Inno Setup: Selected Components\"=\"";
            int start = text.IndexOf(valueName, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return;
            result.Recognized = true;
            // The first uninstall key name found anywhere in the text supplies the game token. For
            // example, "..._WoT_Modpack_Installer" gives "WoT".
            var owner = Regex.Match(text, @"Aslains_([A-Za-z0-9]+)_Modpack_Installer",
                RegexOptions.IgnoreCase);
            if (owner.Success) result.SourceGame = owner.Groups[1].Value;
            if (result.IsOtherGame) return;

            start += valueName.Length;
            // The CSV ends at the next double quote.
            int end = text.IndexOf('"', start);
            if (end < 0) return;
            // .reg files write each backslash twice. The Replace turns a\\b back into a\b before
            // the split on commas.
            string[] components = text
                .Substring(start, end - start)
                .Replace("\\\\", "\\")
                .Split(',');
            result.Ids = MapComponents(components, KnownIds(catalog), out var missing);
            result.Unmatched = missing;
        }

        /// <summary>
        /// Archives the legacy installation keeps in its download cache
        /// (DL_cache) and its custom mods (Custom_mods) are moved into the
        /// app's cache and custom folder, so a package someone had already
        /// downloaded is not fetched a second time.
        /// </summary>
        public static LegacyImportResult ImportClassicDownloads(
            CatalogData catalog, string gamePath)
        {
            var result = new LegacyImportResult();
            try
            {
                if (catalog == null || string.IsNullOrEmpty(gamePath)) return result;
                // The old installer's cache and custom-mod folders both live under this folder
                // inside the game directory.
                string classicRoot = Path.Combine(gamePath, "Calvomex_Modpack");
                // Packages are imported before custom mods. An exception that escapes either step
                // ends the import, but the counts gathered so far are still logged and returned.
                ImportCachedPackages(catalog, Path.Combine(classicRoot, "DL_cache"), result);
                ImportCustomMods(Path.Combine(classicRoot, "Custom_mods"),
                    InstallService.CustomModsPath(gamePath), result);
                Logger.Info("Legacy download import: " + result.Packages +
                    " package(s), " + result.PackageBytes + " bytes, " +
                    result.CustomFiles + " custom file(s)");
            }
            catch (Exception ex)
            {
                Logger.Error("Legacy download import failed", ex);
            }
            return result;
        }

        static void ImportCachedPackages(
            CatalogData catalog, string classicCache, LegacyImportResult result)
        {
            if (!Directory.Exists(classicCache)) return;

            // Only the archives the catalog references are looked up by name.
            foreach (var mod in catalog.Categories.SelectMany(c => c.Groups)
                .SelectMany(g => g.Mods).SelectMany(Flatten))
            {
                foreach (var package in mod.AllPackages())
                {
                    if (string.IsNullOrEmpty(package.File)) continue;
                    string name;
                    try
                    {
                        name = package.File.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            ? Path.GetFileName(new Uri(package.File).AbsolutePath)
                            : Path.GetFileName(package.File.Replace('/', '\\'));
                    }
                    catch (Exception) { continue; }
                    if (string.IsNullOrEmpty(name)) continue;

                    string source = Path.Combine(classicCache, name);
                    string target = InstallService.CachePackagePath(catalog, package);
                    // Nothing is overwritten. If several packages name the same archive, the first
                    // one moves it, and the later ones find the source gone and skip.
                    if (target == null || !File.Exists(source) || File.Exists(target)) continue;

                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The size is read before the move, because the source path no longer
                        // exists afterwards.
                        long bytes = new FileInfo(source).Length;
                        MoveFile(source, target);
                        result.Packages++;
                        result.PackageBytes += bytes;
                        Logger.Stage("IMPORT", "reused " + name + " for " + mod.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Could not reuse " + source, ex);
                    }
                }
            }
        }

        static void ImportCustomMods(
            string classicCustom, string targetCustom, LegacyImportResult result)
        {
            if (!Directory.Exists(classicCustom)) return;

            foreach (string path in Directory.EnumerateFiles(classicCustom, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps subfolders, so the folder layout is rebuilt under
                // targetCustom.
                string relative = path.Substring(classicCustom.Length).TrimStart('\\', '/');
                // Only a README.txt at the top level is skipped. One inside a subfolder is moved
                // like any other file.
                if (relative.Equals("README.txt", StringComparison.OrdinalIgnoreCase)) continue;
                string target = Path.Combine(targetCustom, relative);
                // A file already at the target is left alone, and the old copy stays where it was.
                if (File.Exists(target)) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    MoveFile(path, target);
                    result.CustomFiles++;
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not move custom mod " + path, ex);
                }
            }
        }

        /// <summary>
        /// Prefer a move; copy+delete is the fallback when the move fails.
        /// </summary>
        static void MoveFile(string source, string target)
        {
            // File.Move refuses an existing target. The IOException fallback copies without
            // overwriting and deletes the source only after the copy succeeds. Exceptions other
            // than IOException go up to the caller's per-file catch.
            try { File.Move(source, target); }
            catch (IOException)
            {
                File.Copy(source, target, false);
                File.Delete(source);
            }
        }

        // -------------------------------------------------------------- mapping

        /// <summary>
        /// Everything a legacy component could mean, as what the app uses now:
        /// mod ids and explicit legacy aliases (matched case-insensitively);
        /// shelf ids are collected into Shelves. Rebuilt from the catalog on
        /// each call.
        /// </summary>
        static Dictionary<string, string> KnownIds(CatalogData catalog)
        {
            // Keys are looked up with normalized components, without regard to case. Mod ids are
            // stored as they are, mapped to themselves.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Shelves is static and shared. It is cleared and refilled here, so every
            // MapComponents call depends on the KnownIds call made for the same catalog just
            // before it.
            Shelves.Clear();

            foreach (var mod in catalog.Categories.SelectMany(c => c.Groups)
                .SelectMany(g => g.Mods).SelectMany(Flatten))
            {
                if (string.IsNullOrEmpty(mod.Id)) continue;
                result[mod.Id] = mod.Id;
                // Aliases are stored in normalized form. If two mods share an alias or id key, the
                // later mod in Flatten order wins.
                if (!string.IsNullOrEmpty(mod.Legacy))
                    result[Normalize(mod.Legacy)] = mod.Id;
            }
            foreach (var category in catalog.Categories)
            {
                if (!string.IsNullOrEmpty(category.Id)) Shelves.Add(Normalize(category.Id));
                foreach (var group in category.Groups)
                    if (!string.IsNullOrEmpty(group.Id)) Shelves.Add(Normalize(group.Id));
            }
            // Every parent path of a legacy component id counts as a shelf too.
            foreach (string legacy in catalog.Categories.SelectMany(c => c.Groups)
                .SelectMany(g => g.Mods).SelectMany(Flatten)
                .Select(m => m.Legacy).Where(l => !string.IsNullOrEmpty(l)))
            {
                // For "ui/crosshairs/red", n = 1 adds "ui" and n = 2 adds "ui_crosshairs". The
                // last part, the mod itself, is never added.
                string[] parts = legacy.Split(PathSeparators);
                for (int n = 1; n < parts.Length; n++)
                    Shelves.Add(Normalize(string.Join("/", parts, 0, n)));
            }
            return result;
        }

        /// <summary>
        /// Both separators become underscores, so "ui\crosshairs/red " becomes "ui_crosshairs_red".
        /// Mixed separators therefore compare equal.
        /// </summary>
        static string Normalize(string component) =>
            (component ?? string.Empty).Trim().Replace('\\', '_').Replace('/', '_');

        /// <summary>"…/bonus_maps/none" isn't a mod, it's the installer saying nothing.</summary>
        static bool IsNothingMarker(string component)
        {
            // Only the last path segment is checked: "maps/bonus_maps/none" and a bare "none" are
            // both markers, while "none/x" is not.
            string trimmed = (component ?? string.Empty).Trim();
            int separator = trimmed.LastIndexOfAny(PathSeparators);
            return string.Equals(
                separator < 0 ? trimmed : trimmed.Substring(separator + 1),
                "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used by Detect, which only needs the ids and discards the unmatched list.
        /// </summary>
        static List<string> MapComponents(IEnumerable<string> components,
                                          Dictionary<string, string> known)
        {
            return MapComponents(components, known, out _);
        }

        /// <summary>
        /// Legacy components → catalog ids. Shelves, parents of other
        /// selected components and "none" markers are skipped. Anything else
        /// the catalog doesn't know is reported back instead of dropped in
        /// silence.
        /// </summary>
        static List<string> MapComponents(IEnumerable<string> components,
                                          Dictionary<string, string> known,
                                          out List<string> unmatched)
        {
            var result = new List<string>();
            var missing = new List<string>();
            // Blank entries are dropped and the rest are trimmed. A null sequence counts as empty.
            var raw = (components ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();

            // Parent paths present in the selection itself.
            var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string component in raw)
            {
                // For "a/b/c", index 3 adds "a_b", then the search from index 2 finds 1 and adds
                // "a", then -1 ends the loop. A separator at position 0 is never treated as a
                // prefix.
                int index = component.LastIndexOfAny(PathSeparators);
                while (index > 0)
                {
                    prefixes.Add(Normalize(component.Substring(0, index)));
                    index = component.LastIndexOfAny(PathSeparators, index - 1);
                }
            }

            foreach (string component in raw)
            {
                string normal = Normalize(component);
                if (normal.Length == 0) continue;

                string id;
                // The known-id lookup comes first, so an entry that is both a mod and a shelf or
                // prefix is still mapped.
                if (known.TryGetValue(normal, out id))
                {
                    result.Add(id);
                    continue;
                }
                // Shelves and "none" entries aren't mods: skipped, not reported.
                if (Shelves.Contains(normal) || prefixes.Contains(normal) ||
                    IsNothingMarker(component))
                    continue;

                missing.Add(component);
            }
            // The log line lists at most 12 unmatched names, to keep it short for large
            // selections.
            if (missing.Count > 0)
            {
                Logger.Info("Legacy import: " + result.Count + " matched, " +
                    missing.Count + " not in this catalog" +
                    (missing.Count <= 12 ? " (" + string.Join(", ", missing) + ")"
                                         : " (first 12: " + string.Join(", ", missing.Take(12)) + ")"));
            }
            // Unmatched keeps each component's trimmed original spelling, and duplicates stay in.
            unmatched = missing;
            // Duplicate ids, compared without regard to case, are removed, keeping the order of
            // first appearance.
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Shared mutable state: filled by KnownIds and read by MapComponents.
        /// </summary>
        static readonly HashSet<string> Shelves =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly char[] PathSeparators = new[] { '/', '\\' };

        /// <summary>
        /// Returns the 32-bit HKLM view, then the 64-bit HKLM view, then HKCU. The first hive that
        /// yields a valid mapping wins in Detect.
        /// </summary>
        static IEnumerable<RegistryKey> BaseKeys()
        {
            yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            yield return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        }

        /// <summary>
        /// Depth-first pre-order: a mod comes before its children. This relies on Children not
        /// being null.
        /// </summary>
        static IEnumerable<CatalogMod> Flatten(CatalogMod mod)
        {
            yield return mod;
            foreach (var child in mod.Children.SelectMany(Flatten))
                yield return child;
        }
    }
}
