/*
 * Holds one row of the mod tree: its catalog texts, the flags read from the catalog, its tick
 * state and the preview images shown for it. A tick change raises IsChecked, WillInstall and
 * IsBranchChecked up the Parent chain so bound views re-read them, while the rules spanning rows
 * (radio siblings, shared options) are applied by the view model. SelectDefaultDescendant and
 * ClearSelection walk Children downward to pick or clear a whole branch. Previews are a list of
 * paths with a cursor: ordinary images come from PreviewImageCache, while a DDS file is decoded
 * here and kept until the current path changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Native;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// One row of the mod tree. Ticking a row only raises its change: parents, radio siblings
    /// and subtrees are kept in step by the view model's handlers.
    /// </summary>
    public class ModItem : ObservableObject
    {
        string _name;
        string _description;
        string _author;
        string _unavailableReason;
        int _sizeKb;
        bool _isChecked;
        bool _isInstalled;
        bool _isExpanded = true;
        bool _searchVisible = true;
        bool _searchOpen;
        bool _isKeyboardCursor;
        bool _previewDeferred;
        /// <summary>
        /// Never null: SetPreviews swaps in an empty list when given null.
        /// </summary>
        List<string> _previews = new List<string>();
        /// <summary>
        /// Cursor into _previews, set to 0 by every SetPreviews and moved only by CyclePreview, so
        /// it stays within 0 to Count-1 whenever the list has entries.
        /// </summary>
        int _previewIndex;
        /// <summary>
        /// Path of the DDS image held in _ddsImage; null until the first decode, and compared with
        /// the current path to decide whether a new decode is needed.
        /// </summary>
        string _ddsPath;
        object _ddsImage; // the decoded DDS preview of _ddsPath

        public string Id { get; set; }
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Description { get => _description; set => Set(ref _description, value); }

        public string Author
        {
            get => _author;
            set { if (Set(ref _author, value)) OnPropertyChanged(nameof(HasAuthor)); }
        }

        public bool HasAuthor => !string.IsNullOrWhiteSpace(Author);
        public string AuthorUrl { get; set; }
        public bool HasAuthorUrl => !string.IsNullOrWhiteSpace(AuthorUrl);
        public int SizeKb { get => _sizeKb; set => Set(ref _sizeKb, value); }

        public bool IsNew { get; set; }
        public string NewKey { get; set; }
        public void NotifyNewBadge() => OnPropertyChanged(nameof(IsNew));

        public bool IsUnavailable { get; set; }
        public string UnavailableReason { get => _unavailableReason; set => Set(ref _unavailableReason, value); }

        public bool IsRadio { get; set; }
        public bool RequireRadio { get; set; }
        public bool IsSelectionContainer { get; set; }
        public bool AffectsPackages { get; set; }
        public bool HasPayload { get; set; }
        public bool HasUnconditionalPayload { get; set; }
        public bool HasStandalonePayload { get; set; }
        public bool HasActions { get; set; }
        public CatalogMod CatalogModel { get; set; }

        public ModItem Parent { get; set; }
        public int Depth { get; set; }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string CategoryNameKey { get; set; }
        public ObservableCollection<ModItem> Children { get; } = new ObservableCollection<ModItem>();
        public bool HasChildren => Children.Count > 0;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Set returns false for an unchanged value, so assigning the same tick raises
                // nothing.
                if (!Set(ref _isChecked, value)) return;
                OnPropertyChanged(nameof(WillInstall));
                // Every ancestor's IsBranchChecked depends on this row, so the notification is
                // raised on this row and on each row up the Parent chain.
                for (ModItem row = this; row != null; row = row.Parent) row.OnPropertyChanged(nameof(IsBranchChecked));
            }
        }

        /// <summary>The row or something below it is ticked.</summary>
        public bool IsBranchChecked => IsChecked || Children.Any(child => child.IsBranchChecked);

        /// <summary>A heading over options: it installs nothing itself and is never ticked.</summary>
        public bool IsSubCategory => HasChildren && !HasPayload && !HasActions && !AffectsPackages && !IsSelectionContainer;

        /// <summary>
        /// Looks at direct children only: a radio option two levels down does not count.
        /// </summary>
        public bool OffersVariants => Children.Any(child => child.IsRadio);

        /// <summary>Ticked, available, and every ancestor that can be ticked is ticked too.</summary>
        public bool WillInstall
        {
            get
            {
                // A shared option counts only while at least one of its users is ticked and
                // available; for example a ticked shared option whose users are all unticked
                // returns false.
                if (!IsChecked || IsUnavailable || IsSubCategory || (IsSharedOption && !IsSharedOptionLive)) return false;
                // Headings are skipped because they are never ticked; any other unticked ancestor
                // blocks the install, so a ticked row under an unticked parent returns false.
                for (ModItem parent = Parent; parent != null; parent = parent.Parent)
                    if (!parent.IsSubCategory && !parent.IsChecked) return false;
                return true;
            }
        }

        public bool IsInstalled { get => _isInstalled; set => Set(ref _isInstalled, value); }

        /// <summary>Ticks the row (a heading is left unticked) and, where a choice below is needed and
        /// none is made, the first available radio option (under a heading, else the first available row).
        /// True when the branch ends up ticked.</summary>
        public bool SelectDefaultDescendant()
        {
            // An unavailable row ticks nothing and reports false, whatever is ticked below it.
            if (IsUnavailable) return false;
            // A heading is left unticked; only its choice below is filled in.
            if (!IsSubCategory) IsChecked = true;
            // A choice is needed when a heading has nothing ticked below it, or when a row with
            // RequireRadio has no radio child whose branch is ticked.
            bool needsChoice = IsSubCategory
                ? !Children.Any(child => child.IsBranchChecked)
                : RequireRadio && !Children.Any(child => child.IsRadio && child.IsBranchChecked);
            if (needsChoice)
            {
                // The first available radio child wins; only a heading falls back to its first
                // available child of any kind, so a non-heading row without radio children picks
                // nothing. Recursing into that child fills a chain of headings and required radios
                // down to a leaf.
                ModItem next = Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable)
                               ?? (IsSubCategory ? Children.FirstOrDefault(child => !child.IsUnavailable) : null);
                next?.SelectDefaultDescendant();
            }
            // Reports the outcome rather than success of the steps: a heading whose children are
            // all unavailable ends with nothing ticked and returns false.
            return IsBranchChecked;
        }

        public void ClearSelection()
        {
            // Clears depth-first over the whole subtree; each IsChecked change raises its own
            // notifications up the Parent chain.
            IsChecked = false;
            foreach (ModItem child in Children) child.ClearSelection();
        }

        public static void ClearSelectionBranches(IEnumerable<ModItem> mods)
        {
            // Takes a copy of the sequence first, and only branches with something ticked are
            // walked.
            foreach (ModItem mod in mods.ToList())
                if (mod.IsBranchChecked) mod.ClearSelection();
        }

        public List<ModItem> SharedOptionUsers { get; set; }
        /// <summary>
        /// Shared only with a non-empty users list; null or empty means an ordinary row.
        /// </summary>
        public bool IsSharedOption => SharedOptionUsers?.Count > 0;
        /// <summary>
        /// Live when at least one user is ticked and available.
        /// </summary>
        public bool IsSharedOptionLive => IsSharedOption && SharedOptionUsers.Any(user => user.IsChecked && !user.IsUnavailable);
        public bool OpensSharedOptions { get; set; }
        public bool IsLiftedSharedOption { get; set; }

        public void NotifySharedOptionState()
        {
            // Both properties depend on other rows' ticks and have no notification of their own,
            // so the view model calls this after enforcing shared options.
            OnPropertyChanged(nameof(IsSharedOptionLive));
            OnPropertyChanged(nameof(WillInstall));
        }

        public List<string> ConflictsWith { get; } = new List<string>();
        public bool HasConflict => ConflictsWith.Count > 0;
        public void NotifyConflictChanged() => OnPropertyChanged(nameof(HasConflict));

        public event Action<ModItem> ExpansionChanged;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Only a real change through this setter raises ExpansionChanged.
                if (!Set(ref _isExpanded, value)) return;
                OnPropertyChanged(nameof(ChildrenVisible));
                ExpansionChanged?.Invoke(this);
            }
        }

        /// <summary>Sets the remembered state without reporting it as a change.</summary>
        public void InitializeExpansion(bool expanded)
        {
            // Writes the field directly so ExpansionChanged is not raised, while bindings still
            // refresh through the two notifications.
            _isExpanded = expanded;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ChildrenVisible));
        }

        /// <summary>
        /// A row opened by a search shows its children even when collapsed; a row without children
        /// never does.
        /// </summary>
        public bool ChildrenVisible => HasChildren && (IsExpanded || SearchOpen);
        public bool SearchVisible { get => _searchVisible; set => Set(ref _searchVisible, value); }

        public bool SearchOpen
        {
            get => _searchOpen;
            set { if (Set(ref _searchOpen, value)) OnPropertyChanged(nameof(ChildrenVisible)); }
        }

        public bool InFlatMode { get; set; }
        public bool IsKeyboardCursor { get => _isKeyboardCursor; set => Set(ref _isKeyboardCursor, value); }

        /// <summary>Every text of the row is read again in the new language.</summary>
        public void NotifyLanguageChanged() => OnPropertyChanged(string.Empty);

        public bool NoPreview { get; set; }
        public string MoviePath { get; set; }
        public string AudioPath { get; set; }
        public bool HasAudio => !string.IsNullOrEmpty(AudioPath);
        public bool HasPreviewMedia => HasAudio || !string.IsNullOrEmpty(MoviePath);

        /// <summary>
        /// Only absolute http or https addresses whose host ends with one of the two video host
        /// names pass; a local file path parses with the file scheme and returns false.
        /// </summary>
        public bool IsYouTubeMovie =>
            Uri.TryCreate(MoviePath, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && (uri.Host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("youtu.be", StringComparison.OrdinalIgnoreCase));

        public void SetPreviews(IEnumerable<string> paths)
        {
            // A null sequence gives an empty list, null or empty entries are dropped, and the
            // cursor restarts at the first preview.
            _previews = paths?.Where(path => !string.IsNullOrEmpty(path)).ToList() ?? new List<string>();
            _previewIndex = 0;
            NotifyPreviewChanged();
        }

        /// <summary>
        /// Setting replaces the whole list with one path (a null or empty value leaves no preview);
        /// reading returns the preview under the cursor.
        /// </summary>
        public string PreviewPath { get => CurrentPreviewPath; set => SetPreviews(new[] { value }); }
        public string CurrentPreviewPath => _previews.Count == 0 ? null : _previews[_previewIndex];
        public bool HasMultiplePreviews => _previews.Count > 1;

        public void CyclePreview()
        {
            // With zero or one preview nothing moves and nothing is raised.
            if (_previews.Count < 2) return;
            // Wraps around: with three previews, index 2 moves back to 0.
            _previewIndex = (_previewIndex + 1) % _previews.Count;
            NotifyPreviewChanged();
        }

        public void NotifyPreviewChanged()
        {
            OnPropertyChanged(nameof(CurrentPreviewPath));
            OnPropertyChanged(nameof(HasMultiplePreviews));
            OnPropertyChanged(nameof(PreviewNeedsDecode));
            OnPropertyChanged(nameof(PreviewSource));
        }

        /// <summary>
        /// Case-insensitive, so ".DDS" also counts; callers pass a non-null path.
        /// </summary>
        static bool IsDds(string path) => path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);

        /// <summary>True while the current preview still has to be read from disk.</summary>
        public bool PreviewNeedsDecode
        {
            get
            {
                string path = CurrentPreviewPath;
                // A DDS path needs decoding until it is the one already held in _ddsPath; any
                // other path asks the shared image cache whether it is loaded.
                return path != null && (IsDds(path) ? path != _ddsPath : !PreviewImageCache.IsLoaded(path));
            }
        }

        /// <summary>While true the image is not decoded: the pointer is still passing over rows.</summary>
        public bool PreviewDeferred
        {
            get => _previewDeferred;
            // Raising PreviewSource when deferral ends makes the binding read it again and decode
            // then.
            set { if (Set(ref _previewDeferred, value)) OnPropertyChanged(nameof(PreviewSource)); }
        }

        public ImageSource PreviewSource
        {
            get
            {
                string path = CurrentPreviewPath;
                // Deferred or without previews: null, with no disk access.
                if (PreviewDeferred || path == null) return null;
                if (!IsDds(path)) return PreviewImageCache.Get(path);
                // Decodes only when the current path differs from the one held, so cycling back to
                // the same DDS path re-reads it from disk.
                if (path != _ddsPath)
                {
                    if (!File.Exists(path)) return null; // not there yet: read when the file arrives
                    // A failed decode stores null yet records the path, so it is not tried again
                    // until the path changes.
                    _ddsImage = LoadDds(path);
                    _ddsPath = path;
                }
                // Casting a null _ddsImage yields null, so a failed decode shows no image.
                return (ImageSource)_ddsImage;
            }
        }

        static ImageSource LoadDds(string path)
        {
            try
            {
                // The buffer is read as Bgra32, 4 bytes per pixel, hence a stride of width * 4: a
                // 256-pixel-wide image gives 1024-byte rows.
                byte[] pixels = DdsTexture.Decode(File.ReadAllBytes(path), out int width, out int height);
                BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
                // A frozen bitmap cannot change and can be used from threads other than the one
                // that created it.
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                // Any read or decode failure is logged and leaves the row without an image.
                Logger.Error("Failed to read the DDS preview " + path, ex);
                return null;
            }
        }
    }
}
