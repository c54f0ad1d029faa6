using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>A block of mods inside a category, with its header and, in the flat list, the category banner.</summary>
    public class ModGroup : ObservableObject
    {
        static int _created;
        readonly string _autoId;
        string _name;
        bool _isExpanded = true;
        bool _categoryHidden;
        bool _searchActive;
        bool _anyMatch;
        bool _showCategoryBanner;
        bool _suppressOwnHeader;
        bool _categoryCollapsed;
        bool _categoryExpanded = true;
        string _categoryBannerName;
        string _categoryBannerGlyph;
        string _categoryBannerPathData;
        bool _categoryBannerPathStroked;

        public ModGroup()
        {
            _autoId = "group#" + ++_created;
        }

        public string Name
        {
            get => _name;
            set { if (Set(ref _name, value)) RaiseHeaderChanged(); }
        }

        public string PersistId { get; set; }

        /// <summary>The catalog id, or an id of its own for a group the catalog does not name.</summary>
        public string GroupId => PersistId ?? _autoId;

        public bool IsExclusive { get; set; }
        public bool IsUnavailable { get; set; }
        public ObservableCollection<ModItem> Mods { get; } = new ObservableCollection<ModItem>();
        public CategoryItem OwnerCategory { get; set; }

        public event Action<ModGroup> ExpansionChanged;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (!Set(ref _isExpanded, value)) return;
                OnPropertyChanged(nameof(GroupContentVisible));
                ExpansionChanged?.Invoke(this);
            }
        }

        /// <summary>Sets the remembered state without reporting it as a change.</summary>
        public void InitializeExpansion(bool expanded)
        {
            _isExpanded = expanded;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(GroupContentVisible));
        }

        public bool ShowHeader => !string.IsNullOrWhiteSpace(Name) && !SuppressOwnHeader;
        public bool HeaderVisible => ShowHeader && !CategoryCollapsed;

        /// <summary>A search or the outdated filter shows every category's matches, so the category pick is ignored then.</summary>
        public bool BlockVisible => Mods.Count > 0 && (_searchActive ? _anyMatch : !_categoryHidden);

        public bool GroupContentVisible => !CategoryCollapsed && (IsExpanded || !ShowHeader || _searchActive);

        public void SetCategoryHidden(bool hidden)
        {
            _categoryHidden = hidden;
            OnPropertyChanged(nameof(BlockVisible));
        }

        public void ApplySearchState(bool active, bool anyMatch)
        {
            _searchActive = active;
            _anyMatch = anyMatch;
            OnPropertyChanged(nameof(BlockVisible));
            OnPropertyChanged(nameof(GroupContentVisible));
        }

        public bool InFlatMode { get; set; }
        public List<ModGroup> CategoryGroups { get; set; }
        public bool ShowCategoryBanner { get => _showCategoryBanner; set => Set(ref _showCategoryBanner, value); }
        public string CategoryBannerName { get => _categoryBannerName; set => Set(ref _categoryBannerName, value); }
        public string CategoryBannerGlyph { get => _categoryBannerGlyph; set => Set(ref _categoryBannerGlyph, value); }
        public string CategoryBannerPathData { get => _categoryBannerPathData; set => Set(ref _categoryBannerPathData, value); }
        public bool CategoryBannerPathStroked { get => _categoryBannerPathStroked; set => Set(ref _categoryBannerPathStroked, value); }

        public bool SuppressOwnHeader
        {
            get => _suppressOwnHeader;
            set { if (Set(ref _suppressOwnHeader, value)) RaiseHeaderChanged(); }
        }

        public bool CategoryCollapsed
        {
            get => _categoryCollapsed;
            set
            {
                if (!Set(ref _categoryCollapsed, value)) return;
                OnPropertyChanged(nameof(GroupContentVisible));
                OnPropertyChanged(nameof(HeaderVisible));
            }
        }

        /// <summary>On the banner's group: opens or folds every group of the category.</summary>
        public bool CategoryExpanded
        {
            get => _categoryExpanded;
            set
            {
                Set(ref _categoryExpanded, value);
                foreach (ModGroup group in CategoryGroups ?? new List<ModGroup> { this })
                    group.CategoryCollapsed = !value;
            }
        }

        void RaiseHeaderChanged()
        {
            OnPropertyChanged(nameof(ShowHeader));
            OnPropertyChanged(nameof(HeaderVisible));
            OnPropertyChanged(nameof(GroupContentVisible));
        }

        public bool HasNew => Mods.SelectMany(ModsViewModel.Flatten).Any(row => row.IsNew);
        public void NotifyNewBadge() => OnPropertyChanged(nameof(HasNew));

        /// <summary>Keeps the group's own state in step when rows are added or lifted out.</summary>
        public void AttachChildListeners()
        {
            Mods.CollectionChanged += (sender, e) =>
            {
                OnPropertyChanged(nameof(BlockVisible));
                OnPropertyChanged(nameof(HasNew));
            };
        }

        /// <summary>Header click: clears the group when it is picked (any row of an exclusive group,
        /// every row otherwise), else picks its first row (exclusive) or every row.</summary>
        public void ToggleAll()
        {
            List<ModItem> rows = Mods.Where(mod => !mod.IsUnavailable && !mod.IsSharedOption).ToList();
            if (rows.Count == 0) return;
            if (IsExclusive ? rows.Any(mod => mod.IsBranchChecked) : rows.All(mod => mod.IsBranchChecked))
                ModItem.ClearSelectionBranches(rows);
            else if (IsExclusive)
                rows[0].SelectDefaultDescendant();
            else
                foreach (ModItem mod in rows) mod.SelectDefaultDescendant();
        }
    }
}
