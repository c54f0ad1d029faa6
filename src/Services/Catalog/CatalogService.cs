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
    private string _localDirectory;
    private string _cacheLocation;
    private string _setupUrl;
    private string _setupSha256;
    private string _appVersion;
    private string _messageId;
    private const int PreviewClaimWaitMs = 15000;
    private static readonly HashSet<string> PreviewsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _messageTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private sealed class CompressedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request is HttpWebRequest http)
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }

    public CatalogService(ConfigurationService configuration)
    {
        this._configuration = configuration;
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    private string ServerMirrorRoot => Path.Combine(this._configuration.DataDirectory, ".Cache", "Server");

    public CatalogData LoadCatalog(string gameVersion = null, Action<string, double, int, int> progress = null)
    {
        try
        {
            if (progress != null)
                progress("Splash.Reading", 5, 0, 0);
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool reachable = this.TryReadRoot((IDictionary<string, string>)dictionary, out string legacyUrl);
            UpdateCheckStamp.Record(this._configuration);
            string cacheLocation = (string)null;
            string gameVersion1 = (string)null;
            List<string> source = dictionary.Keys.ToList<string>();
            string testCatalog = this._configuration.Config.Options.DeveloperMode ? (this._configuration.Config.Options.TestCatalog ?? string.Empty).Trim() : string.Empty;
            bool isDraft = testCatalog.Length > 0;
            if (reachable)
            {
                if (dictionary.Count > 0)
                {
                    string str;
                    if (isDraft && dictionary.TryGetValue(testCatalog, out str))
                    {
                        cacheLocation = str;
                        gameVersion1 = testCatalog;
                        Logger.Info("Draft catalog requested: " + testCatalog);
                    }
                    else if (gameVersion != null && dictionary.TryGetValue(gameVersion, out str))
                    {
                        cacheLocation = str;
                        gameVersion1 = gameVersion;
                    }
                    else
                    {
                        gameVersion1 = source.OrderByDescending<string, Version>((Func<string, Version>)(v => Version.TryParse(v, out Version parsed) ? parsed : new Version(0, 0))).First<string>();
                        cacheLocation = dictionary[gameVersion1];
                    }
                }
                else
                    cacheLocation = legacyUrl;
            }
            else
            {
                List<string> stringList = this.LocalMirrorVersions();
                source = stringList;
                if (gameVersion != null && stringList.Any<string>((Func<string, bool>)(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase))))
                    gameVersion1 = gameVersion;
                else if (!File.Exists(Path.Combine(this.ServerMirrorRoot, "Configuration")) && stringList.Count > 0)
                    gameVersion1 = stringList.OrderByDescending<string, Version>((Func<string, Version>)(v => Version.TryParse(v, out Version parsed) ? parsed : new Version(0, 0))).First<string>();
            }
            this._localDirectory = gameVersion1 == null ? this.ServerMirrorRoot : Path.Combine(this.ServerMirrorRoot, gameVersion1);
            this._cacheLocation = cacheLocation;
            if (cacheLocation != null)
            {
                Directory.CreateDirectory(this._localDirectory);
                foreach (string relative in new string[4]
                {
                    "Configuration",
                    "Localizations",
                    "Updates",
                    "Conflicts"
                })
                    this.TryMirrorFile(cacheLocation, relative);
                string shortCodeFor = LocalizationService.ShortCodeFor(this._configuration.Config.Language);
                if (shortCodeFor != "en")
                    this.TryMirrorFile(cacheLocation, "Updates_" + shortCodeFor);
            }
            if (progress != null)
                progress("Splash.Reading", 15, 0, 0);
            string configurationPath = Path.Combine(this._localDirectory, "Configuration");
            if (!File.Exists(configurationPath))
            {
                Logger.Info("Catalog: server unreachable and no local mirror - nothing to show");
                return (CatalogData)null;
            }
            if (progress != null)
                progress("Splash.Reading", 20, 0, 0);
            CatalogData catalog = this.ParseCatalog(configurationPath);
            catalog.Source = cacheLocation ?? "local mirror";
            catalog.LocalCacheDirectory = this._localDirectory;
            catalog.SetupUrl = this._setupUrl;
            catalog.SetupSha256 = this._setupSha256;
            catalog.AppVersion = this._appVersion;
            catalog.MessageId = this._messageId;
            foreach (KeyValuePair<string, string> messageText in this._messageTexts)
                catalog.MessageTexts[messageText.Key] = messageText.Value;
            catalog.GameVersion = gameVersion1;
            catalog.IsDraft = isDraft && string.Equals(gameVersion1, testCatalog, StringComparison.OrdinalIgnoreCase);
            catalog.AvailableVersions.AddRange((IEnumerable<string>)source);
            Version version = ((IEnumerable<Version>)source.Select<string, Version>((Func<string, Version>)(entry =>
            {
                return Version.TryParse(entry, out Version parsedEntry) ? parsedEntry : (Version)null;
            })).Where<Version>((Func<Version, bool>)(parsed => parsed != (Version)null)).OrderByDescending<Version, Version>((Func<Version, Version>)(parsed => parsed))).FirstOrDefault<Version>();
            GameClientService.MaxGameVersion = version != (Version)null ? version.ToString() : (string)null;
            catalog.Offline = !reachable;
            Logger.Info("Catalog loaded: " + catalog.Categories.Count.ToString() + " categories, " + catalog.Categories.SelectMany<CatalogCategory, CatalogGroup>((Func<CatalogCategory, IEnumerable<CatalogGroup>>)(c => c.Groups)).SelectMany<CatalogGroup, CatalogMod>((Func<CatalogGroup, IEnumerable<CatalogMod>>)(g => g.Mods)).Count<CatalogMod>().ToString() + " mods (game version: " + (gameVersion1 ?? "unversioned") + ", source: " + catalog.Source + ")");
            return catalog;
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog load failed, using built-in demo catalog", ex);
            return (CatalogData)null;
        }
    }

    private List<string> LocalMirrorVersions()
    {
        List<string> stringList = new List<string>();
        try
        {
            if (!Directory.Exists(this.ServerMirrorRoot))
                return stringList;
            foreach (string path in Directory.GetDirectories(this.ServerMirrorRoot))
            {
                string pathB = System.IO.Path.GetFileName(path);
                if (Regex.IsMatch(pathB, "^\\d+(\\.\\d+){1,3}$") && File.Exists(Path.Combine(path, "Configuration")))
                    stringList.Add(pathB);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Local mirror scan failed", ex);
        }
        return stringList;
    }

    private bool TryReadRoot(IDictionary<string, string> versions, out string legacyUrl)
    {
        legacyUrl = (string)null;
        try
        {
            string str = CatalogService.FetchText(Brand.RootConfigUrl);
            if (str == null)
                return false;
            System.Xml.Linq.XElement root = XDocument.Parse(str).Root;
            this._setupUrl = root?.Element((XName)"SetupUrl")?.Value?.Trim();
            this._setupSha256 = root?.Element((XName)"SetupSha256")?.Value?.Trim();
            this._appVersion = root?.Element((XName)"AppVersion")?.Value?.Trim();
            GameClientService.MaxGameBin = root?.Element((XName)"MaxGameBin")?.Value?.Trim();
            this._messageId = (string)null;
            this._messageTexts.Clear();
            XElement xelement = root?.Element((XName)"Message");
            if (xelement != null)
            {
                this._messageId = (string)xelement.Attribute((XName)"Id");
                foreach (XElement element in xelement.Elements((XName)"Text"))
                    this._messageTexts[(string)element.Attribute((XName)"Lang") ?? "en"] = element.Value;
                if (this._messageTexts.Count == 0 && !string.IsNullOrWhiteSpace(xelement.Value))
                    this._messageTexts["en"] = xelement.Value;
            }
            string str1 = root?.Element((XName)"CacheUrl")?.Value?.Trim();
            legacyUrl = string.IsNullOrEmpty(str1) ? (string)null : str1;
            foreach (XElement element in root?.Elements((XName)"Cache") ?? Enumerable.Empty<XElement>())
            {
                string key = (string)element.Attribute((XName)"Version");
                string str2 = (string)element.Attribute((XName)"Url");
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(str2))
                    versions[key] = str2;
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Root config unavailable: " + Brand.RootConfigUrl, ex);
            return false;
        }
    }

    private static bool IsHttp(string location)
    {
        return location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    private static string FetchText(string location)
    {
        if (!CatalogService.IsHttp(location))
            return File.Exists(location) ? File.ReadAllText(location) : (string)null;
        using (CatalogService.CompressedWebClient compressedWebClient = new CatalogService.CompressedWebClient())
        {
            compressedWebClient.Headers[HttpRequestHeader.UserAgent] = "Calvomex.WoWsModManager/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            return compressedWebClient.DownloadString(location);
        }
    }

    private static string PickUpdatesFile(string directory, string language)
    {
        string shortCodeFor = LocalizationService.ShortCodeFor(language);
        if (shortCodeFor != "en")
        {
            string path2 = Path.Combine(directory, "Updates_" + shortCodeFor);
            if (File.Exists(path2))
                return path2;
        }
        return Path.Combine(directory, "Updates");
    }

    public static List<CatalogUpdateEntry> ReloadUpdates(CatalogData catalog, string language)
    {
        List<CatalogUpdateEntry> catalogUpdateEntryList = new List<CatalogUpdateEntry>();
        try
        {
            if (catalog == null || string.IsNullOrEmpty(catalog.LocalCacheDirectory))
                return catalogUpdateEntryList;
            string shortCodeFor = LocalizationService.ShortCodeFor(language);
            if (!string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
            {
                CatalogService.EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates");
                if (shortCodeFor != "en")
                    CatalogService.EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates_" + shortCodeFor);
            }
            string path2 = CatalogService.PickUpdatesFile(catalog.LocalCacheDirectory, language);
            if (!File.Exists(path2))
                return catalogUpdateEntryList;
            foreach (System.Xml.Linq.XElement element1 in XDocument.Load(path2).Root?.Elements((XName)"Entry") ?? Enumerable.Empty<XElement>())
            {
                CatalogUpdateEntry catalogUpdateEntry = new CatalogUpdateEntry()
                {
                    Date = (string)element1.Attribute((XName)"Date") ?? string.Empty,
                    Title = (string)element1.Attribute((XName)"Title") ?? string.Empty
                };
                catalogUpdateEntry.Items.AddRange(element1.Elements((XName)"Item").Select<XElement, string>((Func<XElement, string>)(i => i.Value)));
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

    private void TryMirrorFile(string cacheLocation, string relative)
    {
        if (CatalogService.EnsureLocalFile(cacheLocation, this._localDirectory, relative))
            return;
        if (!CatalogService.IsOptionalCatalogFile(relative))
            Logger.Info("Catalog mirror skipped for " + relative);
    }

    private static bool IsOptionalCatalogFile(string relative)
    {
        return relative == "Conflicts" || relative == "Updates" || relative.StartsWith("Updates_", StringComparison.Ordinal);
    }

    public static string MirrorPathOrNull(string localBase, string relative)
    {
        return CatalogService.ResolveInsideMirror(localBase, relative);
    }

    private static string ResolveInsideMirror(string localBase, string relative)
    {
        try
        {
            string path1 = Path.GetFullPath(Path.Combine(localBase, relative.Replace('/', '\\')));
            string path = Path.GetFullPath(localBase).TrimEnd('\\');
            string str1;
            if (!string.Equals(Path.GetFileName(path), "Server", StringComparison.OrdinalIgnoreCase))
                str1 = Path.GetDirectoryName(path) ?? path;
            else
                str1 = path;
            string str2 = str1.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (path1.StartsWith(str2, StringComparison.OrdinalIgnoreCase))
                return path1;
            Logger.Error("Catalog path points outside the mirror and was refused: " + relative + " -> " + path1, null);
            return (string)null;
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog path could not be resolved: " + relative, ex);
            return (string)null;
        }
    }

    public static bool EnsureLocalFile(string sourceBase, string localBase, string relative, Action<InstallProgress> report = null, string displayName = null)
    {
        string destination = CatalogService.ResolveInsideMirror(localBase, relative);
        if (destination == null)
            return false;
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string location = CatalogService.Combine(sourceBase, relative);
            if (CatalogService.IsHttp(location))
            {
                bool optional = CatalogService.IsOptionalCatalogFile(relative);
                Downloader.DownloadFile(location, destination, displayName ?? Path.GetFileName(destination), report, null, 0L, optional);
                return true;
            }
            if (!File.Exists(location))
                return false;
            string temporaryFile = destination + ".tmp";
            File.Copy(location, temporaryFile, true);
            if (File.Exists(destination))
            {
                File.SetAttributes(destination, FileAttributes.Normal);
                File.Delete(destination);
            }
            File.Move(temporaryFile, destination);
            return true;
        }
        catch (Exception ex)
        {
            if (CatalogService.IsOptionalCatalogFile(relative) && Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Classify(ex) == "NET_HTTP_404")
                return false;
            Logger.Warn("Mirror copy failed for " + relative + " (offline copy not refreshed): " + Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Describe(ex, destination, "UNKNOWN"));
            return false;
        }
    }

    public void MirrorDeferredPreviews(CatalogData data, Action arrived = null)
    {
        if (data == null || this._cacheLocation == null)
            return;
        this.MirrorPreviews(this._cacheLocation, data, arrived);
    }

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
                CatalogService.ReleasePreview(path);
            }
        }
        else
        {
            for (int millisecondsTimeout = 0; millisecondsTimeout < PreviewClaimWaitMs; millisecondsTimeout += 50)
            {
                Thread.Sleep(50);
                if (!CatalogService.IsPreviewClaimed(path))
                    break;
            }
            return File.Exists(path);
        }
    }

    private void MirrorPreviews(string cacheLocation, CatalogData data, Action arrived)
    {
        List<string> list = data.Categories.SelectMany<CatalogCategory, CatalogGroup>((Func<CatalogCategory, IEnumerable<CatalogGroup>>)(c => c.Groups)).SelectMany<CatalogGroup, CatalogMod>((Func<CatalogGroup, IEnumerable<CatalogMod>>)(g => g.Mods)).SelectMany<CatalogMod, CatalogMod>((Func<CatalogMod, IEnumerable<CatalogMod>>)(m => CatalogService.FlattenMods(m))).SelectMany<CatalogMod, string>((Func<CatalogMod, IEnumerable<string>>)(m => m.Previews.Concat<string>((IEnumerable<string>)new string[1]
        {
            m.Audio
        }))).Where<string>((Func<string, bool>)(p => !string.IsNullOrEmpty(p))).Distinct<string>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase).Where<string>((Func<string, bool>)(p => !File.Exists(Path.GetFullPath(Path.Combine(this._localDirectory, p.Replace('/', '\\')))))).ToList<string>();
        if (list.Count == 0)
            return;
        Logger.Info("Preview mirror: fetching " + list.Count.ToString() + " file(s)");
        DateTime now = DateTime.UtcNow;
        int fetched = 0;
        Parallel.ForEach<string>((IEnumerable<string>)list, new ParallelOptions()
        {
            MaxDegreeOfParallelism = 8
        }, (Action<string>)(relative =>
        {
            if (CatalogService.FetchPreviewFile(cacheLocation, this._localDirectory, relative))
                Interlocked.Increment(ref fetched);
            else
                Logger.Info("Catalog mirror skipped for " + relative);
            arrived?.Invoke();
        }));
        Logger.Info("Preview mirror finished: " + fetched.ToString() + " of " + list.Count.ToString() + " file(s) in " + (DateTime.UtcNow - now).TotalSeconds.ToString("0.0", (IFormatProvider)CultureInfo.InvariantCulture) + "s");
    }

    internal static IEnumerable<CatalogMod> FlattenMods(CatalogMod mod)
    {
        yield return mod;
        foreach (CatalogMod child in mod.Children)
        {
            foreach (CatalogMod catalogMod in CatalogService.FlattenMods(child))
                yield return catalogMod;
        }
    }

    private static CatalogMod ParseMod(System.Xml.Linq.XElement modElement, Func<string, List<CatalogLoc>> locsFor)
    {
        List<string> list = ((string)modElement.Attribute((XName)"Preview") ?? string.Empty).Split('|').Select<string, string>((Func<string, string>)(p => p.Trim())).Where<string>((Func<string, bool>)(p => p.Length > 0)).ToList<string>();
        CatalogMod catalogMod1 = new CatalogMod()
        {
            Id = (string)modElement.Attribute((XName)"Id"),
            Legacy = (string)modElement.Attribute((XName)"Legacy"),
            Author = (string)modElement.Attribute((XName)"Author") ?? string.Empty,
            AuthorUrl = (string)modElement.Attribute((XName)"AuthorUrl") ?? string.Empty,
            UnpackTo = (string)modElement.Attribute((XName)"UnpackTo") ?? string.Empty,
            SizeKb = ((int?)modElement.Attribute((XName)"SizeKb")).GetValueOrDefault(),
            File = (string)modElement.Attribute((XName)"File") ?? string.Empty,
            Preview = list.FirstOrDefault<string>() ?? string.Empty,
            Movie = (string)modElement.Attribute((XName)"Movie") ?? string.Empty,
            Audio = (string)modElement.Attribute((XName)"Audio") ?? string.Empty,
            Enabled = ((bool?)modElement.Attribute((XName)"Enabled")).GetValueOrDefault(true),
            InstallOrder = ((int?)modElement.Attribute((XName)"InstallOrder")).GetValueOrDefault(int.MaxValue),
            DisabledReason = (string)modElement.Attribute((XName)"DisabledReason"),
            DisabledReasonPl = (string)modElement.Attribute((XName)"DisabledReasonPl"),
            New = ((bool?)modElement.Attribute((XName)"New")).GetValueOrDefault(),
            Radio = (bool?)modElement.Attribute((XName)"Radio"),
            RequireRadio = ((bool?)modElement.Attribute((XName)"RequireRadio")).GetValueOrDefault(),
            SelectionContainer = ((bool?)modElement.Attribute((XName)"SelectionContainer")).GetValueOrDefault(),
            AffectsPackages = ((bool?)modElement.Attribute((XName)"AffectsPackages")).GetValueOrDefault(),
            VersionFile = (string)modElement.Attribute((XName)"VersionFile") ?? string.Empty
        };
        CatalogMod catalogMod = catalogMod1;
        catalogMod.Previews.AddRange((IEnumerable<string>)list);
        catalogMod.Locs.AddRange((IEnumerable<CatalogLoc>)locsFor(catalogMod.Id));
        catalogMod.KeepExisting.AddRange(CatalogService.SplitIds((string)modElement.Attribute((XName)"KeepExisting")));
        foreach (System.Xml.Linq.XElement element in modElement.Elements((XName)"Package"))
        {
            CatalogPackage catalogPackage = new CatalogPackage()
            {
                File = (string)element.Attribute((XName)"File") ?? string.Empty,
                SizeKb = ((int?)element.Attribute((XName)"SizeKb")).GetValueOrDefault(),
                UnpackTo = (string)element.Attribute((XName)"UnpackTo") ?? string.Empty,
                Choice = (string)element.Attribute((XName)"Choice") ?? string.Empty,
                Language = (string)element.Attribute((XName)"Language") ?? string.Empty
            };
            catalogPackage.Requires.AddRange(CatalogService.SplitIds((string)element.Attribute((XName)"Requires")));
            catalogPackage.Excludes.AddRange(CatalogService.SplitIds((string)element.Attribute((XName)"Excludes")));
            foreach (string str in ((string)element.Attribute((XName)"RequiresAny") ?? string.Empty).Split(';'))
            {
                List<string> ids = CatalogService.SplitIds(str).ToList<string>();
                if (ids.Count > 0)
                    catalogPackage.RequiresAny.Add(ids);
            }
            catalogMod.Packages.Add(catalogPackage);
        }
        foreach (System.Xml.Linq.XElement element in modElement.Elements((XName)"Action"))
            catalogMod.Actions.Add(CatalogService.ParseAction(element));
        foreach (System.Xml.Linq.XElement child in modElement.Elements((XName)"Mod"))
            catalogMod.Children.Add(CatalogService.ParseMod(child, locsFor));
        return catalogMod;
    }

    private static CatalogAction ParseAction(System.Xml.Linq.XElement actionElement)
    {
        CatalogAction catalogAction = new CatalogAction()
        {
            Type = (string)actionElement.Attribute((XName)"Type") ?? string.Empty,
            Target = (string)actionElement.Attribute((XName)"Target") ?? string.Empty,
            Path = (string)actionElement.Attribute((XName)"Path") ?? string.Empty,
            Value = (string)actionElement.Attribute((XName)"Value") ?? string.Empty,
            Scope = (string)actionElement.Attribute((XName)"Scope") ?? string.Empty,
            Expect = (string)actionElement.Attribute((XName)"Expect") ?? string.Empty,
            ExpectFiles = (string)actionElement.Attribute((XName)"ExpectFiles") ?? string.Empty,
            Reason = (string)actionElement.Attribute((XName)"Reason") ?? string.Empty,
            Order = ((int?)actionElement.Attribute((XName)"Order")).GetValueOrDefault(100),
            Eol = (string)actionElement.Attribute((XName)"Eol") ?? string.Empty,
            Regex = ((bool?)actionElement.Attribute((XName)"Regex")).GetValueOrDefault(),
            All = ((bool?)actionElement.Attribute((XName)"All")).GetValueOrDefault(),
            Match = (string)actionElement.Attribute((XName)"Match") ?? string.Empty,
            Anchor = (string)actionElement.Attribute((XName)"Anchor") ?? string.Empty,
            Where = (string)actionElement.Attribute((XName)"Where") ?? string.Empty,
            Select = (string)actionElement.Attribute((XName)"Select") ?? string.Empty,
            If = (string)actionElement.Attribute((XName)"If") ?? string.Empty,
            From = (string)actionElement.Attribute((XName)"From") ?? string.Empty,
            To = (string)actionElement.Attribute((XName)"To") ?? string.Empty,
            Inner = ((bool?)actionElement.Attribute((XName)"Inner")).GetValueOrDefault(true),
            Diff = (string)actionElement.Attribute((XName)"Diff") ?? string.Empty,
            Image = (string)actionElement.Attribute((XName)"Image") ?? string.Empty,
            Base = (string)actionElement.Attribute((XName)"Base") ?? string.Empty,
            BaseFrom = (string)actionElement.Attribute((XName)"BaseFrom") ?? string.Empty,
            BaseOrder = ((int?)actionElement.Attribute((XName)"BaseOrder")).GetValueOrDefault(-1),
            Text = (string)actionElement.Element((XName)"Text") ?? string.Empty
        };
        catalogAction.RequiresAny.AddRange(CatalogService.SplitIds((string)actionElement.Attribute((XName)"RequiresAny")));
        catalogAction.ExcludesAny.AddRange(CatalogService.SplitIds((string)actionElement.Attribute((XName)"ExcludesAny")));
        foreach (System.Xml.Linq.XAttribute attribute in actionElement.Attributes())
            catalogAction.AttributeNames.Add(attribute.Name.LocalName);
        return catalogAction;
    }

    private static IEnumerable<string> SplitIds(string value)
    {
        return (value ?? string.Empty).Split('|').Select<string, string>((Func<string, string>)(id => id.Trim())).Where<string>((Func<string, bool>)(id => id.Length > 0));
    }

    private CatalogData ParseCatalog(string configurationPath)
    {
        CatalogData catalog = new CatalogData();
        XElement root = XDocument.Load(configurationPath).Root ?? throw new InvalidDataException("Empty Configuration");
        catalog.ContentVersion = (string)root.Attribute((XName)"ContentVersion") ?? "?";
        Dictionary<string, List<CatalogLoc>> locByItem = new Dictionary<string, List<CatalogLoc>>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
        List<CatalogLoc> LocsFor(string id) => locByItem.TryGetValue(id, out List<CatalogLoc> locs) ? locs : new List<CatalogLoc>();
        string path1 = Path.Combine(this._localDirectory, "Localizations");
        if (File.Exists(path1))
        {
            foreach (XElement element in XDocument.Load(path1).Root?.Elements((XName)"Item") ?? Enumerable.Empty<XElement>())
            {
                string key = (string)element.Attribute((XName)"Id");
                if (key != null)
                {
                    List<CatalogLoc> catalogLocList = element.Elements((XName)"Loc").Select<XElement, CatalogLoc>((Func<XElement, CatalogLoc>)(l => new CatalogLoc()
                    {
                        Lang = (string)l.Attribute((XName)"Lang"),
                        Name = (string)l.Attribute((XName)"Name"),
                        Description = (string)l.Attribute((XName)"Description")
                    })).ToList<CatalogLoc>();
                    locByItem[key] = catalogLocList;
                }
            }
        }
        foreach (XElement element1 in root.Elements((XName)"Implicit").Elements<XElement>((XName)"Package"))
        {
            CatalogPackage catalogPackage = new CatalogPackage()
            {
                File = (string)element1.Attribute((XName)"File") ?? string.Empty,
                SizeKb = ((int?)element1.Attribute((XName)"SizeKb")).GetValueOrDefault(),
                UnpackTo = (string)element1.Attribute((XName)"UnpackTo") ?? string.Empty
            };
            catalogPackage.Requires.AddRange(CatalogService.SplitIds((string)element1.Attribute((XName)"Requires")));
            catalogPackage.Excludes.AddRange(CatalogService.SplitIds((string)element1.Attribute((XName)"Excludes")));
            foreach (string str in ((string)element1.Attribute((XName)"RequiresAny") ?? string.Empty).Split(';'))
            {
                List<string> list = CatalogService.SplitIds(str).ToList<string>();
                if (list.Count > 0)
                    catalogPackage.RequiresAny.Add(list);
            }
            catalog.Implicit.Add(catalogPackage);
        }
        foreach (XElement element in root.Elements((XName)"Implicit").Elements<XElement>((XName)"Action"))
            catalog.ImplicitActions.Add(CatalogService.ParseAction(element));
        foreach (XElement element2 in root.Elements((XName)"Category"))
        {
            CatalogCategory category = new CatalogCategory()
            {
                Id = (string)element2.Attribute((XName)"Id"),
                Icon = (string)element2.Attribute((XName)"Icon") ?? "E712",
                Enabled = ((bool?)element2.Attribute((XName)"Enabled")).GetValueOrDefault(true),
                DesktopShortcut = ((bool?)element2.Attribute((XName)"DesktopShortcut")).GetValueOrDefault()
            };
            category.Locs.AddRange((IEnumerable<CatalogLoc>)LocsFor(category.Id));
            foreach (XElement element3 in element2.Elements((XName)"Group"))
            {
                CatalogGroup group = new CatalogGroup()
                {
                    Id = (string)element3.Attribute((XName)"Id"),
                    Exclusive = ((bool?)element3.Attribute((XName)"Exclusive")).GetValueOrDefault(),
                    Enabled = ((bool?)element3.Attribute((XName)"Enabled")).GetValueOrDefault(true)
                };
                group.Locs.AddRange((IEnumerable<CatalogLoc>)LocsFor(group.Id));
                foreach (XElement element4 in element3.Elements((XName)"Mod"))
                    group.Mods.Add(CatalogService.ParseMod(element4, new Func<string, List<CatalogLoc>>(LocsFor)));
                category.Groups.Add(group);
            }
            catalog.Categories.Add(category);
        }
        string path = CatalogService.PickUpdatesFile(this._localDirectory, this._configuration.Config.Language);
        if (File.Exists(path))
        {
            foreach (XElement element in XDocument.Load(path).Root?.Elements((XName)"Entry") ?? Enumerable.Empty<XElement>())
            {
                CatalogUpdateEntry catalogUpdateEntry = new CatalogUpdateEntry()
                {
                    Date = (string)element.Attribute((XName)"Date") ?? string.Empty,
                    Title = (string)element.Attribute((XName)"Title") ?? string.Empty
                };
                catalogUpdateEntry.Items.AddRange(element.Elements((XName)"Item").Select<XElement, string>((Func<XElement, string>)(i => i.Value)));
                catalog.Updates.Add(catalogUpdateEntry);
            }
        }
        this.LoadConflicts(catalog);
        return catalog;
    }

    private void LoadConflicts(CatalogData data)
    {
        string path = Path.Combine(this._localDirectory, "Conflicts");
        if (!File.Exists(path))
            return;
        int num = 0;
        try
        {
            foreach (XElement element in XDocument.Load(path).Root?.Elements((XName)"Rule") ?? Enumerable.Empty<XElement>())
            {
                CatalogConflictRule catalogConflictRule = new CatalogConflictRule()
                {
                    When = ((string)element.Attribute((XName)"When") ?? string.Empty).Trim(),
                    Drop = ((string)element.Attribute((XName)"Drop") ?? string.Empty).Trim(),
                    Source = (string)element.Attribute((XName)"Src") ?? string.Empty,
                    Enabled = ((bool?)element.Attribute((XName)"Enabled")).GetValueOrDefault(true),
                    Note = (string)element.Attribute((XName)"Note")
                };
                if (catalogConflictRule.When.Length != 0 && catalogConflictRule.Drop.Length != 0)
                {
                    try
                    {
                        catalogConflictRule.Condition = Expression.Parse(catalogConflictRule.When);
                    }
                    catch (Exception ex)
                    {
                        ++num;
                        Logger.Error("Conflict rule " + catalogConflictRule.Source + " ignored, its condition does not parse: " + catalogConflictRule.When, ex);
                        continue;
                    }
                    data.Conflicts.Add(catalogConflictRule);
                }
            }
            Logger.Info("Conflict rules: " + data.Conflicts.Count<CatalogConflictRule>((Func<CatalogConflictRule, bool>)(rule => rule.Enabled)).ToString() + " live, " + data.Conflicts.Count<CatalogConflictRule>((Func<CatalogConflictRule, bool>)(rule => !rule.Enabled)).ToString() + " kept for the record" + (num > 0 ? ", " + num.ToString() + " unreadable" : string.Empty));
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to read the conflict rules", ex);
        }
    }
}
