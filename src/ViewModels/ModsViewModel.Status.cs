/*
 * Tracks the Mods tab's status: the game version and region text, offline and missing-catalog
 * states with a retry, a timed notice line and a sticky install-failure line, pending-change
 * counts that choose the main button, the outdated-mods set, conflicts between ticked mods, the
 * selected-mods panel and preset picking. Most members are computed properties over shared fields
 * such as _catalog, _outdated, _conflicts and the mods from AllMods(), so they hold no state of
 * their own. The methods that change those fields must raise change notifications by hand for
 * every dependent property. RefreshConflicts and RefreshOutdatedAsync rebuild their sets and
 * republish them, and SetOutdated always goes through RaiseOutdatedChanged. Preset picking uses
 * the _reselecting flag to re-set the combo without applying a selection twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Expression = Calvomex.ModManager.Services.Catalog.Expression;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>The "Mods" tab - the 3-level catalog browser.</summary>
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>What the installed game is, e.g. "15.1.0" - shown in the Game view header.</summary>
        public string GameVersion
        {
            get => _gameVersion;
            set
            {
                // GameVersionRun is computed from the field and has no notification of its own, so
                // it is re-announced whenever Set reports a change.
                if (Set(ref _gameVersion, value)) OnPropertyChanged(nameof(GameVersionRun));
            }
        }

        /// <summary>The installed game's client region: "RU", "EU", "NA", "CN" or "SEA" - empty for the worldwide client (shown the same way).</summary>
        public string GameRegion
        {
            get => _gameRegion;
            set
            {
                // Null, whitespace and "WW" in any case all collapse to empty, so the worldwide
                // client has a single representation. Any other value is trimmed and upper-cased,
                // e.g. " na " becomes "NA" and GameRegionRun then yields " NA".
                var normalized = string.IsNullOrWhiteSpace(value) || string.Equals(value, "WW", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty : value.Trim().ToUpperInvariant();
                if (Set(ref _gameRegion, normalized)) OnPropertyChanged(nameof(GameRegionRun));
            }
        }

        /// <summary>" NA" for a regional client, empty for the worldwide one.</summary>
        public string GameRegionRun => string.IsNullOrEmpty(_gameRegion) ? string.Empty : " " + _gameRegion;

        /// <summary>" 15.1.4" - a lone space while the version is unknown.</summary>
        public string GameVersionRun => " " + (_gameVersion ?? string.Empty);

        /// <summary>No server reachable - the tab shows a warning banner.</summary>
        public bool IsOffline => _catalog?.Offline ?? false;

        /// <summary>
        /// IsOffline reads the flag on _catalog, so the view only picks up a new value when this is
        /// called.
        /// </summary>
        public void NotifyOffline() => OnPropertyChanged(nameof(IsOffline));

        /// <summary>Server unreachable at startup AND no disk copy - the whole tab shows a retry page instead of buttons that can't work.</summary>
        public bool IsCatalogMissing => _catalog == null;

        public RelayCommand RetryCatalogCommand { get; private set; }

        /// <summary>
        /// async void, so every exception is caught inside. _retryingCatalog blocks a second click
        /// while a load is in flight, and the method does nothing once a catalog exists.
        /// </summary>
        private async void RetryCatalogLoad()
        {
            if (_retryingCatalog || !IsCatalogMissing) return;
            _retryingCatalog = true;
            IsBusy = true;
            InstallStatus = Loc("Mods.CatalogRetrying", "Trying to reach the server...");
            try
            {
                // The client version is read on the UI thread before the load is handed to the
                // thread pool.
                var clientVersion = DetectActiveClientVersion();
                CatalogData fresh = null;
                var service = new CatalogService(_configuration);
                // Only LoadCatalog runs on the pool. After the await, execution resumes on the UI
                // thread, so ReplaceCatalog and the notifications below run there.
                await Task.Run(() => fresh = service.LoadCatalog(clientVersion));
                if (fresh != null)
                {
                    ReplaceCatalog(fresh);
                    // IsCatalogMissing is computed from _catalog, so it is re-announced here once
                    // the new catalog is in place, which swaps the retry page for the normal tab.
                    OnPropertyChanged(nameof(IsCatalogMissing));
                    App.StartPreviewMirror(service, fresh, this);
                }
                else SetNotice(Loc("Mods.CatalogFailedAgain", "Still no connection - the server could not be reached."), 6);
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the finally block still clears the busy state so
                // the retry page can be used again.
                Logger.Error("Catalog retry failed", ex);
            }
            finally
            {
                IsBusy = false;
                InstallStatus = string.Empty;
                _retryingCatalog = false;
            }
        }

        /// <summary>Soft info/confirmation line shown top-right (auto-clears).</summary>
        public string NoticeText
        {
            get => _noticeText;
            set
            {
                // HasNotice and HasAnyMessage are derived from this text and are re-announced only
                // when it actually changes.
                if (Set(ref _noticeText, value))
                {
                    OnPropertyChanged(nameof(HasNotice));
                    OnPropertyChanged(nameof(HasAnyMessage));
                }
            }
        }

        public bool HasNotice => !string.IsNullOrEmpty(_noticeText);
        /// <summary>
        /// True when any of the eight message sources is active. Any setter that affects one of
        /// them must also raise HasAnyMessage, as the NoticeText and InstallFailureText setters do.
        /// </summary>
        public bool HasAnyMessage => HasNotice || HasInstallFailure || IsGatedIdle || HasConflictBlock || ShowGameRunningBar || IsDraftCatalog || HasOutdatedNotice || HasManifestBlock;

        /// <summary>
        /// Clears the notice only if it still shows the given text, so a newer notice set in the
        /// meantime survives. An empty text never clears anything.
        /// </summary>
        private void ClearNoticeIfStill(string text)
        {
            if (!string.IsNullOrEmpty(text) && string.Equals(NoticeText, text, StringComparison.Ordinal))
                SetNotice(string.Empty, 0);
        }

        private void ClearGameUpdatedNotice()
        {
            if (string.IsNullOrEmpty(NoticeText)) return;
            // Keeps the localized template only up to its first '{', the fixed wording before the
            // version placeholder. With the English default this is "The game was updated to ".
            var noticeHead = Loc("Mods.GameUpdatedReinstall", "The game was updated to {0} - press Install to reinstall your mods for the new version.").Split('{')[0];
            // The length check stops a very short prefix, such as the empty string left by a
            // translation that starts with the placeholder, from matching almost any notice.
            if (noticeHead.Length > 8 && NoticeText.StartsWith(noticeHead, StringComparison.Ordinal)) SetNotice(string.Empty, 0);
        }

        /// <summary>
        /// Any running countdown is stopped first. With seconds of zero or less the text stays
        /// until replaced. Otherwise the single timer is created once, reused, and restarted, so
        /// SetNotice(x, 5) followed two seconds later by SetNotice(y, 5) clears y five seconds
        /// after the second call.
        /// </summary>
        public void SetNotice(string text, int seconds)
        {
            NoticeText = text;
            _noticeTimer?.Stop();
            if (seconds <= 0) return;
            if (_noticeTimer == null)
            {
                _noticeTimer = new DispatcherTimer();
                // A DispatcherTimer ticks on the UI thread, so the handler can set the bound
                // property directly. It stops itself so the text is cleared only once.
                _noticeTimer.Tick += (s, e) => { _noticeTimer.Stop(); NoticeText = string.Empty; };
            }
            _noticeTimer.Interval = TimeSpan.FromSeconds(seconds);
            _noticeTimer.Start();
        }

        /// <summary>Why the last install failed - stays on screen until the player acts, so problems aren't missed.</summary>
        public string InstallFailureText
        {
            get => _installFailureText;
            set
            {
                if (Set(ref _installFailureText, value))
                {
                    OnPropertyChanged(nameof(HasInstallFailure));
                    OnPropertyChanged(nameof(HasAnyMessage));
                }
            }
        }

        public bool HasInstallFailure => !string.IsNullOrEmpty(_installFailureText);

        /// <summary>
        /// The property builds a new RelayCommand on every read.
        /// </summary>
        public RelayCommand OpenLogCommand => new RelayCommand(_ =>
        {
            try
            {
                var path = Logger.LogPath;
                // A missing log file produces a five-second notice instead of opening Explorer on
                // a path that doesn't exist.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    SetNotice(Loc("Mods.NoLogYet", "There is no log file yet."), 5);
                    return;
                }
                // Select it in Explorer so it can be dragged straight into a bugreport.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { Logger.Error("Could not open the log", ex); }
        });

        /// <summary>
        /// Clearing the text hides the failure line through HasInstallFailure and re-announces
        /// HasAnyMessage.
        /// </summary>
        public RelayCommand DismissFailureCommand => new RelayCommand(_ => { InstallFailureText = string.Empty; });

        /// <summary>The mods this tab installs - those with a payload, actions or package effects.</summary>
        private IEnumerable<ModItem> Installable() => AllMods().Where(m => m.HasPayload || m.HasActions || m.AffectsPackages);

        /// <summary>True when the ticks differ from what's installed.</summary>
        public bool HasPendingChanges => Installable().Any(m => m.WillInstall != m.IsInstalled);

        /// <summary>
        /// Each installable mod whose tick differs from its installed state counts once, so
        /// PendingCount equals PendingInstallCount plus PendingRemoveCount.
        /// </summary>
        public int PendingCount => Installable().Count(m => m.WillInstall != m.IsInstalled);

        public int PendingInstallCount => Installable().Count(m => m.WillInstall && !m.IsInstalled);

        public int PendingRemoveCount => Installable().Count(m => !m.WillInstall && m.IsInstalled);

        public bool HasPendingInstalls => PendingInstallCount > 0;
        public bool HasPendingRemovals => PendingRemoveCount > 0;

        /// <summary>
        /// Compares the current ticks with the selection saved for the active client and returns which mods
        /// were added or dropped since - null when nothing differs or the saved state can't be read.
        /// </summary>
        public UnsavedSelection DescribeUnsavedSelection()
        {
            // Returns null before any work while no catalog, client path or category tree exists.
            if (_catalog == null || string.IsNullOrEmpty(ActiveClientPath) || Categories.Count == 0)
                return null;
            // If the saved state can't be read, the result is null and not "everything added".
            var saved = InstallService.ReadState(ActiveClientPath);
            if (!saved.Ok) return null;
            var savedSet = new HashSet<string>(saved.Selection, StringComparer.OrdinalIgnoreCase);

            var unsaved = new UnsavedSelection();
            // AllMods can yield the same id more than once. Only the first occurrence is judged.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in Installable().Where(m => !string.IsNullOrEmpty(m.Id)))
            {
                if (!seen.Add(mod.Id)) continue;
                // Added means ticked for install but absent from the saved set. Dropped means not
                // going to install, not checked, not a sub-category, yet saved. Example: saved {a,
                // b}, with a and c ticked and b unticked, gives Added {c} and Dropped {b}.
                if (mod.WillInstall) { if (!savedSet.Contains(mod.Id)) unsaved.Added.Add(mod.Id); }
                else if (!mod.IsChecked && !mod.IsSubCategory && savedSet.Contains(mod.Id)) unsaved.Dropped.Add(mod.Id);
            }
            // When both lists are empty, null signals that nothing differs.
            return unsaved.Any ? unsaved : null;
        }

        /// <summary>Install shows for a conflict or when something new is ticked.</summary>
        public bool ShowInstallButton => HasConflicts || (HasPendingChanges && PendingInstallCount > 0);

        /// <summary>Pending changes that are only removals.</summary>
        public bool ShowApplyButton => !HasConflicts && HasPendingChanges && PendingInstallCount == 0;

        /// <summary>Nothing pending, but installed mods are behind the catalog.</summary>
        public bool ShowUpdateButton => !HasConflicts && !HasPendingChanges && HasOutdated;

        /// <summary>
        /// Exactly one of the four button flags is true. With conflicts, Install shows. Otherwise
        /// pending changes with at least one install show Install, pending changes that are all
        /// removals show Apply, no pending changes with outdated mods show Update, and anything
        /// else shows Play.
        /// </summary>
        public bool ShowPlayButton => !HasPendingChanges && !HasConflicts && !HasOutdated;

        /// <summary>Installed mods with a newer version in the catalog.</summary>
        public IReadOnlyList<CatalogMod> OutdatedMods => _outdated;

        public int OutdatedCount => _outdated.Count;

        public bool HasOutdated => _outdated.Count > 0;

        /// <summary>
        /// The sizes are summed in KB as an int.
        /// </summary>
        public int OutdatedKb => _outdated.Sum(mod => mod.SizeKb);

        /// <summary>
        /// Multiplying by 1024L widens to long before scaling to bytes, e.g. 3,000,000 KB becomes
        /// 3,072,000,000 bytes without overflowing an int.
        /// </summary>
        public string OutdatedSizeText => Downloader.FormatSize(OutdatedKb * 1024L);

        /// <summary>
        /// OutdatedNoticeText depends on this flag, so a change republishes the whole outdated
        /// group through RaiseOutdatedChanged rather than a single property.
        /// </summary>
        public bool AppUpdatePending
        {
            get => _appUpdatePending;
            set
            {
                if (_appUpdatePending == value) return;
                _appUpdatePending = value;
                RaiseOutdatedChanged();
            }
        }

        public string AppUpdateVersion
        {
            get => _appUpdateVersion;
            set
            {
                // Null is stored as empty. Listeners outside data binding are told through
                // AppUpdateVersionChanged, raised only when Set reports a change.
                if (Set(ref _appUpdateVersion, value ?? string.Empty)) AppUpdateVersionChanged?.Invoke();
            }
        }

        public event Action AppUpdateVersionChanged;

        /// <summary>
        /// The branches are tried in order: no outdated mods gives empty text, an active outdated
        /// filter gives a count only, a pending app update asks for the app first, and otherwise
        /// the banner gives both the count and the download size.
        /// </summary>
        public string OutdatedNoticeText => !HasOutdated ? string.Empty
            : OutdatedFilterActive ? string.Format(Loc("Mods.OutdatedFiltered", "Showing the {0} mods with newer versions."), OutdatedCount)
            : AppUpdatePending ? string.Format(Loc("Mods.AppFirstThenMods", "A new version of the app is available. Update the app first, then your mods. {0} mods are waiting."), OutdatedCount)
            : string.Format(Loc("Mods.OutdatedBanner", "{0} of your mods have newer versions ({1}). Nothing has changed yet."), OutdatedCount, OutdatedSizeText);

        /// <summary>
        /// Mirrors HasOutdated but is notified separately, so bindings to either name update.
        /// </summary>
        public bool HasOutdatedNotice => HasOutdated;

        public RelayCommand ShowOutdatedOnlyCommand { get; }
        public RelayCommand ShowAllModsCommand { get; }

        public RelayCommand InstallDespiteManifestCommand { get; }

        /// <summary>
        /// Uses the same count and size as the banner, so both always agree.
        /// </summary>
        public string UpdateHintText => string.Format(Loc("Mods.UpdateNewVersionsHint", "Downloads the newer versions of {0} installed mods ({1}). Your selection does not change."), OutdatedCount, OutdatedSizeText);

        /// <summary>Recompute the outdated set on the thread pool and publish it (file existence checks shouldn't run on the UI thread on big installs).</summary>
        public async Task RefreshOutdatedAsync()
        {
            // The catalog and client are copied to locals so the background work sees one
            // consistent pair even if the fields change during the await.
            var catalog = _catalog;
            var client = ActiveClientPath;
            // When a check can't run, the set is emptied so no stale outdated badge remains. The
            // logged reason names the first failing condition, in the order catalog, client,
            // gated, busy.
            if (catalog == null || string.IsNullOrEmpty(client) || IsBusy || IsGated)
            {
                Logger.Info("Not checking which mods are behind: "
                    + (catalog == null ? "no catalog yet" : string.IsNullOrEmpty(client) ? "no client selected yet" : IsGated ? "installing is gated for this game version" : "busy"));
                SetOutdated(null);
                return;
            }
            List<CatalogMod> found = null;
            // A throw leaves found null, which SetOutdated turns into an empty list.
            try { await Task.Run(() => found = new InstallService().ResolveOutdated(catalog, client)); }
            catch (Exception ex) { Logger.Warn("Could not check which mods are behind: " + ex.Message); }
            // Runs back on the UI thread after the await, so the notifications are raised there.
            SetOutdated(found);
            Logger.Info(HasOutdated
                ? "Mods behind the catalog: " + OutdatedCount + " (" + OutdatedSizeText + ")"
                : "Mods behind the catalog: none");
        }

        /// <summary>
        /// Null becomes an empty list, so _outdated is never null for Count and Sum.
        /// </summary>
        private void SetOutdated(List<CatalogMod> mods)
        {
            _outdated = mods ?? new List<CatalogMod>();
            RaiseOutdatedChanged();
        }

        /// <summary>
        /// Lists every property that reads _outdated or AppUpdatePending, including the button
        /// flags and HasAnyMessage. A new dependent property has to be added here or its binding
        /// goes stale.
        /// </summary>
        private void RaiseOutdatedChanged()
        {
            OnPropertyChanged(nameof(OutdatedMods));
            OnPropertyChanged(nameof(OutdatedCount));
            OnPropertyChanged(nameof(HasOutdated));
            OnPropertyChanged(nameof(OutdatedKb));
            OnPropertyChanged(nameof(OutdatedSizeText));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            OnPropertyChanged(nameof(HasAnyMessage));
            OnPropertyChanged(nameof(UpdateHintText));
            OnPropertyChanged(nameof(AppUpdatePending));
            OnPropertyChanged(nameof(HasUpdateBadge));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(MainButtonEnabled));
        }

        /// <summary>Download size of the mods ticked but not yet installed.</summary>
        public int PendingDownloadKb => Installable().Where(m => m.WillInstall && !m.IsInstalled).Sum(m => m.SizeKb);

        /// <summary>
        /// Same KB-to-byte widening as OutdatedSizeText, over the ticked but not yet installed
        /// mods.
        /// </summary>
        public string PendingDownloadText => Downloader.FormatSize(PendingDownloadKb * 1024L);

        /// <summary>True when any mod is ticked.</summary>
        public bool HasSelection => AllMods().Any(m => m.IsChecked);

        /// <summary>The pairs of ticked mods the catalog says can't run together.</summary>
        public IReadOnlyList<ModConflict> Conflicts => _conflicts;

        /// <summary>
        /// _conflicts holds each clash twice, so any clash makes this true.
        /// </summary>
        public bool HasConflicts => _conflicts.Count > 0;

        /// <summary>Recompute the conflicting pairs from the catalog's rules and the current ticks - called on every tick change.</summary>
        private void RefreshConflicts()
        {
            // Both the previous and the current conflicting mods: a clash resolved since then must lose its badge.
            var previous = _conflicts;
            // The old list is kept before recomputing, because its mods may need their markers
            // cleared.
            _conflicts = FindConflicts();
            // Takes the mods from both the old and the new lists, so a mod whose clash has just
            // been resolved is still reset.
            var touched = previous.Select(c => c.Mod).Concat(_conflicts.Select(c => c.Mod)).Distinct().ToList();
            // Every touched mod's list is cleared and rebuilt. The Contains check stops the same
            // rival name from being added twice.
            foreach (var mod in touched) mod.ConflictsWith.Clear();
            foreach (var conflict in _conflicts)
            {
                if (!conflict.Mod.ConflictsWith.Contains(conflict.Other.Name)) conflict.Mod.ConflictsWith.Add(conflict.Other.Name);
            }
            // Mods are notified only after all lists are rebuilt, so each sees its final state.
            foreach (var mod in touched) mod.NotifyConflictChanged();
            OnPropertyChanged(nameof(Conflicts));
            OnPropertyChanged(nameof(HasConflicts));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(ConflictBlockText));
            OnPropertyChanged(nameof(HasConflictBlock));
            OnPropertyChanged(nameof(HasAnyMessage));

            // The same marker on the category rows.
            foreach (var category in Categories)
            {
                // A category is marked when any leaf under its groups has a conflict. The setter
                // and notification run only on a real change.
                var hasConflict = category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Any(m => m.HasConflict);
                if (category.HasConflict != hasConflict)
                {
                    category.HasConflict = hasConflict;
                    category.NotifyConflictChanged();
                }
            }
            // Pairs are stored as consecutive (victim, rival) and (rival, victim) entries, so the
            // count halves and the even indices give each pair once, e.g. four entries log two
            // pairs.
            if (_conflicts.Count > 0) Logger.Info("Conflicting picks: " + (_conflicts.Count / 2) + " pair(s) - " + string.Join(", ", _conflicts.Where((c, index) => index % 2 == 0).Select(c => c.Mod.Id + " vs " + c.Other.Id)));
        }

        /// <summary>Resolve a catalog condition id to the mods it stands for on this client: a concrete mod, or every leaf of a group ("hp-comstyle") or a category.</summary>
        private IEnumerable<ModItem> ResolveToMods(string id, Dictionary<string, ModItem> byId)
        {
            // Lookup order is mod id, then group PersistId, then category NameKey, all
            // case-insensitive. The first match wins when names collide.
            if (string.IsNullOrEmpty(id)) return Enumerable.Empty<ModItem>();
            // The mod is expanded with Flatten and only entries with a payload or actions are
            // kept. Mods that only affect packages are excluded here, unlike Installable.
            if (byId.TryGetValue(id, out var direct)) return Flatten(direct).Where(m => m.HasPayload || m.HasActions);
            var group = Categories.SelectMany(c => c.Groups).FirstOrDefault(g => string.Equals(g.PersistId, id, StringComparison.OrdinalIgnoreCase));
            if (group != null) return group.Mods.SelectMany(Flatten).Where(m => m.HasPayload || m.HasActions);
            var category = Categories.FirstOrDefault(c => string.Equals(c.NameKey, id, StringComparison.OrdinalIgnoreCase));
            if (category != null) return category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Where(m => m.HasPayload || m.HasActions);
            return Enumerable.Empty<ModItem>();
        }

        /// <summary>The pairs of ticked mods that the catalog's enabled conflict rules flag, each pair listed both ways.</summary>
        private List<ModConflict> FindConflicts()
        {
            // No rules yields an empty list, meaning no conflicts.
            var result = new List<ModConflict>();
            var rules = _catalog?.Conflicts;
            if (rules == null || rules.Count == 0) return result;

            // The condition identifiers are matched against this set, so it starts with the ids of
            // mods about to be installed.
            var ticked = new HashSet<string>(AllMods().Where(m => m.WillInstall).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            if (ticked.Count == 0) return result;

            // Any group or category holding a ticked leaf adds its PersistId or NameKey too, so a
            // rule condition can name a whole group or category.
            foreach (var category in Categories)
            {
                bool any = false;
                foreach (var group in category.Groups)
                {
                    if (group.Mods.SelectMany(Flatten).Any(m => m.WillInstall))
                    {
                        any = true;
                        if (!string.IsNullOrEmpty(group.PersistId)) ticked.Add(group.PersistId);
                    }
                }
                if (any && !string.IsNullOrEmpty(category.NameKey)) ticked.Add(category.NameKey);
            }

            // GroupBy keeps the first mod per id, so duplicate ids don't make ToDictionary throw.
            var byId = AllMods().Where(m => m.Id != null).GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Pair keys are shared across all rules, so a pair already flagged by an earlier rule
            // is not added again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in rules.Where(r => r.Enabled && r.Condition != null))
            {
                // Rules whose condition doesn't evaluate true for the ticked set are skipped.
                if (!Expression.Eval(rule.Condition, ticked)) continue;
                // The rule's Drop target is resolved to the mods currently being installed. If
                // none are ticked, the rule reports nothing.
                var drops = ResolveToMods(rule.Drop, byId).Where(m => m.WillInstall).ToList();
                if (drops.Count == 0) continue;

                // Conflicting with what? The other ticked things named in the rule's condition.
                var droppedIds = new HashSet<string>(drops.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                // The rivals are the ticked mods named in the condition. Ids of the dropped mods
                // themselves are excluded.
                var other = new List<ModItem>();
                foreach (var id in Expression.Identifiers(rule.Condition).Where(i => ticked.Contains(i) && !droppedIds.Contains(i)))
                    other.AddRange(ResolveToMods(id, byId).Where(m => m.WillInstall));
                // Distinct removes a mod reached through several identifiers, e.g. both its own id
                // and its group's id.
                other = other.Distinct().Where(m => m.WillInstall).ToList();

                foreach (var victim in drops)
                {
                    foreach (var rival in other)
                    {
                        // A group or category id in the condition can resolve back to the victim
                        // itself, and this skips that self-pair.
                        if (ReferenceEquals(victim, rival)) continue;
                        // The two ids are ordered ordinally so the key is the same either way,
                        // e.g. victim "b" and rival "a" both give "a|b".
                        var key = string.CompareOrdinal(victim.Id, rival.Id) < 0 ? victim.Id + "|" + rival.Id : rival.Id + "|" + victim.Id;
                        if (!seen.Add(key)) continue;
                        // Both directions are added back to back, which the pair count in
                        // RefreshConflicts relies on.
                        result.Add(new ModConflict(victim, rival, rule));
                        result.Add(new ModConflict(rival, victim, rule));
                    }
                }
            }
            return result;
        }

        /// <summary>Shown when something is ticked and the player hasn't hidden the panel.</summary>
        public bool IsSelectedPanelVisible => HasSelection && _configuration.Config.Options.ShowSelectedPanel;

        /// <summary>
        /// These properties depend on HasSelection and the ShowSelectedPanel option. Neither raises
        /// a notification, so callers invoke this after either changes.
        /// </summary>
        public void NotifySelectedPanelChanged()
        {
            OnPropertyChanged(nameof(IsSelectedPanelVisible));
            OnPropertyChanged(nameof(IsSelectedPanelHandleVisible));
            OnPropertyChanged(nameof(SelectedPanelHandleGlyph));
            OnPropertyChanged(nameof(SelectedPanelHandleTip));
        }

        /// <summary>The little right-edge handle exists whenever there is anything to toggle (needs at least one pick), so the panel can be brought back after hiding.</summary>
        public bool IsSelectedPanelHandleVisible => HasSelection;

        /// <summary>
        /// The handle glyph swaps with the panel's visibility.
        /// </summary>
        public string SelectedPanelHandleGlyph => IsSelectedPanelVisible ? "\uE76C" : "\uE76B";

        public string SelectedPanelHandleTip => IsSelectedPanelVisible ? Loc("Mods.HideSelectedPanel", "Hide the selected mods panel") : Loc("Mods.ShowSelectedPanel", "Show the selected mods panel");

        public RelayCommand ToggleSelectedPanelCommand { get; set; }
        public RelayCommand ResetCommand { get; }
        public RelayCommand UndoCommand { get; }
        public RelayCommand RedoCommand { get; }
        public RelayCommand PlayCommand { get; }
        public RelayCommand PlaySafeModeCommand { get; }
        public RelayCommand PlayDefaultGraphicsCommand { get; }
        public RelayCommand InstallOrPlayCommand { get; }

        public RelayCommand ToggleModCommand { get; }
        public RelayCommand JumpToModCommand { get; }
        public RelayCommand UncheckModCommand { get; }
        public RelayCommand UncheckCategoryCommand { get; }
        public RelayCommand OpenLinkCommand { get; }
        public RelayCommand PlayMovieCommand { get; }
        public RelayCommand StopCommand { get; }
        public RelayCommand ReinstallCommand { get; }
        public RelayCommand ToggleExpandAllCommand { get; }
        public RelayCommand SavePresetCommand { get; }
        public RelayCommand LoadPresetCommand { get; }
        public RelayCommand UpdatePresetCommand { get; }
        public RelayCommand DeletePresetCommand { get; }
        public RelayCommand RefreshPresetsCommand { get; }

        public RelayCommand CopyShareCodeCommand { get; }
        public RelayCommand ImportShareCodeCommand { get; }

        public string ShareCodeText
        {
            get => _shareCodeText;
            set => Set(ref _shareCodeText, value);
        }

        /// <summary>Picking a saved selection in the combo applies it right away.</summary>
        public string SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Nothing happens unless Set reports a change.
                if (!Set(ref _selectedPreset, value)) return;
                OnPropertyChanged(nameof(HasSelectedPreset));

                // During the programmatic re-set below, and from ApplyPresetByName, only the
                // notification runs, so the preset is neither saved nor applied again.
                if (_reselecting) return;
                // Clearing the combo applies nothing.
                if (string.IsNullOrEmpty(value)) return;

                // Remember the pick and apply it.
                _configuration.Config.Options.LastPreset = value;
                // The pick is saved as LastPreset before its file is applied.
                _configuration.Save();
                ApplyPresetFile(PresetPath(value));

                // Re-set the name once the combo has synced, so it keeps showing the picked selection.
                var dispatcher = Application.Current?.Dispatcher;
                // With no Application dispatcher, the combo re-sync is skipped and the preset has
                // still been applied.
                if (dispatcher == null) return;
                // Background priority runs after the combo's own binding update. The value is set
                // to null and back so Set sees two real changes and the combo shows the name
                // again.
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _reselecting = true;
                    try { SelectedPreset = null; SelectedPreset = value; }
                    finally { _reselecting = false; }
                }));
            }
        }

        /// <summary>Apply a saved selection by name and show it in the combo without applying it a second time.</summary>
        public void ApplyPresetByName(string name)
        {
            // Does the same save and apply as the setter, then puts the name into the combo under
            // _reselecting so the setter only notifies. A name already selected, compared
            // case-insensitively, is left as is.
            if (string.IsNullOrEmpty(name)) return;
            _configuration.Config.Options.LastPreset = name;
            _configuration.Save();
            ApplyPresetFile(PresetPath(name));
            if (!string.Equals(_selectedPreset, name, StringComparison.OrdinalIgnoreCase))
            {
                _reselecting = true;
                try { SelectedPreset = name; }
                finally { _reselecting = false; }
            }
        }

        public bool HasSelectedPreset => !string.IsNullOrEmpty(SelectedPreset);
    }
}
