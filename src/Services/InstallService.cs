/*
 * Installs, updates and removes catalog mods in a game client folder and records what it wrote in
 * an XML list kept in that folder. Apply expands the requested ids with their container parents
 * and plans one entry per enabled mod, plus an implicit entry and a custom-mods entry. It compares
 * their fingerprints with the previous list to choose what to write and what to remove, and
 * fetches every package into the cache before the game folder is touched. It then removes, unpacks
 * through a staging folder, runs the catalog actions through ActionPhaseService and writes the new
 * list. Apply and UninstallAll share one static lock, while the static readers open the list
 * without it.
 */
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using SharpCompress.Archives;
using IReader = SharpCompress.Readers.IReader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Outcome of one Apply or removal; AddError puts a message and its failure tag into the two
    /// lists together.
    /// </summary>
    public sealed class InstallResult
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> FailureTags { get; } = new List<string>();
        /// <summary>
        /// Both counts leave out the reserved '@' entries, so the implicit part and the custom mods
        /// are never counted as mods.
        /// </summary>
        public int Installed { get; set; }
        public int Removed { get; set; }
        public bool Canceled { get; set; }
    }

    /// <summary>Where the selection read back from a game folder came from.</summary>
    public enum ManifestSelectionSource
    {
        /// <summary>
        /// ReadState failed, so the ids list stays empty.
        /// </summary>
        Unreadable,
        /// <summary>
        /// No saved selection in the list, but the state still gave ids.
        /// </summary>
        InstalledMods,
        /// <summary>
        /// The list holds a non-empty Selection element, which takes precedence over the installed
        /// ids.
        /// </summary>
        SavedSelection,
        /// <summary>
        /// The list was readable but gave no ids, or no list exists.
        /// </summary>
        None
    }

    public sealed class CustomModFile
    {
        /// <summary>
        /// Path relative to the custom mods folder, subfolders included, for example
        /// "sub\pack.zip".
        /// </summary>
        public string RelativePath { get; set; }
        public string FullPath { get; set; }
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Installs, updates and removes catalog mods in a game folder and keeps the list of what it
    /// wrote there (Calvomex_installed_mods.xml in the game folder).
    /// </summary>
    public class InstallService
    {
        private const string ManifestFileName = "Calvomex_installed_mods.xml";
        private const string CustomModsDirName = "Calvomex_custom_mods";
        private const string StagingDirName = "Calvomex_staging";
        /// <summary>
        /// Both ids start with '@', so IsReservedId treats them as engine entries; Apply drops any
        /// requested id that starts with '@', so a selection can never name them.
        /// </summary>
        private const string ImplicitId = "@implicit";
        private const string CustomId = "@custom";

        // One install or uninstall at a time: the Clients page can remove a client's mods (UninstallAll, on a worker
        // thread or the UI thread) while the Mods page installs into the same folder.
        private static readonly object RunLock = new object();

        /// <summary>
        /// Null when the parameterless constructor is used; Apply then throws, while the static
        /// members do not read it.
        /// </summary>
        private readonly CatalogData _catalog;

        public InstallService()
        {
        }

        public InstallService(CatalogData catalog)
        {
            _catalog = catalog;
        }

        public InstallLabels Labels { get; set; } = new InstallLabels();

        // ------------------------------------------------------------------ the list of installed mods

        private sealed class ModEntry
        {
            public string Id;
            /// <summary>
            /// Compared ordinally with the fingerprint computed for the plan; when they differ, the
            /// mod is written again, and Apply blanks this value for entries that must be retried.
            /// </summary>
            public string Fingerprint = string.Empty;
            public List<FileEntry> Files = new List<FileEntry>();
            /// <summary>
            /// The client-file changes the mod's actions made; ActionPhaseService.Undo reverts them
            /// when the mod is removed or its changes have to be redone.
            /// </summary>
            public List<ClientRestore> Restores = new List<ClientRestore>();
        }

        private sealed class FileEntry
        {
            /// <summary>
            /// Game-relative path as it was recorded; comparisons go through Normalize, so the
            /// separator style and a leading slash do not matter.
            /// </summary>
            public string Path;
            public long Size;
        }

        private sealed class Manifest
        {
            public string Version = string.Empty;
            /// <summary>
            /// Null when the file has no Selection element, for example a list that UninstallAll
            /// rewrote; ResolveOutdated then falls back to the installed ids.
            /// </summary>
            public List<string> Selection;
            public List<ModEntry> Mods = new List<ModEntry>();

            public ModEntry Find(string id)
            {
                return Mods.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// The file is opened with ReadWrite and Delete sharing, so it can be read while
            /// another handle holds it open for writing or while it is being replaced.
            /// </summary>
            public static Manifest Read(string path)
            {
                XDocument document;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    document = XDocument.Load(stream);
                }

                XElement root = document.Root;
                if (root == null || root.Name.LocalName != "InstalledMods")
                    throw new InvalidDataException("Not a list of installed mods: " + path);

                var manifest = new Manifest { Version = (string)root.Attribute("Version") ?? string.Empty };
                XElement selection = root.Element("Selection");
                if (selection != null)
                    manifest.Selection = selection.Elements("Mod").Select(e => (string)e.Attribute("Id")).Where(id => !string.IsNullOrEmpty(id)).ToList();

                foreach (XElement mod in root.Elements("Mod"))
                {
                    var entry = new ModEntry
                    {
                        Id = (string)mod.Attribute("Id") ?? string.Empty,
                        Fingerprint = (string)mod.Attribute("Fingerprint") ?? string.Empty
                    };
                    foreach (XElement file in mod.Elements("File"))
                        entry.Files.Add(new FileEntry { Path = (string)file.Attribute("Path") ?? string.Empty, Size = (long?)file.Attribute("Size") ?? 0 });
                    foreach (XElement restore in mod.Elements("Restore"))
                    {
                        entry.Restores.Add(new ClientRestore
                        {
                            Path = (string)restore.Attribute("Path"),
                            Type = (string)restore.Attribute("Type"),
                            Match = (string)restore.Attribute("Match"),
                            Was = (string)restore.Attribute("Was"),
                            Now = (string)restore.Attribute("Now"),
                            Anchor = (string)restore.Attribute("Anchor")
                        });
                    }
                    // Entries without an Id are dropped, so Find and IsReservedId always see a
                    // non-empty id.
                    if (entry.Id.Length > 0)
                        manifest.Mods.Add(entry);
                }

                return manifest;
            }

            /// <summary>Write a temp file, flush it, then swap it over the target.</summary>
            public void Write(string path)
            {
                var root = new XElement("InstalledMods", new XAttribute("Version", Version ?? string.Empty));
                // The Selection element is written only when the list has one, so Read returns
                // null for it again and the difference between no selection and an empty one
                // survives a round trip.
                if (Selection != null)
                    root.Add(new XElement("Selection", Selection.Select(id => new XElement("Mod", new XAttribute("Id", id)))));
                foreach (ModEntry mod in Mods)
                {
                    root.Add(new XElement("Mod",
                        new XAttribute("Id", mod.Id),
                        new XAttribute("Fingerprint", mod.Fingerprint ?? string.Empty),
                        mod.Files.Select(f => new XElement("File", new XAttribute("Path", f.Path), new XAttribute("Size", f.Size))),
                        mod.Restores.Select(r => new XElement("Restore",
                            new XAttribute("Path", r.Path ?? string.Empty),
                            new XAttribute("Type", r.Type ?? string.Empty),
                            new XAttribute("Match", r.Match ?? string.Empty),
                            new XAttribute("Was", r.Was ?? string.Empty),
                            new XAttribute("Now", r.Now ?? string.Empty),
                            new XAttribute("Anchor", r.Anchor ?? string.Empty)))));
                }

                var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
                // Line breaks inside the recorded client text must come back as they were.
                var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
                // The temporary file sits next to the target, so File.Replace and File.Move stay
                // on the same volume.
                var tempPath = path + ".tmp";
                try
                {
                    using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (XmlWriter writer = XmlWriter.Create(stream, settings))
                            document.Save(writer);
                        // Flush(true) pushes the bytes to the disk before the swap, so the
                        // replaced list is never a file whose contents are still buffered.
                        stream.Flush(true);
                    }

                    // File.Replace needs an existing destination, so the first write of a list
                    // moves the temporary file into place instead.
                    if (File.Exists(path))
                        File.Replace(tempPath, path, null);
                    else
                        File.Move(tempPath, path);
                }
                catch (Exception ex)
                {
                    // When the swap fails, the list is written straight over the target as a
                    // fallback; an exception from that second write goes to the caller, and Apply
                    // reports it in its result.
                    Logger.Error("Atomic save of the installed mods list failed for " + path, ex);
                    try { File.Delete(tempPath); }
                    catch { }
                    // FileMode.Create truncates the target first, so a failure during this write
                    // can leave a partial list behind.
                    using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (XmlWriter writer = XmlWriter.Create(stream, settings))
                            document.Save(writer);
                        stream.Flush(true);
                    }
                }
            }
        }

        private static string ManifestPath(string clientPath)
        {
            return Path.Combine(clientPath, ManifestFileName);
        }

        /// <summary>
        /// Never throws: a missing file sets Missing and returns at once, and any read error sets
        /// Ok to false with a description of the failure.
        /// </summary>
        public static ManifestState ReadState(string clientPath)
        {
            var state = new ManifestState();
            string path = null;
            try
            {
                path = ManifestPath(clientPath);
                if (!File.Exists(path))
                {
                    state.Missing = true;
                    return state;
                }

                Manifest manifest = Manifest.Read(path);
                state.Installed = manifest.Mods.Select(m => m.Id).ToList();
                state.SavedSelection = manifest.Selection;
                state.Version = manifest.Version;
            }
            catch (Exception ex)
            {
                state.Ok = false;
                state.Error = ErrorClassifier.Describe(ex, path);
            }
            return state;
        }

        /// <summary>
        /// Chooses the source from the saved selection, then from the ids themselves; ids is always
        /// a new list and stays empty for an unreadable list.
        /// </summary>
        public static ManifestSelectionSource ReadSelectionIds(string clientPath, out List<string> ids)
        {
            ManifestState state = ReadState(clientPath);
            ids = new List<string>();
            if (!state.Ok)
                return ManifestSelectionSource.Unreadable;

            // The ids come from the state's Selection whichever source is reported.
            ids.AddRange(state.Selection);
            if (state.SavedSelection != null && state.SavedSelection.Count > 0)
                return ManifestSelectionSource.SavedSelection;
            return ids.Count > 0 ? ManifestSelectionSource.InstalledMods : ManifestSelectionSource.None;
        }

        /// <summary>The engine's own entries in the list (implicit part, custom mods): not catalog mods.</summary>
        public static bool IsReservedId(string id)
        {
            // True for "@implicit" and "@custom", false for "abc", null and the empty string.
            return !string.IsNullOrEmpty(id) && id[0] == '@';
        }

        public static IEnumerable<string> InstalledIds(string clientPath)
        {
            // The reserved '@' entries are filtered out, so only catalog ids come back.
            return ReadState(clientPath).Installed.Where(id => !IsReservedId(id)).ToList();
        }

        public static IEnumerable<string> InstalledSelectionIds(string clientPath)
        {
            ManifestState state = ReadState(clientPath);
            // An unreadable list gives an empty list rather than an exception.
            return state.Ok ? state.Selection.ToList() : new List<string>();
        }

        public static int InstalledCount(ManifestState state)
        {
            // Counts ids while ignoring case, so entries "Mod" and "mod" count once; a null state
            // counts 0.
            return state == null ? 0 : state.Installed.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        public static long InstalledBytes(string clientPath)
        {
            try
            {
                string path = ManifestPath(clientPath);
                // Sums the sizes recorded at write time for every entry, the reserved ones
                // included; files are not measured again. A missing list gives 0, and an
                // unreadable one logs a warning and also gives 0.
                return File.Exists(path) ? Manifest.Read(path).Mods.SelectMany(m => m.Files).Sum(f => f.Size) : 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot size the installed mods of " + clientPath + ": " + ex.Message);
                return 0;
            }
        }

        public static int ForeignFileCount(string clientPath)
        {
            return ForeignFiles(clientPath).Count;
        }

        /// <summary>Files in the mod folders that the list of installed mods does not account for (game-relative, sorted).</summary>
        public static List<string> ForeignFiles(string clientPath)
        {
            var foreign = new List<string>();
            try
            {
                // Without an active bin folder there are no mod roots to scan, so the result is
                // empty.
                string version = DetectVersionFolder(clientPath);
                if (string.IsNullOrEmpty(version))
                {
                    Logger.Info("Foreign files: no version folder in " + clientPath);
                    return foreign;
                }

                string path = ManifestPath(clientPath);
                // With no list on disk, nothing is tracked and every file under the mod roots
                // counts as foreign.
                Manifest manifest = File.Exists(path) ? Manifest.Read(path) : new Manifest();
                // Tracked paths are compared after Normalize and ignoring case, so "a\B.txt" in
                // the list matches a file found as "/a/b.txt".
                var tracked = new HashSet<string>(manifest.Mods.SelectMany(m => m.Files).Select(f => Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);
                foreach (string root in ModRoots(version))
                {
                    string full = Path.Combine(clientPath, root);
                    if (!Directory.Exists(full))
                        continue;
                    foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    {
                        string relative = Relative(clientPath, file);
                        if (!tracked.Contains(Normalize(relative)))
                            foreign.Add(relative);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot list the foreign files of " + clientPath + ": " + ex.Message);
                // Any failure empties the list, so a caller gets either the full result or
                // nothing, never a partial scan.
                foreign.Clear();
            }
            // The list is sorted ignoring case whether or not a failure occurred.
            foreign.Sort(StringComparer.OrdinalIgnoreCase);
            return foreign;
        }

        /// <summary>The bin build folder the mods go into.</summary>
        public static string DetectVersionFolder(string gamePath)
        {
            return GameClientService.ReadActiveBin(gamePath);
        }

        public static string CustomModsPath(string clientPath)
        {
            return Path.Combine(clientPath, CustomModsDirName);
        }

        /// <summary>
        /// Creating an existing folder does nothing, and the README is written only when it is
        /// absent, so calling this again keeps the user's files.
        /// </summary>
        public static void PrepareCustomModsFolder(string clientPath)
        {
            string folder = CustomModsPath(clientPath);
            Directory.CreateDirectory(Path.Combine(folder, Brand.ResModsDirName));
            if (Brand.HasModsDir)
                Directory.CreateDirectory(Path.Combine(folder, Brand.ModsDirName));
            string readme = Path.Combine(folder, "README.txt");
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "Your own mods for this game folder. They are installed with every installation, after the catalog mods." + Environment.NewLine +
                    "- Put mod archives (.zip, .7z, .rar) that hold a " + Brand.ResModsDirName + " folder here." + Environment.NewLine +
                    "- Or put loose files into the " + Brand.ResModsDirName + " folder here, laid out as in the game's " + Brand.ResModsDirName + " folder." + Environment.NewLine);
            }
        }

        /// <summary>The archives in the custom mods folder: every file outside its mod folders except README.txt.</summary>
        public static IEnumerable<CustomModFile> ListCustomMods(string clientPath)
        {
            var mods = new List<CustomModFile>();
            string folder = CustomModsPath(clientPath);
            if (!Directory.Exists(folder))
                return mods;

            // The trailing separator stops a file in a sibling folder whose name only begins with
            // a root's name from being treated as inside that root.
            List<string> roots = CustomRoots().Select(r => Path.Combine(folder, r) + Path.DirectorySeparatorChar).ToList();
            // Subfolders are searched too, so an archive in a nested folder is listed with that
            // folder in its RelativePath.
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (roots.Any(r => file.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (Path.GetFileName(file).Equals("README.txt", StringComparison.OrdinalIgnoreCase))
                    continue;
                mods.Add(new CustomModFile { RelativePath = Relative(folder, file), FullPath = file, SizeBytes = new FileInfo(file).Length });
            }
            return mods.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Where a package is kept once downloaded: inside the catalog's local cache. Null when no safe place exists.</summary>
        public static string CachePackagePath(CatalogData catalog, CatalogPackage package)
        {
            // Returns null for a missing catalog or package, an empty file name, or a catalog
            // without a local cache directory.
            if (catalog == null || package == null || string.IsNullOrEmpty(package.File) || string.IsNullOrEmpty(catalog.LocalCacheDirectory))
                return null;
            try
            {
                string relative = package.File;
                // A URL maps to its host name followed by its path; the query is dropped, and
                // packages from different hosts land in separate cache folders.
                if (relative.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(relative);
                    relative = uri.Host + uri.AbsolutePath;
                }
                else
                {
                    // A relative entry loses its query part, so "pkg/a.zip?v=2" is cached as
                    // "pkg/a.zip".
                    int query = relative.IndexOf('?');
                    if (query >= 0)
                        relative = relative.Substring(0, query);
                }
                return CatalogService.MirrorPathOrNull(catalog.LocalCacheDirectory, relative);
            }
            catch (Exception ex)
            {
                Logger.Warn("No cache path for " + package.File + ": " + ex.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------ uninstall

        /// <summary>Removes every installed file and undoes the recorded client-file changes. Never throws.</summary>
        public static void UninstallAll(string clientPath, Action<InstallProgress> report)
        {
            // Any exception, including one from the lock body, is logged rather than thrown.
            try
            {
                lock (RunLock)
                {
                    string path = ManifestPath(clientPath);
                    if (!File.Exists(path))
                        return;

                    Manifest manifest;
                    try
                    {
                        manifest = Manifest.Read(path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Uninstall: the list of installed mods of " + clientPath + " cannot be read - nothing removed", ex);
                        return;
                    }

                    Logger.Stage("BEGIN", "uninstall all from " + clientPath + ": " + manifest.Mods.Count + " entries");
                    // Total counts the files of every entry; done rises once per file whether or
                    // not its deletion succeeded, because DeleteFiles calls the callback after its
                    // catch.
                    int total = manifest.Mods.Sum(m => m.Files.Count);
                    int done = 0;
                    int lastTick = Environment.TickCount;
                    var left = new List<ModEntry>();
                    // Newest first: a later change to a client file can lie in the text an earlier one is found by.
                    foreach (ModEntry mod in Enumerable.Reverse(manifest.Mods))
                    {
                        // Reserved entries report an empty text, so the engine's own parts show no
                        // name in the progress.
                        string text = IsReservedId(mod.Id) ? string.Empty : mod.Id;
                        // Percent is files done over all files, so 3 of 12 reports 25; an empty
                        // list reports 0 here.
                        report?.Invoke(new InstallProgress { Text = text, Done = done, Total = total, Percent = total > 0 ? done * 100.0 / total : 0 });
                        ModEntry kept = RemoveEntry(clientPath, mod, new InstallResult(), () =>
                        {
                            done++;
                            // Reports are throttled to one per 100 ms of ticks, plus the final one
                            // when done reaches total, so large removals do not flood the progress
                            // display.
                            if (report != null && (Environment.TickCount - lastTick >= 100 || done == total))
                            {
                                lastTick = Environment.TickCount;
                                report(new InstallProgress { Text = text, Done = done, Total = total, Percent = total > 0 ? done * 100.0 / total : 100 });
                            }
                        });
                        // Inserting at the front while walking the list backwards puts the
                        // leftover entries back in their original order.
                        if (kept != null)
                            left.Insert(0, kept);
                    }

                    // Empty folders are tidied under the version folder recorded in the list,
                    // which may differ from the one now active.
                    RemoveEmptyFolders(clientPath, manifest.Version);
                    // When every file and change has been removed, the list itself is deleted;
                    // otherwise only the leftovers stay listed, so a later uninstall can try them
                    // again.
                    if (left.Count == 0)
                    {
                        File.Delete(path);
                        Logger.Stage("OK", "uninstalled everything from " + clientPath);
                    }
                    else
                    {
                        // The rewritten list has no Selection element, so a later ReadSelectionIds
                        // reports the installed ids instead.
                        new Manifest { Version = manifest.Version, Mods = left }.Write(path);
                        Logger.Stage("FAIL", "uninstall left " + left.Sum(m => m.Files.Count) + " file(s) in " + clientPath + " - they stay listed");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Uninstall failed for " + clientPath, ex);
            }
        }

        // ------------------------------------------------------------------ outdated mods

        /// <summary>Installed mods whose catalog install fingerprint no longer matches what was installed.</summary>
        public List<CatalogMod> ResolveOutdated(CatalogData catalog, string clientPath)
        {
            // An unreadable list is not caught here, and its exception reaches the caller.
            var outdated = new List<CatalogMod>();
            string path = ManifestPath(clientPath);
            if (catalog == null || !File.Exists(path))
                return outdated;

            Manifest manifest = Manifest.Read(path);
            string version = DetectVersionFolder(clientPath);
            // Entries written for another bin folder are not compared; the result is empty until
            // Apply writes into the active one.
            if (string.IsNullOrEmpty(version) || !string.Equals(manifest.Version, version, StringComparison.OrdinalIgnoreCase))
                return outdated;

            // Falls back to every listed id when the list has no saved selection; the set feeds
            // InstallFingerprint, which is computed against the selection.
            var selected = new HashSet<string>(manifest.Selection ?? manifest.Mods.Select(m => m.Id).ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (CatalogMod mod in AllMods(catalog))
            {
                ModEntry entry = manifest.Find(mod.Id);
                // Only enabled, installed catalog mods are checked, and each mod object is added
                // at most once.
                if (mod.Enabled && entry != null && !outdated.Contains(mod) && IsOutdated(mod, entry, selected, clientPath, version))
                    outdated.Add(mod);
            }
            return outdated;
        }

        private static bool IsOutdated(CatalogMod mod, ModEntry entry, ISet<string> selected, string clientPath, string version)
        {
            // Outdated when the recorded fingerprint differs from the current one, or when the mod
            // names a version file that no longer exists under the active res mods root.
            if (!string.Equals(entry.Fingerprint, mod.InstallFingerprint(selected), StringComparison.Ordinal))
                return true;
            return !string.IsNullOrEmpty(mod.VersionFile)
                && !File.Exists(Path.Combine(clientPath, Brand.ResModsRoot(version), mod.VersionFile));
        }

        // ------------------------------------------------------------------ install

        private sealed class Planned
        {
            public string Id;
            public CatalogMod Mod;
            /// <summary>
            /// Sort key for writing; the implicit plan uses int.MinValue so it goes first and the
            /// custom plan int.MaxValue so it goes last.
            /// </summary>
            public int Order;
            public string Fingerprint;
            public List<CatalogPackage> Packages = new List<CatalogPackage>();
            public List<string> Archives = new List<string>();
            public List<string> LooseFiles = new List<string>();
            /// <summary>
            /// Set when packages are missing, a fetch fails or a write fails; failed plans are not
            /// installed, but their id still counts as wanted, so their old entry stays listed.
            /// </summary>
            public bool Failed;
        }

        /// <summary>
        /// The version check runs before the lock, so a folder without a bin folder returns a
        /// PATH_NOT_FOUND result without waiting for another run.
        /// </summary>
        public InstallResult Apply(string clientPath, IEnumerable<string> desiredIds, bool cleanInstall, Action<InstallProgress> report,
            Func<bool> canceled = null, bool forceReinstall = false, bool cleanConfigs = false)
        {
            if (_catalog == null)
                throw new InvalidOperationException("No catalog to install from");

            var result = new InstallResult();
            canceled = canceled ?? (() => false);
            string version = DetectVersionFolder(clientPath);
            if (string.IsNullOrEmpty(version))
            {
                result.Errors.Add("No game version folder under " + Brand.BinDirName + " in " + clientPath);
                result.FailureTags.Add("PATH_NOT_FOUND");
                return result;
            }

            lock (RunLock)
            {
                string manifestPath = ManifestPath(clientPath);
                // An unreadable list starts the run from an empty one: every mod counts as new,
                // and no old files are removed, because none are listed.
                Manifest old = new Manifest();
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        old = Manifest.Read(manifestPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("The list of installed mods could not be read, a new one is written from this selection: " + ErrorClassifier.Describe(ex, manifestPath));
                    }
                }

                // The selection: what was asked for, plus the selection containers that carry files or actions.
                List<CatalogMod> all = AllMods(_catalog).ToList();
                Dictionary<CatalogMod, CatalogMod> parents = Parents(_catalog);
                var selection = new List<string>();
                var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Requested ids are deduplicated ignoring case and keep their first order; null,
                // empty and '@' ids are dropped.
                foreach (string id in desiredIds ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(id) && !IsReservedId(id) && selected.Add(id))
                        selection.Add(id);
                }
                foreach (CatalogMod mod in all.Where(m => selected.Contains(m.Id)).ToList())
                {
                    // Climbs the parent chain to the top: for a mod C inside B inside A, both B
                    // and A are checked, and each selection container that has packages or actions
                    // is added once.
                    for (CatalogMod parent = parents.TryGetValue(mod, out CatalogMod p) ? p : null; parent != null; parent = parents.TryGetValue(parent, out p) ? p : null)
                    {
                        if (parent.SelectionContainer && (parent.AllPackages().Any() || parent.Actions.Count > 0) && !string.IsNullOrEmpty(parent.Id) && selected.Add(parent.Id))
                            selection.Add(parent.Id);
                    }
                }

                // A missing list has an empty version, so the first install into a folder also
                // counts as a version change.
                bool versionChanged = !string.Equals(old.Version, version, StringComparison.OrdinalIgnoreCase);
                bool reinstallAll = cleanInstall || forceReinstall || versionChanged;
                Logger.Stage("BEGIN", "install into " + clientPath + " bin " + version + ": " + selection.Count + " selected, clean=" + cleanInstall + " force=" + forceReinstall + (versionChanged && old.Mods.Count > 0 ? " (version folder was " + old.Version + ")" : string.Empty));

                // Plan: what is wanted, what of it must be (re)written.
                var wanted = new List<Planned>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int catalogOrder = 0;
                var catalogIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (CatalogMod mod in all)
                {
                    // The index covers every catalog mod, selected or not, so it can break ties in
                    // InstallOrder by catalog position.
                    catalogIndex[mod.Id ?? string.Empty] = catalogOrder++;
                    // A mod id that appears twice in the flattened catalog is planned only the
                    // first time.
                    if (string.IsNullOrEmpty(mod.Id) || !selected.Contains(mod.Id) || !seen.Add(mod.Id))
                        continue;
                    if (!mod.Enabled)
                    {
                        Logger.Stage("PLAN", "skip " + mod.Id + ": disabled in the catalog");
                        continue;
                    }
                    var plan = new Planned { Id = mod.Id, Mod = mod, Order = mod.InstallOrder, Fingerprint = mod.InstallFingerprint(selected) };
                    plan.Packages.AddRange(mod.EffectivePackages(selected));
                    // Options with no fitting package fail the plan, but it stays in wanted, so
                    // its old files are neither removed nor rewritten.
                    List<string> missing = mod.MissingPackageChoices(selected).ToList();
                    if (missing.Count > 0)
                    {
                        plan.Failed = true;
                        AddError(result, mod.Id, "no package fits the selected options (" + string.Join(", ", missing) + ")", "UNKNOWN");
                    }
                    wanted.Add(plan);
                }
                foreach (string id in selection.Where(id => !seen.Contains(id)))
                    Logger.Stage("PLAN", "skip " + id + ": not in the catalog");
                // InstallOrder sorts first, and catalog position breaks ties; both sorts are
                // stable.
                wanted = wanted.OrderBy(w => w.Order).ThenBy(w => catalogIndex[w.Id]).ToList();

                var implicitPlan = new Planned { Id = ImplicitId, Order = int.MinValue };
                implicitPlan.Packages.AddRange(_catalog.Implicit.Where(p => p.Matches(selected)));
                // The fingerprint joins each package as "file>unpackTo" and then the action
                // fingerprints after "#", for example "a.zip>x|b.zip>#...", so changing a package,
                // its target or an action rewrites the implicit part.
                implicitPlan.Fingerprint = string.Join("|", implicitPlan.Packages.Select(p => (p.File ?? string.Empty) + ">" + (p.UnpackTo ?? string.Empty)))
                    + "#" + string.Join("|", _catalog.ImplicitActions.Select(a => a.Fingerprint()));
                Planned customPlan = PlanCustomMods(clientPath);

                var everything = new List<Planned>();
                // The implicit and custom plans join only when they have content; otherwise their
                // old entries land in removals.
                if (implicitPlan.Packages.Count > 0 || _catalog.ImplicitActions.Count > 0)
                    everything.Add(implicitPlan);
                everything.AddRange(wanted);
                if (customPlan.Archives.Count > 0 || customPlan.LooseFiles.Count > 0)
                    everything.Add(customPlan);

                var install = new List<Planned>();
                foreach (Planned plan in everything.Where(w => !w.Failed))
                {
                    ModEntry entry = old.Find(plan.Id);
                    // Catalog mods use IsOutdated, which also checks the version file; the
                    // implicit and custom plans compare only their fingerprints. An entry that was
                    // never listed always counts as outdated.
                    bool outdated = entry == null || (plan.Mod != null ? IsOutdated(plan.Mod, entry, selected, clientPath, version)
                        : !string.Equals(entry.Fingerprint, plan.Fingerprint, StringComparison.Ordinal));
                    if (reinstallAll || outdated)
                        install.Add(plan);
                }
                var wantedIds = new HashSet<string>(everything.Select(w => w.Id), StringComparer.OrdinalIgnoreCase);
                // Listed entries that are no longer planned, the reserved ones included, are
                // removed.
                List<ModEntry> removals = old.Mods.Where(m => !wantedIds.Contains(m.Id)).ToList();

                // A kept mod whose files a removed or rewritten mod shares or patches in place is written again.
                List<ModEntry> changed = removals.Concat(install.Select(p => old.Find(p.Id)).Where(e => e != null)).ToList();
                var touched = new HashSet<string>(changed.SelectMany(e => e.Files).Select(f => Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);
                // The action targets of those mods count as touched too, because the actions
                // change those files in place.
                foreach (CatalogAction action in all.Where(m => changed.Any(e => string.Equals(e.Id, m.Id, StringComparison.OrdinalIgnoreCase))).SelectMany(m => m.Actions))
                    touched.Add(Normalize(ActionPhaseService.RelativeTarget(version, action)));
                foreach (Planned plan in everything.Where(w => !w.Failed && !install.Contains(w)).ToList())
                {
                    ModEntry entry = old.Find(plan.Id);
                    if (entry != null && entry.Files.Any(f => touched.Contains(Normalize(f.Path))))
                        install.Add(plan);
                }
                // Custom mods are written after the catalog mods, over them.
                if (install.Count > 0 && everything.Contains(customPlan) && !install.Contains(customPlan))
                    install.Add(customPlan);
                // Rebuilds the install list in the order of everything: the implicit part, catalog
                // order, then the custom mods.
                install = everything.Where(install.Contains).ToList();
                Logger.Stage("PLAN", install.Count + " to write, " + removals.Count + " to remove, " + (everything.Count - install.Count) + " kept");

                // Phase A: fetch and check every package before the game folder is touched.
                var archives = new Dictionary<Planned, List<string>>();
                // Step is counted from 1 and feeds the "[step / steps]" progress text in
                // FetchPackage.
                int step = 0;
                foreach (Planned plan in install)
                {
                    step++;
                    if (canceled())
                    {
                        result.Canceled = true;
                        Logger.Stage("CANCELED", "before the game folder was touched");
                        return result;
                    }
                    // Custom archives already sit in the client folder, so they need no fetch.
                    if (plan == customPlan)
                    {
                        archives[plan] = plan.Archives;
                        continue;
                    }
                    try
                    {
                        // Packages keep their order, so index i of the fetched list matches
                        // plan.Packages[i] in WriteMod; one failing package fails the whole plan.
                        archives[plan] = plan.Packages.Select(package => FetchPackage(package, plan, step, install.Count, report, canceled)).ToList();
                    }
                    catch (OperationCanceledException)
                    {
                        result.Canceled = true;
                        Logger.Stage("CANCELED", "during the download of " + plan.Id);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        plan.Failed = true;
                        Logger.Stage("FAIL", plan.Id + ": " + ErrorClassifier.Describe(ex));
                        AddError(result, plan.Id, ex.Message, ErrorClassifier.Classify(ex));
                    }
                }
                install.RemoveAll(p => p.Failed);
                // When there is nothing left to write or remove and this is not a clean install,
                // the run stops without rewriting the list; otherwise the successful part goes
                // ahead.
                if (result.Errors.Count > 0 && install.Count == 0 && removals.Count == 0 && !cleanInstall)
                    return result; // nothing passed the checks: the game folder stays as it was

                // Phase B: write onto the client.
                var manifest = new Manifest { Version = version, Selection = selection };
                foreach (Planned plan in everything)
                {
                    ModEntry entry = old.Find(plan.Id);
                    if (entry != null)
                        manifest.Mods.Add(entry);
                }

                // The clean wipe runs before any removal or write, so the mod folders start empty
                // apart from the kept configs.
                if (cleanInstall)
                {
                    Finishing(report, Labels.Cleaning);
                    CleanModFolders(clientPath, version, cleanConfigs, manifest, result);
                }

                // Changes to one client file are undone newest first (a later one can lie in the text an earlier one is
                // found by): the removed mods go last to first, each after the later changes of kept mods to its files;
                // the action run below makes those again.
                var unpacked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var redone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The position just after the kept entries; inserting each leftover there while
                // walking removals backwards restores their original order, so r1, r2, r3 stay r1,
                // r2, r3.
                int end = manifest.Mods.Count;
                foreach (ModEntry removed in Enumerable.Reverse(removals))
                {
                    if (report != null)
                        Finishing(report, IsReservedId(removed.Id) ? Labels.Removing : Labels.Removing + " " + DisplayName(removed.Id));
                    // Process priority restores are left out, as they do not name a file in the
                    // client folder.
                    List<string> files = removed.Restores.Where(r => !string.Equals(r.Type, ActionPhaseService.ProcessPriority, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.Path).ToList();
                    // Kept mods listed after the removed one are undone newest first on the same
                    // files; when the undo of a kept mod reports any error, its changes stay as
                    // they are.
                    foreach (ModEntry kept in old.Mods.Skip(old.Mods.IndexOf(removed) + 1).Where(manifest.Mods.Contains).Reverse())
                    {
                        List<ClientRestore> later = kept.Restores.Where(r => files.Contains(r.Path, StringComparer.OrdinalIgnoreCase)).ToList();
                        if (later.Count == 0 || ActionPhaseService.Undo(clientPath, later).Count > 0)
                            continue;
                        // The undone changes are dropped from the kept entry; their files are
                        // marked unpacked and the mod marked redone, so the action run applies
                        // them again.
                        kept.Restores.RemoveAll(later.Contains);
                        unpacked.UnionWith(later.Select(r => r.Path));
                        redone.Add(kept.Id);
                    }
                    // Whatever could not be removed stays listed at the end of the kept entries,
                    // so a later run can retry it.
                    ModEntry left = RemoveEntry(clientPath, removed, result);
                    if (left != null)
                        manifest.Mods.Insert(end, left);
                    if (!IsReservedId(removed.Id))
                        result.Removed++;
                    Logger.Stage("OK", "removed " + removed.Id);
                }

                var unpackedOrders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var reinstalled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Planned plan in install)
                {
                    if (canceled())
                    {
                        result.Canceled = true;
                        Logger.Stage("CANCELED", "installation stopped before " + plan.Id);
                        break;
                    }

                    if (report != null)
                        Finishing(report, Labels.Unpacking + (plan.Mod != null ? " " + DisplayName(plan.Mod) : string.Empty));
                    try
                    {
                        // The new entry replaces the previous one with the same id and is placed
                        // last; SortEntries restores the planned order afterwards.
                        ModEntry entry = WriteMod(clientPath, version, plan, archives[plan], manifest, canceled);
                        manifest.Mods.RemoveAll(m => string.Equals(m.Id, plan.Id, StringComparison.OrdinalIgnoreCase));
                        manifest.Mods.Add(entry);
                        foreach (FileEntry file in entry.Files)
                        {
                            unpacked.Add(file.Path);
                            // Each written file remembers the order of its plan, so the action run
                            // can tell which mod last wrote it.
                            unpackedOrders[file.Path] = plan.Order;
                        }
                        reinstalled.Add(plan.Id);
                        Logger.Stage("OK", "installed " + plan.Id + " (" + entry.Files.Count + " files)");
                    }
                    catch (OperationCanceledException)
                    {
                        result.Canceled = true;
                        Logger.Stage("CANCELED", "installation stopped in " + plan.Id);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A failed write leaves the plan's previous entry listed and marks the
                        // plan failed, so its actions are skipped.
                        plan.Failed = true;
                        Logger.Stage("FAIL", plan.Id + ": " + ErrorClassifier.Describe(ex));
                        AddError(result, plan.Id, ex.Message, ErrorClassifier.Classify(ex));
                    }
                }
                // Entries are put back in planned order; leftover entries that are not planned go
                // last, in their current order.
                SortEntries(manifest, everything);
                if (versionChanged)
                {
                    // What was not written into the new version folder is tried again on the next install.
                    foreach (ModEntry entry in manifest.Mods.Where(m => !reinstalled.Contains(m.Id)))
                        entry.Fingerprint = string.Empty;
                }

                // Actions are not run after a cancel; the marking below covers the mods whose
                // changes were therefore not made.
                if (!result.Canceled)
                    RunActions(clientPath, version, everything, removals, reinstalled, unpacked, unpackedOrders, old, manifest, report, canceled, result);
                // A mod written before a cancel, or whose client changes were taken out above, runs its actions next time.
                foreach (ModEntry entry in manifest.Mods.Where(m => result.Canceled && (reinstalled.Contains(m.Id) || redone.Contains(m.Id))))
                    entry.Fingerprint = string.Empty;

                try
                {
                    // A failure to write the list is reported in the result rather than thrown,
                    // after the files have already changed.
                    manifest.Write(manifestPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("The list of installed mods could not be written: " + manifestPath, ex);
                    result.Errors.Add(ErrorClassifier.Describe(ex, manifestPath));
                    result.FailureTags.Add(ErrorClassifier.Classify(ex));
                }

                // Counted after RunActions, which takes out the mods whose actions failed.
                result.Installed = reinstalled.Count(id => !IsReservedId(id));
                Logger.Stage("OK", "install finished: " + result.Installed + " installed, " + result.Removed + " removed, " + result.Errors.Count + " error(s)" + (result.Canceled ? ", canceled" : string.Empty));
                return result;
            }
        }

        private void RunActions(string clientPath, string version, List<Planned> everything, List<ModEntry> removals,
            HashSet<string> reinstalled, HashSet<string> unpacked, Dictionary<string, int> unpackedOrders, Manifest old, Manifest manifest,
            Action<InstallProgress> report, Func<bool> canceled, InstallResult result)
        {
            // Only catalog mods that end up listed take part, including failed plans whose old
            // entry stayed; those are skipped through SkipModIds.
            List<CatalogMod> mods = everything.Where(p => p.Mod != null && manifest.Find(p.Id) != null).Select(p => p.Mod).ToList();
            if (mods.All(m => m.Actions.Count == 0) && _catalog.ImplicitActions.Count == 0)
                return;

            var changedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in reinstalled.Concat(removals.Select(r => r.Id)))
            {
                // The implicit id maps to the catalog's implicit actions and every other id to its
                // mod's actions; their target keys mark which client files need their actions run
                // again.
                IEnumerable<CatalogAction> changed = id == ImplicitId ? _catalog.ImplicitActions
                    : AllMods(_catalog).Where(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)).SelectMany(m => m.Actions);
                foreach (CatalogAction action in changed)
                    changedKeys.Add(action.TargetKey());
            }

            var context = new ActionPhaseContext
            {
                ChangedTargetKeys = changedKeys,
                ReinstalledModIds = reinstalled,
                UnpackedFiles = unpacked,
                UnpackedOrders = unpackedOrders,
                SkipModIds = new HashSet<string>(everything.Where(p => p.Failed).Select(p => p.Id), StringComparer.OrdinalIgnoreCase),
                ExistingRestores = id => (manifest.Find(id) ?? old.Find(id))?.Restores ?? new List<ClientRestore>(),
                ReadAsset = ReadAsset,
                Labels = Labels,
                Report = report,
                Canceled = canceled
            };

            ActionPhaseResult actions = ActionPhaseService.Run(_catalog, clientPath, version, mods, ImplicitId, context);
            foreach (KeyValuePair<string, List<string>> written in actions.WrittenByMod)
            {
                ModEntry entry = manifest.Find(written.Key);
                if (entry == null)
                    manifest.Mods.Add(entry = new ModEntry { Id = written.Key });
                foreach (string file in written.Value)
                {
                    // Rooted paths are made game-relative; any listed file with the same
                    // normalized path is replaced, and its size is measured now, or 0 when the
                    // file is absent.
                    string relative = Path.IsPathRooted(file) ? Relative(clientPath, file) : file;
                    entry.Files.RemoveAll(f => string.Equals(Normalize(f.Path), Normalize(relative), StringComparison.OrdinalIgnoreCase));
                    string full = Path.Combine(clientPath, relative);
                    entry.Files.Add(new FileEntry { Path = relative, Size = File.Exists(full) ? new FileInfo(full).Length : 0 });
                }
            }
            foreach (KeyValuePair<string, List<ClientRestore>> restores in actions.RestoreByMod)
            {
                ModEntry entry = manifest.Find(restores.Key);
                if (entry == null)
                    manifest.Mods.Add(entry = new ModEntry { Id = restores.Key });
                // The recorded changes are replaced as a whole by what the action run reports for
                // the mod.
                entry.Restores = restores.Value;
            }
            foreach (KeyValuePair<string, string> rebased in actions.RebasedClient)
                Logger.Stage("PATCH", "client file " + rebased.Key + " changed by the game since, restore point rebased for " + rebased.Value);

            // A mod whose actions failed is tried again on the next install.
            foreach (string error in actions.Errors)
            {
                // The mod id is the text before the first ':', so "modA: target not found" blanks
                // modA's fingerprint and takes it out of the installed count.
                ModEntry entry = manifest.Find(error.Split(new[] { ':' }, 2)[0].Trim());
                if (entry != null)
                {
                    entry.Fingerprint = string.Empty;
                    reinstalled.Remove(entry.Id);
                }
            }
            result.Errors.AddRange(actions.Errors);
            result.FailureTags.AddRange(actions.FailureTags);
            // The result is marked canceled if either the install or the action run was.
            result.Canceled |= actions.Canceled;
        }

        private string ReadAsset(string relative)
        {
            // Returns null when the asset has no place in the cache; a missing file is fetched
            // from the catalog source first, if there is one.
            string path = CatalogService.MirrorPathOrNull(_catalog.LocalCacheDirectory, relative);
            if (path == null)
                return null;
            if (!File.Exists(path) && !string.IsNullOrEmpty(_catalog.Source))
                CatalogService.EnsureLocalFile(_catalog.Source, _catalog.LocalCacheDirectory, relative);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>Puts the package into the package cache (downloading or copying it when missing) and checks its size.</summary>
        private string FetchPackage(CatalogPackage package, Planned plan, int step, int steps, Action<InstallProgress> report, Func<bool> canceled)
        {
            string target = CachePackagePath(_catalog, package) ?? throw new InvalidOperationException("The package path leaves the cache: " + package.File);
            string file = Path.GetFileName(target);
            // The expected size in bytes is computed in long: 2048 KB gives 2,097,152 bytes.
            long expected = package.SizeKb * 1024L;
            void Say(string verb, InstallProgress info)
            {
                if (report == null)
                    return;
                info.Text = "[" + step + " / " + steps + "]  " + verb + " " + (plan.Mod != null ? DisplayName(plan.Mod) : file);
                // Spreads a package's own progress over its slot in the run: step 2 of 4 at 50%
                // reports (1 + 0.5) * 100 / 4 = 37.5.
                info.Percent = (step - 1 + info.Percent / 100.0) * 100.0 / steps;
                report(info);
            }

            // A cached copy of the right size is used as it is; a size mismatch falls through to a
            // new fetch, while other errors propagate and fail the plan.
            if (File.Exists(target))
            {
                Say(Labels.Installing, new InstallProgress());
                try
                {
                    Downloader.VerifySize(target, expected, file);
                    Logger.Stage("CACHE", "hit " + package.File + " for " + plan.Id);
                    return target;
                }
                catch (PackageSizeMismatchException)
                {
                    Logger.Stage("CACHE", "stale " + package.File + " for " + plan.Id + ", fetching it again");
                }
            }

            Say(Labels.Downloading, new InstallProgress());
            // A package path that is a URL is used as it is; otherwise it is combined with the
            // catalog source, which may itself be a URL or a local folder.
            string location = package.File.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? package.File : CatalogService.Combine(_catalog.Source ?? string.Empty, package.File);
            if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Downloader.DownloadFile(location, target, file, info => Say(Labels.Downloading, info), canceled, expected);
                return target;
            }

            // For a local source the file is copied into the cache and its size checked there; a
            // missing file throws FileNotFoundException.
            if (!CatalogService.EnsureLocalFile(_catalog.Source, _catalog.LocalCacheDirectory, package.File) || !File.Exists(target))
                throw new FileNotFoundException("The package is not available: " + package.File, location);
            Downloader.VerifySize(target, expected, file);
            return target;
        }

        /// <summary>
        /// Unpacks the mod's archives into a staging folder first, so a damaged archive leaves the game folder
        /// as it was; then replaces the mod's previous files with the new ones.
        /// </summary>
        private static ModEntry WriteMod(string clientPath, string version, Planned plan, List<string> archives, Manifest manifest, Func<bool> canceled)
        {
            // Files that another listed entry also claims are kept when the previous files are
            // deleted.
            ModEntry previous = manifest.Find(plan.Id);
            // A file another mod also lists stays; that mod writes it again when it shares it.
            var others = new HashSet<string>(manifest.Mods.Where(m => m != previous).SelectMany(m => m.Files).Select(f => Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);
            string staging = Path.Combine(clientPath, StagingDirName);
            // The staging folder is cleared before and after use, so stale files from an
            // interrupted run cannot slip into this mod.
            DeleteTree(staging);
            try
            {
                var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var order = new List<string>();
                var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < archives.Count; i++)
                {
                    // Custom archives unpack relative to the bin version folder; catalog packages
                    // unpack under the res mods root plus their UnpackTo.
                    string baseRelative = plan.Id == CustomId ? Path.Combine(Brand.BinDirName, version)
                        : Path.Combine(Brand.ResModsRoot(version), plan.Packages[i].UnpackTo ?? string.Empty);
                    string stage = Path.Combine(staging, i.ToString());
                    Logger.Stage("EXTRACT", plan.Id + ": " + Path.GetFileName(archives[i]));
                    Extract(archives[i], key =>
                    {
                        // The archive key loses its leading slashes and is turned into a
                        // game-relative path, which is used both for staging and for the listed
                        // entry.
                        string relative = Relative(clientPath, Path.Combine(clientPath, baseRelative, key.TrimStart('/', '\\')));
                        // A KeepExisting file that is already present is not extracted and stays
                        // listed, so the user's copy survives updates.
                        if (plan.Mod != null && IsKeptExisting(plan.Mod, key) && File.Exists(Path.Combine(clientPath, relative)))
                        {
                            kept.Add(relative);
                            return null;
                        }
                        string path = Path.Combine(stage, relative);
                        // When two archives hold the same path, the later one's content wins, but
                        // the file keeps its first place in the write order.
                        if (!staged.ContainsKey(relative))
                            order.Add(relative);
                        staged[relative] = path;
                        return path;
                    }, canceled);
                }

                foreach (string loose in plan.LooseFiles)
                {
                    string customRoot = CustomModsPath(clientPath);
                    // Loose files keep their layout under the bin version folder: a file under a
                    // root folder of the custom folder goes under that root there.
                    string relative = Path.Combine(Brand.BinDirName, version, Relative(customRoot, loose));
                    if (!staged.ContainsKey(relative))
                        order.Add(relative);
                    staged[relative] = loose;
                }

                // The previous files go; the new ones take their place.
                if (previous != null)
                    DeleteFiles(clientPath, previous.Files.Where(f => !staged.ContainsKey(f.Path) && !kept.Contains(f.Path) && !others.Contains(Normalize(f.Path))).ToList(), null);

                // The previous recorded changes carry over, because the action run, not the
                // unpack, decides whether they change.
                var entry = new ModEntry { Id = plan.Id, Fingerprint = plan.Fingerprint, Restores = previous?.Restores ?? new List<ClientRestore>() };
                // A file kept as it was stays listed.
                entry.Files.AddRange(previous?.Files.Where(f => kept.Contains(f.Path)) ?? Enumerable.Empty<FileEntry>());
                foreach (string relative in order)
                {
                    string target = Path.Combine(clientPath, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The read-only flag is cleared and the old file deleted first, since
                    // File.Move does not overwrite an existing target.
                    if (File.Exists(target))
                    {
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    // Staged files are moved into place; loose custom files are copied, so the
                    // originals stay in the custom folder.
                    if (staged[relative].StartsWith(staging, StringComparison.OrdinalIgnoreCase))
                        File.Move(staged[relative], target);
                    else
                        File.Copy(staged[relative], target, true);
                    entry.Files.Add(new FileEntry { Path = relative, Size = new FileInfo(target).Length });
                }
                Logger.Stage("WRITE", plan.Id + ": " + entry.Files.Count + " file(s)");
                return entry;
            }
            finally
            {
                DeleteTree(staging);
            }
        }

        private static bool IsKeptExisting(CatalogMod mod, string key)
        {
            // Both sides are normalized and compared ignoring case, so "\cfg\a.xml" matches
            // "cfg/a.xml".
            string normalized = Normalize(key);
            return mod.KeepExisting.Any(k => string.Equals(Normalize(k), normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Native 7-Zip for .7z when it loads, otherwise SharpCompress.</summary>
        private static void Extract(string archivePath, Func<string, string> targetFor, Func<bool> canceled)
        {
            // Only .7z files try the native decoder; when it cannot load, the reason is logged and
            // SharpCompress handles them like the other formats.
            if (string.Equals(Path.GetExtension(archivePath), ".7z", StringComparison.OrdinalIgnoreCase))
            {
                if (SevenZipArchive.IsAvailable)
                {
                    using (SevenZipArchive archive = SevenZipArchive.Open(archivePath))
                    {
                        List<SevenZipArchive.Entry> entries = archive.ReadEntries().Where(e => !e.IsDirectory).OrderBy(e => e.Index).ToList();
                        archive.Extract(entries, entry =>
                        {
                            // A null target skips the entry, which is how kept files and
                            // directories are passed over.
                            string target = targetFor(entry.Path);
                            if (target == null)
                                return null;
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            return File.Create(target);
                        }, null, canceled);
                    }
                    return;
                }
                Logger.Info("Unpacking with the managed decoder: " + SevenZipArchive.UnavailableReason);
            }

            using (IArchive archive = ArchiveFactory.Open(archivePath, new SharpCompress.Readers.ReaderOptions()))
            {
                FileStream Open(SharpCompress.Common.IEntry entry)
                {
                    // Cancellation is checked before each entry is opened, so a large archive can
                    // be stopped between files.
                    if (canceled())
                        throw new OperationCanceledException("Unpacking stopped: " + Path.GetFileName(archivePath));
                    // Directory entries are skipped; folders come from the files' own paths.
                    string target = entry.IsDirectory ? null : targetFor(entry.Key);
                    if (target == null)
                        return null;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    return File.Create(target);
                }

                // A solid archive is read front to back once; opening its entries one by one would decode it again for each.
                if (archive.IsSolid || archive.Type == SharpCompress.Common.ArchiveType.SevenZip)
                {
                    using (IReader reader = archive.ExtractAllEntries())
                    {
                        while (reader.MoveToNextEntry())
                        {
                            using (FileStream stream = Open(reader.Entry))
                            {
                                if (stream != null)
                                    reader.WriteEntryTo(stream);
                            }
                        }
                    }
                    return;
                }

                // A non-solid archive opens each entry on its own and copies it into its target.
                foreach (IArchiveEntry entry in archive.Entries)
                {
                    using (FileStream stream = Open(entry))
                    {
                        if (stream == null)
                            continue;
                        using (Stream input = entry.OpenEntryStream())
                            input.CopyTo(stream);
                    }
                }
            }
        }

        private static Planned PlanCustomMods(string clientPath)
        {
            // A failure while reading the custom folder is logged, and the plan keeps whatever it
            // had collected before the failure.
            var plan = new Planned { Id = CustomId, Order = int.MaxValue };
            try
            {
                string folder = CustomModsPath(clientPath);
                if (!Directory.Exists(folder))
                    return plan;
                plan.Archives.AddRange(ListCustomMods(clientPath).Select(f => f.FullPath));
                foreach (string root in CustomRoots())
                {
                    string full = Path.Combine(folder, root);
                    if (Directory.Exists(full))
                        plan.LooseFiles.AddRange(Directory.GetFiles(full, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                // Unchanged custom content is not written again.
                plan.Fingerprint = string.Join("|", plan.Archives.Concat(plan.LooseFiles).Select(f =>
                {
                    var info = new FileInfo(f);
                    return Relative(folder, f) + ">" + info.Length + ">" + info.LastWriteTimeUtc.Ticks;
                }));
            }
            catch (Exception ex)
            {
                Logger.Warn("Custom mods could not be read: " + ex.Message);
            }
            return plan;
        }

        private void CleanModFolders(string clientPath, string version, bool cleanConfigs, Manifest manifest, InstallResult result)
        {
            // Unless cleanConfigs is set, the configs folder is spared when the brand has one; the
            // trailing separator keeps its prefix match to files inside that folder.
            string keep = Brand.HasModConfigs && !cleanConfigs ? Path.Combine(clientPath, Brand.ResModsConfigsRoot(version)) + Path.DirectorySeparatorChar : null;
            Exception failure = null;
            foreach (string root in ModRoots(version))
            {
                string full = Path.Combine(clientPath, root);
                if (!Directory.Exists(full))
                    continue;
                foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                {
                    if (keep != null && file.StartsWith(keep, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept for the report; deletion continues with
                        // the remaining files.
                        failure = failure ?? ex;
                    }
                }
            }
            foreach (ModEntry entry in manifest.Mods)
            {
                // Entries lose the files that are now gone and have their fingerprint blanked, so
                // any entry this run does not rewrite is rewritten by the next one.
                if (entry.Files.RemoveAll(f => !File.Exists(Path.Combine(clientPath, f.Path))) > 0)
                    entry.Fingerprint = string.Empty;
            }
            RemoveEmptyFolders(clientPath, version);
            if (failure != null)
            {
                Logger.Stage("FAIL", "clean install: " + ErrorClassifier.Describe(failure));
                result.Errors.Add(Labels.CleanInstallBlocked);
                result.FailureTags.Add(ErrorClassifier.Classify(failure));
            }
        }

        /// <summary>Removes the entry's files and changes; returns what is left of it (to stay listed), or null.</summary>
        private static ModEntry RemoveEntry(string clientPath, ModEntry entry, InstallResult result, Action deleted = null)
        {
            // Undoes the changes first; when the undo reports errors, the changes stay recorded so
            // they can be retried.
            List<string> errors = ActionPhaseService.Undo(clientPath, entry.Restores);
            List<ClientRestore> restores = errors.Count > 0 ? entry.Restores : new List<ClientRestore>();
            Exception failure = null;
            // Only the first delete exception is kept; it decides the failure tag of the combined
            // error.
            List<FileEntry> left = DeleteFiles(clientPath, entry.Files, deleted, ex => failure = failure ?? ex);
            errors.AddRange(left.Select(file => "could not delete " + file.Path));
            foreach (string error in errors)
                Logger.Warn("Remove " + entry.Id + ": " + error);
            // Null means everything went; otherwise the entry keeps only its undeleted files and
            // unreverted changes, and loses its fingerprint.
            if (errors.Count == 0)
                return null;
            AddError(result, entry.Id, string.Join("; ", errors), ErrorClassifier.Classify(failure));
            return new ModEntry { Id = entry.Id, Files = left, Restores = restores };
        }

        /// <summary>Deletes the files; returns those that could not be deleted.</summary>
        private static List<FileEntry> DeleteFiles(string clientPath, List<FileEntry> files, Action deleted, Action<Exception> failed = null)
        {
            // A file that is already missing counts as deleted; the callback runs once per file,
            // whether or not it failed.
            var left = new List<FileEntry>();
            foreach (FileEntry file in files)
            {
                try
                {
                    string full = Path.Combine(clientPath, file.Path);
                    if (File.Exists(full))
                    {
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not delete " + file.Path + ": " + ErrorClassifier.Describe(ex, Path.Combine(clientPath, file.Path)));
                    left.Add(file);
                    failed?.Invoke(ex);
                }
                deleted?.Invoke();
            }
            return left;
        }

        /// <summary>Removes folders that became empty under the mod roots, never the roots themselves.</summary>
        private static void RemoveEmptyFolders(string clientPath, string version)
        {
            foreach (string root in ModRoots(version))
            {
                string full = Path.Combine(clientPath, root);
                if (!Directory.Exists(full))
                    continue;
                try
                {
                    // Deepest paths come first, ordered by length, so children are emptied before
                    // their parents; GetDirectories never returns the root itself, so it stays.
                    foreach (string directory in Directory.GetDirectories(full, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    {
                        if (!Directory.EnumerateFileSystemEntries(directory).Any())
                            Directory.Delete(directory);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not tidy " + full + ": " + ex.Message);
                }
            }
        }

        private static void DeleteTree(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                // A locked staging folder only logs a warning; WriteMod still works, because it
                // overwrites what it stages.
                Logger.Warn("Could not delete " + path + ": " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ helpers

        private static void SortEntries(Manifest manifest, List<Planned> everything)
        {
            var order = everything.Select(p => p.Id).ToList();
            manifest.Mods = manifest.Mods.OrderBy(m =>
            {
                int index = order.FindIndex(id => string.Equals(id, m.Id, StringComparison.OrdinalIgnoreCase));
                // Unplanned entries sort to the end; OrderBy is stable, so they keep their
                // relative order.
                return index < 0 ? int.MaxValue : index;
            }).ToList();
        }

        private static void AddError(InstallResult result, string id, string message, string tag)
        {
            result.Errors.Add(id + ": " + message);
            result.FailureTags.Add(tag);
        }

        private static void Finishing(Action<InstallProgress> report, string text)
        {
            // Finishing steps report 100 percent and carry the Finishing flag instead of a
            // measured share.
            report?.Invoke(new InstallProgress { Text = text, Finishing = true, Percent = 100 });
        }

        internal string DisplayName(string id)
        {
            // Falls back to the id itself when no catalog mod matches.
            CatalogMod mod = AllMods(_catalog).FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
            return mod != null ? DisplayName(mod) : id;
        }

        internal static string DisplayName(CatalogMod mod)
        {
            // Uses the localized name for the current language and falls back to the mod's id.
            return CatalogData.PickLoc(mod.Locs, LocalizationService.CurrentCode)?.Name ?? mod.Id;
        }

        private static IEnumerable<string> ModRoots(string version)
        {
            yield return Brand.ResModsRoot(version);
            if (Brand.HasModsDir)
                yield return Brand.ModsRoot(version);
        }

        private static IEnumerable<string> CustomRoots()
        {
            yield return Brand.ResModsDirName;
            if (Brand.HasModsDir)
                yield return Brand.ModsDirName;
        }

        private static IEnumerable<CatalogMod> AllMods(CatalogData catalog)
        {
            // Walks categories, groups and mods, and flattens each mod's children through
            // CatalogService.FlattenMods.
            return catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(CatalogService.FlattenMods);
        }

        private static Dictionary<CatalogMod, CatalogMod> Parents(CatalogData catalog)
        {
            var parents = new Dictionary<CatalogMod, CatalogMod>();
            foreach (CatalogMod mod in AllMods(catalog))
            {
                // Maps each child to the mod that lists it; a child listed under two mods keeps
                // the last one found.
                foreach (CatalogMod child in mod.Children)
                    parents[child] = mod;
            }
            return parents;
        }

        private static string Relative(string root, string path)
        {
            // With root "C:\Game", "C:\Game\a\b.txt" becomes "a\b.txt"; a path outside the root
            // comes back as its full path.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(path);
            return target.StartsWith(full, StringComparison.OrdinalIgnoreCase) ? target.Substring(full.Length) : target;
        }

        private static string Normalize(string path)
        {
            // "\a\b.txt" and "a/b.txt" both become "a/b.txt", and null becomes the empty string.
            return (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
        }
    }
}
