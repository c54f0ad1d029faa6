/*
 * Saves the language, display and update options and the collapsed group names to an XML file, and
 * reads them back into an AppConfig. Export writes one element per option through the Value
 * overloads, which produce invariant, round-trippable text. Import reads each element through a
 * helper that applies it only when present and parseable and returns 1 or 0. The sum is the
 * reported number of preferences applied. Two XML names differ from their properties
 * (ModListWidth, PreviewWeight), so both methods must map them the same way.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Calvomex.ModManager.Models;

namespace Calvomex.ModManager.Services;

public static class SettingsTransferService
{
    /// <summary>
    /// Evaluates to ".settingswows".
    /// </summary>
    public static string FileExtension => ".settingsWoWs".ToLowerInvariant();
    private const int FormatVersion = 1;

    /// <summary>
    /// Overwrites any file at path. Created uses local time, and AppVersion holds the full assembly
    /// version or stays empty.
    /// </summary>
    public static void Export(AppConfig config, string path)
    {
        var options = config.Options;
        var document = new XDocument(
            new XElement("CalvomexSettings",
                new XAttribute("Version", FormatVersion),
                new XAttribute("Game", "WoWs"),
                new XAttribute("Product", "Calvomex's WoWs Mod Manager"),
                new XAttribute("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("AppVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""),
                new XElement("Language", config.Language ?? ""),
                new XElement("Options",
                    Value("Theme", options.Theme),
                    Value("ModListWidth", options.ModListStars),
                    Value("SelectedPanelWidth", options.SelectedPanelWidth),
                    Value("PreviewWeight", options.PreviewStars),
                    Value("CleanInstall", options.CleanInstall),
                    Value("CleanInstallConfigs", options.CleanInstallConfigs),
                    Value("SearchJumpMode", options.SearchJumpMode),
                    Value("AccentChoice", options.AccentChoice),
                    Value("ShowCategoryNames", options.ShowCategoryNames),
                    Value("ShowSelectedPanel", options.ShowSelectedPanel),
                    Value("ShowAllCategories", options.ShowAllCategories),
                    Value("MinimizeToTray", options.MinimizeToTray),
                    Value("AutoUpdateMods", options.AutoUpdateMods),
                    Value("AutoUpdateApp", options.AutoUpdateApp),
                    Value("AutoUpdateIntervalMinutes", options.AutoUpdateIntervalMinutes),
                    Value("AutoHideScrollbars", options.AutoHideScrollbars),
                    Value("ShareStatistics", options.ShareStatistics)),
                new XElement("CollapsedGroups", config.CollapsedGroups.ConvertAll(g => new XElement("Group", g)))));
        document.Save(path);
        Logger.Info("Settings exported to " + path);
    }

    /// <summary>Returns the number of preferences applied and the source game id; throws on an unreadable file.</summary>
    public static int Import(AppConfig config, string path, out string? exportedFromGame)
    {
        // Load throws on a missing or malformed file. A well-formed file with another root returns
        // -1 and leaves exportedFromGame null. The Game attribute is handed back unchecked.
        var document = XDocument.Load(path);
        exportedFromGame = null;
        var root = document.Root;
        if (root == null || root.Name != "CalvomexSettings") return -1;
        exportedFromGame = (string?)root.Attribute("Game");
        // Re-importing a full export counts up to 19: Language, the 17 options and
        // CollapsedGroups. A blank Language, Theme or AccentChoice is not counted.
        var applied = 0;

        var language = (string?)root.Element("Language");
        if (!string.IsNullOrWhiteSpace(language)) { config.Language = language.Trim(); applied++; }

        var options = root.Element("Options");
        if (options != null)
        {
            var target = config.Options;
            applied += Text(options, "Theme", v => target.Theme = v);
            applied += Number(options, "ModListWidth", v => target.ModListStars = v);
            applied += Number(options, "SelectedPanelWidth", v => target.SelectedPanelWidth = v);
            applied += Number(options, "PreviewWeight", v => target.PreviewStars = v);
            applied += Flag(options, "CleanInstall", v => target.CleanInstall = v);
            applied += Flag(options, "CleanInstallConfigs", v => target.CleanInstallConfigs = v);
            applied += Flag(options, "SearchJumpMode", v => target.SearchJumpMode = v);
            applied += Text(options, "AccentChoice", v => target.AccentChoice = v);
            // Export never writes this element. It is read after AccentChoice, so true overrides
            // it with "System"; a parsed false still counts but changes nothing.
            applied += Flag(options, "UseSystemAccent", v => { if (v) target.AccentChoice = "System"; });
            applied += Flag(options, "ShowCategoryNames", v => target.ShowCategoryNames = v);
            applied += Flag(options, "ShowSelectedPanel", v => target.ShowSelectedPanel = v);
            applied += Flag(options, "ShowAllCategories", v => target.ShowAllCategories = v);
            applied += Flag(options, "MinimizeToTray", v => target.MinimizeToTray = v);
            applied += Flag(options, "AutoUpdateMods", v => target.AutoUpdateMods = v);
            applied += Flag(options, "AutoUpdateApp", v => target.AutoUpdateApp = v);
            applied += Whole(options, "AutoUpdateIntervalMinutes", v => target.AutoUpdateIntervalMinutes = v);
            applied += Flag(options, "AutoHideScrollbars", v => target.AutoHideScrollbars = v);
            applied += Flag(options, "ShareStatistics", v => target.ShareStatistics = v);
        }

        var groups = root.Element("CollapsedGroups");
        if (groups != null)
        {
            // The element's presence replaces the whole list even when it is empty, and counts as
            // one preference however many groups it holds. Blank names are skipped.
            config.CollapsedGroups.Clear();
            foreach (var element in groups.Elements("Group"))
            {
                var value = (string?)element;
                if (!string.IsNullOrWhiteSpace(value)) config.CollapsedGroups.Add(value!);
            }
            applied++;
        }

        Logger.Info("Settings imported from " + path + " (" + applied + " preference(s))");
        return applied;
    }

    /// <summary>
    /// A null string is written as an empty element, which Text ignores on import.
    /// </summary>
    private static XElement Value(string name, string value) => new(name, value ?? "");
    private static XElement Value(string name, bool value) => new(name, value ? "true" : "false");
    /// <summary>
    /// "R" keeps doubles round-trippable, and the invariant culture writes a dot decimal point,
    /// matching Number.
    /// </summary>
    private static XElement Value(string name, double value) => new(name, value.ToString("R", CultureInfo.InvariantCulture));
    private static XElement Value(string name, int value) => new(name, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Whitespace-only values count as absent; other values are applied trimmed.
    /// </summary>
    private static int Text(XElement parent, string name, Action<string> apply)
    {
        var value = (string?)parent.Element(name);
        if (string.IsNullOrWhiteSpace(value)) return 0;
        apply(value.Trim());
        return 1;
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case. Anything else is skipped, not
    /// defaulted.
    /// </summary>
    private static int Flag(XElement parent, string name, Action<bool> apply)
    {
        var value = (string?)parent.Element(name);
        if (value == null || !bool.TryParse(value.Trim(), out var flag)) return 0;
        apply(flag);
        return 1;
    }

    /// <summary>
    /// Accepts forms such as "1.5" or "2E0". "1,5" fails and the setting is skipped.
    /// </summary>
    private static int Number(XElement parent, string name, Action<double> apply)
    {
        var value = (string?)parent.Element(name);
        if (value == null || !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return 0;
        apply(number);
        return 1;
    }

    /// <summary>
    /// Integers only, so "30.0" is rejected rather than truncated.
    /// </summary>
    private static int Whole(XElement parent, string name, Action<int> apply)
    {
        var value = (string?)parent.Element(name);
        if (value == null || !int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return 0;
        apply(number);
        return 1;
    }
}
