/*
 * Keeps the list of game client folders for the clients page and keeps one of them marked active.
 * The list is built from the saved configuration and then merged with auto-detected installs. Each
 * row carries a summary of installed mods, built by walking the catalog tree against the installed
 * ids; ids with no catalog entry are listed as they are. Most changes to the list or the active
 * row go through PersistClients, which saves them and raises ActiveClientChanged. Anything that
 * writes into a client folder first makes sure the game there is closed, and mod removal runs on a
 * worker thread that sends its progress back to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

using Microsoft.Win32;

using Ookii.Dialogs.Wpf;

namespace Calvomex.ModManager.ViewModels;

public class ClientsViewModel : ObservableObject
{
    public ObservableCollection<GameClientItem> Clients { get; } = new();

    private readonly ConfigurationService _configuration;
    /// <summary>
    /// May be null (the constructor parameter defaults to null); then summaries and progress texts
    /// fall back to raw mod ids.
    /// </summary>
    private readonly CatalogData _catalog;

    public ClientsViewModel(ConfigurationService configuration, CatalogData? catalog = null)
    {
        _configuration = configuration;
        _catalog = catalog;

        AddClientCommand = new RelayCommand(_ => AddClientManually());
        RefreshCommand = new RelayCommand(_ => DetectAndMerge());
        RemoveClientCommand = new RelayCommand(p => { if (p is GameClientItem c) RemoveClient(c); });
        ToggleExpandCommand = new RelayCommand(p => { if (p is GameClientItem c) c.IsExpanded = !c.IsExpanded; });
        // The command is ignored unless the row has mods, no removal is already running on it, and
        // the game is not running or was closed on request.
        DeleteModsCommand = new RelayCommand(async p =>
        {
            if (p is GameClientItem c && c.HasMods && !c.IsDeleting && EnsureClientClosed(c.Path))
                await DeleteMods(c);
        });
        CopyListCommand = new RelayCommand(p => { if (p is GameClientItem c) CopyInstalledList(c); });
        // Clearing every row before marking the chosen one keeps exactly one row active;
        // PersistClients then saves the choice and raises ActiveClientChanged.
        SetActiveCommand = new RelayCommand(p =>
        {
            if (p is not GameClientItem c || c.IsActive) return;
            foreach (GameClientItem other in Clients)
                other.IsActive = false;
            c.IsActive = true;
            _configuration.Config.Options.ClientSelected = true;
            PersistClients();
            Logger.Info($"Active client: {c.Path}");
        });

        // Saved clients are loaded first, so detection matches them by path and keeps their active
        // flag and source, adding only folders not already listed.
        LoadFromConfig();
        DetectAndMerge();
    }

    /// <summary>
    /// Unlike RefreshInstalledNames, this also counts foreign files synchronously, so it suits a
    /// single row right after its mods changed.
    /// </summary>
    public void RefreshInstalledInfo(GameClientItem client)
    {
        // Four-space indent, the same one used for the rows' InstalledText.
        List<string> lines = BuildInstalledSummary(client.Path, "    ", out int count);
        client.ModsCount = count;
        client.ModsBytes = InstallService.InstalledBytes(client.Path);
        client.ForeignCount = InstallService.ForeignFileCount(client.Path);
        client.InstalledText = string.Join(Environment.NewLine, lines);
    }

    private void RefreshInstalledNames(GameClientItem client)
    {
        List<string> lines = BuildInstalledSummary(client.Path, "    ", out int count);
        client.ModsCount = count;
        client.InstalledText = string.Join(Environment.NewLine, lines);
        client.ModsBytes = InstallService.InstalledBytes(client.Path);
    }

    // The version and installed state are re-read on every call, so a game update made
    // elsewhere never leaves them stale.
    public void RefreshCounts()
    {
        foreach (GameClientItem client in Clients)
        {
            try
            {
                string version = GameClientService.ModsVersion(client.Path);
                // An empty version leaves the previous one in place; a failed read is logged and
                // the row's mod summary is still refreshed below.
                if (!string.IsNullOrEmpty(version))
                {
                    if (!string.Equals(client.Version, version, StringComparison.OrdinalIgnoreCase))
                        Logger.Info($"Client version changed: {client.Path} {client.Version} -> {version}");

                    client.Version = version;
                    client.DisplayVersion = GameClientService.DisplayVersion(client.Path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not re-read the version of {client.Path}", ex);
            }

            RefreshInstalledNames(client);
        }

        // The worker thread walks a snapshot, so rows added or removed on the UI thread meanwhile
        // do not disturb its loop.
        List<GameClientItem> rows = Clients.ToList();
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        Task.Run(() =>
        {
            foreach (GameClientItem client in rows)
            {
                int foreign;
                try
                {
                    foreign = InstallService.ForeignFileCount(client.Path);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Cannot measure installed mods in {client.Path}", ex);
                    // A failed count skips only that row, which keeps its previous ForeignCount.
                    continue;
                }

                // With no application dispatcher the value is set directly from the worker thread;
                // otherwise it is posted to the UI thread.
                if (dispatcher == null)
                    client.ForeignCount = foreign;
                else
                    dispatcher.BeginInvoke(new Action(() => client.ForeignCount = foreign));
            }
        });
    }

    /// <summary>
    /// Builds the text summary of one folder, for example with ids {a, a.opt, x} and catalog
    /// category Visual, group Sights, mod a with child a.opt and indent "    ": "Visual:", "
    /// Sights:", "        + A", "            Opt", then "    + x", with modCount 2.
    /// </summary>
    private List<string> BuildInstalledSummary(string clientPath, string indent, out int modCount)
    {
        modCount = 0;
        List<string> lines = new();
        // Case-insensitive set; ids are removed as catalog mods claim them, so whatever is left at
        // the end has no catalog entry.
        HashSet<string> ids = new(InstallService.InstalledIds(clientPath), StringComparer.OrdinalIgnoreCase);
        string lang = LocalizationService.CurrentCode;

        if (_catalog != null)
        {
            foreach (CatalogCategory category in _catalog.Categories)
            {
                List<string> block = new();
                foreach (CatalogGroup group in category.Groups)
                {
                    List<CatalogMod> topInstalled = group.Mods
                        .Where(m => FlattenCatalogMod(m).Any(node => ids.Contains(node.Id)))
                        .ToList();

                    if (topInstalled.Count == 0)
                        continue;

                    string? groupTitle = CatalogData.PickLoc(group.Locs, lang)?.Name;
                    bool grouped = !string.IsNullOrWhiteSpace(groupTitle);
                    if (grouped)
                        block.Add(indent + groupTitle + ":");

                    // Without a group title the mods sit one level under the category instead of
                    // two.
                    string modIndent = grouped ? indent + indent : indent;
                    foreach (CatalogMod mod in topInstalled)
                    {
                        block.Add(modIndent + "+ " + (CatalogData.PickLoc(mod.Locs, lang)?.Name ?? mod.Id));
                        // Only top-level mods are counted; options listed beneath them add nothing
                        // to modCount.
                        modCount++;
                        AppendInstalledOptions(mod, ids, lang, modIndent + indent, indent, block);

                        // Removing the whole subtree means a mod found in two catalog places is
                        // listed only the first time and does not reappear as an unknown id.
                        foreach (CatalogMod node in FlattenCatalogMod(mod))
                            ids.Remove(node.Id);
                    }
                }

                // Categories with nothing installed produce no heading.
                if (block.Count > 0)
                {
                    lines.Add((CatalogData.PickLoc(category.Locs, lang)?.Name ?? category.Id) + ":");
                    lines.AddRange(block);
                }
            }
        }

        // Ids not found in the catalog (all of them when there is no catalog) are listed in sorted
        // order, each counted as one mod.
        foreach (string id in ids.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
        {
            lines.Add(indent + "+ " + id);
            modCount++;
        }

        return lines;
    }

    /// <summary>
    /// Lists each child that has an installed node in its subtree, then recurses one step deeper,
    /// so options nest by their catalog depth.
    /// </summary>
    private static void AppendInstalledOptions(CatalogMod mod, HashSet<string> ids, string lang, string indent, string step, List<string> lines)
    {
        foreach (CatalogMod child in mod.Children)
        {
            if (!FlattenCatalogMod(child).Any(node => ids.Contains(node.Id)))
                continue;

            lines.Add(indent + (CatalogData.PickLoc(child.Locs, lang)?.Name ?? child.Id));
            AppendInstalledOptions(child, ids, lang, indent + step, step, lines);
        }
    }

    /// <summary>
    /// Copies a report of system line, client name and source, path, timestamp, a blank line and
    /// the summary with a two-space indent; any failure, including a clipboard error, is only
    /// logged.
    /// </summary>
    private void CopyInstalledList(GameClientItem client)
    {
        try
        {
            StringBuilder sb = new();
            sb.AppendLine(DescribeSystem());
            sb.AppendLine($"{client.DisplayName} ({client.Source})");
            sb.AppendLine(client.Path);
            sb.AppendLine($"[{DateTime.Now:dd.MM.yyyy HH:mm:ss}]");
            sb.AppendLine();
            foreach (string line in BuildInstalledSummary(client.Path, "  ", out _))
                sb.AppendLine(line);

            Clipboard.SetText(sb.ToString());
            Logger.Info($"Installed mods list copied to clipboard for {client.Path}");
        }
        catch (Exception ex)
        {
            Logger.Error("Copy installed list failed", ex);
        }
    }

    /// <summary>
    /// The build number is taken from the registry when it can be read and parsed; otherwise the
    /// value from Environment.OSVersion is kept.
    /// </summary>
    private static string DescribeSystem()
    {
        int build = Environment.OSVersion.Version.Build;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key?.GetValue("CurrentBuildNumber") is string s && int.TryParse(s, out int b))
                build = b;
        }
        catch { }

        // Builds at 22000 or above are named Windows 11, e.g. build 22631 with 16 GB gives
        // "Windows 11 (10.0.22631) x64 [16 GB]".
        string os = build >= 22000 ? "Windows 11" : "Windows 10";
        string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

        long ram = TotalRamGb();
        // The RAM part is left out when the size could not be read.
        string ramText = ram > 0 ? $" [{ram} GB]" : string.Empty;

        return $"{os} (10.0.{build}) {arch}{ramText}";
    }

    /// <summary>
    /// Mirrors the Win32 MEMORYSTATUSEX layout field by field; as a class it is passed by
    /// reference, so the call fills this instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MemoryStatus
    {
        /// <summary>
        /// The API expects the structure size in this first field before the call.
        /// </summary>
        public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);

    /// <summary>
    /// Rounds total physical memory to whole gigabytes, e.g. 17,045,651,456 bytes / 1,073,741,824 =
    /// 15.87, giving 16; a failed call or any exception yields 0.
    /// </summary>
    private static long TotalRamGb()
    {
        try
        {
            MemoryStatus status = new();
            return GlobalMemoryStatusEx(status)
                ? (long)Math.Round(status.TotalPhys / (1024.0 * 1024 * 1024))
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Depth-first, pre-order: the mod itself first, then each child's subtree in order.
    /// </summary>
    private static IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
    {
        yield return mod;
        foreach (CatalogMod child in mod.Children)
            foreach (CatalogMod node in FlattenCatalogMod(child))
                yield return node;
    }

    /// <summary>
    /// Looks up a localized string resource and falls back to the given text when there is no
    /// application or the key does not resolve to a string.
    /// </summary>
    private static string Loc(string key, string fallback)
    {
        return Application.Current?.TryFindResource(key) as string ?? fallback;
    }

    /// <summary>
    /// Anything that writes to a client's folder asks for the game to be closed first and
    /// only proceeds once it is.
    /// </summary>
    private static bool EnsureClientClosed(string clientPath)
    {
        // Returns true only when the game is not running, or the user agreed to close it and
        // CloseClient reported success.
        if (!GameClientService.IsClientRunning(clientPath))
            return true;

        if (AppDialog.Show(
                Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.\n\nClose the game client now?"),
                Loc("Clients.RemoveTitle", "Attention"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }

        return GameClientService.CloseClient(clientPath);
    }

    /// <summary>
    /// Carries the client path and is raised after mods in that folder were uninstalled.
    /// </summary>
    public event Action<string>? ModsChanged;

    /// <summary>
    /// Saved folders that no longer hold a client are skipped; the saved list is only rewritten on
    /// the next PersistClients.
    /// </summary>
    private void LoadFromConfig()
    {
        foreach (ClientConfig saved in _configuration.Config.Clients)
        {
            DetectedClient? detected = GameClientService.FromFolder(saved.Path);
            if (detected == null)
            {
                Logger.Info($"Saved client no longer valid, dropping: {saved.Path}");
                continue;
            }

            // A saved source wins; otherwise a path containing "steamapps" is marked Steam, and in
            // any other case the detected source stays.
            if (!string.IsNullOrEmpty(saved.Source))
                detected.Source = saved.Source;
            else if (saved.Path.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) >= 0)
                detected.Source = "Steam";

            Clients.Add(ToItem(detected, saved.IsActive));
        }
    }

    /// <summary>
    /// Existing rows, matched by path ignoring case, get fresh version, region and name but keep
    /// their active flag and source; new finds are added inactive.
    /// </summary>
    private void DetectAndMerge()
    {
        bool changed = false;

        foreach (DetectedClient detected in GameClientService.Detect())
        {
            GameClientItem? existing = Clients.FirstOrDefault(c =>
                string.Equals(c.Path, detected.Path, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                if (!string.Equals(existing.Version, detected.Version, StringComparison.OrdinalIgnoreCase))
                    Logger.Info($"Client version changed: {existing.Path} {existing.DisplayVersion} -> {detected.DisplayVersion}");

                existing.Version = detected.Version;
                existing.DisplayVersion = detected.DisplayVersion;
                existing.Region = detected.Region;
                existing.DisplayName = detected.DisplayName;
            }
            else
            {
                Clients.Add(ToItem(detected, false));
                changed = true;
                Logger.Info($"Auto-detected client ({detected.Source}): {detected.Path}");
            }
        }

        EnsureSingleActive();

        // Saving is done only when a row was added; the refreshed fields are not among those
        // PersistClients writes.
        if (changed)
            PersistClients();
    }

    private void AddClientManually()
    {
        VistaFolderBrowserDialog dialog = new()
        {
            Description = "Choose a game client folder",
            UseDescriptionForTitle = true
        };

        string search = SuggestClientSearchFolder();
        // The picker opens in a suggested folder, passed with a trailing backslash.
        if (!string.IsNullOrEmpty(search))
            dialog.SelectedPath = search.EndsWith(@"\") ? search : search + @"\";

        if (dialog.ShowDialog() != true)
            return;

        DetectedClient? detected = GameClientService.FromFolder(dialog.SelectedPath);
        if (detected == null)
        {
            Logger.Info($"Manual client rejected (no WorldOfWarships64.exe): {dialog.SelectedPath}");
            AppDialog.Show(
                string.Format(Loc("Clients.NotAClient",
                    "{0}\n\nis not a game folder - {1} is nowhere in it.\n\nPick the folder the game is installed in: the one that holds {1}, or a folder above it."),
                    dialog.SelectedPath, "WorldOfWarships64.exe"),
                Loc("Clients.RemoveTitle", "Attention"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A folder already listed is ignored without a message.
        if (Clients.Any(c => string.Equals(c.Path, detected.Path, StringComparison.OrdinalIgnoreCase)))
            return;

        Clients.Add(ToItem(detected, false));
        // The new row is inactive, so it becomes active only if no row was active before, e.g.
        // when it is the first client.
        EnsureSingleActive();
        PersistClients();
        Logger.Info($"Client added manually: {detected.Path}");
    }

    /// <summary>
    /// The start folder of the manual picker: the parent of a known client if there is one,
    /// else the first common games folder that exists, else the root of the system drive.
    /// </summary>
    private string SuggestClientSearchFolder()
    {
        // The active row is preferred, else the first row; its parent folder is usually where
        // other installs sit.
        GameClientItem? from = Clients.FirstOrDefault(client => client.IsActive) ?? Clients.FirstOrDefault();
        if (from != null && !string.IsNullOrEmpty(from.Path))
        {
            try
            {
                DirectoryInfo? parent = Directory.GetParent(from.Path);
                if (parent != null && parent.Exists)
                    return parent.FullName;
            }
            catch (Exception ex) { Logger.Error("Could not take the parent of a known client folder", ex); }
        }

        // Probed in this order; the first existing folder wins.
        string[] candidates =
        {
            @"C:\Games",
            @"D:\Games",
            @"E:\Games",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Wargaming.net"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Wargaming.net")
        };

        foreach (string candidate in candidates)
        {
            try
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }
            catch (Exception ex) { Logger.Error($"Could not probe a candidate game folder: {candidate}", ex); }
        }

        // Root of the drive holding Windows, e.g. "C:\".
        return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!;
    }

    /// <summary>
    /// Makes the chosen folder an entry in the list and the active one, used by the
    /// migration prompt.
    /// </summary>
    public bool ActivateClientFolder(string path)
    {
        // Returns false without touching the list when the folder is not a game client.
        DetectedClient? detected = GameClientService.FromFolder(path);
        if (detected == null)
        {
            Logger.Info($"Migration client rejected (no WorldOfWarships64.exe): {path}");
            return false;
        }

        GameClientItem? existing = Clients.FirstOrDefault(c =>
            string.Equals(c.Path, detected.Path, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            existing = ToItem(detected, false);
            Clients.Add(existing);
        }

        foreach (GameClientItem c in Clients)
            c.IsActive = false;

        // Every other row is cleared first, so exactly one row is active.
        existing.IsActive = true;
        _configuration.Config.Options.ClientSelected = true;
        PersistClients();
        ActiveClientChanged?.Invoke();
        Logger.Info($"Active client set by migration: {existing.Path}");
        return true;
    }

    /// <summary>Raised when the active client changes, so the Mods cards can re-read their state.</summary>
    public event Action? ActiveClientChanged;

    /// <summary>
    /// Zero or several active rows are reset so that only the first row is active; an empty list is
    /// left alone.
    /// </summary>
    private void EnsureSingleActive()
    {
        if (Clients.Count == 0)
            return;

        if (Clients.Count(c => c.IsActive) != 1)
        {
            foreach (GameClientItem c in Clients)
                c.IsActive = false;

            Clients[0].IsActive = true;
        }
    }

    /// <summary>The client currently marked active.</summary>
    public GameClientItem? ActiveClient => Clients.FirstOrDefault(c => c.IsActive);

    /// <summary>
    /// Three cases: an unreadable manifest asks whether to drop the row and leave the mods;
    /// installed mods need confirmation, a closed game and a full uninstall; with no mods the row
    /// is removed without asking.
    /// </summary>
    private void RemoveClient(GameClientItem client)
    {
        ManifestState state = InstallService.ReadState(client.Path);
        if (!state.Ok)
        {
            if (AppDialog.Show(
                    Loc("Clients.ManifestUnreadable",
                        "The list of installed mods in this game folder could not be read, so the modifications installed there cannot be uninstalled. Close the game and anything else using that folder, then try again.\n\nRemove this client from the list anyway?\nThe installed modifications will be left in the game folder."),
                    Loc("Clients.RemoveTitle", "Attention"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Logger.Warn($"Client removal declined, manifest unreadable: {client.Path}: {state.Error}");
                return;
            }

            Logger.Warn($"Client removed with an unreadable manifest, mods left in place: {client.Path}: {state.Error}");
        }
        else if (InstallService.InstalledCount(state) > 0)
        {
            if (AppDialog.Show(
                    string.Format(Loc("Clients.RemoveQuestion", "Remove '{0}' from the list?\n\nAll installed modifications will be uninstalled!\nThe game itself is not affected."), client.DisplayName),
                    Loc("Clients.RemoveTitle", "Attention"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            if (!EnsureClientClosed(client.Path))
                return;

            // Runs on the UI thread with no progress callback; ModsChanged then lets listeners
            // refresh that folder.
            InstallService.UninstallAll(client.Path, null);
            ModsChanged?.Invoke(client.Path);
        }

        Clients.Remove(client);
        // If the removed row was active, the first remaining row takes over, so the list keeps one
        // active client.
        if (client.IsActive && Clients.Count > 0)
            Clients[0].IsActive = true;
        PersistClients();
        Logger.Info($"Client removed from list: {client.Path}");
    }

    /// <summary>
    /// Uninstalls every mod of a client on a worker thread while the row shows percent, file count
    /// and the current mod name.
    /// </summary>
    private async Task DeleteMods(GameClientItem client)
    {
        client.IsDeleting = true;
        client.DeletePercent = 0;
        client.DeleteText = Loc("Clients.Removing", "Removing modifications");
        client.DeleteCount = string.Empty;
        // The label is read once on the UI thread before the work starts; the worker only formats
        // it.
        string filesLabel = Loc("Clients.RemovingFiles", "{0} of {1} files");
        Dispatcher? dispatcher = Application.Current?.Dispatcher;

        try
        {
            await Task.Run(() => InstallService.UninstallAll(client.Path, progress =>
            {
                void Apply()
                {
                    client.DeletePercent = progress.Percent;
                    client.DeleteCount = progress.Total > 0
                        ? string.Format(filesLabel, progress.Done, progress.Total)
                        : string.Empty;

                    if (!string.IsNullOrEmpty(progress.Text))
                        client.DeleteText = string.Format(Loc("Clients.RemovingMod", "Removing {0}"), DisplayNameFor(progress.Text));
                }

                // Progress arrives on the worker thread; Invoke runs Apply on the UI thread and
                // holds the worker until the row is updated.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.Invoke(Apply);
                else
                    Apply();
            }));
        }
        catch (Exception ex)
        {
            Logger.Error($"Delete failed for {client.Path}", ex);
        }
        finally
        {
            // The flag is cleared even when the uninstall fails; the row is then re-read and
            // ModsChanged raised in either case.
            client.IsDeleting = false;
        }

        RefreshInstalledInfo(client);
        ModsChanged?.Invoke(client.Path);
    }

    // A mod is remembered by its identifier, so the live language is the only way to say
    // which title a card should use.
    private string DisplayNameFor(string modId)
    {
        // Searches every node of the catalog tree and uses the first id match, localized when a
        // name exists; otherwise the id itself is shown.
        if (_catalog == null || string.IsNullOrEmpty(modId))
            return modId;

        string lang = LocalizationService.CurrentCode;

        foreach (CatalogCategory category in _catalog.Categories)
        {
            foreach (CatalogGroup group in category.Groups)
            {
                foreach (CatalogMod mod in group.Mods)
                {
                    foreach (CatalogMod node in FlattenCatalogMod(mod))
                    {
                        if (string.Equals(node.Id, modId, StringComparison.OrdinalIgnoreCase))
                            return CatalogData.PickLoc(node.Locs, lang)?.Name ?? modId;
                    }
                }
            }
        }

        return modId;
    }

    // ---- Persistence ----

    private void PersistClients()
    {
        _configuration.Config.Clients = Clients
            .Select(c => new ClientConfig { Path = c.Path, IsActive = c.IsActive, Source = c.Source })
            .ToList();
        _configuration.Save();
        ActiveClientChanged?.Invoke();
    }

    /// <summary>
    /// Builds a row from a detection result and fills its mod count, size and summary at once;
    /// ForeignCount stays at its default until a refresh sets it.
    /// </summary>
    private GameClientItem ToItem(DetectedClient detected, bool isActive)
    {
        GameClientItem item = new()
        {
            DisplayName = detected.DisplayName,
            Path = detected.Path,
            Version = detected.Version,
            DisplayVersion = detected.DisplayVersion,
            Region = detected.Region,
            Source = detected.Source,
            IsActive = isActive
        };

        RefreshInstalledNames(item);
        return item;
    }

    // ---- Commands ----

    public RelayCommand AddClientCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand RemoveClientCommand { get; }
    public RelayCommand SetActiveCommand { get; }
    public RelayCommand ToggleExpandCommand { get; }
    public RelayCommand DeleteModsCommand { get; }
    public RelayCommand CopyListCommand { get; }
}
