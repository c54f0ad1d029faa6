/*
 * Builds the mod tree from a catalog, wires its check and expansion handlers, and decides which
 * groups and rows show in the show-all, search, outdated and single-category modes.
 * BuildFromCatalog turns catalog mods into ModItems through BuildModItem, and RegisterGroup with
 * HookModTree sets parents, depths and group data and attaches handlers. A check change goes
 * through OnModCheckedPropagate, which lights ancestors, clears radio siblings and fills required
 * radios while _propagatingChecks keeps the nested IsChecked changes from re-entering.
 * RebuildVisibleGroups first re-marks rows through ApplySearchVisibility and MarkRows, then sets
 * VisibleGroups through ApplyVisibleGroups. Expansion state is kept in the configuration's
 * CollapsedMods and CollapsedGroups lists, and NEW badges are kept in SeenPackages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Starts the client from ActiveClientPath, with arguments passed through and null taken as
        /// empty. It stops early when no client is set, when Play was pressed less than five
        /// seconds ago, or when the client is already running. Any exception is logged, not thrown.
        /// </summary>
        private void LaunchGame(string? arguments = null)
        {
            try
            {
                if (string.IsNullOrEmpty(ActiveClientPath))
                {
                    Logger.Info("Play pressed with no active client");
                    return;
                }
                var now = DateTime.UtcNow;
                // Debounce: presses at 0 s and 3 s launch once. _lastPlayClick is stamped before
                // the already-running check, so a press turned away there also restarts the
                // five-second window.
                if ((now - _lastPlayClick).TotalSeconds < 5)
                {
                    Logger.Info("Play ignored (pressed again within 5s)");
                    return;
                }
                _lastPlayClick = now;
                if (GameClientService.IsClientRunning(ActiveClientPath))
                {
                    SetNotice(Loc("Mods.GameAlreadyRunning", "The game is already running."), 5);
                    Logger.Info("Play pressed while the game is already running");
                    return;
                }
                // Path.Combine gives a path here, not null; exe is nullable because the
                // FindGameExe fallback can return null.
                string? exe = Path.Combine(ActiveClientPath, "WorldOfWarships.exe");
                if (!File.Exists(exe))
                {
                    exe = GameClientService.FindGameExe(ActiveClientPath);
                    if (exe == null)
                    {
                        Logger.Error("Play: no game executable under " + ActiveClientPath +
                            " (looked for WorldOfWarships.exe in the root and WorldOfWarships64.exe under bin)", null);
                        return;
                    }
                    Logger.Info("Play: root launcher missing, starting the client directly");
                }
                // Called before Process.Start, so that call comes first in every launch.
                GameClientService.EnsureGameCenterRunning(ActiveClientPath);
                // Shell execute with the working directory set to the client root, not to the
                // folder of a fallback exe under bin.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = arguments ?? string.Empty,
                    WorkingDirectory = ActiveClientPath,
                    UseShellExecute = true
                });
                Logger.Info("Game launched: " + exe + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to launch the game", ex);
            }
        }

        /// <summary>True while the outdated-mods filter is in force — the tree then
        /// shows just the mods behind the active client.</summary>
        public bool OutdatedFilterActive
        {
            get => _outdatedFilterActive;
            set
            {
                // Setting the same value does nothing, so no notice, re-mark or outdated event is
                // raised.
                if (_outdatedFilterActive == value) return;
                _outdatedFilterActive = value;
                OnPropertyChanged(nameof(OutdatedFilterActive));
                // Rows are re-marked before RaiseOutdatedChanged, so its listeners see the
                // narrowed marks.
                ApplySearchVisibility();
                RaiseOutdatedChanged();
            }
        }

        /// <summary>Marks a mod branch for the search: matching rows, their ancestors
        /// and everything below a match stay visible. <paramref name="ancestorHit"/>
        /// says a matching ancestor already keeps this branch visible. Returns true
        /// when this mod branch has a match.</summary>
        private static bool MarkRows(ModItem mod, Func<ModItem, bool> matches, bool ancestorHit)
        {
            // Example: parent P (no match) with children A (match) and B (no match) and B's child
            // C. A returns true, so P is open and visible. B and C get ancestorHit false, so both
            // are hidden. Had P matched, B and C would stay visible through ancestorHit but would
            // not be opened.
            bool match = matches(mod);
            bool childHit = false;
            foreach (var child in mod.Children)
            {
                if (MarkRows(child, matches, ancestorHit || match)) childHit = true;
            }
            // A row is opened only when something below it matches, not when it matches itself.
            mod.SearchOpen = childHit;
            mod.SearchVisible = match || childHit || ancestorHit;
            // ancestorHit is left out of the result, so a parent's childHit counts only real
            // matches below it.
            return match || childHit;
        }

        /// <summary>
        /// Resets a whole subtree to visible and not opened when no filter is in force.
        /// </summary>
        private static void ClearSearchMarks(ModItem mod)
        {
            mod.SearchOpen = false;
            mod.SearchVisible = true;
            foreach (var child in mod.Children) ClearSearchMarks(child);
        }

        private void OnLanguageChanged()
        {
            // Catalog text is re-applied first, so the categories, panel and mods below are
            // notified after the new names are in place.
            if (_catalog != null) ApplyCatalogLanguage();
            foreach (var category in Categories) category.NotifyLanguageChanged();
            RebuildSelectedPanel();
            // Raise the message lines once more so they pick up the fresh localization.
            OnPropertyChanged(nameof(ConflictBlockText));
            OnPropertyChanged(nameof(HasConflictBlock));
            OnPropertyChanged(nameof(GameRunningText));
            OnPropertyChanged(nameof(ManifestBlockText));
            OnPropertyChanged(nameof(HasAnyMessage));
            foreach (var mod in AllMods()) mod.NotifyLanguageChanged();
        }

        /// <summary>Swap the visible set to exactly <paramref name="target"/> with few
        /// collection-change notifications. When few of the current groups stay, the
        /// list is cleared and refilled; otherwise the dropped groups are removed and
        /// the missing ones inserted in order, leaving the common groups in place.</summary>
        private void ApplyVisibleGroups(List<ModGroup> target)
        {
            // An identical sequence needs no change, so the collection raises no event.
            if (VisibleGroups.Count == target.Count && VisibleGroups.SequenceEqual(target)) return;

            var wanted = new HashSet<ModGroup>(target);
            int keep = VisibleGroups.Count(wanted.Contains);
            // Clear-and-refill is used when the kept groups are at most half of those to drop.
            // With 10 shown and 3 kept, 6 <= 7 and the list is rebuilt; with 4 kept, 8 <= 6 fails
            // and the list is edited in place. An empty list gives 0 <= 0 and is filled.
            if (keep * 2 <= VisibleGroups.Count - keep)
            {
                VisibleGroups.Clear();
                foreach (var group in target) VisibleGroups.Add(group);
                return;
            }
            // Removes leave the earlier groups where they are, inserts count up by
            // ascending final index.
            for (int i = VisibleGroups.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(VisibleGroups[i])) VisibleGroups.RemoveAt(i);
            }
            // The loop walks target in order and inserts each group that is not already at that
            // index.
            for (int i = 0; i < target.Count; i++)
            {
                if (i >= VisibleGroups.Count || !ReferenceEquals(VisibleGroups[i], target[i]))
                    VisibleGroups.Insert(i, target[i]);
            }
            // Trims any entries left beyond target's length after the inserts.
            while (VisibleGroups.Count > target.Count)
                VisibleGroups.RemoveAt(VisibleGroups.Count - 1);
        }

        /// <summary>Re-flag the own-match marks over every group when the search text or the
        /// fill mode changes — cheap (a flag walk, no template work). Outdated mode narrows
        /// marking to the mods behind the active client.</summary>
        private void ApplySearchVisibility()
        {
            // In jump mode the text marks nothing. Non-empty search text takes precedence over the
            // outdated filter, which is only used when the needle is empty.
            string needle = SearchJumpMode ? string.Empty : (SearchText ?? string.Empty).Trim();
            Func<ModItem, bool>? matches = null;
            if (needle.Length > 0)
                matches = mod => mod.Name != null && mod.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            else if (OutdatedFilterActive && HasOutdated)
            {
                // Only the mods behind the active client, parents/subcategory menu
                // lines kept for context (same branch marking as the search submode).
                var behind = new HashSet<string>(
                    _outdated.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
                // Ids are compared without regard to case, and a null Id never counts as behind.
                matches = mod => mod.Id != null && behind.Contains(mod.Id);
            }
            // Walks every category, unavailable ones included, so their marks are reset too.
            foreach (var group in Categories.SelectMany(c => c.Groups))
            {
                if (matches == null)
                {
                    // With no filter, every group leaves search state and every row becomes
                    // visible and not opened.
                    group.ApplySearchState(false, false);
                    foreach (var mod in group.Mods) ClearSearchMarks(mod);
                }
                else
                {
                    bool anyMatch = false;
                    foreach (var mod in group.Mods)
                    {
                        if (MarkRows(mod, matches, false)) anyMatch = true;
                    }
                    // A group is told whether any of its rows has a match, so it can react to
                    // having none.
                    group.ApplySearchState(true, anyMatch);
                }
            }
        }

        /// <summary>Rebuild the visible group universe and assign each group to its panel,
        /// shaping by the three modes: search results (typing — every category,
        /// matches with context), show-all (flat, category banners above the
        /// category's groups), or a single category. Each branch is O(visible); the
        /// tree is not rebuilt — menu lines and headers change panels by binding alone.</summary>
        private void RebuildVisibleGroups()
        {
            // Timed only for LogRebuild, which logs just the slow rebuilds.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var universe = new List<ModGroup>();
            // Only available categories feed the universe, and each group gets its OwnerCategory
            // here for the category branch.
            foreach (var category in Categories.Where(c => !c.IsUnavailable))
            {
                foreach (var group in category.Groups)
                {
                    group.OwnerCategory = category;
                    universe.Add(group);
                }
            }

            // Marks are refreshed before any branch, so each branch reads current row flags.
            ApplySearchVisibility();

            // Defaults; the flat-mode branch below sets them again.
            foreach (var group in Categories.SelectMany(c => c.Groups))
            {
                group.ShowCategoryBanner = false;
                group.SuppressOwnHeader = false;
                group.CategoryCollapsed = false;
                group.CategoryGroups = null;
                group.InFlatMode = false;
                foreach (var mod in group.Mods.SelectMany(Flatten)) mod.InFlatMode = false;
            }

            // Show-all takes precedence over search filtering and the single category.
            if (ShowAllCategories)
            {
                _searchListActive = false;

                // Flat view: a banner above the first group of each category.
                foreach (var category in Categories.Where(c => !c.IsUnavailable))
                {
                    // The snapshot is handed to the banner group as CategoryGroups, so it covers
                    // that category's groups as they stand now.
                    var catGroups = category.Groups.ToList();
                    bool first = true;
                    foreach (var group in catGroups)
                    {
                        group.SetCategoryHidden(false);
                        group.InFlatMode = true;
                        foreach (var mod in group.Mods.SelectMany(Flatten)) mod.InFlatMode = true;
                        // Every group of the category gets the flat flags, and only the first also
                        // gets the banner data.
                        if (!first) continue;
                        group.CategoryBannerName = category.DisplayName;
                        group.CategoryBannerGlyph = category.IconGlyph;
                        group.CategoryBannerPathData = category.IconPathData;
                        group.CategoryBannerPathStroked = category.IconPathStroked;
                        group.ShowCategoryBanner = true;
                        // The banner is the header in flat mode.
                        group.CategoryExpanded = true;
                        group.OwnerCategory = category;
                        group.CategoryGroups = catGroups;
                        // A category with one group shows only the banner, with that group's own
                        // header hidden.
                        group.SuppressOwnHeader = catGroups.Count == 1;
                        first = false;
                    }
                }
                ApplyVisibleGroups(universe);
                LogRebuild(sw, "flat");
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
                OnPropertyChanged(nameof(CanReset));
                return;
            }

            if (IsSearchFiltering)
            {
                // _searchListActive is used to log entering and leaving search results once per
                // change, not on every keystroke.
                if (!_searchListActive)
                    Logger.Info("Mod list showing search results for \"" +
                        (SearchText ?? string.Empty).Trim() + "\"");
                _searchListActive = true;
                ApplyVisibleGroups(universe);
                LogRebuild(sw, "search");
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
                OnPropertyChanged(nameof(CanReset));
                return;
            }

            if (_searchListActive)
                Logger.Info("Mod list back to the category view");
            _searchListActive = false;
            // A group is hidden unless it belongs to SelectedCategory; with no category selected,
            // every group is hidden.
            foreach (var group in universe)
                group.SetCategoryHidden(SelectedCategory == null || !ReferenceEquals(group.OwnerCategory, SelectedCategory));

            ApplyVisibleGroups(universe);
            LogRebuild(sw, "category");
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            OnPropertyChanged(nameof(CanReset));
        }

        private static void LogRebuild(System.Diagnostics.Stopwatch stopwatch, string mode)
        {
            stopwatch.Stop();
            // Rebuilds under 8 ms are not logged.
            if (stopwatch.ElapsedMilliseconds >= 8)
                Logger.Stage("PERF", "mod list re-flagged (" + mode + ") in " + stopwatch.ElapsedMilliseconds + " ms");
        }

        private void ResetSelection()
        {
            // Clears the last install failure before the selection is cleared.
            InstallFailureText = string.Empty;
            SetAll(false);
        }

        private void SetAll(bool value)
        {
            // SetAll(false) is Reset: clear the selection branches everywhere.
            if (!value) { ModItem.ClearSelectionBranches(Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)); return; }
            // Select-all defaults the available mods of the visible groups.
            foreach (var item in VisibleGroups.SelectMany(g => g.Mods).Where(m => !m.IsUnavailable))
                item.SelectDefaultDescendant();
        }

        private void OnModExpansionChanged(ModItem mod)
        {
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            var collapsed = _configuration.Config.CollapsedMods;
            // The list holds the ids of collapsed mods with children; expanding a mod, or a mod
            // with no children, removes its id.
            if (mod.IsExpanded || !mod.HasChildren) collapsed.Remove(mod.Id);
            else if (!collapsed.Contains(mod.Id)) collapsed.Add(mod.Id);
            // No save happens here while _bulkExpansion is set.
            if (!_bulkExpansion) _configuration.Save();
        }

        private void OnGroupExpansionChanged(ModGroup group)
        {
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            var collapsed = _configuration.Config.CollapsedGroups;
            // Groups built by Group() have no PersistId, so they are keyed by their name.
            string key = group.PersistId ?? group.Name;
            // A group without a header is never recorded as collapsed.
            if (group.IsExpanded || !group.ShowHeader) collapsed.Remove(key);
            else if (!collapsed.Contains(key)) collapsed.Add(key);
            _configuration.Save();
        }

        /// <summary>
        /// Mods are hooked before the group's child listeners and expansion are set up. The
        /// ExpansionChanged handler is attached only after InitializeExpansion, so it sees no
        /// change raised by that call.
        /// </summary>
        private void RegisterGroup(CategoryItem category, ModGroup group)
        {
            foreach (var mod in group.Mods)
            {
                HookModTree(mod, null, 0, group, category);
            }
            group.AttachChildListeners();
            group.InitializeExpansion(!_configuration.Config.CollapsedGroups.Contains(group.PersistId ?? group.Name));
            group.ExpansionChanged += OnGroupExpansionChanged;
            category.Groups.Add(group);
        }

        /// <summary>
        /// Called with depth 0 and no parent for top-level mods. Every mod in the subtree gets the
        /// check handler, and only mods with children get saved expansion state and the expansion
        /// handler.
        /// </summary>
        private void HookModTree(ModItem mod, ModItem? parent, int depth, ModGroup group, CategoryItem category)
        {
            mod.Parent = parent;
            mod.Depth = depth;
            mod.GroupId = group.GroupId;
            mod.GroupName = group.Name;
            mod.CategoryNameKey = category.NameKey;
            mod.PropertyChanged += OnModCheckedPropagate;
            if (mod.HasChildren)
            {
                mod.InitializeExpansion(!_configuration.Config.CollapsedMods.Contains(mod.Id));
                mod.ExpansionChanged += OnModExpansionChanged;
            }
            foreach (var child in mod.Children)
            {
                HookModTree(child, mod, depth + 1, group, category);
            }
        }

        private void OnModCheckedPropagate(object? sender, PropertyChangedEventArgs e)
        {
            // While _propagatingChecks is set, the IsChecked changes made below come back here and
            // return at once, so the cascade is done by this single walk.
            if (_propagatingChecks || e.PropertyName != nameof(ModItem.IsChecked)) return;
            var changed = (ModItem)sender!;
            _propagatingChecks = true;
            try
            {
                if (changed.IsChecked)
                {
                    // Checking a row under a radio node B inside A: B is checked, its radio
                    // siblings under A are cleared, and B gets a required radio if it needs one;
                    // then the same happens for A. Shared options stop the loop before it starts.
                    for (var p = changed.Parent; p != null && !changed.IsSharedOption; p = p.Parent)
                    {
                        // Sub-categories never light their header.
                        if (!p.IsSubCategory)
                            p.IsChecked = true;
                        // Sub-category rows stay unchecked, yet their radio siblings are still
                        // cleared and their required radios filled.
                        ClearRadioSiblings(p);
                        EnsureRequiredRadio(p);
                    }
                    ClearRadioSiblings(changed);
                    EnsureRequiredRadio(changed);
                }
                else
                {
                    // Unchecking leaves ancestors as they are and clears only the row's own
                    // subtree.
                    UncheckSubtree(changed);
                }
            }
            finally
            {
                _propagatingChecks = false;
            }
            // Pending state and selection notes are raised once, after the flag is reset.
            RaisePendingChanged();
            NoteSelectionChanged(changed);
        }

        private void RefreshResolvedSizes()
        {
            // Checked ids are compared without regard to case; rows without an id are left out.
            var selectedIds = new HashSet<string>(
                AllMods().Where(item => item.IsChecked && !string.IsNullOrEmpty(item.Id))
                .Select(item => item.Id!),
                StringComparer.OrdinalIgnoreCase);

            foreach (var item in AllMods().Where(item => item.CatalogModel != null))
            {
                // Sum the exact install closure: the mod's own package plus each
                // bound companion once.
                item.SizeKb = item.CatalogModel!.EffectivePackages(selectedIds)
                    .Sum(package => package.SizeKb);
            }
        }

        /// <summary>True when every selection container above this mod that carries a
        /// payload or actions is installed.</summary>
        private static bool SelectionContainersInstalled(ModItem mod, ISet<string> installedIds)
        {
            // Walks every ancestor; containers with neither payload nor actions are skipped. One
            // such container with no id, or not installed, gives false.
            for (var p = mod.Parent; p != null; p = p.Parent)
            {
                if (!p.IsSelectionContainer || !(p.HasPayload || p.HasActions)) continue;
                if (string.IsNullOrEmpty(p.Id) || !installedIds.Contains(p.Id!)) return false;
            }
            return true;
        }

        private void ClearRadioSiblings(ModItem mod)
        {
            // Only radio rows clear siblings; plain siblings are left alone.
            if (!mod.IsRadio) return;
            foreach (var sibling in Siblings(mod))
            {
                // Each other radio sibling with a checked branch is unchecked and its subtree
                // cleared.
                if (sibling.IsRadio && !ReferenceEquals(sibling, mod) && sibling.IsBranchChecked)
                {
                    sibling.IsChecked = false;
                    UncheckSubtree(sibling);
                }
            }
        }

        private void EnsureRequiredRadio(ModItem mod)
        {
            // Nothing to do unless the row needs a radio and none of its radio children has a
            // checked branch.
            if (!mod.RequireRadio || mod.Children.Any(child => child.IsRadio && child.IsBranchChecked)) return;
            // The first radio child that is available is used; with none available, nothing is
            // selected.
            var firstAvailableRadio = mod.Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable);
            firstAvailableRadio?.SelectDefaultDescendant();
        }

        private IEnumerable<ModItem> Siblings(ModItem mod)
        {
            // Top-level mods have no parent, so their group's Mods list is found by scanning every
            // group.
            if (mod.Parent != null) return mod.Parent.Children;
            var group = Categories.SelectMany(c => c.Groups).FirstOrDefault(g => g.Mods.Contains(mod));
            return group?.Mods ?? Enumerable.Empty<ModItem>();
        }

        private static void UncheckSubtree(ModItem mod)
        {
            // Plain children first, then the radio options.
            foreach (var child in mod.Children.Where(child => !child.IsRadio)) child.ClearSelection();
            foreach (var child in mod.Children.Where(child => child.IsRadio)) child.ClearSelection();
        }

        /// <summary>
        /// Builds a plain row with no Id and no catalog model.
        /// </summary>
        private static ModItem Mod(string name, string author, int sizeKb, string description, bool isNew = false, bool noPreview = false)
        {
            return new ModItem { Name = name, Author = author, SizeKb = sizeKb, Description = description, IsNew = isNew, NoPreview = noPreview };
        }

        private ModGroup Group(CategoryItem category, string name, bool exclusive, params ModItem[] mods)
        {
            var group = new ModGroup { Name = name, IsExclusive = exclusive };
            foreach (var mod in mods)
            {
                // In an exclusive group every mod becomes a radio.
                mod.IsRadio = exclusive;
                group.Mods.Add(mod);
            }
            // The group is registered with the category here; Category() adds the category itself.
            RegisterGroup(category, group);
            return group;
        }

        private CategoryItem Category(string nameKey, string glyph)
        {
            var category = new CategoryItem { NameKey = nameKey, IconGlyph = glyph };
            // Added to Categories at once, unlike BuildFromCatalog, which adds a category after
            // its groups are registered.
            Categories.Add(category);
            return category;
        }

        private ModItem BuildModItem(CatalogMod catalogMod, CatalogData catalog, bool inheritedUnavailable, bool exclusiveDefault, int depth)
        {
            // Preview paths are resolved under the local cache, with '/' turned into the platform
            // separator.
            var previews = catalogMod.Previews
                .Select(p => Path.Combine(catalog.LocalCacheDirectory, p.Replace('/', Path.DirectorySeparatorChar)))
                .ToList();
            // Tagged with a stamp of the mod's package set: a mod whose files change
            // under the same id shows its NEW tag again after an update.
            string newKey = catalogMod.Id + "|" + catalogMod.AllPackageKey();
            bool unseen = !_configuration.Config.SeenPackages.Contains(newKey);
            // Unavailability is inherited: a disabled mod makes its whole subtree unavailable.
            bool unavailable = inheritedUnavailable || !catalogMod.Enabled;
            var item = new ModItem
            {
                Id = catalogMod.Id,
                Author = catalogMod.Author,
                // Own package only — the install closure (with companions) is
                // summed again in RefreshResolvedSizes once the selection is known.
                SizeKb = catalogMod.EffectivePackages(new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase)).Sum(package => package.SizeKb),
                IsNew = catalogMod.New && unseen,
                NewKey = newKey,
                IsUnavailable = unavailable,
                UnavailableReason = unavailable ? DisabledReasonFor(catalogMod) : null,
                IsRadio = catalogMod.Radio ?? exclusiveDefault,
                HasPayload = catalogMod.AllPackages().Any(),
                // Payload that does not depend on another selection.
                HasUnconditionalPayload = catalogMod.AllPackages().Any(p => !p.IsConditional),
                HasStandalonePayload = catalogMod.AllPackages().Any(p => p.ShipsOnItsOwn),
                HasActions = catalogMod.Actions.Count > 0,
                IsSelectionContainer = catalogMod.SelectionContainer,
                RequireRadio = catalogMod.RequireRadio,
                AffectsPackages = catalogMod.AffectsPackages,
                CatalogModel = catalogMod,
                Depth = depth,
                NoPreview = catalogMod.Previews.Count == 0,
                MoviePath = catalogMod.Movie,
                AudioPath = catalogMod.Audio,
                AuthorUrl = catalogMod.AuthorUrl
            };
            item.SetPreviews(previews);
            foreach (var child in catalogMod.Children)
            {
                item.Children.Add(BuildModItem(child, catalog, unavailable, false, depth + 1));
            }
            return item;
        }

        /// <summary>A catalog mod and its whole subtree, depth-first.</summary>
        private static IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
        {
            yield return mod;
            foreach (var child in mod.Children)
            foreach (var flattened in FlattenCatalogMod(child))
                yield return flattened;
        }

        private void BuildFromCatalog(CatalogData catalog)
        {
            // First catalog ever seen: record a stamp for every mod in it as the
            // baseline and save it right away.
            if (!_configuration.Config.Options.NewBaselineDone)
            {
                // Recording every mod's stamp on the first catalog means none of its mods shows
                // NEW on that first run.
                foreach (var flattened in catalog.Categories.SelectMany(c => c.Groups)
                             .SelectMany(g => g.Mods).SelectMany(FlattenCatalogMod))
                {
                    string key = flattened.Id + "|" + flattened.AllPackageKey();
                    if (!_configuration.Config.SeenPackages.Contains(key))
                        _configuration.Config.SeenPackages.Add(key);
                }
                _configuration.Config.Options.NewBaselineDone = true;
                _configuration.Save();
                Logger.Info("NEW-badge baseline recorded for the first catalog");
            }
            foreach (var catalogCategory in catalog.Categories)
            {
                var category = new CategoryItem
                {
                    NameKey = catalogCategory.Id,
                    IconGlyph = GlyphFromHex(catalogCategory.Icon),
                    IconPathData = VectorIcons.Find(catalogCategory.Icon),
                    IconPathStroked = VectorIcons.IsStroked(catalogCategory.Icon),
                    IsUnavailable = !catalogCategory.Enabled
                };
                foreach (var catalogGroup in catalogCategory.Groups)
                {
                    // A disabled category makes all its groups unavailable.
                    bool groupUnavailable = !catalogCategory.Enabled || !catalogGroup.Enabled;
                    var group = new ModGroup
                    {
                        PersistId = catalogGroup.Id,
                        IsExclusive = catalogGroup.Exclusive,
                        IsUnavailable = groupUnavailable
                    };
                    foreach (var catalogMod in catalogGroup.Mods)
                    {
                        group.Mods.Add(BuildModItem(catalogMod, catalog, groupUnavailable, catalogGroup.Exclusive, 0));
                    }
                    // Runs only for an available group that has mods, so an empty group keeps its
                    // own flag.
                    if (!group.IsUnavailable && group.Mods.Count > 0)
                    {
                        // A group whose entries are all unavailable is unavailable itself.
                        if (group.Mods.All(m => m.IsUnavailable)) group.IsUnavailable = true;
                    }
                    RegisterGroup(category, group);
                }
                // Added after its groups are registered. Badge counts the NEW rows across all
                // depths.
                Categories.Add(category);
                category.Badge = category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Count(m => m.IsNew);
            }

            // Prune stale stamps whose mod id is no longer among the catalog's mods.
            var liveIds = new HashSet<string>(catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(FlattenCatalogMod).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            // The id is the text before the first '|'. The configuration is saved only when some
            // stamp was removed.
            if (_configuration.Config.SeenPackages.RemoveAll(k => !liveIds.Contains(k.Split('|')[0])) > 0)
                _configuration.Save();

            // Shared options and catalog language are applied once the whole tree is built.
            MarkSharedOptions();
            ApplyCatalogLanguage();

            if (App.TestMessages) ShowTestMessages();
        }
    }
}
