/*
 * Builds the Mods tab's view model and handles saved presets. The constructor wires every command
 * to this class's actions. It then builds the categories from the catalog, or from a placeholder
 * when there is none, and picks a starting category and mod. It shows the last preset's name
 * without applying it, and only then sets the gate state, the pending-change state and the undo
 * history. Presets are XML files in a folder under the user's Documents folder. Saving writes the
 * ticked mods, loading clears every tick and applies the file's ids, refreshing lists the files
 * with their mod counts, and importing copies a file under a free name before applying it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using Microsoft.Win32;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>The Mods tab's state, its commands and the saved presets.</summary>
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// These collections are get-only, so the view always binds to the same instances; Presets,
        /// for one, is cleared and refilled in place rather than replaced.
        /// </summary>
        public ObservableCollection<CategoryItem> Categories { get; } = new ObservableCollection<CategoryItem>();
        public ObservableCollection<ModGroup> VisibleGroups { get; } = new ObservableCollection<ModGroup>();
        public ObservableCollection<SelectedCategoryGroup> SelectedGroups { get; } = new ObservableCollection<SelectedCategoryGroup>();
        public ObservableCollection<PresetEntry> Presets { get; } = new ObservableCollection<PresetEntry>();

        /// <summary>
        /// Each history entry maps a mod to its ticked state, and _historyIndex points at the
        /// current entry; -1 means no entry has been taken yet.
        /// </summary>
        readonly List<Dictionary<ModItem, bool>> _history = new List<Dictionary<ModItem, bool>>();
        int _historyIndex = -1;
        List<ModConflict> _conflicts = new List<ModConflict>();
        readonly List<ModItem> _searchMatches = new List<ModItem>();
        readonly Queue<double> _stepDurations = new Queue<double>();
        readonly Queue<double> _speedSamples = new Queue<double>();
        List<CatalogMod> _outdated = new List<CatalogMod>();
        List<List<ModItem>> _sharedOptionFamilies = new List<List<ModItem>>();
        List<ModItem> _sharedOptions = new List<ModItem>();
        SelectionSync _manifestRetrySync;
        DateTime _lastPlayClick;
        string _searchText = string.Empty;
        string _installStatus;
        string _statusSize;
        string _statusPercent;
        string _statusSpeed;
        string _statusEta;
        string _draftMessage;
        string _gateMessage;
        string _noticeText;
        string _installFailureText;
        string _gameVersion;
        string _gameRegion;
        string _appUpdateVersion = string.Empty;

        /// <summary>
        /// The catalog may be null, in which case a placeholder catalog is built instead. Commands
        /// are created first, then the categories, and the starting selections last, because those
        /// selections read the categories that were just built.
        /// </summary>
        public ModsViewModel(ConfigurationService configuration, CatalogData catalog)
        {
            _configuration = configuration;
            _catalog = catalog;

            // The second delegate given to a RelayCommand is its enabled test; for example, Retry
            // is only offered while IsCatalogMissing holds.
            RetryCatalogCommand = new RelayCommand(_ => RetryCatalogLoad(), _ => IsCatalogMissing);
            SearchNextCommand = new RelayCommand(_ => SearchStep(1), _ => SearchJumpActive);
            SearchPrevCommand = new RelayCommand(_ => SearchStep(-1), _ => SearchJumpActive);
            ShowOutdatedOnlyCommand = new RelayCommand(_ => OutdatedFilterActive = true);
            ShowAllModsCommand = new RelayCommand(_ => OutdatedFilterActive = false);
            InstallDespiteManifestCommand = new RelayCommand(_ => OverrideManifestBlock(), _ => CanOverrideManifest);
            ResetCommand = new RelayCommand(_ => ResetSelection(), _ => CanReset);
            UndoCommand = new RelayCommand(_ => StepHistory(-1), _ => CanUndo);
            RedoCommand = new RelayCommand(_ => StepHistory(1), _ => CanRedo);
            PlayCommand = new RelayCommand(_ => LaunchGame(), _ => !IsBusy && ActiveClientPath != null);
            // The game's arguments for these two starts are not known here, so they stay unavailable.
            PlaySafeModeCommand = new RelayCommand(_ => { }, _ => false);
            PlayDefaultGraphicsCommand = new RelayCommand(_ => { }, _ => false);
            // One main button does two jobs: it launches the game when ShowPlayButton is true, and
            // otherwise applies the pending changes.
            InstallOrPlayCommand = new RelayCommand(_ =>
            {
                if (ShowPlayButton) LaunchGame();
                else ApplyPendingChanges();
            }, _ => MainButtonEnabled);
            ToggleModCommand = new RelayCommand(parameter => ToggleMod(parameter as ModItem));
            JumpToModCommand = new RelayCommand(parameter =>
            {
                // The search text is cleared first, so the jump happens with no search filter
                // active.
                SearchText = string.Empty;
                JumpToMod(parameter as ModItem, true);
            });
            // A parameter that is not a ModItem becomes null, and the ?. call then does nothing.
            UncheckModCommand = new RelayCommand(parameter => (parameter as ModItem)?.ClearSelection());
            UncheckCategoryCommand = new RelayCommand(parameter =>
            {
                // Accepts either a CategoryItem or a row from the selected list (a
                // SelectedCategoryGroup), and clears the mods of every group in that category; any
                // other parameter is ignored.
                CategoryItem category = parameter as CategoryItem ?? (parameter as SelectedCategoryGroup)?.Category;
                if (category != null) ModItem.ClearSelectionBranches(category.Groups.SelectMany(g => g.Mods));
            });
            OpenLinkCommand = new RelayCommand(parameter =>
            {
                // Any exception, including the one raised when the parameter is not a string, is
                // logged rather than rethrown.
                try { Process.Start(parameter as string); }
                catch (Exception ex) { Logger.Error("Failed to open link: " + parameter, ex); }
            });
            PlayMovieCommand = new RelayCommand(_ => PlayMovie());
            // Stop only raises the cancel flag; nothing is interrupted here.
            StopCommand = new RelayCommand(_ => _cancelRequested = true, _ => IsBusy);
            ReinstallCommand = new RelayCommand(_ => ApplyPendingChanges(true), _ => CanReinstall);
            ToggleExpandAllCommand = new RelayCommand(_ => ToggleExpandAll());
            SavePresetCommand = new RelayCommand(_ => SavePreset());
            LoadPresetCommand = new RelayCommand(_ => LoadPreset());
            UpdatePresetCommand = new RelayCommand(_ => UpdateSelectedPreset(), _ => HasSelectedPreset);
            DeletePresetCommand = new RelayCommand(_ => DeleteSelectedPreset(), _ => HasSelectedPreset);
            RefreshPresetsCommand = new RelayCommand(_ => RefreshPresets());
            CopyShareCodeCommand = new RelayCommand(_ => CopyShareCode(), _ => HasSelection);
            ImportShareCodeCommand = new RelayCommand(_ => ImportShareCode(), _ => !string.IsNullOrWhiteSpace(ShareCodeText));

            LocalizationService.LanguageChanged += OnLanguageChanged;

            if (catalog != null) BuildFromCatalog(catalog);
            else BuildPlaceholderCatalog();
            // Prefers the first category that is available, falls back to the first of any kind,
            // and gives null when there are no categories.
            SelectedCategory = Categories.FirstOrDefault(c => !c.IsUnavailable) ?? Categories.FirstOrDefault();
            // Takes the first mod of the first group whose block is visible, or null if there is
            // none.
            SelectedMod = VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods).FirstOrDefault();

            // The last preset is shown in the combo, not applied: the ticks come from the game folder.
            RefreshPresets();
            // The name is compared case-insensitively, and ReselectPreset only shows it in the
            // combo.
            string lastPreset = _configuration.Config.Options.LastPreset;
            if (Presets.Any(p => string.Equals(p.Name, lastPreset, StringComparison.OrdinalIgnoreCase)))
                ReselectPreset(lastPreset);

            UpdateGateState();
            RaisePendingChanged();
            // This runs after the initial ticks are in place, so the history starts from them.
            ResetSelectionHistory();
        }

        /// <summary>Every visible header, banner and parent row is open.</summary>
        public bool AreAllVisibleExpanded => VisibleGroups.Where(g => g.BlockVisible).All(g =>
            (!g.ShowHeader || g.IsExpanded) && (!g.ShowCategoryBanner || g.CategoryExpanded)
            && g.Mods.SelectMany(Flatten).All(m => !m.SearchVisible || !m.HasChildren || m.IsExpanded));

        void ToggleExpandAll()
        {
            // If everything is already open, this collapses all; if even one thing is closed, it
            // expands all.
            bool expand = !AreAllVisibleExpanded;
            // The flag is set only while the loop runs, and the finally block clears it even if a
            // setter throws.
            _bulkExpansion = true;
            try
            {
                foreach (ModGroup group in VisibleGroups.Where(g => g.BlockVisible))
                {
                    if (group.ShowCategoryBanner) group.CategoryExpanded = expand;
                    if (group.ShowHeader) group.IsExpanded = expand;
                    // Flatten walks the nested mods. Unlike the check in AreAllVisibleExpanded,
                    // this step also sets parents that the search hides.
                    foreach (ModItem mod in group.Mods.SelectMany(Flatten).Where(m => m.HasChildren)) mod.IsExpanded = expand;
                }
            }
            finally
            {
                _bulkExpansion = false;
            }
            // The configuration is saved once, after all the changes. Because
            // AreAllVisibleExpanded is computed, its change has to be raised by hand.
            _configuration.Save();
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
        }

        void ToggleMod(ModItem mod)
        {
            if (mod == null || mod.IsUnavailable) return;
            // A sub-category row has no tick, so clicking it opens or closes it instead.
            if (mod.IsSubCategory)
            {
                mod.IsExpanded = !mod.IsExpanded;
                return;
            }
            // A parent that requires a choice keeps the one it has.
            if (mod.IsChecked && mod.IsRadio && mod.Parent != null && mod.Parent.RequireRadio) return;
            mod.IsChecked = !mod.IsChecked;
        }

        void CopyShareCode()
        {
            try
            {
                // Gathers the ids of all ticked mods in AllMods order. A null result from the
                // encoder is taken to mean nothing is selected.
                string code = ShareCodeService.Encode(AllMods().Where(m => m.IsChecked).Select(m => m.Id));
                if (code == null)
                {
                    SetNotice(Loc("ShareCode.NothingSelected", "Nothing is selected, so there is no share code to copy."), 5);
                    return;
                }
                // If this or the encoding fails, the catch only logs it, and the user sees no
                // notice.
                Clipboard.SetText(code);
                SetNotice(Loc("ShareCode.Copied", "Share code copied to the clipboard."), 5);
                Logger.Info("Share code copied");
            }
            catch (Exception ex)
            {
                Logger.Error("Share code copy failed", ex);
            }
        }

        /// <summary>With /TESTMSG: sample text in the message lines, to check their layout.</summary>
        void ShowTestMessages()
        {
            SetNotice("Test notice: a short line that clears itself after a while.", 0);
            InstallFailureText = "Test failure: Demo Mod A, Demo Mod B could not be installed. Nothing was changed for these mods - see the log for what went wrong.";
            Logger.Info("Test messages shown (/TESTMSG)");
        }

        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder.
        /// </summary>
        static string PresetFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Calvomex_Modpack_Presets", "WoWs_Manager");

        /// <summary>
        /// The name is used as given, with only the preset extension added.
        /// </summary>
        static string PresetPath(string name) => Path.Combine(PresetFolder, name + Brand.PresetExtension);

        /// <summary>
        /// The invariant culture keeps the digits stable across languages, and hyphens stand in for
        /// colons because colons are not allowed in Windows file names.
        /// </summary>
        public static string TimestampedPresetName(DateTime now) => "Preset " + now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);

        /// <summary>The ticked mods, in tree order, as a preset file holds them.</summary>
        XDocument BuildPresetDocument()
        {
            // The root is a Preset element that records the game. Each ticked mod that has a
            // non-empty id becomes a Mod element, with its id as an attribute and its name as the
            // text. Ticked mods without an id are left out.
            return new XDocument(new XElement("Preset", new XAttribute("Game", Brand.GameId),
                AllMods().Where(m => m.IsChecked && !string.IsNullOrEmpty(m.Id))
                    .Select(m => new XElement("Mod", new XAttribute("Id", m.Id), m.Name ?? string.Empty))));
        }

        /// <summary>Replaces the ticks with the preset's; entries without an id match by name.</summary>
        void ApplyPresetFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    SetNotice(Loc("Presets.NotFound", "The preset file was not found."), 6);
                    return;
                }
                XElement root = XDocument.Load(path).Root;
                // A file with no Game attribute is accepted; only a different game, compared
                // case-insensitively, is refused.
                string game = (string)root?.Attribute("Game");
                if (!string.IsNullOrEmpty(game) && !game.Equals(Brand.GameId, StringComparison.OrdinalIgnoreCase))
                {
                    AppDialog.Show(string.Format(Loc("Presets.OtherGame", "This preset was saved for a different game ({0})."), game),
                        Loc("Presets.Title", "Presets"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Descendants finds Mod elements at any depth under the root, and a missing root
                // gives an empty list.
                List<XElement> entries = root?.Descendants("Mod").ToList() ?? new List<XElement>();
                var names = new HashSet<string>(entries.Where(e => string.IsNullOrEmpty((string)e.Attribute("Id"))).Select(e => e.Value),
                    StringComparer.OrdinalIgnoreCase);
                // Explicit ids come first, followed by the ids of mods whose names match name-only
                // entries. For example, the entries {Id="a"} and {no id, text "Foo"}, with a mod
                // named Foo whose id is "f", give the list ["a", "f"].
                List<string> ids = entries.Select(e => (string)e.Attribute("Id")).Where(id => !string.IsNullOrEmpty(id))
                    .Concat(AllMods().Where(m => m.Id != null && m.Name != null && names.Contains(m.Name)).Select(m => m.Id))
                    .ToList();

                // Every tick is cleared before the ids are applied, so a preset replaces the
                // selection instead of adding to it; the count shown is whatever ApplySelectionIds
                // returns.
                foreach (ModItem mod in AllMods()) mod.IsChecked = false;
                int applied = ApplySelectionIds(ids);
                SetNotice(string.Format(Loc("Presets.Applied", "Preset loaded: {0} mod(s) picked."), applied), 6);
                Logger.Info("Preset applied: " + path + " (" + applied + " mods)");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to apply preset " + path, ex);
            }
        }

        /// <summary>Lists the saved presets with their mod counts; the shown one stays if it still exists.</summary>
        public void RefreshPresets()
        {
            try
            {
                // The shown name is taken before the list is cleared, so it can be restored
                // afterwards.
                string shown = SelectedPreset;
                var found = new List<PresetEntry>();
                if (Directory.Exists(PresetFolder))
                {
                    // Only files with the preset extension are listed, sorted case-insensitively
                    // by path.
                    foreach (string file in Directory.GetFiles(PresetFolder, "*" + Brand.PresetExtension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        int count;
                        // A file that cannot be read is still listed, with a count of -1.
                        try { count = XDocument.Load(file).Root?.Descendants("Mod").Count() ?? 0; }
                        catch (Exception) { count = -1; }
                        found.Add(new PresetEntry(Path.GetFileNameWithoutExtension(file), count));
                    }
                }
                Presets.Clear();
                foreach (PresetEntry entry in found) Presets.Add(entry);
                // The remembered name is shown again only if a file of that name still exists;
                // otherwise the combo is set to null.
                ReselectPreset(found.Any(p => string.Equals(p.Name, shown, StringComparison.OrdinalIgnoreCase)) ? shown : null);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list the presets", ex);
            }
        }

        /// <summary>Shows a preset's name in the combo without applying it.</summary>
        void ReselectPreset(string name)
        {
            // The flag is cleared in the finally block even if the SelectedPreset setter throws.
            _reselecting = true;
            try { SelectedPreset = name; }
            finally { _reselecting = false; }
        }

        void SavePreset()
        {
            try
            {
                // The folder is created first so the dialog can open inside it.
                Directory.CreateDirectory(PresetFolder);
                var dialog = new SaveFileDialog
                {
                    InitialDirectory = PresetFolder,
                    FileName = TimestampedPresetName(DateTime.Now),
                    DefaultExt = Brand.PresetExtension,
                    Filter = "Calvomex's WoWs Mod Manager preset (*" + Brand.PresetExtension + ")|*" + Brand.PresetExtension
                };
                // If the dialog is cancelled, it returns null, which becomes false and ends the
                // method.
                if (!dialog.ShowDialog().GetValueOrDefault()) return;
                BuildPresetDocument().Save(dialog.FileName);
                Logger.Info("Preset saved: " + dialog.FileName);
                RefreshPresets();
                string name = Path.GetFileNameWithoutExtension(dialog.FileName);
                // The preset is remembered as LastPreset and shown only when it was saved into the
                // preset folder. A file saved elsewhere, such as on the desktop, is still written
                // but is neither listed nor remembered.
                if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(PresetPath(name)), StringComparison.OrdinalIgnoreCase))
                {
                    _configuration.Config.Options.LastPreset = name;
                    _configuration.Save();
                    ReselectPreset(name);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save preset", ex);
            }
        }

        /// <summary>A preset file opened from Explorer or handed to a second launch: offered, copied
        /// among the presets under a free name, and applied.</summary>
        public void OfferPresetImport(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Logger.Warn("Preset to import not found: " + path);
                    return;
                }
                string baseName = Path.GetFileNameWithoutExtension(path);
                // If the user declines, nothing is copied or applied.
                if (AppDialog.Show(string.Format(Loc("Presets.ImportConfirm", "Add the preset '{0}' to your presets and apply it now?"), baseName),
                        Loc("Presets.Title", "Presets"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                string name = baseName;
                // When the file already is the preset of that name in the folder, it is used where
                // it is and not copied.
                bool inPlace = string.Equals(Path.GetFullPath(path), Path.GetFullPath(PresetPath(name)), StringComparison.OrdinalIgnoreCase);
                // Finds the first free name: if "Ships" exists this tries "Ships (2)", then "Ships
                // (3)", and so on.
                for (int n = 2; !inPlace && File.Exists(PresetPath(name)); n++) name = baseName + " (" + n + ")";
                if (!inPlace)
                {
                    Directory.CreateDirectory(PresetFolder);
                    // File.Copy does not overwrite here, which is why the loop above looks for a
                    // free name first.
                    File.Copy(path, PresetPath(name));
                }
                Logger.Info("Preset imported: " + path + " as " + name);
                RefreshPresets();
                ApplyPresetByName(name);
            }
            catch (Exception ex)
            {
                Logger.Error("Preset import failed: " + path, ex);
            }
        }
    }
}
