/*
 * Holds the bindable state for one game client row: its names, version, region, mod totals, extra
 * count and delete progress. Each notifying setter goes through Set, and when Set reports a real
 * change, the setter also raises change events for the read-only properties built from that value.
 * Without those events, bindings on ModsInfo, HasMods, ShowInstalledPanel, ForeignInfo and
 * ShowRowButtons would never refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels
{
    public class GameClientItem : ObservableObject
    {
        private bool _isActive;
        private bool _isExpanded;
        private int _modsCount;
        private long _modsBytes;
        private string _displayName;
        private string _version;
        private string _region;
        private string _displayVersion;
        private int _foreignCount;
        private bool _isDeleting;
        private double _deletePercent;
        private string _deleteText = string.Empty;
        private string _deleteCount = string.Empty;
        private string _installedText = string.Empty;

        public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }
        public string Path { get; set; }
        // raw game version
        public string Version { get => _version; set => Set(ref _version, value); }
        // version as shown in the labels
        public string DisplayVersion { get => _displayVersion; set => Set(ref _displayVersion, value); }
        public string Region { get => _region; set => Set(ref _region, value); }
        public string Source { get; set; }
        public int ModsCount
        {
            get => _modsCount;
            set
            {
                // Set returns true only when the value actually changed, so the three derived
                // properties are re-announced just then; a new property computed from ModsCount
                // must be added here or its bindings go stale.
                if (Set(ref _modsCount, value))
                {
                    OnPropertyChanged(nameof(ModsInfo));
                    OnPropertyChanged(nameof(HasMods));
                    OnPropertyChanged(nameof(ShowInstalledPanel));
                }
            }
        }
        // the "Installed" panel shows on the active client only, and only when it has mods
        public bool ShowInstalledPanel => IsActive && HasMods;
        public long ModsBytes
        {
            get => _modsBytes;
            set
            {
                if (Set(ref _modsBytes, value))
                {
                    OnPropertyChanged(nameof(ModsInfo));
                }
            }
        }
        /// <summary>
        /// Combines both backing values, for example a count of 3 gives "3 (" plus the formatted
        /// size plus ")", which is why the ModsBytes setter also raises ModsInfo.
        /// </summary>
        public string ModsInfo => ModsCount + " (" + Downloader.FormatSize(ModsBytes) + ")";
        public bool HasMods => ModsCount > 0;
        public int ForeignCount
        {
            get => _foreignCount;
            set
            {
                if (Set(ref _foreignCount, value))
                {
                    OnPropertyChanged(nameof(ForeignInfo));
                }
            }
        }
        /// <summary>
        /// No special case for zero, so a ForeignCount of 0 still reads "+0".
        /// </summary>
        public string ForeignInfo => "+" + ForeignCount;
        public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

        public bool IsDeleting
        {
            get => _isDeleting;
            // ShowRowButtons reads the field directly and has no setter of its own, so this
            // explicit notification is the only thing that updates it.
            set { if (Set(ref _isDeleting, value)) OnPropertyChanged(nameof(ShowRowButtons)); }
        }
        // hides the row buttons while a delete is running
        public bool ShowRowButtons => !_isDeleting;
        public double DeletePercent { get => _deletePercent; set => Set(ref _deletePercent, value); }
        public string DeleteText { get => _deleteText; set => Set(ref _deleteText, value); }
        public string DeleteCount { get => _deleteCount; set => Set(ref _deleteCount, value); }
        public string InstalledText { get => _installedText; set => Set(ref _installedText, value); }
        /// <summary>
        /// Source is a plain auto-property with no change event, so IconSource is only read
        /// correctly if Source is set before binding; null or any unlisted source falls to the
        /// default image.
        /// </summary>
        public string IconSource => Source switch
        {
            "Steam" => "pack://application:,,,/Resources/Images/source_steam.png",
            "WGC360" => "pack://application:,,,/Resources/Images/source_360.png",
            _ => "pack://application:,,,/Resources/Images/source_wgc.png"
        };

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (Set(ref _isActive, value))
                {
                    // ShowInstalledPanel depends on both IsActive and ModsCount, so both setters
                    // must raise it.
                    OnPropertyChanged(nameof(ShowInstalledPanel));
                }
            }
        }
    }
}
