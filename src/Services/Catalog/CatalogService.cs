/*
 * Loads the mod catalog. It reads a root XML document from an http(s) URL or a file path, which
 * lists a cache location per game version. It picks one version and mirrors the catalog files from
 * that location into a per-version folder under DataDirectory/.Cache/Server, then parses that
 * local mirror into a CatalogData. If the root cannot be read, it falls back to version folders
 * already in the mirror. LoadCatalog must run first, because it sets the shared instance fields
 * (_localDirectory, _cacheLocation and the setup and message values) that ParseCatalog,
 * LoadConflicts and MirrorDeferredPreviews read. The static helpers copy or download single files,
 * keeping destinations inside the mirror, and a static set of in-flight paths stops two threads
 * fetching the same preview at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services.Catalog;

public class CatalogService
{
    private readonly ConfigurationService _configuration;
    /// <summary>
    /// Mirror folder of the selected game version, or the mirror root when no version was selected.
    /// Set by LoadCatalog and read by ParseCatalog, LoadConflicts, TryMirrorFile and
    /// MirrorPreviews.
    /// </summary>
    private string _localDirectory;
    /// <summary>
    /// Source base chosen by the last LoadCatalog. It is null when the server was unreachable or
    /// listed no source, and then MirrorDeferredPreviews does nothing.
    /// </summary>
    private string _cacheLocation;
    /// <summary>
    /// These four values are filled by TryReadRoot from the root document and copied onto the
    /// catalog by LoadCatalog.
    /// </summary>
    private string _setupUrl;
    private string _setupSha256;
    private string _appVersion;
    private string _messageId;
    /// <summary>
    /// Longest time a thread that lost a preview claim waits for the other thread, polling every 50
    /// ms, so at most 300 polls.
    /// </summary>
    private const int PreviewClaimWaitMs = 15000;
    /// <summary>
    /// Static, so it is shared by every instance and every thread. It holds resolved full paths
    /// compared case-insensitively and is only touched under a lock on itself.
    /// </summary>
    private static readonly HashSet<string> PreviewsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server message text keyed by language code. It is cleared on each root read that gets past
    /// fetching.
    /// </summary>
    private readonly Dictionary<string, string> _messageTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// WebClient that asks for gzip or deflate responses to be decompressed, so DownloadString
    /// returns plain text.
    /// </summary>
    private sealed class CompressedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Only HTTP requests take this setting; requests of other kinds pass through
            // unchanged.
            if (request is HttpWebRequest http)
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }

    /// <summary>
    /// Adds TLS 1.2 to the process-wide ServicePointManager protocols. The |= keeps whatever
    /// protocols were already enabled, and the change affects every connection in the process.
    /// </summary>
    public CatalogService(ConfigurationService configuration)
    {
        this._configuration = configuration;
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    private string ServerMirrorRoot => Path.Combine(this._configuration.DataDirectory, ".Cache", "Server");

    /// <summary>
    /// Returns null both when neither the server nor the mirror yields a Configuration file and on
    /// any exception. The progress callback gets a text key, a percent value and two integers,
    /// which are always 0 here.
    /// </summary>
    public CatalogData LoadCatalog(string gameVersion = null, Action<string, double, int, int> progress = null)
    {
        try
        {
            if (progress != null)
                progress("Splash.Reading", 5, 0, 0);
            Dictionary<string, string> cacheUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fills cacheUrls with version-to-URL pairs and returns the single legacy CacheUrl.
            // False means the root could not be fetched or parsed.
            bool reachable = this.TryReadRoot(cacheUrls, out string legacyUrl);
            // Recorded whether or not the server was reached.
            UpdateCheckStamp.Record(this._configuration);
            string cacheLocation = null;
            string selectedVersion = null;
            List<string> availableVersions = cacheUrls.Keys.ToList();
            // A test catalog is honoured only in developer mode. A whitespace-only value trims to
            // empty and counts as none.
            string testCatalog = this._configuration.Config.Options.DeveloperMode ? (this._configuration.Config.Options.TestCatalog ?? string.Empty).Trim() : string.Empty;
            bool isDraft = testCatalog.Length > 0;
            if (reachable)
            {
                // Selection order: the draft version if the root lists it, then the requested game
                // version, then the highest version. A draft name the root does not list falls
                // through to the later cases, and IsDraft ends false.
                if (cacheUrls.Count > 0)
                {
                    string url;
                    if (isDraft && cacheUrls.TryGetValue(testCatalog, out url))
                    {
                        cacheLocation = url;
                        selectedVersion = testCatalog;
                        Logger.Info("Draft catalog requested: " + testCatalog);
                    }
                    else if (gameVersion != null && cacheUrls.TryGetValue(gameVersion, out url))
                    {
                        cacheLocation = url;
                        selectedVersion = gameVersion;
                    }
                    else
                    {
                        // Non-numeric keys rank as 0.0. Version compares numerically, so with keys
                        // "1.2", "1.10" and "beta" the result is "1.10", since 10 > 2.
                        selectedVersion = availableVersions.OrderByDescending(v => Version.TryParse(v, out Version parsed) ? parsed : new Version(0, 0)).First();
                        cacheLocation = cacheUrls[selectedVersion];
                    }
                }
                else
                    cacheLocation = legacyUrl;
            }
            else
            {
                // Offline: only mirrored version folders are candidates. The requested version
                // wins if it is mirrored. Otherwise the newest folder is taken, but only when the
                // mirror root has no unversioned Configuration file; if it has one,
                // selectedVersion stays null and that root copy is read.
                List<string> mirrorVersions = this.LocalMirrorVersions();
                availableVersions = mirrorVersions;
                if (gameVersion != null && mirrorVersions.Any(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase)))
                    selectedVersion = gameVersion;
                else if (!File.Exists(Path.Combine(this.ServerMirrorRoot, "Configuration")) && mirrorVersions.Count > 0)
                    selectedVersion = mirrorVersions.OrderByDescending(v => Version.TryParse(v, out Version parsed) ? parsed : new Version(0, 0)).First();
            }
            // With no selected version (legacy CacheUrl, or offline with an unversioned root copy)
            // the mirror root itself is the working folder.
            this._localDirectory = selectedVersion == null ? this.ServerMirrorRoot : Path.Combine(this.ServerMirrorRoot, selectedVersion);
            this._cacheLocation = cacheLocation;
            // Files are mirrored only when a source was chosen. Offline runs read whatever copies
            // already exist.
            if (cacheLocation != null)
            {
                Directory.CreateDirectory(this._localDirectory);
                // A failed file leaves any earlier copy in place, so an older mirror can still be
                // parsed below.
                foreach (string relative in new[]
                {
                    "Configuration",
                    "Localizations",
                    "Updates",
                    "Conflicts"
                })
                    this.TryMirrorFile(cacheLocation, relative);
                // For a non-English UI language the localized changelog is mirrored as well; the
                // English one comes from the list above.
                string languageCode = LocalizationService.ShortCodeFor(this._configuration.Config.Language);
                if (languageCode != "en")
                    this.TryMirrorFile(cacheLocation, "Updates_" + languageCode);
            }
            if (progress != null)
                progress("Splash.Reading", 15, 0, 0);
            string configurationPath = Path.Combine(this._localDirectory, "Configuration");
            // Configuration is the one file the catalog cannot do without. If it was never
            // mirrored, there is nothing to parse.
            if (!File.Exists(configurationPath))
            {
                Logger.Info("Catalog: server unreachable and no local mirror - nothing to show");
                return null;
            }
            if (progress != null)
                progress("Splash.Reading", 20, 0, 0);
            // ParseCatalog reads _localDirectory, so it must run after the assignment above.
            CatalogData catalog = this.ParseCatalog(configurationPath);
            // "local mirror" is the value ReloadUpdates checks to skip downloading.
            catalog.Source = cacheLocation ?? "local mirror";
            catalog.LocalCacheDirectory = this._localDirectory;
            catalog.SetupUrl = this._setupUrl;
            catalog.SetupSha256 = this._setupSha256;
            catalog.AppVersion = this._appVersion;
            catalog.MessageId = this._messageId;
            foreach (KeyValuePair<string, string> messageText in this._messageTexts)
                catalog.MessageTexts[messageText.Key] = messageText.Value;
            catalog.GameVersion = selectedVersion;
            // True only if the draft version was actually selected, not merely requested.
            catalog.IsDraft = isDraft && string.Equals(selectedVersion, testCatalog, StringComparison.OrdinalIgnoreCase);
            catalog.AvailableVersions.AddRange(availableVersions);
            // Highest parseable version among the candidates; non-numeric entries are dropped.
            // Offline, the candidates are the mirror folders. For example, "1.2" and "1.10" give
            // "1.10", and no parseable entries give null.
            Version maxVersion = availableVersions.Select(entry =>
            {
                return Version.TryParse(entry, out Version parsedEntry) ? parsedEntry : null;
            }).Where(parsed => parsed != null).OrderByDescending(parsed => parsed).FirstOrDefault();
            GameClientService.MaxGameVersion = maxVersion != null ? maxVersion.ToString() : null;
            catalog.Offline = !reachable;
            Logger.Info("Catalog loaded: " + catalog.Categories.Count.ToString() + " categories, " + catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).Count().ToString() + " mods (game version: " + (selectedVersion ?? "unversioned") + ", source: " + catalog.Source + ")");
            return catalog;
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog load failed, using built-in demo catalog", ex);
            return null;
        }
    }

    private List<string> LocalMirrorVersions()
    {
        List<string> versions = new List<string>();
        try
        {
            if (!Directory.Exists(this.ServerMirrorRoot))
                return versions;
            foreach (string directory in Directory.GetDirectories(this.ServerMirrorRoot))
            {
                string name = Path.GetFileName(directory);
                if (Regex.IsMatch(name, "^\\d+(\\.\\d+){1,3}$") && File.Exists(Path.Combine(directory, "Configuration")))
                    versions.Add(name);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Local mirror scan failed", ex);
        }
        return versions;
    }

    /// <summary>
    /// If fetching or parsing fails, the setup and message fields keep the values an earlier call
    /// left. Returns true even when the root lists no Cache entries.
    /// </summary>
    private bool TryReadRoot(IDictionary<string, string> versions, out string legacyUrl)
    {
        legacyUrl = null;
        try
        {
            // A missing local file gives null and so false. HTTP failures throw from
            // DownloadString and reach the catch below.
            string xml = CatalogService.FetchText(Brand.RootConfigUrl);
            if (xml == null)
                return false;
            XElement root = XDocument.Parse(xml).Root;
            this._setupUrl = root?.Element("SetupUrl")?.Value?.Trim();
            this._setupSha256 = root?.Element("SetupSha256")?.Value?.Trim();
            this._appVersion = root?.Element("AppVersion")?.Value?.Trim();
            // Published straight to a static on GameClientService rather than stored on this
            // instance.
            GameClientService.MaxGameBin = root?.Element("MaxGameBin")?.Value?.Trim();
            this._messageId = null;
            this._messageTexts.Clear();
            XElement message = root?.Element("Message");
            if (message != null)
            {
                this._messageId = (string)message.Attribute("Id");
                foreach (XElement element in message.Elements("Text"))
                    this._messageTexts[(string)element.Attribute("Lang") ?? "en"] = element.Value;
                // A Message with no Text children but with plain text is taken as English. The
                // count check keeps the concatenated child text from being used this way.
                if (this._messageTexts.Count == 0 && !string.IsNullOrWhiteSpace(message.Value))
                    this._messageTexts["en"] = message.Value;
            }
            string cacheUrl = root?.Element("CacheUrl")?.Value?.Trim();
            // An absent or blank CacheUrl (blank after trimming) becomes null.
            legacyUrl = string.IsNullOrEmpty(cacheUrl) ? null : cacheUrl;
            // Entries missing either attribute are skipped. A repeated version keeps the last URL,
            // matched by the caller's dictionary comparer.
            foreach (XElement element in root?.Elements("Cache") ?? Enumerable.Empty<XElement>())
            {
                string version = (string)element.Attribute("Version");
                string url = (string)element.Attribute("Url");
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(url))
                    versions[version] = url;
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Root config unavailable: " + Brand.RootConfigUrl, ex);
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive scheme check. Everything else is treated as a file-system path.
    /// </summary>
    private static bool IsHttp(string location)
    {
        return location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Local paths are read directly and give null when missing. HTTP locations are downloaded with
    /// a User-Agent carrying the first three parts of the assembly version.
    /// </summary>
    private static string FetchText(string location)
    {
        if (!CatalogService.IsHttp(location))
            return File.Exists(location) ? File.ReadAllText(location) : null;
        using (CatalogService.CompressedWebClient compressedWebClient = new CatalogService.CompressedWebClient())
        {
            compressedWebClient.Headers[HttpRequestHeader.UserAgent] = "Calvomex.WoWsModManager/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            return compressedWebClient.DownloadString(location);
        }
    }

    /// <summary>
    /// Returns the localized changelog path if that file exists, otherwise the English "Updates"
    /// path, which may itself be missing.
    /// </summary>
    private static string PickUpdatesFile(string directory, string language)
    {
        string languageCode = LocalizationService.ShortCodeFor(language);
        if (languageCode != "en")
        {
            string path = Path.Combine(directory, "Updates_" + languageCode);
            if (File.Exists(path))
                return path;
        }
        return Path.Combine(directory, "Updates");
    }

    /// <summary>
    /// Rebuilds the changelog for a given language from the catalog's local folder. Unless the
    /// catalog came from the mirror, it first refreshes the files from catalog.Source. On an
    /// exception it returns the entries parsed before the failure.
    /// </summary>
    public static List<CatalogUpdateEntry> ReloadUpdates(CatalogData catalog, string language)
    {
        List<CatalogUpdateEntry> catalogUpdateEntryList = new List<CatalogUpdateEntry>();
        try
        {
            if (catalog == null || string.IsNullOrEmpty(catalog.LocalCacheDirectory))
                return catalogUpdateEntryList;
            string languageCode = LocalizationService.ShortCodeFor(language);
            // The "local mirror" value set by LoadCatalog marks an offline catalog, which has no
            // source to download from.
            if (!string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
            {
                // Failures here are not checked. PickUpdatesFile then falls back to whatever copy
                // exists locally, or to English.
                CatalogService.EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates");
                if (languageCode != "en")
                    CatalogService.EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates_" + languageCode);
            }
            string path = CatalogService.PickUpdatesFile(catalog.LocalCacheDirectory, language);
            if (!File.Exists(path))
                return catalogUpdateEntryList;
            foreach (XElement element in XDocument.Load(path).Root?.Elements("Entry") ?? Enumerable.Empty<XElement>())
            {
                CatalogUpdateEntry catalogUpdateEntry = new CatalogUpdateEntry()
                {
                    Date = (string)element.Attribute("Date") ?? string.Empty,
                    Title = (string)element.Attribute("Title") ?? string.Empty
                };
                catalogUpdateEntry.Items.AddRange(element.Elements("Item").Select(i => i.Value));
                catalogUpdateEntryList.Add(catalogUpdateEntry);
            }
            Logger.Info("Changelog reloaded: " + catalogUpdateEntryList.Count.ToString() + " entries");
        }
        catch (Exception ex)
        {
            Logger.Error("Changelog reload failed", ex);
        }
        return catalogUpdateEntryList;
    }

    public static string Combine(string baseLocation, string relative)
    {
        relative = relative.Replace('\\', '/');
        return !CatalogService.IsHttp(baseLocation) ? Path.GetFullPath(Path.Combine(baseLocation, relative.Replace('/', '\\'))) : new Uri(new Uri(baseLocation.TrimEnd('/') + "/"), relative).AbsoluteUri;
    }

    /// <summary>
    /// Files that cannot be mirrored are only logged when they are required (Configuration,
    /// Localizations). Optional ones fail silently.
    /// </summary>
    private void TryMirrorFile(string cacheLocation, string relative)
    {
        if (CatalogService.EnsureLocalFile(cacheLocation, this._localDirectory, relative))
            return;
        if (!CatalogService.IsOptionalCatalogFile(relative))
            Logger.Info("Catalog mirror skipped for " + relative);
    }

    /// <summary>
    /// Conflicts, Updates and any Updates_ language variant are optional. The comparison is ordinal
    /// and case-sensitive.
    /// </summary>
    private static bool IsOptionalCatalogFile(string relative)
    {
        return relative == "Conflicts" || relative == "Updates" || relative.StartsWith("Updates_", StringComparison.Ordinal);
    }

    public static string MirrorPathOrNull(string localBase, string relative)
    {
        return CatalogService.ResolveInsideMirror(localBase, relative);
    }

    /// <summary>
    /// Resolves a relative path against localBase and returns it only if it lies under the mirror
    /// root. If localBase is named "Server" it is the root; otherwise its parent is taken as the
    /// root, so sibling version folders are allowed. With localBase ".../Server/1.2", "../1.1/x"
    /// gives ".../Server/1.1/x", while "../../x" gives ".../.Cache/x" and is refused. Unresolvable
    /// paths give null.
    /// </summary>
    private static string ResolveInsideMirror(string localBase, string relative)
    {
        try
        {
            string fullPath = Path.GetFullPath(Path.Combine(localBase, relative.Replace('/', '\\')));
            string basePath = Path.GetFullPath(localBase).TrimEnd('\\');
            string mirrorRoot;
            if (!string.Equals(Path.GetFileName(basePath), "Server", StringComparison.OrdinalIgnoreCase))
                mirrorRoot = Path.GetDirectoryName(basePath) ?? basePath;
            else
                mirrorRoot = basePath;
            // The trailing separator keeps a sibling such as "Server2" from passing the prefix
            // test.
            string rootPrefix = mirrorRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                return fullPath;
            Logger.Error("Catalog path points outside the mirror and was refused: " + relative + " -> " + fullPath, null);
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog path could not be resolved: " + relative, ex);
            return null;
        }
    }

    /// <summary>
    /// Brings one file from sourceBase into the mirror at localBase and returns false on any
    /// failure. For HTTP sources it returns true once Downloader.DownloadFile returns, and reaches
    /// the catch only if that call throws.
    /// </summary>
    public static bool EnsureLocalFile(string sourceBase, string localBase, string relative, Action<InstallProgress> report = null, string displayName = null)
    {
        string destination = CatalogService.ResolveInsideMirror(localBase, relative);
        if (destination == null)
            return false;
        try
        {
            // Creates any subfolders that the relative path names.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string location = CatalogService.Combine(sourceBase, relative);
            if (CatalogService.IsHttp(location))
            {
                bool optional = CatalogService.IsOptionalCatalogFile(relative);
                // The optional flag goes to the downloader, so a missing optional file can be
                // treated differently there.
                Downloader.DownloadFile(location, destination, displayName ?? Path.GetFileName(destination), report, null, 0L, optional);
                return true;
            }
            // A missing local source leaves the existing destination untouched.
            if (!File.Exists(location))
                return false;
            // Copying to a temporary file first keeps the current copy intact if the copy fails
            // part-way.
            string temporaryFile = destination + ".tmp";
            File.Copy(location, temporaryFile, true);
            if (File.Exists(destination))
            {
                // Clears attributes such as ReadOnly, which would make File.Delete throw.
                File.SetAttributes(destination, FileAttributes.Normal);
                File.Delete(destination);
            }
            // File.Move will not overwrite an existing file, which is why the old copy is deleted
            // first.
            File.Move(temporaryFile, destination);
            return true;
        }
        catch (Exception ex)
        {
            // A 404 on an optional file is expected, so it returns false without a warning.
            if (CatalogService.IsOptionalCatalogFile(relative) && Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Classify(ex) == "NET_HTTP_404")
                return false;
            // Any other failure keeps the old offline copy and is logged with a classified
            // description.
            Logger.Warn("Mirror copy failed for " + relative + " (offline copy not refreshed): " + Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Describe(ex, destination, "UNKNOWN"));
            return false;
        }
    }

    /// <summary>
    /// Fetches previews and audio missing from the mirror, using the source chosen by the last
    /// LoadCatalog. It blocks until every file has been attempted. The arrived callback may run on
    /// several worker threads at once.
    /// </summary>
    public void MirrorDeferredPreviews(CatalogData data, Action arrived = null)
    {
        if (data == null || this._cacheLocation == null)
            return;
        this.MirrorPreviews(this._cacheLocation, data, arrived);
    }

    /// <summary>
    /// HashSet.Add returns false when the path is already claimed, so only one caller wins a given
    /// path.
    /// </summary>
    private static bool ClaimPreview(string path)
    {
        lock (CatalogService.PreviewsInFlight)
            return CatalogService.PreviewsInFlight.Add(path);
    }

    private static void ReleasePreview(string path)
    {
        lock (CatalogService.PreviewsInFlight)
            CatalogService.PreviewsInFlight.Remove(path);
    }

    private static bool IsPreviewClaimed(string path)
    {
        lock (CatalogService.PreviewsInFlight)
            return CatalogService.PreviewsInFlight.Contains(path);
    }

    /// <summary>
    /// Only one thread at a time downloads a given resolved path. The claim uses the full path, so
    /// different spellings of the same file collide as intended. A thread that loses the claim
    /// polls until the winner releases it or the wait runs out, then reports whether the file now
    /// exists.
    /// </summary>
    public static bool FetchPreviewFile(string sourceBase, string localBase, string relative, Action<InstallProgress> report = null, string displayName = null)
    {
        string path = CatalogService.ResolveInsideMirror(localBase, relative);
        if (path == null)
            return false;
        if (CatalogService.ClaimPreview(path))
        {
            try
            {
                return CatalogService.EnsureLocalFile(sourceBase, localBase, relative, report, displayName);
            }
            finally
            {
                // Released in finally, so a throwing download does not leave the path claimed and
                // stall later waiters for the full wait.
                CatalogService.ReleasePreview(path);
            }
        }
        else
        {
            // 15000 / 50 gives at most 300 sleeps, about 15 s. After a timeout the result still
            // depends only on File.Exists.
            for (int waitedMs = 0; waitedMs < PreviewClaimWaitMs; waitedMs += 50)
            {
                Thread.Sleep(50);
                if (!CatalogService.IsPreviewClaimed(path))
                    break;
            }
            return File.Exists(path);
        }
    }

    /// <summary>
    /// Collects the Previews and Audio of every mod, nested children included. It drops empty
    /// entries, removes case-insensitive duplicates and keeps only files missing locally, then
    /// fetches them with up to eight parallel workers.
    /// </summary>
    private void MirrorPreviews(string cacheLocation, CatalogData data, Action arrived)
    {
        // The existence check here only resolves the path. FetchPreviewFile applies the mirror
        // containment check before anything is written.
        List<string> missing = data.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(m => CatalogService.FlattenMods(m)).SelectMany(m => m.Previews.Concat(new[]
        {
            m.Audio
        })).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).Where(p => !File.Exists(Path.GetFullPath(Path.Combine(this._localDirectory, p.Replace('/', '\\'))))).ToList();
        if (missing.Count == 0)
            return;
        Logger.Info("Preview mirror: fetching " + missing.Count.ToString() + " file(s)");
        DateTime started = DateTime.UtcNow;
        int fetched = 0;
        Parallel.ForEach(missing, new ParallelOptions()
        {
            MaxDegreeOfParallelism = 8
        }, relative =>
        {
            if (CatalogService.FetchPreviewFile(cacheLocation, this._localDirectory, relative))
                Interlocked.Increment(ref fetched);
            else
                Logger.Info("Catalog mirror skipped for " + relative);
            arrived?.Invoke();
        });
        Logger.Info("Preview mirror finished: " + fetched.ToString() + " of " + missing.Count.ToString() + " file(s) in " + (DateTime.UtcNow - started).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
    }

    /// <summary>
    /// Depth-first, with each parent yielded before its children. Recursion depth equals the
    /// nesting depth of Mod elements.
    /// </summary>
    internal static IEnumerable<CatalogMod> FlattenMods(CatalogMod mod)
    {
        yield return mod;
        foreach (CatalogMod child in mod.Children)
        {
            foreach (CatalogMod catalogMod in CatalogService.FlattenMods(child))
                yield return catalogMod;
        }
    }

    /// <summary>
    /// Builds a mod from its attributes. Missing text becomes empty, and missing booleans become
    /// false, except Enabled, which defaults to true. A missing InstallOrder becomes int.MaxValue.
    /// Radio stays nullable, so an absent value differs from false. Malformed numbers or booleans
    /// make the XAttribute casts throw, and that ends LoadCatalog with null.
    /// </summary>
    private static CatalogMod ParseMod(XElement modElement, Func<string, List<CatalogLoc>> locsFor)
    {
        // Preview is pipe-separated: "a.png| b.png |" gives ["a.png", "b.png"], and the first
        // entry also becomes Preview.
        List<string> previews = ((string)modElement.Attribute("Preview") ?? string.Empty).Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        CatalogMod catalogMod = new CatalogMod()
        {
            Id = (string)modElement.Attribute("Id"),
            Legacy = (string)modElement.Attribute("Legacy"),
            Author = (string)modElement.Attribute("Author") ?? string.Empty,
            AuthorUrl = (string)modElement.Attribute("AuthorUrl") ?? string.Empty,
            UnpackTo = (string)modElement.Attribute("UnpackTo") ?? string.Empty,
            SizeKb = ((int?)modElement.Attribute("SizeKb")).GetValueOrDefault(),
            File = (string)modElement.Attribute("File") ?? string.Empty,
            Preview = previews.FirstOrDefault() ?? string.Empty,
            Movie = (string)modElement.Attribute("Movie") ?? string.Empty,
            Audio = (string)modElement.Attribute("Audio") ?? string.Empty,
            Enabled = ((bool?)modElement.Attribute("Enabled")).GetValueOrDefault(true),
            InstallOrder = ((int?)modElement.Attribute("InstallOrder")).GetValueOrDefault(int.MaxValue),
            DisabledReason = (string)modElement.Attribute("DisabledReason"),
            DisabledReasonPl = (string)modElement.Attribute("DisabledReasonPl"),
            New = ((bool?)modElement.Attribute("New")).GetValueOrDefault(),
            Radio = (bool?)modElement.Attribute("Radio"),
            RequireRadio = ((bool?)modElement.Attribute("RequireRadio")).GetValueOrDefault(),
            SelectionContainer = ((bool?)modElement.Attribute("SelectionContainer")).GetValueOrDefault(),
            AffectsPackages = ((bool?)modElement.Attribute("AffectsPackages")).GetValueOrDefault(),
            VersionFile = (string)modElement.Attribute("VersionFile") ?? string.Empty
        };
        catalogMod.Previews.AddRange(previews);
        catalogMod.Locs.AddRange(locsFor(catalogMod.Id));
        catalogMod.KeepExisting.AddRange(CatalogService.SplitIds((string)modElement.Attribute("KeepExisting")));
        foreach (XElement element in modElement.Elements("Package"))
        {
            CatalogPackage catalogPackage = new CatalogPackage()
            {
                File = (string)element.Attribute("File") ?? string.Empty,
                SizeKb = ((int?)element.Attribute("SizeKb")).GetValueOrDefault(),
                UnpackTo = (string)element.Attribute("UnpackTo") ?? string.Empty,
                Choice = (string)element.Attribute("Choice") ?? string.Empty,
                Language = (string)element.Attribute("Language") ?? string.Empty
            };
            catalogPackage.Requires.AddRange(CatalogService.SplitIds((string)element.Attribute("Requires")));
            catalogPackage.Excludes.AddRange(CatalogService.SplitIds((string)element.Attribute("Excludes")));
            // Groups are separated by ';' and ids within a group by '|'. For example, "a|b;c"
            // gives [[a, b], [c]]; empty groups are dropped.
            foreach (string alternatives in ((string)element.Attribute("RequiresAny") ?? string.Empty).Split(';'))
            {
                List<string> ids = CatalogService.SplitIds(alternatives).ToList();
                if (ids.Count > 0)
                    catalogPackage.RequiresAny.Add(ids);
            }
            catalogMod.Packages.Add(catalogPackage);
        }
        foreach (XElement element in modElement.Elements("Action"))
            catalogMod.Actions.Add(CatalogService.ParseAction(element));
        foreach (XElement child in modElement.Elements("Mod"))
            catalogMod.Children.Add(CatalogService.ParseMod(child, locsFor));
        return catalogMod;
    }

    /// <summary>
    /// Missing text attributes become empty. Order defaults to CatalogAction.DefaultOrder, Inner to
    /// true and BaseOrder to -1. Text comes from a child element, not an attribute.
    /// </summary>
    private static CatalogAction ParseAction(XElement actionElement)
    {
        CatalogAction catalogAction = new CatalogAction()
        {
            Type = (string)actionElement.Attribute("Type") ?? string.Empty,
            Target = (string)actionElement.Attribute("Target") ?? string.Empty,
            Path = (string)actionElement.Attribute("Path") ?? string.Empty,
            Value = (string)actionElement.Attribute("Value") ?? string.Empty,
            Scope = (string)actionElement.Attribute("Scope") ?? string.Empty,
            Expect = (string)actionElement.Attribute("Expect") ?? string.Empty,
            ExpectFiles = (string)actionElement.Attribute("ExpectFiles") ?? string.Empty,
            Reason = (string)actionElement.Attribute("Reason") ?? string.Empty,
            Order = ((int?)actionElement.Attribute("Order")).GetValueOrDefault(CatalogAction.DefaultOrder),
            Eol = (string)actionElement.Attribute("Eol") ?? string.Empty,
            Regex = ((bool?)actionElement.Attribute("Regex")).GetValueOrDefault(),
            All = ((bool?)actionElement.Attribute("All")).GetValueOrDefault(),
            Match = (string)actionElement.Attribute("Match") ?? string.Empty,
            Anchor = (string)actionElement.Attribute("Anchor") ?? string.Empty,
            Where = (string)actionElement.Attribute("Where") ?? string.Empty,
            Select = (string)actionElement.Attribute("Select") ?? string.Empty,
            If = (string)actionElement.Attribute("If") ?? string.Empty,
            From = (string)actionElement.Attribute("From") ?? string.Empty,
            To = (string)actionElement.Attribute("To") ?? string.Empty,
            Inner = ((bool?)actionElement.Attribute("Inner")).GetValueOrDefault(true),
            Diff = (string)actionElement.Attribute("Diff") ?? string.Empty,
            Image = (string)actionElement.Attribute("Image") ?? string.Empty,
            Base = (string)actionElement.Attribute("Base") ?? string.Empty,
            BaseFrom = (string)actionElement.Attribute("BaseFrom") ?? string.Empty,
            BaseOrder = ((int?)actionElement.Attribute("BaseOrder")).GetValueOrDefault(-1),
            Text = (string)actionElement.Element("Text") ?? string.Empty
        };
        // Unlike package RequiresAny, these are flat lists split only on '|'.
        catalogAction.RequiresAny.AddRange(CatalogService.SplitIds((string)actionElement.Attribute("RequiresAny")));
        catalogAction.ExcludesAny.AddRange(CatalogService.SplitIds((string)actionElement.Attribute("ExcludesAny")));
        // Records which attributes were actually present, since the empty-string defaults above
        // cannot tell absent from empty.
        foreach (XAttribute attribute in actionElement.Attributes())
            catalogAction.AttributeNames.Add(attribute.Name.LocalName);
        return catalogAction;
    }

    /// <summary>
    /// Null gives an empty sequence. Ids are trimmed and blanks dropped, so "a| |b" gives a and b.
    /// </summary>
    private static IEnumerable<string> SplitIds(string value)
    {
        return (value ?? string.Empty).Split('|').Select(id => id.Trim()).Where(id => id.Length > 0);
    }

    /// <summary>
    /// Reads localizations first, so the lookup is ready while categories, groups and mods are
    /// built. It then reads implicit packages and actions, categories, the changelog and the
    /// conflict rules. Optional files that are missing are skipped; other errors propagate to
    /// LoadCatalog.
    /// </summary>
    private CatalogData ParseCatalog(string configurationPath)
    {
        CatalogData catalog = new CatalogData();
        // An absent root becomes InvalidDataException, which LoadCatalog turns into null.
        XElement root = XDocument.Load(configurationPath).Root ?? throw new InvalidDataException("Empty Configuration");
        catalog.ContentVersion = (string)root.Attribute("ContentVersion") ?? "?";
        Dictionary<string, List<CatalogLoc>> locByItem = new Dictionary<string, List<CatalogLoc>>(StringComparer.OrdinalIgnoreCase);
        // Ids with no localization get an empty list.
        List<CatalogLoc> LocsFor(string id) => locByItem.TryGetValue(id, out List<CatalogLoc> locs) ? locs : new List<CatalogLoc>();
        string localizationsPath = Path.Combine(this._localDirectory, "Localizations");
        if (File.Exists(localizationsPath))
        {
            foreach (XElement element in XDocument.Load(localizationsPath).Root?.Elements("Item") ?? Enumerable.Empty<XElement>())
            {
                string key = (string)element.Attribute("Id");
                if (key != null)
                {
                    // A repeated Item Id keeps the last entry.
                    locByItem[key] = element.Elements("Loc").Select(l => new CatalogLoc()
                    {
                        Lang = (string)l.Attribute("Lang"),
                        Name = (string)l.Attribute("Name"),
                        Description = (string)l.Attribute("Description")
                    }).ToList();
                }
            }
        }
        // Takes packages from every Implicit element, not just the first. Choice and Language are
        // not read here.
        foreach (XElement packageElement in root.Elements("Implicit").Elements("Package"))
        {
            CatalogPackage catalogPackage = new CatalogPackage()
            {
                File = (string)packageElement.Attribute("File") ?? string.Empty,
                SizeKb = ((int?)packageElement.Attribute("SizeKb")).GetValueOrDefault(),
                UnpackTo = (string)packageElement.Attribute("UnpackTo") ?? string.Empty
            };
            catalogPackage.Requires.AddRange(CatalogService.SplitIds((string)packageElement.Attribute("Requires")));
            catalogPackage.Excludes.AddRange(CatalogService.SplitIds((string)packageElement.Attribute("Excludes")));
            foreach (string alternatives in ((string)packageElement.Attribute("RequiresAny") ?? string.Empty).Split(';'))
            {
                List<string> ids = CatalogService.SplitIds(alternatives).ToList();
                if (ids.Count > 0)
                    catalogPackage.RequiresAny.Add(ids);
            }
            catalog.Implicit.Add(catalogPackage);
        }
        foreach (XElement element in root.Elements("Implicit").Elements("Action"))
            catalog.ImplicitActions.Add(CatalogService.ParseAction(element));
        foreach (XElement categoryElement in root.Elements("Category"))
        {
            CatalogCategory category = new CatalogCategory()
            {
                Id = (string)categoryElement.Attribute("Id"),
                Icon = (string)categoryElement.Attribute("Icon") ?? "E712",
                Enabled = ((bool?)categoryElement.Attribute("Enabled")).GetValueOrDefault(true),
                DesktopShortcut = ((bool?)categoryElement.Attribute("DesktopShortcut")).GetValueOrDefault()
            };
            category.Locs.AddRange(LocsFor(category.Id));
            foreach (XElement groupElement in categoryElement.Elements("Group"))
            {
                CatalogGroup group = new CatalogGroup()
                {
                    Id = (string)groupElement.Attribute("Id"),
                    Exclusive = ((bool?)groupElement.Attribute("Exclusive")).GetValueOrDefault(),
                    Enabled = ((bool?)groupElement.Attribute("Enabled")).GetValueOrDefault(true)
                };
                group.Locs.AddRange(LocsFor(group.Id));
                foreach (XElement modElement in groupElement.Elements("Mod"))
                    group.Mods.Add(CatalogService.ParseMod(modElement, LocsFor));
                category.Groups.Add(group);
            }
            catalog.Categories.Add(category);
        }
        // The changelog language follows the configured UI language.
        string path = CatalogService.PickUpdatesFile(this._localDirectory, this._configuration.Config.Language);
        if (File.Exists(path))
        {
            foreach (XElement element in XDocument.Load(path).Root?.Elements("Entry") ?? Enumerable.Empty<XElement>())
            {
                CatalogUpdateEntry catalogUpdateEntry = new CatalogUpdateEntry()
                {
                    Date = (string)element.Attribute("Date") ?? string.Empty,
                    Title = (string)element.Attribute("Title") ?? string.Empty
                };
                catalogUpdateEntry.Items.AddRange(element.Elements("Item").Select(i => i.Value));
                catalog.Updates.Add(catalogUpdateEntry);
            }
        }
        this.LoadConflicts(catalog);
        return catalog;
    }

    /// <summary>
    /// Keeps rules whose When and Drop are non-empty after trimming and skips the rest silently. A
    /// rule whose condition fails Expression.Parse is logged, counted and dropped. Disabled rules
    /// are kept and counted apart in the log. A failure reading the file leaves the rules added so
    /// far.
    /// </summary>
    private void LoadConflicts(CatalogData data)
    {
        string path = Path.Combine(this._localDirectory, "Conflicts");
        if (!File.Exists(path))
            return;
        int unreadable = 0;
        try
        {
            foreach (XElement element in XDocument.Load(path).Root?.Elements("Rule") ?? Enumerable.Empty<XElement>())
            {
                CatalogConflictRule catalogConflictRule = new CatalogConflictRule()
                {
                    When = ((string)element.Attribute("When") ?? string.Empty).Trim(),
                    Drop = ((string)element.Attribute("Drop") ?? string.Empty).Trim(),
                    Source = (string)element.Attribute("Src") ?? string.Empty,
                    Enabled = ((bool?)element.Attribute("Enabled")).GetValueOrDefault(true),
                    Note = (string)element.Attribute("Note")
                };
                if (catalogConflictRule.When.Length != 0 && catalogConflictRule.Drop.Length != 0)
                {
                    try
                    {
                        catalogConflictRule.Condition = Expression.Parse(catalogConflictRule.When);
                    }
                    catch (Exception ex)
                    {
                        ++unreadable;
                        Logger.Error("Conflict rule " + catalogConflictRule.Source + " ignored, its condition does not parse: " + catalogConflictRule.When, ex);
                        continue;
                    }
                    data.Conflicts.Add(catalogConflictRule);
                }
            }
            Logger.Info("Conflict rules: " + data.Conflicts.Count(rule => rule.Enabled).ToString() + " live, " + data.Conflicts.Count(rule => !rule.Enabled).ToString() + " kept for the record" + (unreadable > 0 ? ", " + unreadable.ToString() + " unreadable" : string.Empty));
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to read the conflict rules", ex);
        }
    }
}
