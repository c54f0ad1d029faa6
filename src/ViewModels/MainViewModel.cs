/*
 * Builds the shell view model that owns the clients, mods, settings and debug view models and
 * wires them together with delegates and events, all in the constructor. Clients and Mods are
 * created first, the active client's version, region and path are copied into Mods, and then
 * Settings receives callbacks into Mods and the catalog. CurrentViewModel picks the view the
 * window shows, and the tab flags are raised again whenever it changes. The language and theme
 * setters apply the choice, write it into the configuration and save it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels;

public class MainViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    private readonly CatalogData? _catalog;
    /// <summary>
    /// The tab flags compare this by reference, so only the exact Clients, Mods or Settings
    /// instances mark a tab active.
    /// </summary>
    private object _currentViewModel;
    /// <summary>
    /// The view to return to from Settings; it stays null until Settings is opened from another
    /// view, and Back then falls back to Mods.
    /// </summary>
    private object? _viewModelBeforeSettings;
    private LanguageOption _selectedLanguage;
    private bool _isDarkTheme = true;

    public MainViewModel(ConfigurationService configuration, CatalogData? catalog = null)
    {
        _configuration = configuration;
        _catalog = catalog;
        Clients = new ClientsViewModel(configuration, catalog);

        Debug = new DebugViewModel();

        // A mod landing in the active client's folder refreshes the installed states for that client.
        Mods = new ModsViewModel(configuration, catalog);
        Clients.ModsChanged += path =>
        {
            // Paths compare without regard to letter case, so a folder path that differs from the
            // active client's only in case still triggers the refresh.
            if (string.Equals(path, Mods.ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                Mods.RefreshInstalledState();
        };

        // Uses the display version first, then the raw version, and shows "?" when there is no
        // active client or neither value is set.
        Mods.GameVersion = Clients.ActiveClient?.DisplayVersion ?? Clients.ActiveClient?.Version ?? "?";
        Mods.GameRegion = Clients.ActiveClient?.Region;
        Mods.ActiveClientPath = Clients.ActiveClient?.Path;
        // Called after the three assignments above, so those values are already in place when it
        // runs.
        Mods.EnsureCatalogForActiveClient();

        Settings = new SettingsViewModel(configuration);
        Settings.GetPresetSnapshot = () => Mods.BuildPresetSnapshot();
        // Fetches the catalog, then recomputes outdated mods, and only then reads OutdatedCount,
        // so the count reflects the freshly fetched catalog.
        Settings.CountModUpdates = async () => { await Mods.FetchCatalogAsync(); await Mods.RefreshOutdatedAsync(); return Mods.OutdatedCount; };
        // The language is read from the configuration when the delegate runs, not when it is
        // created, so a later language switch is picked up.
        Settings.ReloadChangelog = () => CatalogService.ReloadUpdates(catalog, configuration.Config.Language);
        // Seeded once here, then kept in step by the AppUpdateVersionChanged handler on the next
        // line.
        Settings.PendingAppVersion = Mods.AppUpdateVersion;
        Mods.AppUpdateVersionChanged += () => Settings.PendingAppVersion = Mods.AppUpdateVersion;
        Settings.SetCatalogInfo(catalog?.ContentVersion, catalog?.GameVersion);
        // Show the news the loaded catalog already carries.
        if (catalog?.Updates.Count is > 0) Settings.SetChangelog(catalog.Updates);

        // After the client list finishes refreshing, swap the footer's version and region to the
        // client that is now active and refresh the catalog + installed states for it.
        Clients.ActiveClientChanged += () =>
        {
            Mods.GameVersion = Clients.ActiveClient?.DisplayVersion ?? Clients.ActiveClient?.Version ?? "?";
            Mods.GameRegion = Clients.ActiveClient?.Region;
            Mods.ActiveClientPath = Clients.ActiveClient?.Path;
            Mods.EnsureCatalogForActiveClient();
            Settings.RefreshCustomMods();
        };
        Settings.Debug = Debug;
        // Switching sections inside Settings leaves CurrentViewModel unchanged, so
        // IsUpdatesTabActive has to be raised from here.
        Settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SettingsViewModel.SelectedSection)) OnPropertyChanged(nameof(IsUpdatesTabActive)); };
        Settings.RunMarkNewsRead = () => Mods.MarkAllNewSeen();
        // The command argument is ignored; the server reload reports its result back to Settings
        // through the callback.
        Settings.RunApplyTestCatalog = _ => Mods.ReloadCatalogFromServer(loaded => Settings.ReportTestCatalog(loaded));
        Settings.AfterSettingsImported = () =>
        {
            // A direct config write bypasses the IsDarkTheme setter, so the theme is applied here.
            var dark = _configuration.Config.Options.Theme != "Light";
            ThemeService.AccentChoice = _configuration.Config.Options.AccentChoice;
            ThemeService.Apply(dark);
            UiScaleService.Apply(_configuration.Config.Options.UiScale);
            ScrollBarAutoHide.Apply(_configuration.Config.Options.AutoHideScrollbars);
            Mods.NotifyShowAllCategoriesChanged();
            Mods.NotifySelectedPanelChanged();
            Mods.NotifyCategoryNamesChanged();
            Mods.NotifySearchModeChanged();
            // The field is written directly rather than through IsDarkTheme, so the theme is not
            // applied or saved a second time.
            _isDarkTheme = dark;
            OnPropertyChanged(nameof(IsDarkTheme));

            // The picker binds these; a direct write into the configuration leaves it on the old value.
            var code = _configuration.Config.Language;
            if (!string.IsNullOrWhiteSpace(code))
            {
                LocalizationService.Apply(code);
                // Keeps the previous selection when the imported code matches none of the
                // Languages.
                _selectedLanguage = Languages.FirstOrDefault(l => l.Code == code) ?? _selectedLanguage;
                OnPropertyChanged(nameof(SelectedLanguage));
            }

            Logger.Info("Imported settings applied: theme=" + _configuration.Config.Options.Theme + " language=" + code);
        };
        Settings.ReinstallAllCommand = new RelayCommand(_ =>
        {
            // Jump to the Mods view first so the progress bar is visible while the reinstall runs.
            CurrentViewModel = Mods;
            Mods.ReinstallCommand.Execute(null);
        });
        Settings.ShowCategoryNamesChanged += () => Mods.NotifyCategoryNamesChanged();
        Settings.ShowSelectedPanelChanged += () => Mods.NotifySelectedPanelChanged();
        Settings.ShowAllCategoriesChanged += () => Mods.NotifyShowAllCategoriesChanged();
        Settings.SearchJumpModeChanged += () => Mods.NotifySearchModeChanged();
        Mods.ToggleSelectedPanelCommand = new RelayCommand(_ => Settings.ShowSelectedPanel = !Settings.ShowSelectedPanel);

        // Counts are refreshed before switching, so the Clients view opens with current figures.
        ShowClientsCommand = new RelayCommand(_ => { Clients.RefreshCounts(); CurrentViewModel = Clients; });
        ShowModsCommand = new RelayCommand(_ => CurrentViewModel = Mods);
        ShowSettingsCommand = new RelayCommand(_ =>
        {
            // The guard stops Settings from remembering itself, which would leave Back stuck on
            // Settings.
            if (CurrentViewModel != Settings) _viewModelBeforeSettings = CurrentViewModel;
            Settings.RefreshCacheSize();
            CurrentViewModel = Settings;
        });
        ShowUpdatesCommand = new RelayCommand(_ =>
        {
            // Navigate to the Updates tab inside Settings, preserving where the user came from.
            if (CurrentViewModel != Settings) _viewModelBeforeSettings = CurrentViewModel;
            Settings.SelectedSection = UpdatesSectionKey;
            Settings.RefreshCacheSize();
            CurrentViewModel = Settings;
            // Raised again after the switch because IsUpdatesTabActive depends on both
            // CurrentViewModel and SelectedSection.
            OnPropertyChanged(nameof(IsUpdatesTabActive));
        });
        BackFromSettingsCommand = new RelayCommand(_ => CurrentViewModel = _viewModelBeforeSettings ?? Mods);
        ToggleThemeCommand = new RelayCommand(_ => IsDarkTheme = !IsDarkTheme);

        // Falls back to the first language when the configured code matches none; an empty
        // Languages list would throw here.
        _selectedLanguage = Languages.FirstOrDefault(l => l.Code == configuration.Config.Language) ?? Languages[0];
        // Any theme value other than "Light", including a missing one, counts as dark.
        _isDarkTheme = configuration.Config.Options.Theme != "Light";

        // With an active client the window opens on Mods; otherwise it lands on Clients.
        CurrentViewModel = Clients.Clients.Any(c => c.IsActive) ? Mods : Clients;
    }

    // The settings section key of the Updates tab.
    private const string UpdatesSectionKey = "Updates";

    /// <summary>The whole-window debug log.</summary>
    public DebugViewModel Debug { get; }

    public ClientsViewModel Clients { get; }
    public ModsViewModel Mods { get; }
    public SettingsViewModel Settings { get; }

    public RelayCommand ShowClientsCommand { get; }
    public RelayCommand ShowModsCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowUpdatesCommand { get; }
    public RelayCommand BackFromSettingsCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }

    public object CurrentViewModel
    {
        get => _currentViewModel;
        set
        {
            if (Set(ref _currentViewModel, value))
            {
                OnPropertyChanged(nameof(IsClientsTabActive));
                OnPropertyChanged(nameof(IsModsTabActive));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(IsUpdatesTabActive));
            }
        }
    }

    public bool IsClientsTabActive => CurrentViewModel == Clients;
    public bool IsModsTabActive => CurrentViewModel == Mods;
    public bool IsSettingsActive => CurrentViewModel == Settings;
    /// <summary>
    /// Example: Settings showing its Updates section gives true; Settings on any other section, or
    /// Mods on screen, gives false.
    /// </summary>
    public bool IsUpdatesTabActive => CurrentViewModel == Settings && Settings.SelectedSection == UpdatesSectionKey;

    public System.Collections.Generic.IReadOnlyList<LanguageOption> Languages => LocalizationService.Languages;

    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Stops on an unchanged or null selection, so nothing is applied, saved or logged in
            // those cases.
            if (!Set(ref _selectedLanguage, value) || value == null) return;
            LocalizationService.Apply(value.Code);
            _configuration.Config.Language = value.Code;
            _configuration.Save();
            Logger.Info("Language switched to " + value.Code);

            // Re-resolve the catalog's text for the new language in the background, so a switch
            // applies without waiting for a restart.
            var catalog = _catalog;
            // Runs only when a catalog was passed to the constructor; the continuation is
            // scheduled on the synchronization context current when the setter ran, so
            // SetChangelog runs there and not on the pool thread.
            if (catalog != null)
                Task.Run(() => CatalogService.ReloadUpdates(catalog, value.Code))
                    .ContinueWith(t =>
                    {
                        // An empty result must not blank a news card that already carried real text.
                        if (t.Result.Count > 0) Settings.SetChangelog(t.Result);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            // Applies the theme, stores "Dark" or "Light" and saves only when the value actually
            // changes; setting the same value again does nothing.
            if (Set(ref _isDarkTheme, value))
            {
                ThemeService.Apply(value);
                _configuration.Config.Options.Theme = value ? "Dark" : "Light";
                _configuration.Save();
                Logger.Info("Theme switched to " + _configuration.Config.Options.Theme);
            }
        }
    }
}
