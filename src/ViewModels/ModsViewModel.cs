/*
 * Drives the mod list screen. It keeps which category and mod are selected, hover previews, a
 * keyboard row cursor, search as either a filter or a jump-to-match, NEW badges stored in the
 * configuration, and install progress text. It also tracks whether the chosen game folder's list
 * of installed mods could be read and whether the game is running, and these flags together decide
 * MainButtonEnabled. Most paths end in shared state such as VisibleGroups, Categories and
 * _configuration.Config, and then raise change notifications for the dependent properties.
 * Changing ActiveClientPath reloads the folder's ticks first and only then resets history, the
 * gate and watchers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        readonly ConfigurationService _configuration;
        CatalogData _catalog;
        CategoryItem _selectedCategory;
        /// <summary>
        /// Raised only inside HighlightScrolledCategory, so that the SelectedCategory setter
        /// neither clears the search nor asks the view to scroll.
        /// </summary>
        bool _suppressCategoryJump;
        DispatcherTimer _newSeenTimer;
        /// <summary>
        /// The mod whose dwell timer is running; the timer marks it seen only if it is still the
        /// selected mod when the timer ticks.
        /// </summary>
        ModItem _newSeenCandidate;
        public static volatile bool PreviewMirrorActive;
        DispatcherTimer _hoverSettle;
        /// <summary>
        /// Mod whose preview decode is held back until the hover settles; at most one at a time.
        /// </summary>
        ModItem _pendingHover;
        /// <summary>
        /// Row currently marked IsKeyboardCursor; null when the cursor is driven by the mouse.
        /// </summary>
        ModItem _keyboardCursor;
        string _movieSource;
        /// <summary>
        /// Zero-based position in _searchMatches; SearchMatchCounter shows it plus one.
        /// </summary>
        int _searchMatchIndex;
        string _activeClientPath;
        bool _isBusy;
        volatile bool _cancelRequested;
        DateTime _runStarted;
        bool _isGated;
        /// <summary>
        /// Snapshot of ticked ids that RetryUnreadableManifest compares with the current ticks, to
        /// tell whether the user has changed anything since the last load.
        /// </summary>
        HashSet<string> _manifestRetryTicks;
        bool _retryingCatalog;
        DispatcherTimer _noticeTimer;
        const int FailedNamesToList = 3;
        bool _appUpdatePending;
        string _shareCodeText;
        string _selectedPreset;
        bool _reselecting;
        const int HistoryDepth = 25;
        const int HistoryQuietMs = 250;
        bool _restoringHistory;
        ModItem _historyFocus;
        DispatcherTimer _historyTimer;
        DispatcherOperation _heavyRefresh;
        bool _previewBusy;
        HashSet<string> _manifestSelection;
        string _manifestClientPath;
        bool _outdatedFilterActive;
        bool _searchListActive;
        bool _bulkExpansion;
        bool _propagatingChecks;
        bool _enforcingSharedOptions;
        /// <summary>
        /// Raised when a category pick in show-all mode should scroll the list to that category's
        /// first group rather than rebuild it.
        /// </summary>
        public event Action<ModGroup> ScrollToGroupRequested;

        /// <summary>
        /// Called when scrolling brings a category into view: it updates the sidebar highlight
        /// without starting another scroll.
        /// </summary>
        public void HighlightScrolledCategory(CategoryItem category)
        {
            // Null or the category already selected: nothing to do, so the flag is never left in a
            // changed state.
            if (category == null || category == _selectedCategory) return;
            _suppressCategoryJump = true;
            // try/finally resets the flag even if a property-change handler throws; a flag stuck
            // on true would silence every later category jump.
            try
            {
                SelectedCategory = category;
            }
            finally
            {
                _suppressCategoryJump = false;
            }
        }

        public CategoryItem SelectedCategory
        {
            get { return _selectedCategory; }
            set
            {
                // The follow-up work below runs only when Set returns true, so picking the same
                // category again does nothing.
                if (Set(ref _selectedCategory, value))
                {
                    // Only filter-mode search is cleared; in jump mode IsSearchFiltering is false,
                    // so the search text survives the jump.
                    if (!_suppressCategoryJump && IsSearchFiltering)
                    {
                        SearchText = string.Empty; // a category jump ends the search
                    }
                    // In show-all mode the list already holds every category, so a pick scrolls to
                    // it. If VisibleGroups is empty, the else branch rebuilds the list instead.
                    if (ShowAllCategories && value != null && VisibleGroups.Count > 0)
                    {
                        if (!_suppressCategoryJump)
                        {
                            ModGroup first = value.Groups.FirstOrDefault();
                            if (first != null) ScrollToGroupRequested?.Invoke(first);
                        }
                    }
                    else
                    {
                        RebuildVisibleGroups();
                    }
                }
            }
        }

        ModItem _selectedMod;

        public ModItem SelectedMod
        {
            get { return _selectedMod; }
            set
            {
                if (Set(ref _selectedMod, value))
                {
                    // A new selection drops the previous mod's movie so it cannot play under
                    // another mod's details.
                    MovieSource = null;
                }
            }
        }

        /// <summary>
        /// Asks the selected mod to re-notify its preview.
        /// </summary>
        public void RefreshCurrentPreview()
        {
            _selectedMod?.NotifyPreviewChanged();
        }

        /// <summary>
        /// Selects a mod on hover. A preview that still needs decoding is deferred until the
        /// pointer has rested for HoverSettle, so sweeping across rows does not decode every image
        /// on the way.
        /// </summary>
        public void HoverSelect(ModItem mod)
        {
            // A different mod is now hovered, so the earlier one's deferral is lifted here;
            // otherwise it would stay deferred forever.
            if (_pendingHover != null && !ReferenceEquals(_pendingHover, mod))
                _pendingHover.PreviewDeferred = false; // that one isn't hovered anymore
            _pendingHover = null;
            // Stopping the timer on every call restarts the settle wait from this hover.
            _hoverSettle?.Stop();
            if (mod != null)
            {
                if (mod.PreviewNeedsDecode)
                {
                    mod.PreviewDeferred = true;
                    _pendingHover = mod;
                    // The timer is created once and reused. Its tick reads _pendingHover at tick
                    // time, so it always releases the latest hovered mod.
                    if (_hoverSettle == null)
                    {
                        _hoverSettle = new DispatcherTimer { Interval = HoverSettle };
                        _hoverSettle.Tick += (sender, e) =>
                        {
                            _hoverSettle.Stop();
                            ModItem pending = _pendingHover;
                            _pendingHover = null;
                            if (pending != null) pending.PreviewDeferred = false;
                        };
                    }
                    _hoverSettle.Start();
                }
                else
                {
                    // Previews that need no decode show at once.
                    mod.PreviewDeferred = false;
                }
            }
            // Runs even for null, so leaving every row also clears SelectedMod and the dwell
            // candidate.
            ApplyHover(mod);
        }

        void ApplyHover(ModItem mod)
        {
            SelectedMod = mod;
            StartNewSeenDwell(mod);
        }

        /// <summary>True while a row cursor is being driven from the keyboard.</summary>
        public bool HasKeyboardCursor => _keyboardCursor != null;

        /// <summary>Every row in display order: expanded categories' visible mods, parents and children.</summary>
        List<ModItem> CursorRows()
        {
            List<ModItem> rows = new List<ModItem>();
            foreach (ModGroup group in VisibleGroups)
                if (group.BlockVisible && group.GroupContentVisible)
                    foreach (ModItem mod in group.Mods)
                        CollectCursorRows(rows, mod);
            return rows;
        }

        static void CollectCursorRows(List<ModItem> rows, ModItem mod)
        {
            rows.Add(mod);
            // Children of a collapsed row are skipped, so the cursor never lands on a row the user
            // cannot see.
            if (!mod.ChildrenVisible) return;
            foreach (ModItem child in mod.Children)
                CollectCursorRows(rows, child);
        }

        /// <summary>Moves the visible row cursor and, as with the mouse, selects the row.</summary>
        public void SetKeyboardCursor(ModItem mod)
        {
            // Same row again: no re-select and no extra notification.
            if (ReferenceEquals(_keyboardCursor, mod)) return;
            if (_keyboardCursor != null) _keyboardCursor.IsKeyboardCursor = false;
            _keyboardCursor = mod;
            // Clearing with null leaves SelectedMod as it is; only a real row goes through
            // HoverSelect.
            if (_keyboardCursor != null)
            {
                _keyboardCursor.IsKeyboardCursor = true;
                HoverSelect(_keyboardCursor);
            }
            OnPropertyChanged(nameof(HasKeyboardCursor));
        }

        public void ClearKeyboardCursor()
        {
            SetKeyboardCursor(null);
        }

        /// <summary>Keyboard starts on the end the key points at.</summary>
        public ModItem StepKeyboardCursor(int step, ModItem anchor)
        {
            List<ModItem> rows = CursorRows();
            if (rows.Count == 0) return null;
            // A cursor that is gone from the rows, for example after a filter, counts as missing.
            int index = _keyboardCursor == null ? -1 : rows.IndexOf(_keyboardCursor);
            if (index < 0)
            {
                // With no live cursor, the first keypress starts on the anchor row if it is shown.
                // Otherwise it starts at the top for a positive step and at the bottom for a
                // negative one; the step itself is not applied.
                int anchorIndex = anchor == null ? -1 : rows.IndexOf(anchor);
                index = anchorIndex >= 0 ? anchorIndex : (step > 0 ? 0 : rows.Count - 1);
            }
            else
            {
                index += step;
            }
            // Clamps instead of wrapping: with 10 rows and the cursor at 8, a step of +5 gives 13,
            // which becomes 9, the last row.
            index = Math.Max(0, Math.Min(rows.Count - 1, index));
            SetKeyboardCursor(rows[index]);
            return rows[index];
        }

        public ModItem EndKeyboardCursor(bool last)
        {
            List<ModItem> rows = CursorRows();
            if (rows.Count == 0) return null;
            ModItem mod = last ? rows[rows.Count - 1] : rows[0];
            SetKeyboardCursor(mod);
            return mod;
        }

        public void ToggleKeyboardCursorRow()
        {
            // Unavailable rows cannot be toggled from the keyboard, the same as the early exit for
            // no cursor.
            if (_keyboardCursor == null || _keyboardCursor.IsUnavailable) return;
            ToggleModCommand.Execute(_keyboardCursor);
        }

        void StartNewSeenDwell(ModItem mod)
        {
            // The candidate is stored even for mods that are not new, so a timer still running for
            // the previous mod finds a mismatch and marks nothing.
            _newSeenCandidate = mod;
            if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
            if (_newSeenTimer == null)
            {
                _newSeenTimer = new DispatcherTimer { Interval = NewSeenDwell };
                _newSeenTimer.Tick += (s, e) =>
                {
                    _newSeenTimer.Stop();
                    if (ReferenceEquals(_newSeenCandidate, SelectedMod)) MarkNewAsSeen(SelectedMod);
                };
            }
            // Stop then Start restarts the full dwell interval on each hover.
            _newSeenTimer.Stop();
            _newSeenTimer.Start();
        }

        void MarkNewAsSeen(ModItem mod)
        {
            if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
            mod.IsNew = false;
            var seen = _configuration.Config.SeenPackages;
            string idPrefix = mod.Id + "|";
            // Seen entries are keyed by the mod id plus '|', so any entry for this id is dropped
            // before the current NewKey is added; only one entry per id remains.
            seen.RemoveAll(k => k.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase)); // forget older versions of this mod
            seen.Add(mod.NewKey);
            // Saved right away, so the badge stays cleared if the app closes before any other
            // save.
            _configuration.Save();
            mod.NotifyNewBadge();
            foreach (ModGroup group in VisibleGroups) group.NotifyNewBadge();
            // Category badges are recounted from every mod, because this mod may sit under any
            // category's groups.
            RecomputeBadges();
        }

        /// <summary>
        /// Records every mod that has a NewKey as seen, including ones already read, but counts
        /// only mods whose flag actually flipped. It saves once at the end and returns 0 if
        /// anything throws.
        /// </summary>
        public int MarkAllNewSeen()
        {
            try
            {
                int cleared = 0;
                var seen = _configuration.Config.SeenPackages;
                foreach (ModItem mod in AllMods())
                {
                    if (string.IsNullOrEmpty(mod.NewKey)) continue;
                    string idPrefix = mod.Id + "|";
                    seen.RemoveAll(k => k.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase));
                    seen.Add(mod.NewKey);
                    if (mod.IsNew)
                    {
                        mod.IsNew = false;
                        cleared++;
                        mod.NotifyNewBadge();
                    }
                }
                _configuration.Save();
                foreach (ModGroup group in VisibleGroups) group.NotifyNewBadge();
                RecomputeBadges();
                Logger.Info("All NEW badges marked as read (" + cleared + " cleared)");
                return cleared;
            }
            catch (Exception ex)
            {
                Logger.Error("Mark-all-read failed", ex);
                return 0;
            }
        }

        void RecomputeBadges()
        {
            foreach (CategoryItem category in Categories)
            {
                // Flatten takes nested child mods into the count, so a new child under a parent
                // row also raises the category badge.
                category.Badge = category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Count(m => m.IsNew);
            }
        }

        public string MovieSource
        {
            get { return _movieSource; }
            set { Set(ref _movieSource, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // The trimmed text from before the change, taken before Set, so an edit that only
                // adds or removes outer spaces does not refilter or jump.
                string prevTrimmed = (_searchText ?? string.Empty).Trim();
                string prevHighlight = SearchHighlightTerm;
                if (Set(ref _searchText, value ?? string.Empty))
                {
                    if (!string.Equals(_searchText.Trim(), prevTrimmed, StringComparison.Ordinal))
                    {
                        // Jump mode recomputes matches and jumps; show-all mode only hides
                        // non-matching rows; single-category mode rebuilds the list.
                        if (SearchJumpMode) UpdateSearchMatches();
                        else if (ShowAllCategories) ApplySearchVisibility();
                        else RebuildVisibleGroups();
                    }
                    // These notifications fire on any text change, even whitespace only, because
                    // SearchJumpActive and the filter flags depend on whether the text is blank.
                    OnPropertyChanged(nameof(SearchJumpActive));
                    OnPropertyChanged(nameof(IsSearchFiltering));
                    OnPropertyChanged(nameof(AreAllVisibleExpanded));
                    OnPropertyChanged(nameof(SearchMatchCounter));
                    // The highlight term is the trimmed text in jump mode only, so it is raised
                    // only when it really differs.
                    if (!string.Equals(SearchHighlightTerm, prevHighlight, StringComparison.Ordinal))
                        OnPropertyChanged(nameof(SearchHighlightTerm));
                }
            }
        }

        public bool SearchJumpMode => _configuration.Config.Options.SearchJumpMode;
        public bool SearchJumpActive => SearchJumpMode && !string.IsNullOrWhiteSpace(SearchText);
        public bool IsSearchFiltering => !SearchJumpMode && !string.IsNullOrWhiteSpace(SearchText);
        /// <summary>
        /// For example, the third of seven matches reads "3/7". Active with no matches reads "0/0",
        /// and the counter is empty when jump search is off or the text is blank.
        /// </summary>
        public string SearchMatchCounter => SearchJumpActive ? (_searchMatches.Count == 0 ? "0/0" : (_searchMatchIndex + 1) + "/" + _searchMatches.Count) : string.Empty;
        public RelayCommand SearchNextCommand { get; private set; }
        public RelayCommand SearchPrevCommand { get; private set; }
        public string SearchHighlightTerm => SearchJumpActive ? SearchText.Trim() : string.Empty;

        public event Action<ModGroup, ModItem, bool> ScrollToModRequested;

        public void NotifySearchModeChanged()
        {
            // The list is rebuilt before matches are gathered, so a jump lands in groups that
            // exist in the new layout.
            RebuildVisibleGroups();
            if (SearchJumpMode) UpdateSearchMatches();
            OnPropertyChanged(nameof(SearchJumpMode));
            OnPropertyChanged(nameof(SearchJumpActive));
            OnPropertyChanged(nameof(IsSearchFiltering));
            OnPropertyChanged(nameof(SearchMatchCounter));
            OnPropertyChanged(nameof(SearchHighlightTerm));
        }

        void UpdateSearchMatches()
        {
            // Any change of text starts over at the first match.
            _searchMatches.Clear();
            _searchMatchIndex = 0;
            string needle = SearchText.Trim();
            if (needle.Length > 0)
                _searchMatches.AddRange(AllMods().Where(m =>
                    m.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0));
            if (_searchMatches.Count > 0)
                JumpToMatch(0); // first match jumps right away, as you type
            OnPropertyChanged(nameof(SearchMatchCounter));
        }

        void SearchStep(int direction)
        {
            if (_searchMatches.Count == 0) return;
            // Wraps in both directions: with 5 matches at index 0, a step of -1 gives (0 - 1 + 5)
            // % 5 = 4, the last match. The formula expects steps of at most one match count.
            int next = (_searchMatchIndex + direction + _searchMatches.Count) % _searchMatches.Count;
            JumpToMatch(next);
            OnPropertyChanged(nameof(SearchMatchCounter));
        }

        void JumpToMatch(int index)
        {
            _searchMatchIndex = index;
            JumpToMod(_searchMatches[index]);
        }

        /// <summary>
        /// Brings a mod into view: it selects the mod's category, opens its group, banner and
        /// parent rows, selects the mod, and then asks the view to scroll. The pulse flag is passed
        /// on with the scroll request.
        /// </summary>
        void JumpToMod(ModItem mod, bool pulse = false)
        {
            if (mod == null) return;
            // Looks through every category's groups, including nested children, because a child
            // mod is not directly in any group's Mods.
            CategoryItem category = Categories.FirstOrDefault(c => c.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Contains(mod));
            if (category != null && !ReferenceEquals(category, SelectedCategory))
            {
                if (ShowAllCategories) HighlightScrolledCategory(category); // no mode leave: list stays, sidebar highlights
                else SelectedCategory = category; // single-category mode rebuilds the list
            }
            // The group lookup runs after any category switch, since in single-category mode that
            // switch rebuilt VisibleGroups.
            ModGroup group = VisibleGroups.FirstOrDefault(g => g.Mods.SelectMany(Flatten).Contains(mod));
            if (group != null)
            {
                group.IsExpanded = true; // the block holding the match
                ModGroup banner = VisibleGroups.FirstOrDefault(g => g.ShowCategoryBanner && g.CategoryGroups != null && g.CategoryGroups.Contains(group));
                if (banner != null) banner.CategoryExpanded = true; // collapsed category: open it
                else group.CategoryCollapsed = false; // standalone/'All' view: group is its own banner
            }
            // Each parent up the chain is opened; a collapsed parent would hide the row the view
            // is asked to scroll to.
            for (ModItem anc = mod.Parent; anc != null; anc = anc.Parent)
                anc.IsExpanded = true; // enabler rows holding the mod
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            SelectedMod = mod; // without this the details don't follow the jump
            // The group can be null when the mod is in none of the visible groups; the receiver is
            // handed it as it is.
            ScrollToModRequested?.Invoke(group, mod, pulse);
        }

        public bool ShowCategoryNames => _configuration.Config.Options.ShowCategoryNames;

        public void NotifyCategoryNamesChanged()
        {
            OnPropertyChanged(nameof(ShowCategoryNames));
        }

        public bool ShowAllCategories => _configuration.Config.Options.ShowAllCategories;

        public void NotifyShowAllCategoriesChanged()
        {
            OnPropertyChanged(nameof(ShowAllCategories));
            // Switching between all categories and one changes which groups exist, so the list is
            // rebuilt and expansion state raised again.
            RebuildVisibleGroups();
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
        }

        public string ActiveClientPath
        {
            get { return _activeClientPath; }
            set
            {
                // A changed folder triggers the full reload sequence below; setting the same path
                // again does nothing.
                if (Set(ref _activeClientPath, value))
                {
                    LoadInstalledState(SelectionSync.FromManifest); // what is ticked belongs to one game folder, not to the app
                    ResetSelectionHistory(); // the folder's own ticks are the start of its history, not a step to undo
                    UpdateGateState();
                    // StartGameWatch creates its timer only once, so calling it on every folder
                    // change adds no extra timers or handlers.
                    StartGameWatch();
                    RefreshGameRunning();
                    RefreshOutdatedAsync();
                }
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // Every property below reads IsBusy, so each is raised here for bound buttons and
                // banners to refresh.
                if (Set(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsIdlePending));
                    OnPropertyChanged(nameof(IsIdleNoPending));
                    OnPropertyChanged(nameof(IsGatedIdle));
                    OnPropertyChanged(nameof(HasAnyMessage));
                    OnPropertyChanged(nameof(MainButtonEnabled));
                    OnPropertyChanged(nameof(CanReinstall));
                }
            }
        }

        public string InstallStatus
        {
            get { return _installStatus; }
            set { Set(ref _installStatus, value); }
        }

        double _progressValue;
        public double ProgressValue
        {
            get { return _progressValue; }
            set { Set(ref _progressValue, value); }
        }

        public string StatusSize
        {
            get { return _statusSize; }
            set { Set(ref _statusSize, value); }
        }

        public string StatusPercent
        {
            get { return _statusPercent; }
            set { Set(ref _statusPercent, value); }
        }

        public string StatusSpeed
        {
            get { return _statusSpeed; }
            set { Set(ref _statusSpeed, value); }
        }

        public string StatusEta
        {
            get { return _statusEta; }
            set { Set(ref _statusEta, value); }
        }

        int _stepDone;
        int _stepTotal;
        double _lastSpeed;
        int _lastStep;
        DateTime _lastStepAt;

        /// <summary>
        /// Resets step, speed and ETA history at the start of a run, so samples from an earlier run
        /// do not skew the new averages.
        /// </summary>
        void BeginProgress()
        {
            _stepDone = _stepTotal = 0;
            _lastSpeed = 0;
            _lastStep = 0;
            _lastStepAt = DateTime.UtcNow;
            _stepDurations.Clear();
            _speedSamples.Clear();
            _runStarted = DateTime.UtcNow;
        }

        void ApplyProgress(InstallProgress info)
        {
            string text = info.Text ?? string.Empty;
            // The final report pins the bar at 100% and drops speed and ETA; size shows the step
            // total twice when steps were counted.
            if (info.Finishing)
            {
                InstallStatus = text;
                ProgressValue = 100;
                StatusPercent = "100%";
                StatusEta = string.Empty;
                StatusSpeed = string.Empty;
                if (_stepTotal > 0)
                    StatusSize = _stepTotal + " / " + _stepTotal;
                return;
            }
            Match step = StepPattern.Match(text);
            if (step.Success)
            {
                // int.TryParse writes 0 when it fails, so an unparsable total falls back to the
                // byte-based branch below.
                int.TryParse(step.Groups[1].Value, out _stepDone);
                int.TryParse(step.Groups[2].Value, out _stepTotal);
                // The step prefix is removed so the status line shows only the message text.
                text = text.Substring(step.Length).TrimStart();
            }
            InstallStatus = text;
            if (_stepTotal > 0)
            {
                // Fraction of the steps behind: the step before this one has finished
                ProgressValue = Math.Max(0, (_stepDone - 1.0) * 100.0 / _stepTotal);
                StatusPercent = (int)ProgressValue + "%";
                StatusSize = _stepDone + " / " + _stepTotal;
            }
            else if (info.Total > 0)
            {
                StatusPercent = (int)info.Percent + "%";
                ProgressValue = info.Percent;
                StatusSize = Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total);
            }
            // Only speeds above 1024 are sampled, so near-idle reports do not drag the average
            // down. At most the 16 newest samples are kept.
            if (info.Speed > 1024)
            {
                _speedSamples.Enqueue(info.Speed);
                while (_speedSamples.Count > 16) _speedSamples.Dequeue();
            }
            if (_speedSamples.Count > 0)
            {
                double sum = 0.0;
                foreach (double s in _speedSamples) sum += s;
                // Dividing by 1048576 turns the byte rate into MB/s. At 10 or more it shows no
                // decimals: 12.34 becomes "12", while 3.45 becomes "3.5" with a culture-specific
                // separator.
                double avg = sum / _speedSamples.Count / 1048576.0;
                StatusSpeed = avg.ToString(avg >= 10 ? "0" : "0.0", CultureInfo.CurrentCulture) + " MB/s";
            }
            else
            {
                StatusSpeed = string.Empty;
            }
            // A step's duration is recorded only when the step number goes up. The first advance
            // only sets the baseline time, so the first duration comes from the second advance.
            if (_stepTotal > 0 && _stepDone > _lastStep)
            {
                DateTime now = DateTime.UtcNow;
                if (_lastStep > 0)
                {
                    _stepDurations.Enqueue((now - _lastStepAt).TotalSeconds);
                    while (_stepDurations.Count > 12) _stepDurations.Dequeue();
                }
                _lastStep = _stepDone;
                _lastStepAt = now;
            }
            // An ETA needs three durations, which means at least four step advances. Example:
            // durations 4, 6 and 5 average 5 s; 10 steps with 4 done gives 5 * 6 = 30, and with 2
            // s spent in the current step Max(5, 2) adds 5, so the estimate is 35 s.
            if (_stepDurations.Count >= 3)
            {
                double sum = 0.0;
                foreach (double d in _stepDurations) sum += d;
                double perStep = sum / _stepDurations.Count;
                double left = perStep * Math.Max(0, _stepTotal - _stepDone);
                // If this step runs long, its finish moves out
                double stepElapsed = (DateTime.UtcNow - _lastStepAt).TotalSeconds;
                left += Math.Max(perStep, stepElapsed);
                StatusEta = left > 0 ? "ETA " + Downloader.FormatEta((long)left) : string.Empty;
            }
            else
            {
                StatusEta = string.Empty;
            }
        }

        void ClearProgress()
        {
            ProgressValue = 0;
            StatusSize = string.Empty;
            StatusPercent = string.Empty;
            StatusSpeed = string.Empty;
            StatusEta = string.Empty;
        }

        bool _isDraftCatalog;
        public bool IsDraftCatalog
        {
            get { return _isDraftCatalog; }
            private set
            {
                if (Set(ref _isDraftCatalog, value))
                    OnPropertyChanged(nameof(HasAnyMessage));
            }
        }

        public string DraftMessage
        {
            get { return _draftMessage; }
            private set { Set(ref _draftMessage, value); }
        }

        bool _manifestUnreadable;
        /// <summary>The folder's list of installed mods could not be read - blocks installing, until overridden.</summary>
        public bool ManifestUnreadable
        {
            get { return _manifestUnreadable; }
            private set
            {
                // Returns early when nothing changed, so dependent properties are raised only on a
                // real flip.
                if (!Set(ref _manifestUnreadable, value)) return;
                OnPropertyChanged(nameof(ManifestBlockText));
                OnPropertyChanged(nameof(HasManifestBlock));
                OnPropertyChanged(nameof(HasAnyMessage));
                OnPropertyChanged(nameof(MainButtonEnabled));
                OnPropertyChanged(nameof(CanReinstall));
                OnPropertyChanged(nameof(CanOverrideManifest));
            }
        }

        bool _manifestOverride;
        public bool ManifestOverridden
        {
            get { return _manifestOverride; }
            private set
            {
                if (!Set(ref _manifestOverride, value)) return;
                OnPropertyChanged(nameof(ManifestBlockText));
                OnPropertyChanged(nameof(MainButtonEnabled));
                OnPropertyChanged(nameof(CanReinstall));
                OnPropertyChanged(nameof(CanOverrideManifest));
            }
        }

        /// <summary>Override button is offered while the block stands and has not been lifted.</summary>
        public bool CanOverrideManifest => _manifestUnreadable && !_manifestOverride;

        /// <summary>Text of the manifest block. Null hides it.</summary>
        public string ManifestBlockText
        {
            get
            {
                // Null tells the view to hide the block. Otherwise the text tells the user whether
                // the override has been applied.
                if (!_manifestUnreadable) return null;
                return _manifestOverride
                    ? Loc("Mods.ManifestOverridden", "Installing without the list of installed mods. What is ticked here becomes the new list, and anything installed earlier that is not ticked may be left behind in the game folder.")
                    : Loc("Mods.ManifestUnreadable", "The list of installed mods could not be read from this game folder, so what is ticked here may not match it. Close the game and anything else using that folder - installing waits until the list can be read again.");
            }
        }

        public bool HasManifestBlock => _manifestUnreadable;

        public string GateMessage
        {
            get { return _gateMessage; }
            private set { Set(ref _gateMessage, value); }
        }

        public bool IsGated
        {
            get { return _isGated; }
            private set
            {
                if (Set(ref _isGated, value))
                {
                    OnPropertyChanged(nameof(IsGatedIdle));
                    OnPropertyChanged(nameof(HasAnyMessage));
                    OnPropertyChanged(nameof(IsIdlePending));
                    OnPropertyChanged(nameof(IsIdleNoPending));
                    OnPropertyChanged(nameof(MainButtonEnabled));
                    OnPropertyChanged(nameof(CanReinstall));
                    RefreshOutdatedAsync();
                }
            }
        }

        public bool IsGatedIdle => IsGated && !IsBusy;
        public bool UpdateBlockedByApp => HasOutdated && AppUpdatePending;
        public bool HasUpdateBadge => AppUpdatePending || HasOutdated;
        /// <summary>
        /// Play is blocked only while the play button is shown and the client is running.
        /// </summary>
        public bool PlayBlockedByRunningGame => ShowPlayButton && IsGameRunning;

        /// <summary>The main action button reads Play while the game is not running.</summary>
        public bool ShowPlayLabel => ShowPlayButton && !IsGameRunning;

        /// <summary>True only while install/update/play can go ahead.</summary>
        public bool MainButtonEnabled => !IsBusy && !(IsGated && HasPendingChanges) && !HasConflicts && !(ManifestUnreadable && !_manifestOverride && !ShowPlayButton) && !PlayBlockedByRunningGame;

        public string ConflictBlockText
        {
            get
            {
                if (!HasConflicts) return null;
                // A mod in several clashes is counted once.
                int modCount = _conflicts.Select(c => c.Mod).Distinct().Count();
                // The localized format string, or the fallback, fills {0} with the number of
                // distinct mods in conflict.
                return string.Format(Application.Current?.TryFindResource("Mods.ConflictBlock") as string
                    ?? "Some of your picks rule each other out. Untick one side of each clash to continue. Mods in conflict: {0}", modCount);
            }
        }

        public bool HasConflictBlock => ConflictBlockText != null;

        public string CatalogGameVersion => _catalog?.GameVersion;
        public bool IsIdlePending => HasPendingChanges && !IsBusy && !IsGated;
        public bool CanReset => HasSelection;
        /// <summary>
        /// Scans every mod each time it is read.
        /// </summary>
        public bool HasInstalledMods => AllMods().Any(m => m.IsInstalled);

        /// <summary>
        /// Reinstall needs something installed or ticked and no busy run, no gate and no unreadable
        /// manifest; the override does not lift this last condition.
        /// </summary>
        public bool CanReinstall => (HasInstalledMods || HasSelection) && !IsBusy && !IsGated && !ManifestUnreadable;
        public bool IsIdleNoPending => !IsGated && !IsBusy && !HasPendingChanges;

        bool _isGameRunning;
        /// <summary>True while the game client process is alive.</summary>
        public bool IsGameRunning
        {
            get { return _isGameRunning; }
            private set
            {
                if (Set(ref _isGameRunning, value))
                {
                    OnPropertyChanged(nameof(ShowGameRunningBar));
                    OnPropertyChanged(nameof(PlayBlockedByRunningGame));
                    OnPropertyChanged(nameof(ShowPlayLabel));
                    OnPropertyChanged(nameof(MainButtonEnabled));
                }
            }
        }

        /// <summary>
        /// The bar shows only when there is something pending that the running game prevents.
        /// </summary>
        public bool ShowGameRunningBar => IsGameRunning && HasPendingChanges && !IsBusy;

        public string GameRunningText
        {
            get
            {
                string full = Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.");
                // Only the first line of the localized text is used. A text that begins with a
                // newline, where nl is 0, is used whole after trimming.
                int nl = full.IndexOf('\n');
                return (nl > 0 ? full.Substring(0, nl) : full).Trim();
            }
        }

        DispatcherTimer _gameWatchTimer; // polls only while the window is active
        /// <summary>Polls only while the window is active - the gate matters, not constant readout.</summary>
        void StartGameWatch()
        {
            // Runs once per view model: the early return keeps the Activated and Deactivated
            // handlers from being added again.
            if (_gameWatchTimer != null) return;
            _gameWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Each tick also retries reading the manifest, so the block lifts by itself once the
            // file can be read.
            _gameWatchTimer.Tick += (_, __) => { RefreshGameRunning(); RetryUnreadableManifest(); };
            Application app = Application.Current;
            if (app != null)
            {
                // On activation the state is refreshed at once, so returning to the window does
                // not wait for the next tick.
                app.Activated += (_, __) => { RefreshGameRunning(); RetryUnreadableManifest(); _gameWatchTimer.Start(); };
                app.Deactivated += (_, __) => _gameWatchTimer.Stop();
            }
            _gameWatchTimer.Start();
            RefreshGameRunning();
        }

        void OverrideManifestBlock()
        {
            try
            {
                // Does nothing unless the block stands and has not yet been lifted, matching
                // CanOverrideManifest.
                if (!_manifestUnreadable || _manifestOverride) return;
                // Anything but an explicit Yes leaves the block in place.
                if (AppDialog.Show(Application.Current.MainWindow,
                        Loc("Mods.ManifestOverrideConfirm",
                            "The list of installed mods in this game folder cannot be read, so the app does not know what is already installed there.\n\nInstalling now writes a new list from what is ticked here. Mods installed earlier that are not ticked may be left behind in the game folder, and the app will no longer know about them.\n\nIf the file is only busy for a moment - a virus scan, the game itself - closing whatever uses it and waiting is the safer answer.\n\nInstall anyway?"),
                        Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                Logger.Warn("User chose to install despite an unreadable manifest in " + ActiveClientPath + " - the list will be rebuilt from what is ticked");
                ManifestOverridden = true;
            }
            catch (Exception ex)
            {
                // A failure leaves the override flag unchanged, so installing stays blocked.
                Logger.Error("Failed to lift the unreadable-manifest block", ex);
            }
        }

        /// <summary>
        /// Tries reading the manifest again. Once the ticks differ from what the last
        /// load set, the user's picks are kept instead of being replaced by the manifest.
        /// </summary>
        void RetryUnreadableManifest()
        {
            // Nothing to retry while the manifest is readable.
            if (!_manifestUnreadable) return;
            SelectionSync sync = _manifestRetrySync;
            if (sync == SelectionSync.FromManifest && _manifestRetryTicks != null)
            {
                // Compares only ticked mods with ids against the snapshot; a set comparison
                // ignores order.
                bool diverged = !_manifestRetryTicks.SetEquals(
                    AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id));
                if (diverged) sync = SelectionSync.Keep; // the user has decided something - never throw that away
            }
            // Called on every watch tick while the block stands. It reloads with the chosen sync
            // mode and either replaces the ticks from the manifest or keeps them.
            LoadInstalledState(sync);
        }

        void RefreshGameRunning()
        {
            try
            {
                // With no folder chosen the game counts as not running, and the client check is
                // not made.
                IsGameRunning = !string.IsNullOrEmpty(ActiveClientPath) && GameClientService.IsClientRunning(ActiveClientPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check whether the game is running", ex);
                // If the check fails, the game counts as not running, so the Play button is not
                // blocked.
                IsGameRunning = false;
            }
        }
    }
}
