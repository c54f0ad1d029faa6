using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// The user's options, written inside AppConfig as the Options element; each property is a child element
    /// of the same name, and the initialisers are the defaults for elements an older file lacks.
    /// </summary>
    public class OptionsConfig
    {
        public string Theme { get; set; } = "Dark";
        public string AccentChoice { get; set; } = ThemeService.DefaultAccent;

        /// <summary>Legacy: migrated to AccentChoice "System" on load.</summary>
        public bool UseSystemAccent { get; set; }

        public double UiScale { get; set; } = UiScaleService.Minimum;
        public bool AutoHideScrollbars { get; set; }
        public bool ShareStatistics { get; set; }
        public string StatsClientId { get; set; }
        public bool SearchJumpMode { get; set; }
        public bool ShowAllCategories { get; set; }
        public bool ShowSelectedPanel { get; set; } = true;
        public bool ShowCategoryNames { get; set; } = true;
        public bool AutoUpdateMods { get; set; }
        public bool AutoUpdateApp { get; set; } = true;
        public int AutoUpdateIntervalMinutes { get; set; } = 60;
        public bool MinimizeToTray { get; set; }
        public bool CleanInstall { get; set; }
        public bool CleanInstallConfigs { get; set; }
        public bool DeveloperMode { get; set; }
        public string TestCatalog { get; set; } = string.Empty;
        public string LastCustomModsDir { get; set; }
        public string LastMessageId { get; set; }
        public bool LegacyMigrationOffered { get; set; }
        public string FailedUpdateVersion { get; set; } = string.Empty;
        public string LastCacheWarning { get; set; }
        public string LastUpdateCheck { get; set; }
        public string LastPreset { get; set; }
        public bool NewBaselineDone { get; set; }
        public bool ClientSelected { get; set; }

        /// <summary>Width of the mod list in pixels; 0 leaves the layout's own width.</summary>
        public double ModListStars { get; set; }

        /// <summary>Width of the selected-mods panel in pixels; 0 sizes it automatically.</summary>
        public double SelectedPanelWidth { get; set; }

        public double PreviewStars { get; set; }

        // Main window placement; NaN centres the window.
        public double Width { get; set; } = 1280;
        public double Height { get; set; } = 800;
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public bool IsMaximized { get; set; }
    }
}
