/*
 * Holds the manager's fixed identity, file naming and game folder layout values, plus a few link
 * properties that can be replaced at run time. The path helpers build relative paths under the
 * game's bin folder, with or without a version folder between them. LoadOverrides swaps the link
 * properties for values read from an XML file, so any code reading those links sees the new values
 * only after it runs. If the file is missing or fails to load, the current values stay.
 */
using System.IO;
using System.Xml.Linq;

namespace Calvomex.ModManager;

public static class Brand
{
    public const string ProductName = "Calvomex's WoWs Mod Manager";
    public const string GameId = "WoWs";
    public const string GameName = "World of Warships";
    public const bool IsBeta = true;
    public const string AccentColorHex = "#2E67C8";

    public const string VendorDirName = "Calvomex";
    public const string AppDirName = "WoWsModManager";
    public const string FileBaseName = "Calvomex.WoWsModManager";
    public const string PresetExtension = ".wowspreset";
    /// <summary>
    /// 20 * 1024^3 = 21,474,836,480 bytes; the 20L literal keeps the product in 64-bit arithmetic,
    /// since it is far above the int range.
    /// </summary>
    public const long CacheWarningBytes = 20L * 1024 * 1024 * 1024; // 20 GB

    // Game folder layout - World of Warships client:
    // bin/<version>/res_mods
    public const string GameClientExe = "WorldOfWarships64.exe";
    public const string GameLauncherExe = "WorldOfWarships.exe";
    public const string ClientRootMarker = "game_info.xml";
    public const string ClientGameIdPrefix = "WOWS.";
    public const string ModsDirName = "mods";
    public const string ResModsDirName = "res_mods";
    public const string BinDirName = "bin";
    public const string VersionFile = "game_info.xml";
    public const string LooseModExtension = "";
    public const string Realm = "WW"; // the content id's realm for "no specific region"
    public const string CurrentRealmFile = "";
    public const string DownloadLogFile = "";
    public const string DownloadLogField = "";

    public static readonly string[] ProcessPriorityExecutables = { "WorldOfWarships64.exe", "WorldOfWarships.exe" };
    public static readonly bool HasModsDir = false;
    public static readonly bool HasModConfigs = false;
    public static readonly string[] ClientPatchTargets = { "preferences.xml" };
    public static readonly string[] PatchableExtensions = { ".xml", ".unbound", ".ubersettings", ".txt", ".json" };
    public static readonly string[] GameLogNames = { "python.log" };
    public static readonly bool VersionDiffersFromFolder = true;
    public static readonly bool VersionIsBinFolder = true;
    public static readonly string[] GameCacheSubdirs = { "logs", "profile" };
    public static readonly string[] GameCacheFiles = { };
    public const string GameAppDataSubdir = @"Wargaming.net\WorldOfWarships";
    /// <summary>
    /// A version such as "1234" gives bin\1234\res_mods; null or empty drops the version segment
    /// and gives bin\res_mods.
    /// </summary>
    public static string ResModsRoot(string version) =>
        string.IsNullOrEmpty(version) ? Path.Combine(BinDirName, ResModsDirName) : Path.Combine(BinDirName, version, ResModsDirName);
    public static string ModsRoot(string version) =>
        string.IsNullOrEmpty(version) ? Path.Combine(BinDirName, ModsDirName) : Path.Combine(BinDirName, version, ModsDirName);
    /// <summary>
    /// Builds on ResModsRoot, so an empty version gives bin\res_mods\configs.
    /// </summary>
    public static string ResModsConfigsRoot(string version) => Path.Combine(ResModsRoot(version), "configs");
    /// <summary>
    /// A null version becomes an empty segment, which Path.Combine skips, giving
    /// bin\res\engine_config.xml.
    /// </summary>
    public static string EngineConfigSource(string version) => Path.Combine(BinDirName, version ?? string.Empty, "res", "engine_config.xml");
    public const string LegacyModpackAppId = "Aslains_WoWs_Modpack_Installer";
    public const string WgcAppPrefix = "wows.";
    public const string SteamAppId = "552990";

    // Remote endpoints - overridable via LoadOverrides.
    public static string RootConfigUrl { get; private set; } = "https://repo.modpack.example/wows_modmanager/root.xml";
    public static string ForumUrl { get; private set; } = "https://modpack.example/";
    public static string DiscordUrl { get; private set; } = "https://discord.gg/example";
    public static string WebsiteUrl { get; private set; } = "https://modpack.example/";
    public static string PatreonUrl { get; private set; } = "https://www.patreon.com/example";
    public static string DonateEurUrl { get; private set; } = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=EUR_BUTTON_ID";
    public static string DonateUsdUrl { get; private set; } = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=USD_BUTTON_ID";
    public const string Ga4MeasurementId = "";
    public const string Ga4ApiSecret = "";

    /// <summary>
    /// Each link is replaced only by a child element of the root with the same name. Casting a
    /// missing XElement to string yields null, so ?? keeps the current value. A present but empty
    /// element yields "" and does replace it. The root element's own name is not checked.
    /// </summary>
    public static void LoadOverrides(string overridePath)
    {
        try
        {
            // A missing file is not an error and leaves every link as it is.
            if (!File.Exists(overridePath)) return;
            var root = XDocument.Load(overridePath).Root;
            // Defensive: the document has no root element, so there is nothing to read.
            if (root == null) return;
            // With <RootConfigUrl>x</RootConfigUrl> under the root, RootConfigUrl becomes "x". The
            // other links keep their values unless they have their own elements.
            RootConfigUrl = (string)root.Element("RootConfigUrl") ?? RootConfigUrl;
            ForumUrl = (string)root.Element("ForumUrl") ?? ForumUrl;
            DiscordUrl = (string)root.Element("DiscordUrl") ?? DiscordUrl;
            WebsiteUrl = (string)root.Element("WebsiteUrl") ?? WebsiteUrl;
            PatreonUrl = (string)root.Element("PatreonUrl") ?? PatreonUrl;
            DonateEurUrl = (string)root.Element("DonateEurUrl") ?? DonateEurUrl;
            DonateUsdUrl = (string)root.Element("DonateUsdUrl") ?? DonateUsdUrl;
        }
        catch (System.Exception) { /* Keep the defaults. */ }
    }
}
