/*
 * Handles the mod picker's selection workflows: applying share codes and preset or classic
 * selection files, keeping an undo and redo history, and building the panel that lists what is
 * checked. Every walk over mods goes through AllMods, which flattens categories, groups and each
 * mod tree. ApplySelectionIds is the shared way to select by id; it ends in RaisePendingChanged,
 * which raises the bound properties and then queues or runs the heavy pass that rebuilds the
 * selected panel. The undo history is a list of whole-selection snapshots. Toggles reach it
 * through a 250 ms debounce timer, and it is ignored while StepHistory itself writes checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Calvomex.ModManager.Services;
using Microsoft.Win32;

using System.Windows;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// View model of the mod picker.
    /// </summary>
    public partial class ModsViewModel : ObservableObject
    {
        private void ImportShareCode()
        {
            try
            {
                // Decode receives every known non-empty mod id, and a null result means the code
                // was rejected. The decoded ids are added to the current selection, which is not
                // cleared first, unlike a classic selection file.
                List<string>? selection = ShareCodeService.Decode(ShareCodeText, AllMods()
                    .Select(m => m.Id)
                    .Where(id => !string.IsNullOrEmpty(id)));
                if (selection is null)
                {
                    AppDialog.Show(
                        Loc("ShareCode.Invalid", "This share code is invalid or comes from a different game's manager."),
                        Loc("Presets.ShareCode", "Share code"),
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                int applied = ApplySelectionIds(selection);
                // The box is emptied only after a successful apply, so a rejected code stays
                // visible for correction.
                ShareCodeText = string.Empty;
                AppDialog.Show(
                    string.Format(Loc("ShareCode.Imported", "Share code applied: {0} mod(s) selected."), applied),
                    Loc("Presets.ShareCode", "Share code"),
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Logger.Info($"Share code imported: {applied} mods selected");
            }
            catch (Exception ex)
            {
                // A thrown error is only logged and the player sees no dialog.
                Logger.Error("Share code import failed", ex);
            }
        }

        /// <summary>
        /// Selects the mods whose id is listed, deepest first. Ids that match
        /// nothing, or an unavailable mod, are ignored.
        /// </summary>
        public int ApplySelectionIds(IEnumerable<string> ids)
        {
            // A case-insensitive set collapses duplicates, so "ModA" and "moda" count once and
            // match a mod id in either case.
            HashSet<string> wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            int applied = 0;
            // Mods with a null id or marked unavailable are skipped. The rest are ordered deepest
            // first, so descendants are handled before their ancestors. For example, a mod two
            // levels below a top-level mod (depth 2) runs before its parent (depth 1).
            foreach (ModItem mod in AllMods()
                         .Where(mod => mod.Id != null && wanted.Contains(mod.Id) && !mod.IsUnavailable)
                         .OrderByDescending(TreeDepth))
            {
                // The count only includes mods for which SelectDefaultDescendant reports success,
                // so it can be lower than the number of matched ids.
                if (mod.SelectDefaultDescendant())
                {
                    applied++;
                }
            }

            // Runs even when nothing was applied, so the bound state is always refreshed.
            RaisePendingChanged();
            return applied;
        }

        private static int TreeDepth(ModItem mod)
        {
            int depth = 0;
            // Counts the ancestors by walking Parent up to the root. A top-level mod gives 0, and
            // its grandchild gives 2.
            for (ModItem? parent = mod.Parent; parent != null; parent = parent.Parent)
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// What a preset would hold for the current picture, rendered the
        /// same way it gets written to disk.
        /// </summary>
        public string BuildPresetSnapshot() => BuildPresetDocument().ToString();

        /// <summary>
        /// Writes the current selection over the preset that is loaded. Only
        /// offered while it is, so there is never a target to name.
        /// </summary>
        private void UpdateSelectedPreset()
        {
            // Without a loaded preset there is no file path to write, so the method does nothing.
            if (string.IsNullOrEmpty(SelectedPreset))
            {
                return;
            }

            if (AppDialog.Show(
                    string.Format(Loc("Presets.UpdateConfirm",
                        "Replace the preset '{0}' with your current selection?\n\nWhat it holds now is lost."), SelectedPreset),
                    Loc("Presets.Title", "Presets"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                string path = PresetPath(SelectedPreset);
                // The file is replaced with the same document BuildPresetSnapshot renders. A
                // failure is only logged.
                BuildPresetDocument().Save(path);
                Logger.Info($"Preset updated: {path}");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update preset", ex);
            }
        }

        private void DeleteSelectedPreset()
        {
            if (string.IsNullOrEmpty(SelectedPreset))
            {
                return;
            }

            if (AppDialog.Show(
                    string.Format(Loc("Presets.DeleteConfirm", "Delete the preset '{0}'?\n\nThis cannot be undone."), SelectedPreset),
                    Loc("Presets.Title", "Presets"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                string path = PresetPath(SelectedPreset);
                // A file that is already missing is treated as deleted and the cleanup below still
                // runs.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                Logger.Info($"Preset deleted: {path}");
                SelectedPreset = null;
                // Clears the remembered preset and saves the configuration, so the deleted name is
                // not referred to again at the next start.
                _configuration.Config.Options.LastPreset = string.Empty;
                _configuration.Save();
                // Refreshes the preset list after the selection is cleared, so the deleted entry
                // disappears from it.
                RefreshPresets();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete preset", ex);
            }
        }

        /// <summary>
        /// Imports a preset or a classic modpack selection file picked by the player.
        /// </summary>
        private void LoadPreset()
        {
            try
            {
                // These two extensions go to the preset reader. Every other pick, including
                // .preset, .reg and the all-files option, is handled as a classic selection file.
                const string filter = "*.wowspreset;*.aslpreset";
                OpenFileDialog dialog = new OpenFileDialog
                {
                    Filter = "Calvomex's WoWs Mod Manager preset (" + filter + ";*.preset;*.reg)|" + filter + ";*.preset;*.reg|All files (*.*)|*.*"
                };
                // A cancelled dialog returns false or null, and both end the method without
                // changes.
                if (!dialog.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                // The extension check ignores case, so "A.WOWSPRESET" is also read as a preset.
                if (dialog.FileName.EndsWith(".aslpreset", StringComparison.OrdinalIgnoreCase)
                    || dialog.FileName.EndsWith(".wowspreset", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyPresetFile(dialog.FileName);
                }
                else
                {
                    ApplyClassicSelectionFile(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load preset", ex);
            }
        }

        private void ApplyClassicSelectionFile(string path)
        {
            // The parser is given the catalog so it can map the file's entries to known mod ids.
            // Entries it cannot map are returned in Unmatched.
            SelectionFileResult parsed = LegacyModpackService.ParseSelectionFile(_catalog, path);
            // Both rejections below happen before any checkbox is touched, so the current
            // selection survives a wrong or empty file.
            if (parsed.IsOtherGame)
            {
                Logger.Info($"Selection file rejected (game {parsed.SourceGame}): {path}");
                AppDialog.Show(
                    string.Format(Loc("Presets.FileOtherGame",
                        "This file comes from the classic modpack for a different game ({0})."), parsed.SourceGame),
                    Loc("Presets.Title", "Presets"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (parsed.Ids.Count == 0)
            {
                AppDialog.Show(
                    Loc("Presets.FileInvalid", "No known mods were found in this file. It must come from this game's classic modpack."),
                    Loc("Presets.Title", "Presets"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The file holds the whole picture, so what was on screen goes
            // before it rather than being topped up further.
            foreach (ModItem mod in AllMods())
            {
                // Unchecking everything first means the file's picture replaces the screen instead
                // of adding to it.
                mod.IsChecked = false;
            }

            int applied = ApplySelectionIds(parsed.Ids);
            string summary = string.Format(Loc("Presets.FileImported", "Selection loaded: {0} mod(s) picked."), applied);
            // Only the first 12 unmatched names are listed. With 15 unmatched, 12 names appear,
            // each indented by three spaces, followed by a "..." line.
            if (parsed.Unmatched.Count > 0)
            {
                summary += Environment.NewLine + Environment.NewLine
                    + string.Format(Loc("Presets.FileSkipped", "{0} mod(s) from that file are no longer in the modpack, so they were left out:"), parsed.Unmatched.Count)
                    + Environment.NewLine + string.Join(Environment.NewLine, parsed.Unmatched.Take(12).Select(name => "   " + name));
                if (parsed.Unmatched.Count > 12)
                {
                    summary += Environment.NewLine + "   ...";
                }
            }

            AppDialog.Show(summary, Loc("Presets.Title", "Presets"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            Logger.Info($"Classic selection file applied: {path} ({applied} mods)");
        }

        /// <summary>
        /// Writes the demo previews embedded in the assembly into the given
        /// directory. An existing file is left untouched.
        /// </summary>
        private static void ExtractEmbeddedDemoPreviews(string sharedDirectory)
        {
            try
            {
                Assembly assembly = typeof(ModsViewModel).Assembly;
                // Only PNG resources whose name contains the ".DemoPreviews." marker are taken.
                // With none, the directory is not even created.
                List<string> names = assembly.GetManifestResourceNames()
                    .Where(n => n.Contains(".DemoPreviews.") && n.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (names.Count == 0)
                {
                    return;
                }

                Directory.CreateDirectory(sharedDirectory);
                foreach (string resourceName in names)
                {
                    const string marker = ".DemoPreviews.";
                    // The file name is the text after the first marker, so
                    // "X.DemoPreviews.ship.png" becomes "ship.png".
                    string relative = resourceName.Substring(resourceName.IndexOf(marker, StringComparison.Ordinal) + marker.Length);
                    string target = Path.Combine(sharedDirectory, relative);
                    // Existing files are kept, so repeated runs never overwrite a preview that is
                    // already on disk.
                    if (File.Exists(target))
                    {
                        continue;
                    }

                    using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
                    using (FileStream file = File.Create(target))
                    {
                        stream?.CopyTo(file);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so the previews after the failing one are not
                // written on that run.
                Logger.Error("Failed to extract embedded demo previews", ex);
            }
        }

        private IEnumerable<ModItem> AllMods()
        {
            // The walk is lazy and in tree order: categories, then their groups, then each
            // top-level mod followed by all its descendants.
            return Categories
                .SelectMany(c => c.Groups)
                .SelectMany(g => g.Mods)
                .SelectMany(Flatten);
        }

        internal static IEnumerable<ModItem> Flatten(ModItem mod)
        {
            // Pre-order recursion, so a parent is always yielded before its children. The query is
            // built anew on each enumeration and reflects the current tree.
            yield return mod;
            foreach (ModItem child in mod.Children)
            {
                foreach (ModItem descendant in Flatten(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Index 0 is the oldest snapshot, so there is nothing to undo there. A negative index
        /// means the history was never set up, and both flags are then false.
        /// </summary>
        public bool CanUndo => _historyIndex > 0;
        public bool CanRedo => _historyIndex >= 0 && _historyIndex < _history.Count - 1;

        public void ResetSelectionHistory()
        {
            // Stops a pending debounce, so a late tick cannot commit a step on top of the fresh
            // baseline.
            _historyTimer?.Stop();
            _history.Clear();
            // The current selection becomes the only entry, so CanUndo and CanRedo both start
            // false.
            _history.Add(SnapshotSelection());
            _historyIndex = 0;
            _historyFocus = null;
            RaiseHistoryChanged();
        }

        private Dictionary<ModItem, bool> SnapshotSelection()
        {
            // Keys are ModItem instances, so a snapshot only matches the same objects. Rebuilt
            // mods count as a different selection.
            Dictionary<ModItem, bool> snapshot = new Dictionary<ModItem, bool>();
            foreach (ModItem mod in AllMods())
            {
                snapshot[mod] = mod.IsChecked;
            }
            return snapshot;
        }

        /// <summary>
        /// Records a selection action once it has settled, so a bulk action
        /// reverts in a single undo rather than mod by mod.
        /// </summary>
        private void NoteSelectionChanged(ModItem mod)
        {
            // Changes made while a snapshot is being restored, or before the first reset, are not
            // recorded.
            if (_restoringHistory || _historyIndex < 0)
            {
                return;
            }

            // _historyFocus is updated on every toggle, before the timer is restarted.
            _historyFocus = mod;
            if (_historyTimer is null)
            {
                _historyTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(HistoryQuietMs)
                };
                // The timer is created once and reused. Its tick stops it, so each settled burst
                // commits once.
                _historyTimer.Tick += (_, _) =>
                {
                    _historyTimer.Stop();
                    CommitHistoryStep();
                };
            }

            // Restarting on every change moves the commit to 250 ms after the last change. Ten
            // toggles 100 ms apart make a single history step.
            _historyTimer.Stop();
            _historyTimer.Start();
        }

        private void CommitHistoryStep()
        {
            if (_historyIndex < 0)
            {
                return;
            }

            Dictionary<ModItem, bool> current = SnapshotSelection();
            // A burst that ends where it began, such as checking and then unchecking a mod, adds
            // no step.
            if (SameSelection(current, _history[_historyIndex]))
            {
                return;
            }

            // Acting from a mid-history state discards the redo tail.
            if (_historyIndex < _history.Count - 1)
            {
                // For example, at index 1 of 4 entries, the two later entries are dropped before
                // the new snapshot is appended.
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            }

            _history.Add(current);
            // The history is capped at 26 entries. When a 27th is added, the oldest is dropped and
            // the index lands on 25.
            if (_history.Count > 26)
            {
                _history.RemoveAt(0);
            }
            _historyIndex = _history.Count - 1;
            RaiseHistoryChanged();
        }

        private static bool SameSelection(Dictionary<ModItem, bool> left, Dictionary<ModItem, bool> right)
        {
            // The count is compared first, so snapshots taken over different mod sets never
            // compare equal.
            if (left.Count != right.Count)
            {
                return false;
            }

            foreach (KeyValuePair<ModItem, bool> pair in left)
            {
                // A key missing on the right side also counts as a difference, and the comparison
                // stops at the first mismatch.
                if (!right.TryGetValue(pair.Key, out bool other) || other != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        private void StepHistory(int direction)
        {
            // A pending edit is settled first, so an undo reverts a just-made toggle rather
            // than being swallowed by its debounce timer.
            if (_historyTimer is { IsEnabled: true })
            {
                _historyTimer.Stop();
                CommitHistoryStep();
            }

            // The direction is added to the index. At index 3, -1 targets 2 and +1 targets 4.
            // Moving past either end does nothing.
            int targetIndex = _historyIndex + direction;
            if (_historyIndex < 0 || targetIndex < 0 || targetIndex >= _history.Count)
            {
                return;
            }

            Dictionary<ModItem, bool> from = _history[_historyIndex];
            Dictionary<ModItem, bool> to = _history[targetIndex];

            // The flag keeps the writes below from going back into NoteSelectionChanged as new
            // steps. The finally block clears it even if a setter throws.
            _restoringHistory = true;
            try
            {
                // Only the entries that differ between the two states are written.
                foreach (KeyValuePair<ModItem, bool> pair in to)
                {
                    if (pair.Key.IsChecked != pair.Value)
                    {
                        pair.Key.IsChecked = pair.Value;
                    }
                }
            }
            finally
            {
                _restoringHistory = false;
            }

            // The index moves only after all writes are done, and the pending-change and history
            // notifications follow it.
            _historyIndex = targetIndex;
            RaisePendingChanged();
            RaiseHistoryChanged();

            // The view scrolls to the first mod in the target snapshot whose checked state differs
            // from the state being left. When no mod differs, nothing moves.
            ModItem? focus = to.FirstOrDefault(e => from.TryGetValue(e.Key, out bool old) && old != e.Value).Key;
            if (focus is not null)
            {
                JumpToMod(focus, false);
            }
        }

        private void RaiseHistoryChanged()
        {
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }

        private void RaisePendingChanged()
        {
            // Raises every pending-change property the view binds to, since any of them can change
            // when one checkbox flips.
            OnPropertyChanged(nameof(HasPendingChanges));
            OnPropertyChanged(nameof(IsIdlePending));
            OnPropertyChanged(nameof(IsIdleNoPending));
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(PendingInstallCount));
            OnPropertyChanged(nameof(PendingRemoveCount));
            OnPropertyChanged(nameof(HasPendingInstalls));
            OnPropertyChanged(nameof(HasPendingRemovals));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(PendingDownloadKb));
            OnPropertyChanged(nameof(PendingDownloadText));

            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(CanReset));
            OnPropertyChanged(nameof(HasInstalledMods));
            OnPropertyChanged(nameof(CanReinstall));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(IsSelectedPanelVisible));
            OnPropertyChanged(nameof(IsSelectedPanelHandleVisible));
            OnPropertyChanged(nameof(SelectedPanelHandleGlyph));
            OnPropertyChanged(nameof(SelectedPanelHandleTip));
            OnPropertyChanged(nameof(ShowGameRunningBar));
            OnPropertyChanged(nameof(HasAnyMessage));
            // Shared options are enforced before the heavy pass is scheduled, so that pass sees
            // the adjusted checkboxes.
            EnforceSharedOptions();

            ScheduleHeavyRefresh();
        }

        /// <summary>
        /// Runs the passes that walk every mod. Off the dispatcher's thread they
        /// are queued at background priority, coalesced so a burst of changes
        /// costs one pass rather than one per change.
        /// </summary>
        private void ScheduleHeavyRefresh()
        {
            // Application.Current can be null, for example when no WPF application is running.
            System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // Any queued pass is aborted before a new one is queued, so a burst of changes
                // leaves at most one pass waiting at background priority.
                _heavyRefresh?.Abort();
                _heavyRefresh = dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background, new Action(RunHeavyRefresh));
                return;
            }

            RunHeavyRefresh();
        }

        /// <summary>
        /// Applies the deferred passes now, for the caller that has to read
        /// their results immediately afterwards.
        /// </summary>
        internal void FlushHeavyRefresh()
        {
            // With no deferred pass pending there is nothing to flush, and the method does
            // nothing.
            if (_heavyRefresh == null)
            {
                return;
            }

            _heavyRefresh.Abort();
            RunHeavyRefresh();
        }

        private void RunHeavyRefresh()
        {
            // The pending operation is cleared first, so a later FlushHeavyRefresh does not run
            // the pass a second time.
            _heavyRefresh = null;
            // Sizes are computed first. The download-size properties are raised again at the end
            // because they depend on these sizes.
            RefreshResolvedSizes();
            RebuildSelectedPanel();
            RefreshConflicts();

            OnPropertyChanged(nameof(PendingDownloadKb));
            OnPropertyChanged(nameof(PendingDownloadText));
        }

        private string BuildFailureText(List<string> failedNames, List<string> tags)
        {
            // A few names read better than a raw count, a list over a crowd does not.
            string subject = failedNames.Count <= FailedNamesToList
                ? string.Join(", ", failedNames)
                : string.Format(Loc("Mods.FailSubjectMany", "{0} mods, for example: {1}"), failedNames.Count, string.Join(", ", failedNames.GetRange(0, FailedNamesToList)));

            // The set ignores case and keeps each cause once, so three network failures still
            // count as one kind.
            HashSet<string> kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string tag in tags)
            {
                // Tags that FailureKind does not know map to null and are left out. One known kind
                // plus unknown tags still gives the specific message.
                string kind = FailureKind(tag);
                if (kind != null)
                {
                    kinds.Add(kind);
                }
            }

            // Mixed causes stay generic rather than picking one and misdiagnosing the rest.
            if (kinds.Count != 1)
            {
                return string.Format(Loc("Mods.FailMixed",
                    "{0} could not be installed. Nothing was changed for these mods - see the log for what went wrong."), subject);
            }

            // When exactly one kind is found it is used. For example, "NET_TIMEOUT" alone gives
            // the network message, while adding "DISK_FULL" gives the generic one.
            switch (kinds.First())
            {
                case "network":
                    return string.Format(Loc("Mods.FailNetwork",
                        "Could not download {0}. Nothing was changed for these mods - check your connection, firewall or antivirus, then press Install to try again."), subject);
                case "package":
                    return string.Format(Loc("Mods.FailPackage",
                        "The package for {0} is damaged or is not the one the catalog describes. Nothing was changed for these mods, and downloading it again will not help - please report it."), subject);
                case "disk":
                    return string.Format(Loc("Mods.FailDiskFull",
                        "Not enough free space to install {0}. Nothing was changed for these mods - free some space and press Install."), subject);
                case "locked":
                    return string.Format(Loc("Mods.FailFileLocked",
                        "Files of {0} are held by another program. Nothing was changed for these mods - close the game and its launcher, then press Install."), subject);
                case "access":
                    return string.Format(Loc("Mods.FailAccess",
                        "Windows refused access while installing {0}. Nothing was changed for these mods - check the folder permissions or your antivirus, then press Install."), subject);
                case "path":
                    return string.Format(Loc("Mods.FailPathTooLong",
                        "The path is too long for Windows while installing {0}. Nothing was changed for these mods - the game sits too deep in the folder tree."), subject);
                case "patch":
                    return string.Format(Loc("Mods.FailPatch",
                        "{0} could not be adjusted: the file it edits is not the one this option expects. Nothing was changed for these mods, and retrying will not help - report it with the diagnostic logs if you need this option."), subject);
                default:
                    return string.Format(Loc("Mods.FailMixed",
                        "{0} could not be installed. Nothing was changed for these mods - see the log for what went wrong."), subject);
            }
        }

        /// <summary>
        /// Groups the stable tags the install writes into the couple of causes
        /// that change what the player should do.
        /// </summary>
        private static string? FailureKind(string? tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return null;
            }

            // Any tag starting with NET_ is treated as a network failure, whatever its case.
            if (tag.StartsWith("NET_", StringComparison.OrdinalIgnoreCase))
            {
                return "network";
            }

            // The rest are compared upper-cased, so "disk_full" maps to "disk".
            switch (tag.ToUpperInvariant())
            {
                case "ARCHIVE_CORRUPT":
                case "PACKAGE_MISMATCH":
                    return "package";
                case "DISK_FULL":
                    return "disk";
                case "FILE_LOCKED":
                    return "locked";
                case "ACCESS_DENIED":
                    return "access";
                case "PATH_TOO_LONG":
                    return "path";
                case "PATCH_FAILED":
                case "PATCH_UNSUPPORTED":
                    return "patch";
                default:
                    return null;
            }
        }

        private void RebuildSelectedPanel()
        {
            List<SelectedCategoryGroup> wanted = new List<SelectedCategoryGroup>();
            foreach (CategoryItem category in Categories)
            {
                SelectedCategoryGroup? group = null;
                // The set is per category, so several checked mods under one owner give one row. A
                // unit can still appear once in each category.
                HashSet<ModItem> seen = new HashSet<ModItem>();
                foreach (ModItem checkedMod in category.Groups
                                                       .SelectMany(g => g.Mods)
                                                       .SelectMany(Flatten)
                                                       .Where(m => m.IsChecked))
                {
                    // Shared options never get a row of their own.
                    if (checkedMod.IsSharedOption)
                    {
                        continue;
                    }
                    // The unit behind this row: its containing option if
                    // any, otherwise the row itself.
                    ModItem unit = OptionOwner(checkedMod) ?? checkedMod;
                    if (!seen.Add(unit))
                    {
                        continue;
                    }
                    group ??= new SelectedCategoryGroup
                    {
                        CategoryDisplayName = category.DisplayName,
                        Category = category
                    };
                    group.Items.Add(new SelectedEntry
                    {
                        Text = SelectedEntryText(unit, group.CategoryDisplayName),
                        Mod = unit,
                        Target = DeepestChecked(unit),
                        Structure = BuildStructure(unit)
                    });
                }
                if (group != null)
                {
                    wanted.Add(group);
                }
            }

            ApplySelectedPanel(wanted);
        }

        /// <summary>
        /// The text of a selection row: the unit's parent or group name followed
        /// by its own, or its own alone when there is no such name or it repeats
        /// the category heading.
        /// </summary>
        private static string SelectedEntryText(ModItem unit, string heading)
        {
            // The prefix is the parent's name, or the group name when the parent or its name is
            // null.
            string prefix = unit.Parent?.Name ?? unit.GroupName;
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return unit.Name;
            }

            // The check trims and ignores case. A parent "Crosshairs" under the heading
            // "crosshairs " gives just "Classic", not "Crosshairs -> Classic".
            if (!string.IsNullOrWhiteSpace(heading) && string.Equals(prefix.Trim(), heading.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return unit.Name;
            }

            return prefix + " -> " + unit.Name;
        }

        /// <summary>
        /// Reuses the rows already shown while the selection changes, rather
        /// than emptying the panel and refilling it.
        /// </summary>
        private void ApplySelectedPanel(List<SelectedCategoryGroup> wanted)
        {
            // Stale groups are removed from the end first, so the indexes still to be visited stay
            // valid.
            for (int i = SelectedGroups.Count - 1; i >= 0; i--)
            {
                SelectedCategoryGroup live = SelectedGroups[i];
                // Groups are matched by category object, not by name.
                if (!wanted.Any(w => ReferenceEquals(w.Category, live.Category)))
                {
                    SelectedGroups.RemoveAt(i);
                }
            }

            for (int wantedIndex = 0; wantedIndex < wanted.Count; wantedIndex++)
            {
                SelectedCategoryGroup want = wanted[wantedIndex];
                SelectedCategoryGroup? group = null;
                for (int i = 0; i < SelectedGroups.Count; i++)
                {
                    if (ReferenceEquals(SelectedGroups[i].Category, want.Category))
                    {
                        group = SelectedGroups[i];
                        break;
                    }
                }

                if (group is null)
                {
                    // An unmatched group is inserted at its wanted position, clamped to the
                    // current count.
                    SelectedGroups.Insert(Math.Min(wantedIndex, SelectedGroups.Count), want);
                    continue;
                }

                int at = SelectedGroups.IndexOf(group);
                if (group.CategoryDisplayName != want.CategoryDisplayName)
                {
                    // A changed heading swaps in the new group whole, rows included, without
                    // merging.
                    SelectedGroups[at] = want;
                    continue;
                }

                // A group already at its wanted position is left in place. Otherwise it is moved
                // there.
                if (at != wantedIndex && wantedIndex < SelectedGroups.Count)
                {
                    SelectedGroups.Move(at, wantedIndex);
                }

                MergeEntries(group.Items, want.Items);
            }
        }

        private static void MergeEntries(ObservableCollection<SelectedEntry> live, ObservableCollection<SelectedEntry> wanted)
        {
            // Rows are matched by their Mod reference. Rows whose mod is no longer wanted are
            // removed from the end backwards.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                SelectedEntry row = live[i];
                if (!wanted.Any(w => ReferenceEquals(w.Mod, row.Mod)))
                {
                    live.RemoveAt(i);
                }
            }

            for (int wantedIndex = 0; wantedIndex < wanted.Count; wantedIndex++)
            {
                SelectedEntry want = wanted[wantedIndex];
                int at = -1;
                for (int i = 0; i < live.Count; i++)
                {
                    if (ReferenceEquals(live[i].Mod, want.Mod))
                    {
                        at = i;
                        break;
                    }
                }

                if (at < 0)
                {
                    live.Insert(Math.Min(wantedIndex, live.Count), want);
                    continue;
                }

                // Text and Structure are compared by string value and Target by reference. A row
                // that changed is replaced in its current slot, and only an unchanged row is
                // moved.
                if (live[at].Text != want.Text || live[at].Structure != want.Structure || !ReferenceEquals(live[at].Target, want.Target))
                {
                    live[at] = want;
                }
                else if (at != wantedIndex && wantedIndex < live.Count)
                {
                    live.Move(at, wantedIndex);
                }
            }
        }

        /// <summary>
        /// The mod a selection row stands for: the outermost ancestor that is a
        /// selection container or offers variants.
        /// </summary>
        private static ModItem? OptionOwner(ModItem mod)
        {
            ModItem? owner = null;
            // The loop walks to the root without stopping, so the outermost qualifying ancestor
            // wins. For a mod under container B, which sits under variant-offering A, the owner is
            // A.
            for (ModItem? parent = mod.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.IsSelectionContainer || parent.OffersVariants)
                {
                    owner = parent;
                }
            }

            // Null means no ancestor qualifies, and the caller then uses the mod itself.
            return owner;
        }

        private static ModItem DeepestChecked(ModItem mod)
        {
            ModItem node = mod;
            while (true)
            {
                // At each level the first child with IsBranchChecked is followed. The walk stops
                // at the first node that has no such child, which may be the unit itself.
                ModItem? checkedChild = node.Children.FirstOrDefault(child => child.IsBranchChecked);
                if (checkedChild is null)
                {
                    return node;
                }

                node = checkedChild;
            }
        }

        /// <summary>
        /// The full set of everything checked under the unit, one line per
        /// level with four spaces each. Null when nothing under the unit is
        /// checked.
        /// </summary>
        private static string? BuildStructure(ModItem mod)
        {
            List<string> lines = new List<string>();
            AppendStructure(mod, 0, lines);
            // An empty list means nothing below the unit is checked, and null is returned instead
            // of an empty string.
            return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : null;
        }

        private static void AppendStructure(ModItem node, int level, List<string> lines)
        {
            foreach (ModItem child in node.Children)
            {
                // A child is listed when it or any of its descendants is checked, which keeps the
                // path down to a deep checked leaf.
                if (!Flatten(child).Any(descendant => descendant.IsChecked))
                {
                    continue;
                }

                // Each level adds four spaces. A child "Color" with a checked child "Red" gives
                // "Color" and then "    Red".
                lines.Add(new string(' ', level * 4) + child.Name);
                AppendStructure(child, level + 1, lines);
            }
        }
    }
}
