/*
 * Backs the settings page: each option property reads and writes `_configuration.Config.Options`,
 * saves right away, raises change notification and sometimes applies the effect or raises an event
 * for whoever listens. The host plugs in delegates (news marking, test catalog loading, mod update
 * counting, changelog reload, preset snapshot, post-import refresh), so this class can start work
 * it does not own. Slow work such as cache clearing, report building and changelog reloading runs
 * through `Task.Run`, and cache-clear progress is pushed back to the UI thread through the
 * dispatcher. The async void command handlers use running flags to block re-entry, and show
 * short-lived result texts that a delay later clears. Custom mods live in a folder under the
 * active client path and are removed through the Recycle Bin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.Views;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// Backs the settings page: options, custom mods, settings transfer, updates,
    /// cache clearing, developer mode and diagnostic reports.
    /// </summary>
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Number of version clicks in one run that toggles developer mode; a run breaks when two
        /// clicks are more than `DeveloperClickGap` apart (see `RegisterVersionClick`).
        /// </summary>
        private const int DeveloperClicks = 12;
        /// <summary>
        /// Per-user Run key. `RunAtStartup` reads its state from here, not from the configuration,
        /// by checking for `StartupValueName`.
        /// </summary>
        private const string StartupRunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string StartupValueName = "Calvomex.WoWsModManager";
        /// <summary>
        /// Reports whose file name timestamp is older than this many days are deleted by
        /// `PruneOldReports` after each successful report.
        /// </summary>
        private const int ReportRetentionDays = 30;
        private static readonly TimeSpan DeveloperClickGap = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Cached so `PickAccentCommand` returns the same instance on every read, unlike the other
        /// command properties, which build a new `RelayCommand` per get.
        /// </summary>
        private ICommand _pickAccent;
        private readonly ConfigurationService _configuration;
        private CustomModRow _selectedCustomMod;
        private string _customModsMessage;
        /// <summary>
        /// Incremented by each `ShowCustomModsMessage` call; a delayed clear runs only if no newer
        /// message has bumped it, so an old timer cannot wipe a newer message.
        /// </summary>
        private int _customModsMsgToken;
        private bool _settingsTransferDone;
        private string _settingsTransferResultText;
        /// <summary>
        /// Same token scheme as `_customModsMsgToken`, guarding the delayed reset of
        /// `SettingsTransferDone`.
        /// </summary>
        private int _settingsTransferToken;
        private bool _newsMarkedRead;
        private string _newsMarkResultText;
        /// <summary>
        /// Set while `MarkNewsRead` runs, including its 4 second display delay, so repeated clicks
        /// are ignored until the result hides.
        /// </summary>
        private bool _markNewsRunning;
        private int _versionClicks;
        /// <summary>
        /// `MinValue` makes the first click always look like a long gap, so counting starts at 1.
        /// </summary>
        private DateTime _lastVersionClick = DateTime.MinValue;
        private string _developerModeText = string.Empty;
        /// <summary>
        /// Null means not yet loaded; the `TestCatalog` getter fills it from the configuration on
        /// first read.
        /// </summary>
        private string _testCatalog;
        private string _testCatalogResultText = string.Empty;
        private DebugViewModel _debug;
        /// <summary>
        /// Section shown first; switching to "CustomMods" reloads the custom mod list from disk.
        /// </summary>
        private string _selectedSection = "Parameters";
        /// <summary>
        /// Both values come from `SetCatalogInfo` and are combined by `ModsVersion`.
        /// </summary>
        private string _modsContentVersion;
        private string _modsGameVersion;
        private string _pendingAppVersion = string.Empty;
        private string _updateCheckResult = string.Empty;
        /// <summary>
        /// Re-entry guard for `CheckForUpdates`; cleared in its finally block.
        /// </summary>
        private bool _updateCheckRunning;
        /// <summary>
        /// Formatted cache size; null means it is recomputed on the next read of `CacheSize`.
        /// </summary>
        private string _cacheSize;
        private bool _installerCacheCleared;
        private bool _gameCacheCleared;
        /// <summary>
        /// Set only after the user confirms, and cleared only after the 4 second "cleared" banner,
        /// so a second clear cannot start while the banner shows.
        /// </summary>
        private bool _clearCacheRunning;
        private bool _isClearing;
        /// <summary>
        /// Together with `_isClearing`, chooses which progress indicator shows: installer cache
        /// when false, game cache when true.
        /// </summary>
        private bool _clearingGame;
        private double _clearPercent;
        private string _clearText = string.Empty;
        private bool _clearGameCacheRunning;

        public event Action ShowCategoryNamesChanged;
        public event Action ShowSelectedPanelChanged;
        public event Action ShowAllCategoriesChanged;
        public event Action SearchJumpModeChanged;

        /// <summary>
        /// The static events re-raise properties whose text depends on the language or on the
        /// stored update-check stamp; `HelpTopics` is re-raised because its text is looked up from
        /// resources on each read.
        /// </summary>
        public SettingsViewModel(ConfigurationService configuration)
        {
            _configuration = configuration;
            LocalizationService.LanguageChanged += NotifyLastUpdateCheckChanged;
            UpdateCheckStamp.Changed += NotifyLastUpdateCheckChanged;
            LocalizationService.LanguageChanged += () => OnPropertyChanged(nameof(HelpTopics));
        }

        public bool AutoHideScrollbars
        {
            get => _configuration.Config.Options.AutoHideScrollbars;
            set
            {
                // Same pattern as every stored option below: an unchanged value returns early, so
                // there is no save and no notification, and the change is saved before it is
                // announced.
                if (_configuration.Config.Options.AutoHideScrollbars == value) return;
                _configuration.Config.Options.AutoHideScrollbars = value;
                _configuration.Save();
                OnPropertyChanged(nameof(AutoHideScrollbars));
                // Applies the new scrollbar behaviour at once, without waiting for a restart.
                ScrollBarAutoHide.Apply(value);
            }
        }

        /// <summary>
        /// Available scales shown as whole percentages, e.g. 1.25 becomes "125%".
        /// </summary>
        public List<string> UiScaleOptions =>
            UiScaleService.Available().Select(scale => Math.Round(scale * 100d).ToString() + "%").ToList();

        public string UiScalePercent
        {
            get => Math.Round(_configuration.Config.Options.UiScale * 100d).ToString() + "%";
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                // Strips a trailing '%' and parses with the invariant culture, so "125%" gives 125
                // and then 1.25. Text that does not parse is ignored and the stored scale stays.
                if (!double.TryParse(value.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent)) return;
                var scale = UiScaleService.Sanitize(percent / 100d);
                // The 0.001 tolerance treats floating-point noise, such as 1.25 against 1.2500001,
                // as no change, so there is no extra save or reapply.
                if (Math.Abs(_configuration.Config.Options.UiScale - scale) < 0.001) return;
                _configuration.Config.Options.UiScale = scale;
                _configuration.Save();
                OnPropertyChanged(nameof(UiScalePercent));
                UiScaleService.Apply(scale);
            }
        }

        public bool ShareStatistics
        {
            get => _configuration.Config.Options.ShareStatistics;
            set
            {
                if (_configuration.Config.Options.ShareStatistics == value) return;
                _configuration.Config.Options.ShareStatistics = value;
                _configuration.Save();
                OnPropertyChanged(nameof(ShareStatistics));
                Logger.Info("Share statistics: " + (value ? "on" : "off"));
            }
        }

        public bool SearchJumpMode
        {
            get => _configuration.Config.Options.SearchJumpMode;
            set
            {
                if (_configuration.Config.Options.SearchJumpMode == value) return;
                _configuration.Config.Options.SearchJumpMode = value;
                _configuration.Save();
                OnPropertyChanged(nameof(SearchJumpMode));
                // Subscribers such as other view models react through this event; this class does
                // not know who they are.
                SearchJumpModeChanged?.Invoke();
            }
        }

        public bool ShowAllCategories
        {
            get => _configuration.Config.Options.ShowAllCategories;
            set
            {
                if (_configuration.Config.Options.ShowAllCategories == value) return;
                _configuration.Config.Options.ShowAllCategories = value;
                _configuration.Save();
                OnPropertyChanged(nameof(ShowAllCategories));
                ShowAllCategoriesChanged?.Invoke();
            }
        }

        public bool ShowSelectedPanel
        {
            get => _configuration.Config.Options.ShowSelectedPanel;
            set
            {
                if (_configuration.Config.Options.ShowSelectedPanel == value) return;
                _configuration.Config.Options.ShowSelectedPanel = value;
                _configuration.Save();
                OnPropertyChanged(nameof(ShowSelectedPanel));
                ShowSelectedPanelChanged?.Invoke();
            }
        }

        public bool ShowCategoryNames
        {
            get => _configuration.Config.Options.ShowCategoryNames;
            set
            {
                if (_configuration.Config.Options.ShowCategoryNames == value) return;
                _configuration.Config.Options.ShowCategoryNames = value;
                _configuration.Save();
                OnPropertyChanged(nameof(ShowCategoryNames));
                ShowCategoryNamesChanged?.Invoke();
            }
        }

        public string AccentChoice
        {
            get => _configuration.Config.Options.AccentChoice;
            set
            {
                // Compared case-insensitively, so "blue" after "Blue" counts as no change and
                // skips the save and theme reapply.
                if (string.Equals(_configuration.Config.Options.AccentChoice, value, StringComparison.OrdinalIgnoreCase)) return;
                _configuration.Config.Options.AccentChoice = value;
                _configuration.Save();
                ThemeService.AccentChoice = value;
                // Reapplies the theme with the current dark or light mode kept, so only the accent
                // changes.
                ThemeService.Apply(ThemeService.IsDark);
                Logger.Info("Accent: " + value);
                OnPropertyChanged(nameof(AccentChoice));
                // Each `AccentIs*` flag is derived from `AccentChoice`, so all of them are
                // re-raised for the radio-style buttons to update.
                OnPropertyChanged(nameof(AccentIsBlue));
                OnPropertyChanged(nameof(AccentIsRed));
                OnPropertyChanged(nameof(AccentIsGreen));
                OnPropertyChanged(nameof(AccentIsOrange));
                OnPropertyChanged(nameof(AccentIsSystem));
            }
        }

        /// <summary>
        /// One flag per accent button, each true only when `AccentChoice` matches that name
        /// regardless of case.
        /// </summary>
        public bool AccentIsBlue => Picked("Blue");
        public bool AccentIsRed => Picked("Red");
        public bool AccentIsGreen => Picked("Green");
        public bool AccentIsOrange => Picked("Orange");
        public bool AccentIsSystem => Picked("System");

        private bool Picked(string choice) =>
            string.Equals(AccentChoice, choice, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The command parameter is the accent name; a null, empty or non-string parameter leaves
        /// the choice unchanged.
        /// </summary>
        public ICommand PickAccentCommand =>
            _pickAccent ?? (_pickAccent = new RelayCommand(parameter =>
            {
                var choice = parameter as string;
                if (!string.IsNullOrEmpty(choice))
                    AccentChoice = choice;
            }));

        /// <summary>
        /// Converts catalog update entries into display entries and copies each item list, so later
        /// changes to the source lists do not show up here. The whole list is replaced and
        /// announced.
        /// </summary>
        public void SetChangelog(List<CatalogUpdateEntry> entries)
        {
            var changelog = new List<ChangelogEntry>();
            foreach (var entry in entries)
                changelog.Add(new ChangelogEntry { Date = entry.Date, Title = entry.Title, Items = new List<string>(entry.Items) });
            Changelog = changelog;
            OnPropertyChanged(nameof(Changelog));
        }

        /// <summary>
        /// Built-in changelog shown until `SetChangelog` replaces it with entries from the catalog.
        /// </summary>
        public List<ChangelogEntry> Changelog { get; private set; } = new List<ChangelogEntry>
        {
            new ChangelogEntry
            {
                Date = "18.07.2026",
                Title = "Mod updates for 2.1.40.0",
                Items = new List<string>
                {
                    "Updated \"Damage Panel Alpha\"",
                    "Updated \"Plane Textures Pro\" (new detail level)",
                    "Updated class icons for the new premium planes",
                    "Added \"Historical Engine Sounds\""
                }
            },
            new ChangelogEntry
            {
                Date = "15.07.2026",
                Title = "Mod updates for 2.1.40.0",
                Items = new List<string>
                {
                    "Added \"Blue Team\" (allied UI recolor)",
                    "Updated \"LED Carousel\"",
                    "Updated HUD target marker configs",
                    "Fixed missing minimap icons for premium planes"
                }
            },
            new ChangelogEntry
            {
                Date = "11.07.2026",
                Title = "Mod updates for 2.1.39.0",
                Items = new List<string>
                {
                    "Updated \"Pitch And Bank Classic\"",
                    "Updated pilot voice packs",
                    "Removed obsolete \"Old Style Hangar\""
                }
            }
        };

        /// <summary>
        /// Rebuilt on every read from the stored stamp and the current language's resources, so a
        /// stamp or language change only needs a property notification.
        /// </summary>
        public string LastUpdateCheckText
        {
            get
            {
                // No stamp yet means no check has ever been recorded, which is shown as "never".
                var stamp = UpdateCheckStamp.Read(_configuration);
                if (!stamp.HasValue)
                    return Loc("Settings.LastUpdateCheckNever", "Last check: never");
                return string.Format(Loc("Settings.LastUpdateCheck", "Last check: {0} at {1}"),
                    LocalizationService.LongDate(stamp.Value), LocalizationService.LongTime(stamp.Value));
            }
        }

        /// <summary>
        /// The static events behind this handler may fire off the UI thread, so it re-posts itself
        /// to the dispatcher and raises the notification there. With no application or dispatcher,
        /// it raises the notification directly.
        /// </summary>
        private void NotifyLastUpdateCheckChanged()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(NotifyLastUpdateCheckChanged));
                return;
            }
            OnPropertyChanged(nameof(LastUpdateCheckText));
        }

        /// <summary>
        /// Assigned by the host; this class only exposes it for binding.
        /// </summary>
        public RelayCommand ReinstallAllCommand { get; set; }

        // ---- Custom mods ----

        public ObservableCollection<CustomModRow> CustomMods { get; } = new ObservableCollection<CustomModRow>();

        /// <summary>
        /// Single selection, used by `RemoveCustomMod` when the command parameter carries no
        /// selected rows.
        /// </summary>
        public CustomModRow SelectedCustomMod
        {
            get => _selectedCustomMod;
            set => this.Set(ref _selectedCustomMod, value, nameof(SelectedCustomMod));
        }

        public bool HasCustomMods => CustomMods.Count > 0;

        /// <summary>
        /// Each read builds a new command, so bindings that re-read the property get a fresh
        /// instance.
        /// </summary>
        public RelayCommand AddCustomModsCommand => new RelayCommand(_ => AddCustomMods());
        public RelayCommand RemoveCustomModCommand => new RelayCommand(RemoveCustomMod);
        public RelayCommand ClearAllCustomModsCommand => new RelayCommand(_ => ClearAllCustomMods());
        public RelayCommand OpenCustomModsCommand => new RelayCommand(_ => OpenCustomModsFolder());

        /// <summary>
        /// Rebuilds the list from disk each time: the list is cleared first, so a missing active
        /// client or client folder leaves it empty, and `HasCustomMods` is still re-raised in that
        /// case.
        /// </summary>
        public void RefreshCustomMods()
        {
            CustomMods.Clear();
            var clientPath = ActiveClientPath;
            if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath))
            {
                OnPropertyChanged(nameof(HasCustomMods));
                return;
            }
            foreach (var mod in InstallService.ListCustomMods(clientPath))
            {
                CustomMods.Add(new CustomModRow
                {
                    RelativePath = mod.RelativePath,
                    FullPath = mod.FullPath,
                    SizeText = Downloader.FormatSize(mod.SizeBytes)
                });
            }
            OnPropertyChanged(nameof(HasCustomMods));
        }

        /// <summary>
        /// Lets the user pick archives, remembers the folder they came from for the next dialog,
        /// then hands every picked path to `AddCustomModFiles`. Does nothing without an active
        /// client; errors are logged only.
        /// </summary>
        private void AddCustomMods()
        {
            try
            {
                if (string.IsNullOrEmpty(ActiveClientPath)) return;
                var dialog = new OpenFileDialog
                {
                    Filter = Loc("Settings.CustomModsFilter", "Mod archives") + " (*.zip;*.7z;*.rar)|*.zip;*.7z;*.rar|All files (*.*)|*.*",
                    Multiselect = true,
                    InitialDirectory = CustomModsInitialDir(),
                    RestoreDirectory = true
                };
                // A cancelled dialog returns false and a closed one null, and both stop here.
                if (!dialog.ShowDialog().GetValueOrDefault()) return;

                // The first selected file decides the remembered folder; `FileName` is the
                // fallback when `FileNames` is empty.
                var folder = Path.GetDirectoryName(dialog.FileNames.FirstOrDefault() ?? dialog.FileName);
                if (!string.IsNullOrEmpty(folder))
                {
                    _configuration.Config.Options.LastCustomModsDir = folder;
                    _configuration.Save();
                }
                AddCustomModFiles(dialog.FileNames);
            }
            catch (Exception ex)
            {
                Logger.Error("Adding custom mods failed", ex);
            }
        }

        /// <summary>
        /// Fallback order: the last used folder if it still exists, then Downloads in the user
        /// profile, then the profile itself.
        /// </summary>
        private string CustomModsInitialDir()
        {
            var last = _configuration.Config.Options.LastCustomModsDir;
            if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
                return last;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloads = Path.Combine(profile, "Downloads");
            return Directory.Exists(downloads) ? downloads : profile;
        }

        /// <summary>
        /// Copies each existing file with an accepted extension into the custom mods folder, then
        /// reloads the list. For example, "Pack.ZIP" is accepted because the extension is
        /// lowercased, an existing "notes.txt" is skipped and named in the message, and a path that
        /// no longer exists is only logged.
        /// </summary>
        public void AddCustomModFiles(IEnumerable<string> files)
        {
            try
            {
                var clientPath = ActiveClientPath;
                if (string.IsNullOrEmpty(clientPath)) return;

                var extensions = new List<string> { ".zip", ".7z", ".rar" };
                // The custom mods folder is prepared before the target path is used for copying.
                InstallService.PrepareCustomModsFolder(clientPath);
                var target = InstallService.CustomModsPath(clientPath);
                var skipped = new List<string>();
                foreach (var file in files)
                {
                    if (!File.Exists(file) || !extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    {
                        Logger.Info("Custom mod skipped (not a mod archive): " + file);
                        if (File.Exists(file))
                            skipped.Add(Path.GetFileName(file));
                    }
                    else
                    {
                        // Overwrite is on, so adding an archive with the same name as an existing
                        // one replaces it.
                        File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                        Logger.Info("Custom mod added: " + Path.GetFileName(file));
                    }
                }
                // Runs even when nothing was copied, so the list always matches the folder.
                RefreshCustomMods();
                if (skipped.Count > 0)
                {
                    // `Replace` substitutes "{0}" literally, so other braces in a translated text
                    // cannot throw the way they could with `string.Format`.
                    ShowCustomModsMessage(Loc("Settings.CustomModsSkipped",
                            "Skipped {0} - a mod must be a .zip, .7z or .rar archive that holds its res_mods\\ folder.")
                        .Replace("{0}", string.Join(", ", skipped)));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Adding custom mods failed", ex);
            }
        }

        public string CustomModsMessage
        {
            get => _customModsMessage;
            set
            {
                // `Set` returns true only on a real change, so `HasCustomModsMessage` is raised
                // only then.
                if (this.Set(ref _customModsMessage, value, nameof(CustomModsMessage)))
                    OnPropertyChanged(nameof(HasCustomModsMessage));
            }
        }

        public bool HasCustomModsMessage => !string.IsNullOrEmpty(_customModsMessage);

        /// <summary>
        /// Shows the text for 9 seconds. Each call takes a new token, so when messages overlap only
        /// the latest one's timer clears the text.
        /// </summary>
        private async void ShowCustomModsMessage(string text)
        {
            CustomModsMessage = text;
            var token = ++_customModsMsgToken;
            await Task.Delay(9000);
            if (token == _customModsMsgToken)
                CustomModsMessage = null;
        }

        /// <summary>
        /// The parameter may be the list's selected items for multi-select; non-row items are
        /// ignored and the single `SelectedCustomMod` is the fallback. Rows whose file is already
        /// gone are skipped, and the list is reloaded only if at least one file went to the Recycle
        /// Bin.
        /// </summary>
        private void RemoveCustomMod(object parameter)
        {
            try
            {
                var rows = new List<CustomModRow>();
                if (parameter is IList selected)
                {
                    foreach (var item in selected)
                        if (item is CustomModRow row)
                            rows.Add(row);
                }
                if (rows.Count == 0 && SelectedCustomMod != null)
                    rows.Add(SelectedCustomMod);
                if (rows.Count == 0) return;

                var removed = 0;
                foreach (var row in rows)
                {
                    if (File.Exists(row.FullPath))
                    {
                        RecycleFile(row.FullPath);
                        Logger.Info("Custom mod removed: " + row.RelativePath);
                        removed++;
                    }
                }
                if (removed > 0)
                    RefreshCustomMods();
            }
            catch (Exception ex)
            {
                Logger.Error("Removing custom mod failed", ex);
            }
        }

        /// <summary>
        /// The Visual Basic file helpers move the file to the Recycle Bin and show only error
        /// dialogs, not progress or confirmation dialogs.
        /// </summary>
        private static void RecycleFile(string path)
        {
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        private static void RecycleDirectory(string path)
        {
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        /// <summary>
        /// Counts what would be removed, asks for confirmation, then sends loose archives and the
        /// unpacked root folders to the Recycle Bin. If the folder holds nothing to clear, it shows
        /// a short message and returns without asking.
        /// </summary>
        private void ClearAllCustomMods()
        {
            try
            {
                var clientPath = ActiveClientPath;
                if (string.IsNullOrEmpty(clientPath)) return;
                var customDir = InstallService.CustomModsPath(clientPath);
                if (!Directory.Exists(customDir)) return;

                // "mods" is treated as a root only for brands that have a mods directory;
                // otherwise it would be counted as ordinary content under the archives rule.
                var roots = Brand.HasModsDir ? new[] { "res_mods", "mods" } : new[] { "res_mods" };
                var rootPaths = roots.Select(r => Path.Combine(customDir, r)).Where(Directory.Exists).ToList();
                var rootFiles = rootPaths.SelectMany(r => Directory.GetFiles(r, "*", System.IO.SearchOption.AllDirectories)).ToList();
                // Archives are every file in the custom folder that is not inside a root and is
                // not README.txt. For example, customDir\res_mods\gui\a.png counts as a root file,
                // customDir\Pack.zip counts as an archive, and customDir\README.txt counts as
                // neither. The trailing "\\" keeps a sibling such as "res_mods_old" from being
                // matched as inside "res_mods".
                var archives = Directory.GetFiles(customDir, "*", System.IO.SearchOption.AllDirectories)
                    .Where(f => !rootPaths.Any(r => f.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)))
                    .Where(f => !Path.GetFileName(f).Equals("README.txt", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (archives.Count == 0 && rootFiles.Count == 0)
                {
                    ShowCustomModsMessage(Loc("Settings.CustomModsClearAllEmpty", "Nothing to clear - the custom mods folder is already empty."));
                    return;
                }

                // Builds the folder list for the prompt, e.g. "res_mods\, mods\".
                var folderList = string.Join(", ", roots.Select(r => r + "\\"));
                var message = Loc("Settings.CustomModsClearAllConfirm",
                        "This removes ALL your own mods from:\n{0}\n\n  - {1} archive(s)\n  - {2} file(s) in {3}\n\nEverything goes to the Recycle Bin, so you can restore it from there. The installed copies disappear from the game on the next installation.\n\nContinue?")
                    .Replace("{0}", customDir)
                    .Replace("{1}", archives.Count.ToString())
                    .Replace("{2}", rootFiles.Count.ToString())
                    .Replace("{3}", folderList);
                // Any answer other than Yes cancels, and nothing is deleted.
                if (AppDialog.Show(message, Loc("Settings.CustomModsClearAll", "Clear all custom mods"),
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                    return;

                foreach (var archive in archives)
                    RecycleFile(archive);
                // Root folders are recycled whole rather than file by file, so their subfolders go
                // too.
                foreach (var root in rootPaths)
                    RecycleDirectory(root);
                // The folder is prepared again after the roots are removed, just as it is before
                // files are added.
                InstallService.PrepareCustomModsFolder(clientPath);
                Logger.Info("Custom mods cleared: " + archives.Count + " archive(s), " + rootFiles.Count + " file(s) sent to the Recycle Bin");
                RefreshCustomMods();
            }
            catch (Exception ex)
            {
                Logger.Error("Clearing custom mods failed", ex);
            }
        }

        private void OpenCustomModsFolder()
        {
            try
            {
                var clientPath = ActiveClientPath;
                if (string.IsNullOrEmpty(clientPath)) return;
                InstallService.PrepareCustomModsFolder(clientPath);
                // The path is quoted so a client folder with spaces still opens in Explorer as one
                // argument.
                Process.Start("explorer.exe", "\"" + InstallService.CustomModsPath(clientPath) + "\"");
            }
            catch (Exception ex)
            {
                Logger.Error("Opening custom mods folder failed", ex);
            }
        }

        // ---- Settings transfer ----

        public Action AfterSettingsImported { get; set; }

        public RelayCommand ExportSettingsCommand => new RelayCommand(_ => ExportSettings());
        public RelayCommand ImportSettingsCommand => new RelayCommand(_ => ImportSettings());

        public bool SettingsTransferDone
        {
            get => _settingsTransferDone;
            set => this.Set(ref _settingsTransferDone, value, nameof(SettingsTransferDone));
        }

        public string SettingsTransferResultText
        {
            get => _settingsTransferResultText;
            set => this.Set(ref _settingsTransferResultText, value, nameof(SettingsTransferResultText));
        }

        /// <summary>
        /// Fixed folder under Documents, used as the starting place for both export and import
        /// dialogs.
        /// </summary>
        private static string TransferDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Calvomex_Modpack_Presets", "WoWs");

        /// <summary>
        /// Creates the transfer folder first so the save dialog can open in it, then writes the
        /// current configuration to the chosen file. Both success and failure are reported through
        /// `ShowTransferResult`.
        /// </summary>
        private void ExportSettings()
        {
            try
            {
                Directory.CreateDirectory(TransferDirectory);
                var dialog = new SaveFileDialog
                {
                    Filter = Loc("Settings.TransferFilter", "Application settings") + " (*" + SettingsTransferService.FileExtension + ")|*" + SettingsTransferService.FileExtension,
                    FileName = "Calvomex_settings" + SettingsTransferService.FileExtension,
                    InitialDirectory = TransferDirectory,
                    RestoreDirectory = true
                };
                if (!dialog.ShowDialog().GetValueOrDefault()) return;

                SettingsTransferService.Export(_configuration.Config, dialog.FileName);
                ShowTransferResult(string.Format(Loc("Settings.TransferExported", "Settings saved to {0}"), Path.GetFileName(dialog.FileName)));
            }
            catch (Exception ex)
            {
                Logger.Error("Exporting settings failed", ex);
                ShowTransferResult(Loc("Settings.TransferFailed", "Could not transfer the settings."));
            }
        }

        private void ImportSettings()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = Loc("Settings.TransferFilter", "Application settings") + " (*" + SettingsTransferService.FileExtension + ")|*" + SettingsTransferService.FileExtension
                             + "|" + Loc("Settings.TransferFilterAll", "All settings files") + " (*.settings*)|*.settings*",
                    InitialDirectory = Directory.Exists(TransferDirectory) ? TransferDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    RestoreDirectory = true
                };
                if (!dialog.ShowDialog().GetValueOrDefault()) return;

                // A negative count means the file is not recognised and nothing was applied.
                // `sourceProduct` names the edition the file came from.
                var count = SettingsTransferService.Import(_configuration.Config, dialog.FileName, out var sourceProduct);
                if (count < 0)
                {
                    ShowTransferResult(Loc("Settings.TransferNotOurs", "That file does not hold manager settings."));
                    return;
                }
                // Order matters: the imported values are saved first, then the host reacts, then
                // every bound property re-reads the updated configuration.
                _configuration.Save();
                AfterSettingsImported?.Invoke();
                RefreshAllOptions();

                // A file from another edition, meaning a non-empty name other than "WoWs" in any
                // case, gets a message naming that edition; an empty source name counts as this
                // edition.
                var fromOther = !string.IsNullOrEmpty(sourceProduct) && !sourceProduct.Equals("WoWs", StringComparison.OrdinalIgnoreCase);
                ShowTransferResult(fromOther
                    ? string.Format(Loc("Settings.TransferImportedOther", "Settings applied ({0}), taken from the {1} edition."), count, sourceProduct)
                    : string.Format(Loc("Settings.TransferImported", "Settings applied ({0} item(s))."), count));
            }
            catch (Exception ex)
            {
                Logger.Error("Importing settings failed", ex);
                ShowTransferResult(Loc("Settings.TransferFailed", "Could not transfer the settings."));
            }
        }

        /// <summary>
        /// An empty property name tells WPF that all properties changed, so every binding re-reads
        /// its option from the configuration.
        /// </summary>
        private void RefreshAllOptions()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Shows the result for 6 seconds; only the newest call's timer resets
        /// `SettingsTransferDone`. The text itself stays until the next transfer.
        /// </summary>
        private async void ShowTransferResult(string text)
        {
            SettingsTransferResultText = text;
            SettingsTransferDone = true;
            var token = ++_settingsTransferToken;
            await Task.Delay(6000);
            if (token == _settingsTransferToken)
                SettingsTransferDone = false;
        }

        // ---- News ----

        public Func<int> RunMarkNewsRead { get; set; }

        public RelayCommand MarkNewsReadCommand => new RelayCommand(_ => MarkNewsRead());

        public bool NewsMarkedRead
        {
            get => _newsMarkedRead;
            set => this.Set(ref _newsMarkedRead, value, nameof(NewsMarkedRead));
        }

        public string NewsMarkResultText
        {
            get => _newsMarkResultText;
            set => this.Set(ref _newsMarkResultText, value, nameof(NewsMarkResultText));
        }

        /// <summary>
        /// The delegate returns how many items were marked. A missing delegate counts as 0 and
        /// shows the "nothing to mark" text. The running flag stays set through the 4 second
        /// display, so clicks during it are ignored.
        /// </summary>
        private async void MarkNewsRead()
        {
            if (_markNewsRunning) return;
            _markNewsRunning = true;
            try
            {
                var marked = RunMarkNewsRead?.Invoke() ?? 0;
                NewsMarkResultText = marked > 0
                    ? Loc("Settings.MarkNewsReadDone", "All marked as read!")
                    : Loc("Settings.MarkNewsReadNothing", "Nothing to mark - no new items.");
                NewsMarkedRead = true;
                await Task.Delay(4000);
                NewsMarkedRead = false;
            }
            finally
            {
                _markNewsRunning = false;
            }
        }

        // ---- Developer mode ----

        public bool IsDeveloperMode
        {
            get => _configuration.Config.Options.DeveloperMode;
            // Private setter: developer mode changes only through `RegisterVersionClick`.
            private set
            {
                if (_configuration.Config.Options.DeveloperMode == value) return;
                _configuration.Config.Options.DeveloperMode = value;
                _configuration.Save();
                OnPropertyChanged(nameof(IsDeveloperMode));
            }
        }

        public string DeveloperModeText
        {
            get => _developerModeText;
            private set => this.Set(ref _developerModeText, value, nameof(DeveloperModeText));
        }

        /// <summary>
        /// Counts version clicks that come close together. For example, clicks 300 ms apart count
        /// 1, 2, 3 and so on, while a pause over 500 ms restarts the count at 1. The 12th click
        /// toggles developer mode and resets the count. Turning the mode off also clears and
        /// reapplies any test catalog, so the normal catalog returns. The status text shows for 5
        /// seconds.
        /// </summary>
        public async void RegisterVersionClick()
        {
            var now = DateTime.UtcNow;
            _versionClicks = now - _lastVersionClick > DeveloperClickGap ? 1 : _versionClicks + 1;
            _lastVersionClick = now;
            if (_versionClicks < DeveloperClicks) return;

            _versionClicks = 0;
            var enabled = !IsDeveloperMode;
            IsDeveloperMode = enabled;
            // Only when switching off with a stored test catalog; the empty value is pushed
            // through `ApplyTestCatalog` so the host reloads the normal catalog.
            if (!enabled && !string.IsNullOrEmpty(_configuration.Config.Options.TestCatalog))
            {
                TestCatalog = string.Empty;
                ApplyTestCatalog();
            }
            Logger.Info("Developer mode " + (enabled ? "on" : "off"));
            DeveloperModeText = enabled
                ? Loc("Settings.DeveloperOn", "Developer mode on - see Maintenance.")
                : Loc("Settings.DeveloperOff", "Developer mode off.");
            await Task.Delay(5000);
            DeveloperModeText = string.Empty;
        }

        /// <summary>
        /// Assigned by the host; receives the trimmed catalog name, which is empty to return to the
        /// normal catalog.
        /// </summary>
        public Action<string> RunApplyTestCatalog { get; set; }

        public string TestCatalog
        {
            // Lazily loaded from the configuration on first read; null from the configuration
            // becomes an empty string.
            get => _testCatalog ?? (_testCatalog = _configuration.Config.Options.TestCatalog ?? string.Empty);
            // Editing the text does not save it; `ApplyTestCatalog` is what stores it.
            set => this.Set(ref _testCatalog, value, nameof(TestCatalog));
        }

        public string TestCatalogResultText
        {
            get => _testCatalogResultText;
            set => this.Set(ref _testCatalogResultText, value, nameof(TestCatalogResultText));
        }

        public RelayCommand ApplyTestCatalogCommand => new RelayCommand(_ => ApplyTestCatalog());

        /// <summary>
        /// Trims the name, stores it (empty clears it), logs the request, then asks the host to
        /// load it.
        /// </summary>
        private void ApplyTestCatalog()
        {
            var catalog = (TestCatalog ?? string.Empty).Trim();
            _configuration.Config.Options.TestCatalog = catalog;
            _configuration.Save();
            Logger.Info(catalog.Length > 0 ? "Test catalog requested: " + catalog : "Test catalog cleared");
            RunApplyTestCatalog?.Invoke(catalog);
        }

        /// <summary>
        /// Called with the version the host actually loaded. An empty request reports the normal
        /// catalog. A case-insensitive match reports success, and anything else means the requested
        /// catalog was not found.
        /// </summary>
        public void ReportTestCatalog(string loadedVersion)
        {
            var catalog = (TestCatalog ?? string.Empty).Trim();
            if (catalog.Length == 0)
            {
                TestCatalogResultText = Loc("Settings.TestCatalogCleared", "Back to the normal catalog.");
                return;
            }
            if (string.Equals(loadedVersion, catalog, StringComparison.OrdinalIgnoreCase))
            {
                TestCatalogResultText = Loc("Settings.TestCatalogLoaded", "Loaded.");
                return;
            }
            TestCatalogResultText = Loc("Settings.TestCatalogMissing", "Not published - back to the normal catalog.");
        }

        public DebugViewModel Debug
        {
            get => _debug;
            set => this.Set(ref _debug, value, nameof(Debug));
        }

        public string SelectedSection
        {
            get => _selectedSection;
            set
            {
                // Reloads only when the section actually changed to "CustomMods", so re-selecting
                // it does not rescan the disk.
                if (this.Set(ref _selectedSection, value, nameof(SelectedSection)) && value == "CustomMods")
                    RefreshCustomMods();
            }
        }

        // ---- Help ----

        public IEnumerable<HelpTopic> HelpTopics => new[]
        {
            Topic("Help.Find", "Help.FindBody"),
            Topic("Help.Keyboard", "Help.KeyboardBody"),
            Topic("Help.Undo", "Help.UndoBody"),
            Topic("Help.Install", "Help.InstallBody"),
            Topic("Help.Presets", "Help.PresetsBody"),
            Topic("Help.Trouble", "Help.TroubleBody")
        };

        /// <summary>
        /// Both the title and the body are looked up in the application's resources when
        /// `HelpTopics` is read.
        /// </summary>
        private static HelpTopic Topic(string titleKey, string bodyKey) =>
            new HelpTopic { Title = HelpText(titleKey), Body = HelpText(bodyKey) };

        /// <summary>
        /// Unlike `Loc`, the fallback is the key itself, so a missing resource shows the raw key.
        /// </summary>
        private static string HelpText(string key) =>
            Application.Current?.TryFindResource(key) as string ?? key;

        // ---- Behaviour options ----

        public bool AutoUpdateMods
        {
            get => _configuration.Config.Options.AutoUpdateMods;
            set
            {
                if (_configuration.Config.Options.AutoUpdateMods == value) return;
                _configuration.Config.Options.AutoUpdateMods = value;
                _configuration.Save();
                OnPropertyChanged(nameof(AutoUpdateMods));
            }
        }

        public bool AutoUpdateApp
        {
            get => _configuration.Config.Options.AutoUpdateApp;
            set
            {
                if (_configuration.Config.Options.AutoUpdateApp == value) return;
                _configuration.Config.Options.AutoUpdateApp = value;
                _configuration.Save();
                OnPropertyChanged(nameof(AutoUpdateApp));
            }
        }

        public bool MinimizeToTray
        {
            get => _configuration.Config.Options.MinimizeToTray;
            set
            {
                if (_configuration.Config.Options.MinimizeToTray == value) return;
                _configuration.Config.Options.MinimizeToTray = value;
                _configuration.Save();
                OnPropertyChanged(nameof(MinimizeToTray));
            }
        }

        /// <summary>
        /// State lives in the registry, not in the configuration. Reading returns false when the
        /// key or value is missing or the registry read throws.
        /// </summary>
        public bool RunAtStartup
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(StartupRunKey))
                        return key?.GetValue(StartupValueName) != null;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(StartupRunKey))
                    {
                        if (value)
                            key.SetValue(StartupValueName, "\"" + Assembly.GetExecutingAssembly().Location + "\" /AUTOSTART");
                        else
                            key.DeleteValue(StartupValueName, false);
                    }
                    Logger.Info("Run-at-startup " + (value ? "enabled" : "disabled"));
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to update run-at-startup", ex);
                }
                // Raised even after a failure, so the UI re-reads the real registry state instead
                // of showing the requested one.
                OnPropertyChanged(nameof(RunAtStartup));
            }
        }

        public bool CleanInstall
        {
            get => _configuration.Config.Options.CleanInstall;
            set
            {
                if (_configuration.Config.Options.CleanInstall == value) return;
                _configuration.Config.Options.CleanInstall = value;
                _configuration.Save();
                OnPropertyChanged(nameof(CleanInstall));
                // `CleanInstallConfigsEffective` depends on this option too.
                OnPropertyChanged(nameof(CleanInstallConfigsEffective));
            }
        }

        /// <summary>
        /// The configs option is shown only for brands that have mod configs.
        /// </summary>
        public bool ShowCleanInstallConfigs => Brand.HasModConfigs;

        public bool CleanInstallConfigs
        {
            get => _configuration.Config.Options.CleanInstallConfigs;
            set
            {
                if (_configuration.Config.Options.CleanInstallConfigs == value) return;
                _configuration.Config.Options.CleanInstallConfigs = value;
                _configuration.Save();
                OnPropertyChanged(nameof(CleanInstallConfigs));
                OnPropertyChanged(nameof(CleanInstallConfigsEffective));
            }
        }

        /// <summary>
        /// Reads true only when both options are on. Writing changes `CleanInstallConfigs` alone,
        /// so with `CleanInstall` off the stored value can change while this still reads false.
        /// </summary>
        public bool CleanInstallConfigsEffective
        {
            get => CleanInstall && CleanInstallConfigs;
            set => CleanInstallConfigs = value;
        }

        // ---- About ----

        public string AppVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Three components, e.g. major.minor.build, dropping the revision; "?" if the
                // assembly has no version.
                return version != null ? version.ToString(3) : "?";
            }
        }

        /// <summary>
        /// Stores both versions from the loaded catalog; `ModsVersion` combines them when it is
        /// read.
        /// </summary>
        public void SetCatalogInfo(string contentVersion, string gameVersion)
        {
            _modsContentVersion = contentVersion;
            _modsGameVersion = gameVersion;
            OnPropertyChanged(nameof(ModsVersion));
        }

        /// <summary>
        /// An empty or "?" content version means the built-in demo catalog. If the game version is
        /// empty or already appears inside the content version (case-insensitive), only the content
        /// version is shown. Otherwise both are shown with the localized "for game" format.
        /// </summary>
        public string ModsVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_modsContentVersion) || _modsContentVersion == "?")
                    return Loc("About.ModsVersionNone", "built-in demo catalog");
                if (string.IsNullOrEmpty(_modsGameVersion) || _modsContentVersion.IndexOf(_modsGameVersion, StringComparison.OrdinalIgnoreCase) >= 0)
                    return _modsContentVersion;
                return string.Format(Loc("About.ModsVersionFormat", "{0} (for game {1})"), _modsContentVersion, _modsGameVersion);
            }
        }

        /// <summary>
        /// The trailing backslash is removed for display.
        /// </summary>
        public string ProgramFolder => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        public string DataFolder => _configuration.DataDirectory;

        public RelayCommand ClearCacheCommand => new RelayCommand(_ => ClearCache());
        public RelayCommand CreateReportCommand => new RelayCommand(_ => CreateReport());
        public RelayCommand OpenReportsCommand => new RelayCommand(_ => OpenReportsFolder());
        public RelayCommand OpenCacheCommand => new RelayCommand(_ => OpenCacheFolder());
        public RelayCommand CheckUpdatesCommand => new RelayCommand(_ => CheckForUpdates());

        // ---- Updates ----

        public Func<Task<int>> CountModUpdates { get; set; }

        public Func<List<CatalogUpdateEntry>> ReloadChangelog { get; set; }

        /// <summary>
        /// Null is stored as an empty string; the flag and text that depend on it are raised only
        /// on a real change.
        /// </summary>
        public string PendingAppVersion
        {
            get => _pendingAppVersion;
            set
            {
                if (this.Set(ref _pendingAppVersion, value ?? string.Empty, nameof(PendingAppVersion)))
                {
                    OnPropertyChanged(nameof(HasPendingAppVersion));
                    OnPropertyChanged(nameof(PendingAppVersionText));
                }
            }
        }

        public bool HasPendingAppVersion => !string.IsNullOrEmpty(PendingAppVersion);

        public string PendingAppVersionText =>
            !string.IsNullOrEmpty(PendingAppVersion)
                ? string.Format(Loc("Settings.AppUpdateWaiting", "Version {0} of the application is available."), PendingAppVersion)
                : string.Empty;

        public string UpdateCheckResult
        {
            get => _updateCheckResult;
            set => this.Set(ref _updateCheckResult, value, nameof(UpdateCheckResult));
        }

        /// <summary>
        /// Checks the application first. A newer version clears the text and returns. A failed
        /// check shows a data or network error for 10 seconds. When up to date, it counts mods with
        /// updates through the host and reloads the changelog, then shows a two-line summary for 6
        /// seconds. The running flag blocks overlapping checks throughout.
        /// </summary>
        private async void CheckForUpdates()
        {
            if (_updateCheckRunning) return;
            _updateCheckRunning = true;
            try
            {
                UpdateCheckResult = Loc("Update.Checking", "Checking...");
                var app = Application.Current as App;
                // Without the app object there is nothing to check, so the "Checking..." text is
                // cleared.
                if (app == null)
                {
                    UpdateCheckResult = string.Empty;
                    return;
                }

                var outcome = await app.CheckForAppUpdateManualAsync();
                if (outcome == App.UpdateCheckOutcome.NewerAvailable)
                {
                    UpdateCheckResult = string.Empty;
                    return;
                }
                // Every outcome other than `UpToDate` and `NewerAvailable` is a failure.
                // `InvalidResponse` gets the unexpected-data message, and all other failures get
                // the network message.
                if (outcome != App.UpdateCheckOutcome.UpToDate)
                {
                    UpdateCheckResult = outcome == App.UpdateCheckOutcome.InvalidResponse
                        ? Loc("Update.CheckFailedData", "Unable to check for updates - the server answered with unexpected data. A proxy or captive portal may be interfering.")
                        : Loc("Update.CheckFailedNet", "Unable to check for updates - the server could not be reached. Check your internet connection, firewall or antivirus.");
                    await Task.Delay(10000);
                    UpdateCheckResult = string.Empty;
                    return;
                }

                var behind = 0;
                // The delegate is copied to a local first, so the null check and the call use the
                // same instance.
                var countModUpdates = CountModUpdates;
                if (countModUpdates != null)
                    behind = await countModUpdates();

                var reloadChangelog = ReloadChangelog;
                if (reloadChangelog != null)
                {
                    // The reload runs on a pool thread. An empty result keeps the current
                    // changelog instead of blanking it.
                    var entries = await Task.Run(reloadChangelog);
                    if (entries.Count > 0)
                        SetChangelog(entries);
                }

                var appLine = Loc("Update.AppUpToDate", "Application: up to date");
                var modsLine = behind > 0
                    ? string.Format(Loc("Update.ModsBehind", "Mods: {0} have newer versions. Open the Mods tab to see what changed."), behind)
                    : Loc("Update.ModsUpToDate", "Mods: up to date");
                // For example, with 3 mods behind, the text reads "Application: up to date" and
                // then "Mods: 3 have newer versions...".
                UpdateCheckResult = appLine + "\n" + modsLine;
                await Task.Delay(6000);
                UpdateCheckResult = string.Empty;
            }
            finally
            {
                _updateCheckRunning = false;
            }
        }

        // ---- Cache ----

        public bool InstallerCacheCleared
        {
            get => _installerCacheCleared;
            set => this.Set(ref _installerCacheCleared, value, nameof(InstallerCacheCleared));
        }

        public bool GameCacheCleared
        {
            get => _gameCacheCleared;
            set => this.Set(ref _gameCacheCleared, value, nameof(GameCacheCleared));
        }

        public string CacheSize
        {
            get
            {
                // Computed on first read after invalidation; `ClearCache` and `RefreshCacheSize`
                // set it back to null.
                if (_cacheSize == null)
                    _cacheSize = Downloader.FormatSize(CacheBytes());
                return _cacheSize;
            }
        }

        private string CacheRoot => CacheInfo.RootFor(_configuration.DataDirectory);

        private long CacheBytes() => CacheInfo.TotalBytes(_configuration.DataDirectory);

        /// <summary>
        /// Asks with the current size, then deletes the installer cache tree on a pool thread while
        /// progress updates the bindings. A failure is logged, and the size is still refreshed and
        /// the banner still shown. The running flag is checked before the prompt but set only after
        /// Yes.
        /// </summary>
        private async void ClearCache()
        {
            if (_clearCacheRunning) return;
            var question = Loc("About.ClearCacheConfirm",
                    "Clear the downloaded package cache?\n\n{0} will be deleted.\n\nNothing is lost that cannot be downloaded again, but the mods you install next will have to come from the server instead of from disk.")
                .Replace("{0}", CacheSize);
            if (AppDialog.Show(question, Loc("About.ClearCache", "Clear cache"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _clearCacheRunning = true;
            // Set before `IsClearing` so the installer-cache indicator is the one that appears.
            IsClearingGame = false;
            IsClearing = true;
            ClearPercent = 0d;
            ClearText = Loc("About.Clearing", "Clearing...");
            try
            {
                await Task.Run(() => DeleteTreeWithProgress(CacheRoot));
                Logger.Info("Installer cache cleared");
            }
            catch (Exception ex)
            {
                Logger.Error("Cache clear failed", ex);
            }
            finally
            {
                IsClearing = false;
            }

            // Invalidates the cached size so the next read measures what is left.
            _cacheSize = null;
            OnPropertyChanged(nameof(CacheSize));
            InstallerCacheCleared = true;
            await Task.Delay(4000);
            InstallerCacheCleared = false;
            _clearCacheRunning = false;
        }

        /// <summary>
        /// `IsClearingInstaller` and `IsClearingGameCache` both depend on this flag, so they are
        /// re-raised on each change.
        /// </summary>
        public bool IsClearingGame
        {
            get => _clearingGame;
            set
            {
                if (!this.Set(ref _clearingGame, value, nameof(IsClearingGame))) return;
                OnPropertyChanged(nameof(IsClearingInstaller));
                OnPropertyChanged(nameof(IsClearingGameCache));
            }
        }

        public bool IsClearingInstaller => IsClearing && !IsClearingGame;

        public bool IsClearingGameCache => IsClearing && IsClearingGame;

        public bool IsClearing
        {
            get => _isClearing;
            set
            {
                if (!this.Set(ref _isClearing, value, nameof(IsClearing))) return;
                OnPropertyChanged(nameof(ShowClearButtons));
                OnPropertyChanged(nameof(IsClearingInstaller));
                OnPropertyChanged(nameof(IsClearingGameCache));
            }
        }

        /// <summary>
        /// The clear buttons are hidden while any clear runs.
        /// </summary>
        public bool ShowClearButtons => !_isClearing;

        public double ClearPercent
        {
            get => _clearPercent;
            set => this.Set(ref _clearPercent, value, nameof(ClearPercent));
        }

        public string ClearText
        {
            get => _clearText;
            set => this.Set(ref _clearText, value, nameof(ClearText));
        }

        /// <summary>
        /// Lists every file first, deletes them one at a time and reports progress, then removes
        /// the emptied tree. Progress is reported at every 25th file and at the last one. For
        /// example, with 60 files it reports after 1, 26, 51 and 60 files: about 1.7%, 43.3%, 85%
        /// and 100%. With zero files there is no report, but the root is still deleted.
        /// </summary>
        private void DeleteTreeWithProgress(string root)
        {
            if (!Directory.Exists(root)) return;

            string[] files;
            try
            {
                // If listing fails, the method returns without deleting anything, including the
                // root.
                files = Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot enumerate " + root, ex);
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            var filesLabel = Loc("About.ClearingFiles", "{0} of {1} files");
            for (var i = 0; i < files.Length; i++)
            {
                TryDeleteFile(files[i]);
                if (i % 25 == 0 || i == files.Length - 1)
                {
                    var done = i + 1;
                    // `done` is a fresh local on each pass, so the closure reports that pass's
                    // count and not a later one.
                    Action report = () =>
                    {
                        ClearPercent = done * 100d / files.Length;
                        ClearText = string.Format(filesLabel, done, files.Length);
                    };
                    // `Invoke` is synchronous, so the worker waits for each UI update and the
                    // reports cannot pile up.
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.Invoke(report);
                    else
                        report();
                }
            }

            try
            {
                // Removes the empty folders and the root itself; files that failed to delete can
                // make this throw, which is logged only.
                Directory.Delete(root, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot remove " + root + " after clearing it", ex);
            }
        }

        /// <summary>
        /// For callers that changed the cache elsewhere; the size is recomputed when the binding
        /// next reads it.
        /// </summary>
        public void RefreshCacheSize()
        {
            _cacheSize = null;
            OnPropertyChanged(nameof(CacheSize));
        }

        // ---- Diagnostic report ----

        private string ReportsDirectory => Path.Combine(_configuration.DataDirectory, "Reports");

        public Func<string> GetPresetSnapshot { get; set; }

        /// <summary>
        /// Null when no client is marked active; the first active client wins.
        /// </summary>
        private string ActiveClientPath =>
            _configuration.Config.Clients.FirstOrDefault(c => c.IsActive)?.Path;

        private static string GameAppDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wargaming.net\\WorldOfWarships");

        /// <summary>
        /// The preset snapshot is taken on the calling thread before the background build. The
        /// reports folder opens afterwards even if the build failed, because `BuildReport` logs its
        /// own errors.
        /// </summary>
        private async void CreateReport()
        {
            var preset = GetPresetSnapshot?.Invoke();
            await Task.Run(() => BuildReport(preset));
            OpenReportsFolder();
        }

        private void BuildReport(string preset)
        {
            try
            {
                Directory.CreateDirectory(ReportsDirectory);
                var now = DateTime.Now;
                // The timestamp in the name is what `ReportDate` parses back when old reports are
                // pruned.
                var reportPath = Path.Combine(ReportsDirectory, "report_" + now.ToString("yyyyMMdd_HHmmss") + ".zip");
                using (var archive = ZipFile.Open(reportPath, ZipArchiveMode.Create))
                {
                    // Only top-level files in the data folder are scanned, and only .log and
                    // .config files are added.
                    foreach (var file in Directory.GetFiles(_configuration.DataDirectory))
                    {
                        var name = Path.GetFileName(file);
                        if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
                            AddFileShared(archive, file, name);
                    }

                    var clientPath = ActiveClientPath;
                    if (clientPath != null && Directory.Exists(clientPath))
                    {
                        foreach (var logName in Brand.GameLogNames)
                        {
                            var logPath = Path.Combine(clientPath, logName);
                            if (File.Exists(logPath))
                                AddFileShared(archive, logPath, logName);
                        }

                        // The mods version picks the versioned folders listed below.
                        var modsVersion = GameClientService.ModsVersion(clientPath);
                        if (Brand.HasModsDir)
                            AddListing(archive, Path.Combine(clientPath, Brand.ModsRoot(modsVersion)), "folder_mods.txt");
                        AddListing(archive, Path.Combine(clientPath, Brand.ResModsRoot(modsVersion)), "folder_res_mods.txt");
                        AddListing(archive, InstallService.CustomModsPath(clientPath), "folder_custom_mods.txt");

                        var configsRoot = Brand.ResModsConfigsRoot(modsVersion);
                        // `dir /s` on res_mods already covers a configs root nested inside it, so
                        // a separate listing is made only when configs live elsewhere.
                        if (!configsRoot.StartsWith(Brand.ResModsRoot(modsVersion) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            AddListing(archive, Path.Combine(clientPath, configsRoot), "folder_res_mods_configs.txt");

                        AddClientFile(archive, clientPath, "game_info.xml");
                        AddClientFile(archive, clientPath, "preferences.xml");
                        AddClientLogs(archive, clientPath);

                        // An empty result is written as an explicit "None" line, so the entry is
                        // never blank.
                        var foreign = InstallService.ForeignFiles(clientPath);
                        AddText(archive, "foreign_files.txt", foreign.Count == 0
                            ? new[] { "None: every file in the mod folders was installed by the manager." }
                            : foreign.ToArray());
                    }

                    AddText(archive, "system.txt", EnvironmentInfo.Collect());
                    AddText(archive, "events_hardware.txt", HardwareEvents.Collect());
                    AddText(archive, "install_summary.txt", BuildInstallSummary());

                    var appDataMods = Path.Combine(GameAppDataPath, "mods");
                    if (Directory.Exists(appDataMods))
                    {
                        // The game's appdata mods folder is zipped to a temp file with a
                        // tick-based name and then embedded as a nested zip. The finally block
                        // deletes the temp file even if embedding fails.
                        var tempZip = Path.Combine(Path.GetTempPath(), "appdata_mods_" + DateTime.Now.Ticks + ".zip");
                        ZipFile.CreateFromDirectory(appDataMods, tempZip);
                        try
                        {
                            AddFileShared(archive, tempZip, "appdata_mods.zip");
                        }
                        finally
                        {
                            File.Delete(tempZip);
                        }
                    }

                    if (!string.IsNullOrEmpty(preset))
                        AddText(archive, ModsViewModel.TimestampedPresetName(now) + ".wowspreset", new[] { preset });
                }
                Logger.Info("Diagnostic report created: " + reportPath);
                // Runs only after a successful build, since any earlier exception jumps to the
                // catch.
                PruneOldReports();
            }
            catch (Exception ex)
            {
                Logger.Error("Diagnostic report failed", ex);
            }
        }

        /// <summary>
        /// Deletes reports whose file name timestamp is older than the cutoff. Files whose names
        /// cannot be parsed are kept. A failure on one file is logged as a warning and the loop
        /// goes on.
        /// </summary>
        private void PruneOldReports()
        {
            try
            {
                var cutoff = DateTime.Now.AddDays(-ReportRetentionDays);
                var removed = 0;
                foreach (var report in Directory.GetFiles(ReportsDirectory, "report_*.zip"))
                {
                    try
                    {
                        var date = ReportDate(report);
                        if (!date.HasValue || date.Value >= cutoff)
                            continue;
                        File.Delete(report);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Could not remove the old report " + Path.GetFileName(report) + ": " + ex.Message);
                    }
                }
                if (removed > 0)
                    Logger.Info("Removed " + removed + " report(s) older than " + ReportRetentionDays + " days");
            }
            catch (Exception ex)
            {
                Logger.Error("Report cleanup failed", ex);
            }
        }

        /// <summary>
        /// Accepts only "report_" followed by yyyyMMdd_HHmmss in the invariant culture; any other
        /// name gives null, so `PruneOldReports` keeps that file.
        /// </summary>
        private static DateTime? ReportDate(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            if (!name.StartsWith("report_", StringComparison.OrdinalIgnoreCase))
                return null;
            if (!DateTime.TryParseExact(name.Substring("report_".Length), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return null;
            return date;
        }

        /// <summary>
        /// Adds a client file as text if it exists; any read or write failure is logged and the
        /// report goes on.
        /// </summary>
        private static void AddClientFile(ZipArchive archive, string clientPath, string name)
        {
            try
            {
                var path = Path.Combine(clientPath, name);
                if (!File.Exists(path)) return;
                AddText(archive, name, File.ReadAllLines(path));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not add " + name + " to the report", ex);
            }
        }

        /// <summary>
        /// Adds the three newest player error logs by last write time, plus two fixed log names
        /// when present, all under "client_logs/".
        /// </summary>
        private static void AddClientLogs(ZipArchive archive, string clientPath)
        {
            try
            {
                var profile = Path.Combine(clientPath, "profile");
                if (!Directory.Exists(profile)) return;

                var errorLogs = Directory.GetFiles(profile, "ub_player_errors*.log")
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                    .Take(3);
                foreach (var log in errorLogs)
                    AddText(archive, "client_logs/" + Path.GetFileName(log), File.ReadAllLines(log));

                foreach (var name in new[] { "python.log", "clientrunner.log" })
                {
                    var path = Path.Combine(profile, name);
                    if (File.Exists(path))
                        AddText(archive, "client_logs/" + name, File.ReadAllLines(path));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not add the client logs to the report", ex);
            }
        }

        /// <summary>
        /// Writes the lines as a new entry. A failure is logged and only loses this entry, not the
        /// archive.
        /// </summary>
        private static void AddText(ZipArchive archive, string entryName, IEnumerable<string> lines)
        {
            try
            {
                using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                {
                    foreach (var line in lines)
                        writer.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to add " + entryName + " to the report", ex);
            }
        }

        /// <summary>
        /// Collects session, stage, warning and error lines from the previous and current manager
        /// logs under a fixed header. `headerCount` detects the case where nothing matched, and
        /// read failures become lines in the summary.
        /// </summary>
        private static List<string> BuildInstallSummary()
        {
            var lines = new List<string>
            {
                "Session, stage, warning and failure lines extracted from the manager log.",
                "Stage tags: BEGIN, CACHE, DOWNLOAD, VERIFY, EXTRACT, WRITE, OK, FAIL, CANCELED.",
                "Full detail including stack traces is in the .log file in this archive.",
                string.Empty
            };
            var headerCount = lines.Count;
            foreach (var logPath in new[] { Logger.PreviousLogPath, Logger.LogPath })
            {
                if (logPath == null || !File.Exists(logPath)) continue;
                try
                {
                    // `FileShare.ReadWrite` lets the log be read while the logger still has it
                    // open for writing.
                    using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Lines are matched by the bracketed level or tag markers, e.g. "]
                            // STAGE" or "] WARN".
                            if (line.Contains("] STAGE") || line.Contains("] ERROR") || line.Contains("] WARN") || line.Contains("] SESSION"))
                                lines.Add(line);
                        }
                    }
                }
                catch (Exception ex)
                {
                    lines.Add("(could not read " + Path.GetFileName(logPath) + ": " + ex.Message + ")");
                }
            }
            if (lines.Count == headerCount)
                lines.Add("(nothing recorded yet)");
            return lines;
        }

        /// <summary>
        /// Copies a file into the archive byte for byte; `ReadWrite` sharing allows files that are
        /// still open for writing, such as the current log or the temp zip. Unlike `AddText`,
        /// errors go to the caller.
        /// </summary>
        private static void AddFileShared(ZipArchive archive, string path, string entryName)
        {
            var entry = archive.CreateEntry(entryName);
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        /// <summary>
        /// Runs `cmd dir /s` on the folder. /u makes cmd write UTF-16, which is read with
        /// `Encoding.Unicode`. Output is read to the end before waiting, so a full pipe cannot
        /// block the child. A failure writes a short placeholder instead of the listing.
        /// </summary>
        private static void AddListing(ZipArchive archive, string directory, string entryName)
        {
            string listing;
            try
            {
                var startInfo = new ProcessStartInfo("cmd.exe", "/u /c dir /s \"" + directory + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.Unicode
                };
                using (var process = Process.Start(startInfo))
                {
                    listing = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(30000);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Listing failed for " + directory, ex);
                listing = directory + Environment.NewLine + "(listing failed)";
            }
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                writer.Write(listing);
        }

        // ---- Game cache ----

        public RelayCommand ClearGameCacheCommand => new RelayCommand(_ => ClearGameCache());

        /// <summary>
        /// Every running client must be closed first: declining the prompt or a failed close stops
        /// the whole operation before anything is deleted. After that it clears the cache folders
        /// and files in the background, shows the banner for 4 seconds, and releases the running
        /// flag in the outer finally block.
        /// </summary>
        private async void ClearGameCache()
        {
            if (_clearGameCacheRunning) return;
            _clearGameCacheRunning = true;
            try
            {
                foreach (var client in _configuration.Config.Clients)
                {
                    if (!GameClientService.IsClientRunning(client.Path)) continue;
                    if (AppDialog.Show(
                            Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.\n\nClose the game client now?"),
                            Loc("Clients.RemoveTitle", "Attention"),
                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                        return;
                    if (!GameClientService.CloseClient(client.Path))
                        return;
                }

                IsClearingGame = true;
                IsClearing = true;
                ClearPercent = 0d;
                ClearText = Loc("About.Clearing", "Clearing...");
                try
                {
                    await Task.Run(() =>
                    {
                        // In each cache subfolder, top-level files are deleted one by one and each
                        // child folder goes through `DeleteTreeWithProgress`, so the subfolder
                        // itself remains. Progress restarts at 0 for each child folder.
                        foreach (var subdir in Brand.GameCacheSubdirs)
                        {
                            var path = Path.Combine(GameAppDataPath, subdir);
                            if (!Directory.Exists(path)) continue;
                            foreach (var file in Directory.GetFiles(path))
                                TryDeleteFile(file);
                            foreach (var directory in Directory.GetDirectories(path))
                                DeleteTreeWithProgress(directory);
                        }
                        // Single cache files are deleted directly under the game appdata folder.
                        foreach (var file in Brand.GameCacheFiles)
                            TryDeleteFile(Path.Combine(GameAppDataPath, file));
                    });
                    Logger.Info("Game cache cleared");
                }
                catch (Exception ex)
                {
                    Logger.Error("Game cache clear failed", ex);
                }
                finally
                {
                    // `IsClearing` goes false first, so neither indicator shows before
                    // `IsClearingGame` resets.
                    IsClearing = false;
                    IsClearingGame = false;
                }

                GameCacheCleared = true;
                await Task.Delay(4000);
                GameCacheCleared = false;
            }
            finally
            {
                _clearGameCacheRunning = false;
            }
        }

        /// <summary>
        /// A missing file is skipped, and a failed delete is logged so clearing goes on.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Error("Cache delete failed: " + path, ex);
            }
        }

        /// <summary>
        /// Looks up a localized string in the application's resources; with no application, a
        /// missing key or a non-string resource, the English fallback is returned.
        /// </summary>
        private static string Loc(string key, string fallback) =>
            Application.Current?.TryFindResource(key) as string ?? fallback;

        private void OpenReportsFolder()
        {
            try
            {
                Directory.CreateDirectory(ReportsDirectory);
                Process.Start("explorer.exe", ReportsDirectory);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open reports folder", ex);
            }
        }

        private void OpenCacheFolder()
        {
            try
            {
                // Created first so Explorer opens even when the cache has just been cleared.
                Directory.CreateDirectory(CacheRoot);
                Process.Start("explorer.exe", CacheRoot);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open the installer cache folder", ex);
            }
        }

        /// <summary>
        /// One row of the custom mods list: a path relative to the custom folder, the full path
        /// used for removal, and the formatted size.
        /// </summary>
        public class CustomModRow
        {
            public string RelativePath { get; set; }
            public string FullPath { get; set; }
            public string SizeText { get; set; }
        }

        public class HelpTopic
        {
            public string Title { get; set; }
            public string Body { get; set; }
        }
    }
}
