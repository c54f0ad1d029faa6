using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        #region Install Actions

        private async void ApplyPendingChanges(bool forceReinstall = false)
        {
            FlushHeavyRefresh();

            // A new install starts with no recorded failures.
            InstallFailureText = string.Empty;

            if (_catalog == null || string.IsNullOrEmpty(ActiveClientPath))
            {
                // Preview / no client: just flip the state.
                Logger.Info("Install (demo/no client): flipping state only");
                foreach (var mod in AllMods())
                {
                    mod.IsInstalled = mod.IsChecked;
                }
                RaisePendingChanged();
                return;
            }

            // No catalog for the client's game version: installing would fetch the wrong packages.
            if (IsGated)
            {
                Logger.Info("Install blocked: no catalog for the client's game version yet");
                return;
            }

            // Comparing an install against a missing list of installed mods would install everything.
            if (ManifestUnreadable && !ManifestOverridden)
            {
                Logger.Info("Install blocked: the installed-mods list for this client cannot be read");
                return;
            }

            if (!await EnsureClientClosedAsync(ActiveClientPath))
            {
                return;
            }

            if (!await EnsureDiskSpaceAsync())
            {
                return;
            }

            var desired = AllMods().Where(m => m.WillInstall && !string.IsNullOrEmpty(m.Id)).Select(m => m.Id).ToList();
            var clean = _configuration.Config.Options.CleanInstall;
            var cleanConfigs = Brand.HasModConfigs && _configuration.Config.Options.CleanInstallConfigs;
            var clientPath = ActiveClientPath;

            IsBusy = true;
            ClearProgress();
            BeginProgress();
            _cancelRequested = false;
            InstallResult result = null;

            var service = new InstallService(_catalog)
            {
                Labels = new InstallLabels
                {
                    Installing = Loc("Mods.StatusInstalling", "Installing"),
                    Downloading = Loc("Mods.StatusDownloading", "Downloading"),
                    Unpacking = Loc("Mods.StatusUnpacking", "Unpacking"),
                    Removing = Loc("Mods.StatusRemoving", "Removing"),
                    Cleaning = Loc("Mods.StatusCleaning", "Cleaning mods folders..."),
                    Patching = Loc("Mods.StatusPatching", "Patching"),
                    CleanInstallBlocked = Loc("Mods.CleanInstallBlocked", "Clean install could not empty the mod folders - close the game and any Explorer window showing them"),
                    PatchFailed = Loc("Mods.PatchFailed", "Patch could not be applied: {0} - {1} ({2})"),
                    PatchGameChanged = Loc("Mods.PatchGameChanged", "This game version changed {0}. The affected options were skipped - an updated modpack is needed."),
                    PatchUnsupported = Loc("Mods.PatchUnsupported", "This option requires a newer version of the application: {0}"),
                },
            };

            try
            {
                await Task.Run(() => result = service.Apply(clientPath, desired, clean,
                    info => Application.Current.Dispatcher.BeginInvoke((Action)(() => ApplyProgress(info))),
                    () => _cancelRequested,
                    forceReinstall, cleanConfigs));
            }
            catch (Exception ex)
            {
                Logger.Error("Install crashed", ex);
                result = new InstallResult();
                result.Errors.Add(ex.Message);
            }

            var failedIds = new HashSet<string>(
                result.Errors.Select(e => e.Split(new[] { ':' }, 2)[0]),
                StringComparer.OrdinalIgnoreCase);

            // The manifest is what went on disk - the installed state is read back from it.
            var installed = new HashSet<string>(InstallService.InstalledIds(clientPath), StringComparer.OrdinalIgnoreCase);
            // Mods that affect packages are judged by the saved selection instead.
            var installedSelection = new HashSet<string>(InstallService.InstalledSelectionIds(clientPath), StringComparer.OrdinalIgnoreCase);

            var failedNames = new List<string>();

            foreach (var mod in AllMods())
            {
                if (mod.Id != null && failedIds.Contains(mod.Id))
                {
                    failedNames.Add(mod.Name);
                }

                mod.IsInstalled = !mod.IsSubCategory && mod.Id != null
                    && (mod.AffectsPackages ? installedSelection.Contains(mod.Id) : installed.Contains(mod.Id))
                    && SelectionContainersInstalled(mod, installed);
            }

            InstallStatus = string.Empty;
            if (result.Errors.Count == 0)
            {
                InstallFailureText = string.Empty;
            }
            else if (failedNames.Count > 0)
            {
                InstallFailureText = BuildFailureText(failedNames, result.FailureTags);
            }
            else
            {
                InstallFailureText = string.Format(Loc("Mods.InstallFailedCount", "{0} error(s) - see log"),
                    result.Errors.Count);
            }

            if (result.Canceled)
            {
                Logger.Info("Install stopped by the user - selections kept for resume");
            }

            if (result.Errors.Count == 0 && !result.Canceled)
            {
                if (result.Installed > 0 || result.Removed > 0)
                {
                    StatsService.SendInstallComplete(_configuration, result.Installed);
                }
            }

            IsBusy = false;
            ClearProgress();
            RaisePendingChanged();

            if (result.Errors.Count == 0 && !result.Canceled) // every mod now fits the game - the banner has done its job
                ClearGameUpdatedNotice();

            ResetSelectionHistory();

            // The outdated check runs again for the list the install just changed.
            OutdatedFilterActive = false;
            RefreshOutdatedAsync();
        }

        public event Action<string> PlayAudioRequested;

        private async void PlayMovie()
        {
            var mod = SelectedMod;

            if (_catalog == null || mod == null || !mod.HasPreviewMedia || IsBusy || _previewBusy)
            {
                return;
            }

            if (mod.IsYouTubeMovie)
            {
                try
                {
                    System.Diagnostics.Process.Start(mod.MoviePath);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to open movie URL: {mod.MoviePath}", ex);
                }
                return;
            }

            var isAudio = mod.HasAudio; // preferred over the video when both exist
            var relative = isAudio ? mod.AudioPath : mod.MoviePath;

            var local = CatalogService.MirrorPathOrNull(_catalog.LocalCacheDirectory, relative);

            if (local == null)
            {
                SetNotice(Loc("Mods.PreviewUnavailable", "This preview is not available."), 6);
                return;
            }

            if (!System.IO.File.Exists(local))
            {
                var fetching = Loc(isAudio ? "Mods.StatusSound" : "Mods.StatusVideo",
                                   isAudio ? "Downloading sound" : "Downloading video") + "...";

                var source = _catalog.Source;
                var localBase = _catalog.LocalCacheDirectory;
                var ok = false;

                // Only an actual wait earns the status message - most previews arrive in a moment.
                _previewBusy = true;
                try
                {
                    Task<bool> download = Task.Run(() => ok = CatalogService.FetchPreviewFile(source, localBase, relative));

                    var winner = await Task.WhenAny(download, Task.Delay(400));
                    var announced = !ReferenceEquals(winner, download);

                    if (announced)
                    {
                        SetNotice(fetching, 0);
                    }

                    await download;

                    if (announced)
                    {
                        ClearNoticeIfStill(fetching);
                    }
                }
                finally
                {
                    _previewBusy = false;
                }

                if (!ok && !System.IO.File.Exists(local))
                {
                    Logger.Error("Preview download failed: " + relative);
                    SetNotice(Loc("Mods.PreviewUnavailable", "This preview is not available."), 6);
                    return;
                }
            }

            // The user may have moved on to another mod while the file arrived.
            if (!ReferenceEquals(SelectedMod, mod))
            {
                return;
            }

            if (isAudio)
            {
                PlayAudioRequested?.Invoke(local);
            }
            else
            {
                MovieSource = local;
            }
        }

        public async Task<int> AutoUpdateAsync(ConfigurationService configuration)
        {
            if (_catalog == null || IsBusy || string.IsNullOrEmpty(ActiveClientPath))
            {
                return 0;
            }

            if (GameClientService.IsClientRunning(ActiveClientPath))
            {
                return 0;
            }

            IsBusy = true; // from here on no install can start beside this one
            await FetchCatalogAsync(); // fresh numbers, so a changed mod can be spotted

            if (_catalog == null)
            {
                IsBusy = false;
                return 0;
            }

            var labels = new InstallLabels
            {
                Installing = Loc("Mods.StatusInstalling", "Installing"),
                Downloading = Loc("Mods.StatusDownloading", "Downloading"),
                Unpacking = Loc("Mods.StatusUnpacking", "Unpacking"),
                Removing = Loc("Mods.StatusRemoving", "Removing"),
                Cleaning = Loc("Mods.StatusCleaning", "Cleaning mods folders..."),
                Patching = Loc("Mods.StatusPatching", "Patching"),
                CleanInstallBlocked = Loc("Mods.CleanInstallBlocked", "Clean install could not empty the mod folders - close the game and any Explorer window showing them"),
                PatchFailed = Loc("Mods.PatchFailed", "Patch could not be applied: {0} - {1} ({2})"),
                PatchGameChanged = Loc("Mods.PatchGameChanged", "This game version changed {0}. The affected options were skipped - an updated modpack is needed."),
                PatchUnsupported = Loc("Mods.PatchUnsupported", "This option requires a newer version of the application: {0}"),
            };

            ClearProgress();
            InstallStatus = Loc("Update.CheckingMods", "Checking for mod updates...");

            var updated = 0;

            try
            {
                updated = await Task.Run(() => RunAutoUpdate(configuration, labels,
                    info => Application.Current.Dispatcher.BeginInvoke((Action)(() => ApplyProgress(info)))));
            }
            catch (Exception ex)
            {
                Logger.Error("Auto-update failed", ex);
            }
            finally
            {
                IsBusy = false;
                ClearProgress();
            }

            return updated;
        }

        private int RunAutoUpdate(ConfigurationService configuration, InstallLabels labels,
            Action<InstallProgress> report)
        {
            var version = DetectActiveClientVersion();
            var catalog = new CatalogService(configuration).LoadCatalog(version);

            if (catalog == null)
            {
                return 0;
            }

            // A catalog for some other version must not drive an install.
            if (catalog.AvailableVersions.Count > 0)
            {
                if (version == null || !string.Equals(catalog.GameVersion, version, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
            }

            var source = InstallService.ReadSelectionIds(ActiveClientPath, out var selected);

            // Unreadable: nothing is known about this client, so it is left alone.
            if (source == ManifestSelectionSource.Unreadable)
            {
                Logger.Warn($"Auto-update skipped: the saved selection of {ActiveClientPath} could not be read");
                return 0;
            }

            // Legacy client without saved selections: the installed mods are the selection.
            if (source == ManifestSelectionSource.InstalledMods)
            {
                Logger.Info($"Auto-update: the manifest of {ActiveClientPath} predates saved selections - refreshing its installed mods");
            }

            selected.RemoveAll(InstallService.IsReservedId);

            if (selected.Count == 0)
            {
                return 0;
            }

            var service = new InstallService(catalog);
            if (labels != null)
            {
                service.Labels = labels;
            }

            var result = service.Apply(ActiveClientPath, selected, false, report);

            if (result.Installed > 0)
            {
                Logger.Info($"Auto-update: {result.Installed} mod(s) refreshed of {selected.Count} selected");
            }

            return result.Installed;
        }

        private static string Loc(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        // The game keeps its mod files locked while it runs, so it has to be closed before mods change.
        private static async Task<bool> EnsureClientClosedAsync(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath) || !GameClientService.IsClientRunning(clientPath))
            {
                return true;
            }

            if (Views.AppDialog.Show(Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.\n\nClose the game client now?"),
                    Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            return await Task.Run(() => GameClientService.CloseClient(clientPath));
        }

        private string DetectActiveClientVersion()
        {
            if (string.IsNullOrEmpty(ActiveClientPath))
            {
                return null;
            }

            try
            {
                var version = GameClientService.DisplayVersion(ActiveClientPath);
                return string.IsNullOrEmpty(version) || version == "?" ? null : version;
            }
            catch
            {
                return null;
            }
        }

        // A catalog is built for exactly one game version - installing into another one would fetch the wrong packages.
        // A catalog without a version list gates nothing.
        private bool InstallIsGated(string clientVersion)
        {
            return _catalog != null && _catalog.AvailableVersions.Count > 0 && !string.IsNullOrEmpty(clientVersion) &&
                   !_catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase));
        }

        // The gate and the disclaimer both read the catalog - recompute them from its state instead of setting each path by hand.
        public void UpdateGateState()
        {
            // A test catalog turns the version check off.
            if (_catalog != null && _catalog.IsDraft)
            {
                IsGated = false;
                GateMessage = string.Empty;
                IsDraftCatalog = true;
                DraftMessage = string.Format(Loc("Mods.DraftCatalog", "TEST CATALOG \"{0}\" - not what players get. The version check is off, so mods install into whatever version the game has. Clear the field in Settings to go back to normal."),
                    _catalog.GameVersion);
                return;
            }

            IsDraftCatalog = false;
            DraftMessage = string.Empty;

            var gated = false;
            string clientVersion = null;

            if (_catalog != null && _catalog.AvailableVersions.Count > 0 && !string.IsNullOrEmpty(ActiveClientPath))
            {
                clientVersion = DetectActiveClientVersion();
                gated = InstallIsGated(clientVersion);
            }

            // Logged only when the gate closes, not on every update.
            if (gated && !IsGated)
            {
                Logger.Info("Install gated: no catalog for game version " + clientVersion + " yet");
            }

            GateMessage = gated
                ? string.Format(Loc("Mods.Gated", "Mods are not yet updated for game version {0} - installation is blocked until the update is released."), GameClientService.DisplayVersion(ActiveClientPath))
                : string.Empty;
            IsGated = gated;
        }

        // Picks the catalog entry for the selected client - the active client can change without the catalog being reloaded.
        public async void EnsureCatalogForActiveClient()
        {
            try
            {
                if (_catalog == null || _catalog.AvailableVersions.Count == 0 || string.IsNullOrEmpty(ActiveClientPath))
                {
                    UpdateGateState();
                    return;
                }

                // A test catalog is never switched to some other version.
                if (_catalog.IsDraft)
                {
                    UpdateGateState();
                    return;
                }

                var clientVersion = DetectActiveClientVersion();

                if (clientVersion != null && !string.Equals(_catalog.GameVersion, clientVersion, StringComparison.OrdinalIgnoreCase) &&
                    _catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Info("Switching catalog to game version " + clientVersion);

                    var service = new CatalogService(_configuration);

                    var fresh = await Task.Run(() => service.LoadCatalog(clientVersion));

                    if (fresh != null)
                    {
                        ReplaceCatalog(fresh);
                        App.StartPreviewMirror(service, fresh, this);
                        return;
                    }
                }

                UpdateGateState();
            }
            catch (Exception ex)
            {
                Logger.Error("Catalog switch failed", ex);
                UpdateGateState();
            }
        }

        // Checks the catalog again - used when the user changed the repository in the settings.
        // Reports the game version the newly loaded catalog describes ("" if there is no catalog).
        public async void ReloadCatalogFromServer(Action<string> loaded)
        {
            var fresh = await FetchCatalogAsync();
            loaded?.Invoke(fresh?.GameVersion ?? string.Empty);
        }

        // Loads the catalog for the selected client and swaps it in when it arrives. Null when the fetch fails.
        public async Task<CatalogData> FetchCatalogAsync()
        {
            try
            {
                var clientVersion = DetectActiveClientVersion();
                var service = new CatalogService(_configuration);

                var fresh = await Task.Run(() => service.LoadCatalog(clientVersion));

                // Without a fresh catalog the last one stays in charge.
                if (fresh != null)
                {
                    ReplaceCatalog(fresh);
                    App.StartPreviewMirror(service, fresh, this); // a new catalog may point at other video mirrors
                }

                return fresh;
            }
            catch (Exception ex)
            {
                Logger.Error("Catalog reload failed", ex);
                return null;
            }
        }

        // Swaps in a freshly loaded catalog. Requires the UI thread (it rebuilds the observable mod list).
        public void ReplaceCatalog(CatalogData catalog)
        {
            if (catalog == null)
            {
                return;
            }

            // What was already chosen survives the switch of the catalog.
            var previousTicks = Categories.Count > 0
                ? new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id), StringComparer.OrdinalIgnoreCase)
                : null;

            // Ticks that still match the manifest as last read were never changed by the user - they are read from the manifest again.
            var keepTicks = previousTicks != null
                       && _manifestSelection != null
                       && string.Equals(_manifestClientPath ?? string.Empty, ActiveClientPath ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                       && _manifestSelection.SetEquals(previousTicks);

            var restoreTicks = previousTicks != null && !keepTicks && (_manifestSelection != null || previousTicks.Count > 0)
                ? previousTicks
                : null;

            _catalog = catalog;
            InstallFailureText = string.Empty; // A new catalog describes a new install history - the old failures must not follow it
            _searchListActive = false; // A fresh tree is back to browsing - the next search caches its own again

            Categories.Clear();
            VisibleGroups.Clear(); // the category pick below then rebuilds the list in every mode
            BuildFromCatalog(catalog);

            SelectedCategory = Categories.FirstOrDefault(c => !c.IsUnavailable) ?? Categories.FirstOrDefault();
            SelectedMod = VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods)
                .FirstOrDefault();

            LoadInstalledState(restoreTicks != null ? SelectionSync.Keep : SelectionSync.FromManifest);

            if (restoreTicks != null)
            {
                RestoreSelection(restoreTicks);
            }

            UpdateGateState();
            NotifyOffline();
            OnPropertyChanged(nameof(IsCatalogMissing));
            RaisePendingChanged();
            ResetSelectionHistory();
            RefreshOutdatedAsync();
        }

        // Ticks what the user had chosen.
        private void RestoreSelection(HashSet<string> ids)
        {
            foreach (var mod in AllMods())
            {
                mod.IsChecked = mod.Id != null && ids.Contains(mod.Id) && !mod.IsSubCategory;
            }
        }

        // Re-reads the manifest without replacing the view model; ticks of mods that are no longer selected are dropped.
        public void RefreshInstalledState()
        {
            LoadInstalledState(SelectionSync.DropRemoved);
            RaisePendingChanged();
        }

        private void LoadInstalledState(SelectionSync sync = SelectionSync.FromManifest)
        {
            if (string.IsNullOrEmpty(ActiveClientPath))
            {
                ManifestUnreadable = false;
                return; // demo mode
            }

            // Without a catalog there is no mod tree to judge.
            if (_catalog == null)
            {
                return;
            }

            var clientPath = ActiveClientPath;
            var state = InstallService.ReadState(clientPath);

            if (!state.Ok)
            {
                // Nothing is written back and nothing is wiped: the ticks stay whatever they were and the client is
                // declared unreadable.
                _manifestRetrySync = sync;

                if (!ManifestUnreadable)
                {
                    _manifestRetryTicks = new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id),
                        StringComparer.OrdinalIgnoreCase);

                    Logger.Warn($"Manifest unreadable for {clientPath}: {state.Error} - keeping {AllMods().Count(m => m.IsChecked)} tick(s) on screen, nothing changed");
                }
                ManifestUnreadable = true;
                RaisePendingChanged();
                return;
            }

            ManifestUnreadable = false;
            ManifestOverridden = false;

            var installed = new HashSet<string>(state.Installed, StringComparer.OrdinalIgnoreCase);

            // What the user asked for, saved next to the install - may differ from what is on disk.
            var selected = new HashSet<string>(state.Selection, StringComparer.OrdinalIgnoreCase);
            var version = state.Version;
            var folderVersion = GameClientService.ModsVersion(ActiveClientPath);

            var gameUpdated = installed.Count > 0 &&
                              !string.IsNullOrEmpty(version) &&
                              !string.IsNullOrEmpty(folderVersion) &&
                              folderVersion != "?" &&
                              !version.Equals(folderVersion, StringComparison.OrdinalIgnoreCase);

            var clientVersion = DetectActiveClientVersion();

            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var mod in AllMods())
            {
                var hit = mod.Id != null && installed.Contains(mod.Id);
                var want = mod.Id != null && selected.Contains(mod.Id);

                if (want)
                {
                    matched.Add(mod.Id);
                }

                mod.IsInstalled = !mod.IsSubCategory && (mod.AffectsPackages ? want : hit) && SelectionContainersInstalled(mod, installed) && !gameUpdated;

                switch (sync)
                {
                    case SelectionSync.FromManifest:
                        mod.IsChecked = want && !mod.IsSubCategory;
                        break;
                    case SelectionSync.DropRemoved:
                        // A mod that is no longer selected stops being picked.
                        if (mod.IsChecked && !want)
                        {
                            mod.IsChecked = false;
                        }
                        break;
                }
            }

            if (sync == SelectionSync.FromManifest)
            {
                foreach (var container in AllMods().Where(m => m.IsSubCategory && m.Id != null && selected.Contains(m.Id)))
                {
                    container.SelectDefaultDescendant();
                }

                // The tick set right after the manifest was read - what a later catalog reload compares against.
                _manifestSelection = new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id),
                    StringComparer.OrdinalIgnoreCase);
                _manifestClientPath = ActiveClientPath;
            }

            var shown = AllMods().Count(m => m.IsChecked && m.Id != null);
            var orphan = selected.Count(id => !matched.Contains(id));

            Logger.Info("Manifest read: " + clientPath + " - " + state.Installed.Count + " installed, " + selected.Count + " selected, " + shown + " ticked, " + orphan + " with no catalog row (sync " + sync + ")");

            if (gameUpdated)
            {
                Logger.Info("Game updated: mod folder " + version + " -> " + folderVersion + " (game version " + (clientVersion ?? "?") + "); installed mods marked for reinstall");

                if (!InstallIsGated(clientVersion))
                {
                    SetNotice(string.Format(Loc("Mods.GameUpdatedReinstall", "The game was updated to {0} - press Install to reinstall your mods for the new version."), clientVersion), 0);
                }
            }
            else
            {
                ClearGameUpdatedNotice();
            }

            RaisePendingChanged();
        }

        // An install must not run on a disk that cannot take it.
        // Counted: the downloaded archives + the packages being written + headroom for the extraction, per volume.
        // A shortage on the cache volume that the cache itself can cover is offered against the cached packages.
        private async Task<bool> EnsureDiskSpaceAsync()
        {
            try
            {
                var archives = PendingDownloadKb * 1024L; // the known download sizes, in bytes
                if (archives <= 0)
                {
                    return true;
                }

                var cacheRoot = Path.GetPathRoot(_configuration.DataDirectory);
                var clientRoot = Path.GetPathRoot(ActiveClientPath);
                var samePhysical = string.Equals(cacheRoot, clientRoot, StringComparison.OrdinalIgnoreCase);

                var needForCache = archives + 200L * 1024 * 1024 + (samePhysical ? archives * 2 : 0);
                var needForGame = archives * 2 + 200L * 1024 * 1024;

                var freeCache = new DriveInfo(cacheRoot).AvailableFreeSpace;
                var freeGame = samePhysical ? freeCache : new DriveInfo(clientRoot).AvailableFreeSpace;

                var cacheShort = freeCache < needForCache;
                var gameShort = !samePhysical && freeGame < needForGame;

                if (!cacheShort && !gameShort)
                {
                    return true;
                }

                var missing = Math.Max(cacheShort ? needForCache - freeCache : 0L, gameShort ? needForGame - freeGame : 0L);

                Logger.Info("Disk space short: need ~" + Downloader.FormatSize(missing) + " more (cache free " + Downloader.FormatSize(freeCache) + ", game free " + Downloader.FormatSize(freeGame) + ")");

                var cacheDir = CacheInfo.RootFor(_configuration.DataDirectory); // off the UI thread: the cache can hold hundreds of archives
                var cacheSize = await Task.Run(() => CacheInfo.TotalBytes(_configuration.DataDirectory));

                if (cacheShort && !gameShort && cacheSize >= missing)
                {
                    if (Views.AppDialog.Show(Application.Current.MainWindow,
                            string.Format(Loc("Mods.DiskShortClearCache", "Not enough free disk space for this installation (about {0} more is needed).\n\nClear the downloaded packages cache ({1}) and continue? The packages will be downloaded again when needed."),
                                Downloader.FormatSize(missing), Downloader.FormatSize(cacheSize)),
                            Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return false;
                    }

                    await Task.Run(() => CacheInfo.ClearDirectory(cacheDir));
                    return true;
                }

                Views.AppDialog.Show(Application.Current.MainWindow,
                    string.Format(Loc("Mods.DiskShort", "Not enough free disk space for this installation - about {0} more is needed.\n\nFree some disk space and try again."), Downloader.FormatSize(missing)),
                    Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.OK, MessageBoxImage.Warning);

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Disk space check failed", ex);
                return true;
            }
        }

        #endregion
    }
}
