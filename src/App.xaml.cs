/*
 * Application startup and lifetime for a desktop mod manager. It parses command-line switches and
 * keeps one primary instance per session with a named mutex and an activation event. It then
 * either runs an unattended install and exits with a status code, or shows a splash, loads the
 * catalog, tries a self-update and opens the main window. Once the window is up, a dispatcher
 * timer keeps re-checking whether mods for the game version have arrived, whether a newer manager
 * exists, and whether mods need auto-updating. Preset files from later launches pass through a
 * queue file, and setup downloads are checked against a SHA-256 digest before being run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager
{
    public partial class App : Application
    {
        /// <summary>
        /// Created as owned in OnStartup; whichever process creates it first is the primary
        /// instance. It is held for the whole process lifetime and disposed in OnExit.
        /// </summary>
        private Mutex _instanceMutex;
        /// <summary>
        /// Auto-reset event that later launches set to bring this instance's window forward. A
        /// background thread started in OnStartup waits on it in a loop.
        /// </summary>
        private EventWaitHandle _activationEvent;
        /// <summary>
        /// Set by the first crash notice so that a burst of caught UI exceptions produces at most
        /// one dialog per session.
        /// </summary>
        private bool _crashNoticeShown;
        /// <summary>
        /// Minimum number of days between two oversized-cache prompts. The date of the last prompt
        /// is kept in the options as yyyy-MM-dd.
        /// </summary>
        private const int CacheWarningIntervalDays = 7;
        /// <summary>
        /// Set when the startup self-update throws anything other than a verification failure.
        /// OnStartup turns it into a notice once the main window is shown.
        /// </summary>
        private bool _startupUpdateFailed;
        /// <summary>
        /// Set when the setup download failed digest verification on every attempt. OnStartup
        /// checks this flag before _startupUpdateFailed, so this notice wins if both are set.
        /// </summary>
        private bool _startupUpdateCorrupt;
        /// <summary>
        /// Compared against the latest version on each background check, so the tray balloon fires
        /// once per version even though the pending flag and tray hint are refreshed every time.
        /// </summary>
        private string _announcedAppVersion;     // the manager version the tray already announced this session

        /// <summary>
        /// Switches parsed from the command line. Headless is true for /SILENT or /VERYSILENT, and
        /// either one routes startup into the unattended install instead of the window.
        /// </summary>
        private class CliOptions
        {
            public bool Silent, VerySilent, SuppressMsgBoxes, AutoStart;
            public string Dir, Lang, Preset, Log, ImportPreset;
            public bool Headless => Silent || VerySilent;
        }

        /// <summary>
        /// Thrown only by DownloadSetupVerified after the last attempt fails the digest check.
        /// Callers use it to tell a damaged download apart from other update errors and report it
        /// differently.
        /// </summary>
        private sealed class SetupCorruptException : Exception
        {
            public SetupCorruptException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Result of a manual update check. InvalidResponse means the root document was fetched but
        /// could not be parsed as XML. ServerUnreachable also covers any unexpected exception
        /// during the check.
        /// </summary>
        public enum UpdateCheckOutcome
        {
            UpToDate = 0,
            NewerAvailable = 1,
            ServerUnreachable = 2,
            InvalidResponse = 3,
        }

        /// <summary>
        /// Preset paths that arrived before MainWindow carried a MainViewModel. OnStartup appends
        /// them to its first batch of offers and then clears the list.
        /// </summary>
        private readonly List<string> _deferredPresets = new List<string>();
        /// <summary>
        /// Replaced wholesale in OnStartup by the parsed options. Until then it holds defaults, so
        /// headless checks read false.
        /// </summary>
        private CliOptions _cli = new CliOptions();
        /// <summary>
        /// Static because the static parser sets it directly while reading /TESTMSG, rather than
        /// storing it in CliOptions.
        /// </summary>
        public static bool TestMessages { get; private set; }
        public ConfigurationService Configuration { get; private set; }
        /// <summary>
        /// Together with the two fields below, this lock allows at most one background preview
        /// mirror at a time. A request arriving during a run overwrites any earlier pending
        /// request, so only the newest catalog is mirrored next.
        /// </summary>
        private static readonly object PreviewMirrorLock = new object();
        private static bool _previewMirrorRunning;
        private static Tuple<CatalogService, CatalogData, ModsViewModel> _previewMirrorPending;

        // Tooltips follow the pointer while it rests on their owner, and never take the mouse themselves.
        private static void OnAnyToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
        {
            try
            {
                var owner = sender as FrameworkElement;
                if (owner == null || !(owner.ToolTip is System.Windows.Controls.ToolTip tip)) return;

                // The pointer position at opening is the reference point, so the offsets are the
                // distance moved since then. Example: opened at (10,10), pointer now at (25,14),
                // so the tip shifts by (15,4) from where it first appeared.
                var origin = System.Windows.Input.Mouse.GetPosition(owner);
                tip.HorizontalOffset = 0;
                tip.VerticalOffset = 0;

                System.Windows.Input.MouseEventHandler onMove = (ms, me) =>
                {
                    var p = me.GetPosition(owner);
                    tip.HorizontalOffset = p.X - origin.X;
                    tip.VerticalOffset = p.Y - origin.Y;
                };
                owner.MouseMove += onMove;

                // Declared as null first so the lambda can unsubscribe itself. The click-through
                // style is therefore applied once per opening, after the tooltip's window exists.
                RoutedEventHandler onOpened = null;
                onOpened = (os, oe) =>
                {
                    tip.Opened -= onOpened;
                    // The popup window only exists once Opened fires. Making it transparent to the
                    // mouse lets the pointer keep hitting the owner underneath instead of the tip.
                    MakeWindowClickThrough(tip);
                };
                tip.Opened += onOpened;

                // Leaving the owner closes the tip at once instead of waiting for the normal
                // tooltip timeout.
                System.Windows.Input.MouseEventHandler onLeave = (ls, le) => tip.IsOpen = false;
                owner.MouseLeave += onLeave;

                RoutedEventHandler onClosed = null;
                // All four handlers are detached when the tip closes. Each opening attaches a
                // fresh set, so handlers do not pile up on an owner that is hovered many times.
                onClosed = (cs, ce) =>
                {
                    owner.MouseMove -= onMove;
                    owner.MouseLeave -= onLeave;
                    tip.Opened -= onOpened;
                    tip.Closed -= onClosed;
                };
                tip.Closed += onClosed;
            }
            catch (Exception ex) { Logger.Error("Tooltip tracking failed", ex); }
        }

        /// <summary>
        /// Adds the extended window styles transparent and layered to the HwndSource behind a
        /// visual. If the visual has no Win32 source yet, nothing changes, and any failure is only
        /// logged.
        /// </summary>
        private static void MakeWindowClickThrough(System.Windows.Media.Visual visual)
        {
            try
            {
                if (PresentationSource.FromVisual(visual) is System.Windows.Interop.HwndSource src)
                {
                    // Reads the current extended style first and ORs the new bits into it, so
                    // existing extended styles on the popup are kept.
                    int exStyle = GetWindowLong(src.Handle, GWL_EXSTYLE);
                    SetWindowLong(src.Handle, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
                }
            }
            catch (Exception ex) { Logger.Error("Click-through window style failed", ex); }
        }

        /// <summary>
        /// Win32 calls from user32 that get and set a window's extended style. GWL_EXSTYLE (-20)
        /// selects the extended-style slot.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;

        /// <summary>
        /// Each argument is matched case-insensitively against the known switches, and valued
        /// switches lose one layer of surrounding quotes. Later occurrences overwrite earlier ones,
        /// and unknown arguments are ignored. Example: /DIR="C:\Games\X" gives Dir = C:\Games\X. An
        /// explicit /IMPORTPRESET and a bare preset path fill the same field, so the last one wins.
        /// </summary>
        private static CliOptions ParseCommandLine(string[] arguments)
        {
            var options = new CliOptions();
            foreach (string argument in arguments)
            {
                if (argument.Equals("/TESTMSG", StringComparison.OrdinalIgnoreCase))
                    TestMessages = true;
                else if (argument.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) options.Silent = true;
                else if (argument.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)) options.VerySilent = true;
                else if (argument.Equals("/SUPPRESSMSGBOXES", StringComparison.OrdinalIgnoreCase)) options.SuppressMsgBoxes = true;
                else if (argument.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) options.Dir = argument.Substring(5).Trim('"');
                else if (argument.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase)) options.Lang = argument.Substring(6).Trim('"');
                else if (argument.StartsWith("/PRESET=", StringComparison.OrdinalIgnoreCase)) options.Preset = argument.Substring(8).Trim('"');
                else if (argument.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase)) options.Log = argument.Substring(5).Trim('"');
                else if (argument.StartsWith("/IMPORTPRESET=", StringComparison.OrdinalIgnoreCase)) options.ImportPreset = argument.Substring(14).Trim('"');
                else if (argument.Equals("/AUTOSTART", StringComparison.OrdinalIgnoreCase)) options.AutoStart = true;
                else if (IsPresetPath(argument)) options.ImportPreset = argument.Trim('"');
            }
            return options;
        }

        /// <summary>
        /// A bare argument counts as a preset file when it starts with neither / nor - and ends
        /// with one of the two preset extensions. A null argument is treated as empty and rejected.
        /// </summary>
        private static bool IsPresetPath(string argument)
        {
            string value = (argument ?? string.Empty).Trim('"');
            return !value.StartsWith("/", StringComparison.Ordinal) && !value.StartsWith("-", StringComparison.Ordinal) &&
                   (value.EndsWith(".wowspreset", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".aslpreset", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Always logs the message. The dialog is skipped under /SUPPRESSMSGBOXES. Callers in the
        /// headless path set their own exit code after calling this.
        /// </summary>
        private void CliError(string message)
        {
            Logger.Error("Command-line install: " + message, null);
            if (!_cli.SuppressMsgBoxes)
                AppDialog.Show(message, "Calvomex's WoWs Mod Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Order matters here: elevated catalog commands first, then argument parsing, crash
        /// handlers, the single-instance check, config and logging, the uninstall hand-off, and the
        /// headless install. Only after all of those comes the interactive UI path. Being async
        /// void, any exception escaping after an await is raised on the dispatcher and reaches the
        /// handler from InstallCrashHandlers.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            int catalogElevatedExit;
            // Handled before the mutex is created, so such a run never counts as the primary
            // instance and exits with the code the handler returned.
            if (CatalogActionInstaller.TryHandleElevatedCommand(e.Args, out catalogElevatedExit))
            {
                Shutdown(catalogElevatedExit);
                return;
            }

            _cli = ParseCommandLine(e.Args);

            // Registered before the instance check so even a secondary launch has its exceptions
            // logged. The tooltip class handler applies to every FrameworkElement in the app.
            InstallCrashHandlers();
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
                new System.Windows.Controls.ToolTipEventHandler(OnAnyToolTipOpening));

            string mutexName = "Local\\Calvomex.WoWsModManager.Instance";
            string activationName = "Local\\Calvomex.WoWsModManager.Activate";
            bool createdNew;
            // The Local prefix scopes both names to the current Windows session, so instances
            // running on other accounts are not detected here. That is why
            // UpdateBlockedByOtherInstance counts processes separately.
            _instanceMutex = new Mutex(true, mutexName, out createdNew);

            if (!createdNew)
            {
                // A second headless launch exits with code 6 without signalling or queuing
                // anything for the running instance.
                if (_cli.Headless)
                {
                    Shutdown(6);
                    return;
                }

                // The preset path is appended to the queue file before the event is set, so the
                // primary's waiter thread finds it when it wakes. The catch covers the case where
                // the event does not exist.
                QueuePresetForRunningInstance(_cli.ImportPreset);
                try { EventWaitHandle.OpenExisting(activationName).Set(); } catch (Exception) { /* no listener */ }
                Shutdown();
                return;
            }

            // Auto-reset, so each Set from a later launch releases exactly one WaitOne and the
            // event rearms itself.
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
            new Thread(() =>
            {
                // Runs on a background thread so it never keeps the process alive. The queue file
                // is drained here, but activation and preset offers are marshalled to the UI
                // dispatcher. A headless primary leaves the queue untouched.
                while (_activationEvent.WaitOne())
                {
                    List<string> queued = _cli.Headless ? new List<string>() : TakeQueuedPresets();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ActivateMainWindow();
                        OfferQueuedPresets(queued);
                    }));
                }
            }) { IsBackground = true }.Start();

            // Brand overrides beside the executable are loaded before the configuration, so the
            // root config URL logged a few lines below already reflects them.
            Brand.LoadOverrides(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brand.override.xml"));
            Configuration = new ConfigurationService();
            Configuration.Load();
            // The log lives in the data directory named by the configuration, so logging can only
            // start after Load.
            Logger.Initialize(Configuration.DataDirectory);
            Logger.Info("Data folder: " + Configuration.DataDirectory);
            Logger.Info("Root config URL: " + Brand.RootConfigUrl);
            Logger.Info("Windows startup launch: " + (_cli.AutoStart ? "yes" : "no"));

            // Checked separately from ParseCommandLine and only after config load, because it
            // needs the configured client list. It exits before any window is created.
            foreach (string arg in e.Args)
                if (arg.Equals("--uninstall-mods", StringComparison.OrdinalIgnoreCase))
                {
                    UninstallModsFromAllClients();
                    Shutdown();
                    return;
                }

            if (_cli.Headless)
            {
                // With no window to close, OnExplicitShutdown keeps the app running, even under
                // /VERYSILENT where no splash is shown, until RunCommandLineInstallAsync calls
                // Shutdown with its exit code.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                await RunCommandLineInstallAsync();
                return;
            }

            // Fire-and-forget probe whose only effect is a log block. Its failure is logged and
            // never affects startup.
            Task.Run(() =>
            {
                try { Logger.Block("Environment:", Services.Diagnostics.EnvironmentInfo.Collect()); }
                catch (Exception ex) { Logger.Error("Environment probe failed", ex); }
            });

            // Theme, accent, language, scrollbar and scale settings are applied before any window
            // is created, so the splash already uses them.
            ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
            ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
            LocalizationService.Apply(Configuration.Config.Language);
            ScrollBarAutoHide.Apply(Configuration.Config.Options.AutoHideScrollbars);
            UiScaleService.Apply(Configuration.Config.Options.UiScale);

            var splash = new SplashWindow();
            splash.Show();
            DateTime splashShownAt = DateTime.UtcNow;

            // Best effort: any failure reading the active client's version leaves null, which
            // LoadCatalog receives as is.
            string clientVersion = null;
            try
            {
                ClientConfig activeClient = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                if (activeClient != null)
                    clientVersion = GameClientService.DisplayVersion(activeClient.Path);
            }
            catch
            {
                clientVersion = null;
            }

            CatalogData catalog = null;
            var catalogService = new CatalogService(Configuration);
            // The catalog loads on the thread pool while the UI thread awaits. Progress callbacks
            // are posted back with BeginInvoke, and the key they carry is a resource key that
            // SplashLabel turns into text.
            await Task.Run(() => catalog = catalogService.LoadCatalog(clientVersion, (key, percent, done, total) =>
                Dispatcher.BeginInvoke(new Action(() => splash.SetProgress(SplashLabel(key), percent, done, total)))));
            // Fixed percentages mark the later phases: 45 after the catalog, 65 after the update
            // check, 100 once the window is built. The counts are passed as -1, as elsewhere in
            // this file where no item counts apply.
            splash.SetProgress(null, 45, -1, -1);

            // True only when the setup process was started and Shutdown was already called, so the
            // main window is never built in that case.
            if (await TrySelfUpdateAsync(catalog, splash))
                return;
            splash.SetProgress(null, 65, -1, -1);

            var mainViewModel = new MainViewModel(Configuration, catalog);
            var window = new Views.MainWindow(Configuration) { DataContext = mainViewModel };
            splash.SetProgress(null, 100, -1, -1);

            // Keeps the splash up for at least 1200 ms. Example: ready after 500 ms waits another
            // 700 ms; after 1500 ms there is no wait.
            TimeSpan shownFor = DateTime.UtcNow - splashShownAt;
            TimeSpan minimumSplash = TimeSpan.FromMilliseconds(1200);
            if (shownFor < minimumSplash)
                await Task.Delay(minimumSplash - shownFor);

            MainWindow = window;
            // On Windows logoff or shutdown the window closes without its confirmation step.
            SessionEnding += (sender, args) => window.CloseWithoutAsking();

            // An autostart launch opens minimized and without taking focus. With tray minimizing
            // on, Show followed by Hide makes the window exist before it retreats to the tray
            // icon.
            if (_cli.AutoStart)
            {
                if (Configuration.Config.Options.MinimizeToTray)
                {
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    window.Show();
                    window.Hide();
                    window.EnsureTrayIcon();
                }
                else
                {
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    window.Show();
                }
            }
            else
            {
                window.Show();
            }
            splash.Close();

            // These steps may show dialogs, so they run only after the main window is visible. The
            // legacy migration offer comes before the server message.
            StartPreviewMirror(catalogService, catalog, mainViewModel.Mods);
            OfferLegacyMigrationOnce(mainViewModel, catalog);
            ShowServerMessageOnce(catalog);

            // Both flags are set only by TrySelfUpdateAsync above. The corrupt case is checked
            // first.
            if (_startupUpdateCorrupt)
                mainViewModel.Mods.SetNotice(TryFindResource("Update.AppUpdateCorrupt") as string ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.", 0);
            else if (_startupUpdateFailed)
                mainViewModel.Mods.SetNotice(TryFindResource("Update.AppUpdateFailed") as string ?? "App update download failed - running the current version. It will be retried on the next start.", 0);

            // The timer's first tick comes after one full interval. The mods auto-update at the
            // end of this method covers the startup run itself.
            StartBackgroundUpdates(mainViewModel, window);
            WarnAboutOversizedCache(mainViewModel);

            // Queued file entries come first, then the command-line preset is moved to the front,
            // then anything deferred while MainWindow lacked its view model. All are offered
            // together now that the view model is attached.
            List<string> presets = TakeQueuedPresets();
            if (!string.IsNullOrEmpty(_cli.ImportPreset))
                presets.Insert(0, _cli.ImportPreset);
            presets.AddRange(_deferredPresets);
            _deferredPresets.Clear();
            OfferQueuedPresets(presets);

            Logger.Info("Mods auto-update: " + (Configuration.Config.Options.AutoUpdateMods ? "on" : "off (mods change only when asked)"));
            // Passes a null window, so a background mod update at startup sets the status text but
            // shows no tray balloon.
            await RunModsAutoUpdateAsync(mainViewModel, null);
        }

        /// <summary>
        /// Does nothing if any argument is null. If a run is already active, the arguments become
        /// the pending request, replacing any older one, and the running loop picks them up.
        /// Otherwise the running flag is set under the lock and the loop starts on the thread pool.
        /// </summary>
        internal static void StartPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            if (service == null || catalog == null || mods == null)
                return;

            lock (PreviewMirrorLock)
            {
                if (_previewMirrorRunning)
                {
                    _previewMirrorPending = Tuple.Create(service, catalog, mods);
                    return;
                }
                _previewMirrorRunning = true;
            }

            // Raised before the task starts and lowered only by the loop itself, under the lock,
            // once no request is pending.
            ModsViewModel.PreviewMirrorActive = true;
            Task.Run(() => RunPreviewMirror(service, catalog, mods));
        }

        private static void RunPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            bool finished;
            do
            {
                Action refresh = () =>
                {
                    // The loop can outlive the window, so a refresh is skipped once the dispatcher
                    // has started or finished shutting down.
                    var dispatcher = Current?.Dispatcher;
                    if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                        return;
                    dispatcher.BeginInvoke(new Action(() => mods.RefreshCurrentPreview()));
                };

                try
                {
                    // Limits refreshes to one per second. Subtraction keeps the comparison correct
                    // across Environment.TickCount wrap-around. Example: nextRefresh 5000 and now
                    // 5400 gives -600, so no refresh; now 6001 refreshes and sets nextRefresh to
                    // 7001. The first callback refreshes immediately.
                    int nextRefresh = Environment.TickCount;
                    service.MirrorDeferredPreviews(catalog, () =>
                    {
                        int now = Environment.TickCount;
                        if (now - nextRefresh < 0)
                            return;
                        nextRefresh = now + 1000;
                        refresh();
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("Background preview download failed", ex);
                }

                // The check and the clear happen under the same lock StartPreviewMirror uses, so a
                // new request cannot be stored just after this loop decides to stop. Otherwise the
                // pending arguments are swapped in and the loop runs again.
                lock (PreviewMirrorLock)
                {
                    var pending = _previewMirrorPending;
                    _previewMirrorPending = null;
                    finished = pending == null;
                    if (finished)
                    {
                        _previewMirrorRunning = false;
                        ModsViewModel.PreviewMirrorActive = false;
                    }
                    else
                    {
                        service = pending.Item1;
                        catalog = pending.Item2;
                        mods = pending.Item3;
                    }
                }
                // One unthrottled refresh after each pass, including the last one, so the view
                // reflects the final state of the mirror.
                refresh();
            } while (!finished);
        }

        /// <summary>
        /// Exit codes: 0 success, 1 no catalog, 2 no usable game folder, 3 preset unresolved or
        /// nothing selected, 4 install errors, 5 game running, 7 catalog lacks this game version, 8
        /// selection unreadable, 9 unexpected exception. Every return passes through the finally
        /// block, which copies the log, closes the splash and shuts down with the code.
        /// </summary>
        private async Task RunCommandLineInstallAsync()
        {
            int exitCode = 0;
            SplashWindow splash = null;
            try
            {
                ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
                ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
                LocalizationService.Apply(ResolveCliLanguage());

                Logger.Info("Command-line install: silent=" + _cli.Silent + " verysilent=" + _cli.VerySilent +
                            " suppressmsgboxes=" + _cli.SuppressMsgBoxes +
                            (_cli.Dir == null ? "" : " dir=" + _cli.Dir) +
                            (_cli.Preset == null ? "" : " preset=" + _cli.Preset));

                // /SILENT shows the splash as a progress display; /VERYSILENT shows no window at
                // all.
                if (!_cli.VerySilent)
                {
                    splash = new SplashWindow();
                    splash.Show();
                }

                string clientPath;
                if (!string.IsNullOrEmpty(_cli.Dir))
                {
                    // The folder is validated through FromFolder, and the path it returns is used
                    // rather than the raw argument.
                    DetectedClient detected = GameClientService.FromFolder(_cli.Dir);
                    if (detected == null)
                    {
                        CliError("Not a valid game folder (no WorldOfWarships64.exe): " + _cli.Dir);
                        exitCode = 2;
                        return;
                    }
                    clientPath = detected.Path;

                    // Every client is deactivated first, then the matching entry is activated or a
                    // new Manual entry is added. The result is saved so a later interactive start
                    // opens on this same client.
                    ClientConfig existing = Configuration.Config.Clients.FirstOrDefault(c => string.Equals(c.Path, clientPath, StringComparison.OrdinalIgnoreCase));
                    foreach (ClientConfig client in Configuration.Config.Clients)
                        client.IsActive = false;
                    if (existing == null)
                        Configuration.Config.Clients.Add(new ClientConfig { Path = clientPath, IsActive = true, Source = "Manual" });
                    else
                        existing.IsActive = true;
                    Configuration.Config.Options.ClientSelected = true;
                    Configuration.Save();
                }
                else
                {
                    // Without /DIR, the configured active client must exist and its folder must
                    // still be on disk.
                    clientPath = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive)?.Path;
                    if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath))
                    {
                        CliError("No game folder: pass /DIR=\"...\" or pick a client in the app first.");
                        exitCode = 2;
                        return;
                    }
                }

                if (GameClientService.IsClientRunning(clientPath))
                {
                    CliError(TryFindResource("Mods.GameAlreadyRunning") as string ?? "The game is already running.");
                    exitCode = 5;
                    return;
                }

                string clientVersion = null;
                // A version read failure is ignored. A null version then fails the availability
                // check below whenever the catalog lists versions.
                try { clientVersion = GameClientService.DisplayVersion(clientPath); } catch { }

                CatalogData catalog = null;
                await Task.Run(() => catalog = new CatalogService(Configuration).LoadCatalog(clientVersion, (key, percent, done, total) =>
                    Dispatcher.BeginInvoke(new Action(() => splash?.SetProgress(SplashLabel(key), percent, -1, -1)))));
                if (catalog == null)
                {
                    CliError(TryFindResource("Mods.CatalogFailedTitle") as string ?? "Could not load the mod list");
                    exitCode = 1;
                    return;
                }

                // An empty AvailableVersions list means no version gate. Otherwise the client's
                // version must appear in it, compared case-insensitively, or the run exits with 7.
                if (catalog.AvailableVersions.Count > 0 &&
                    (clientVersion == null || !catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))))
                {
                    CliError("Mods are not yet updated for game version " + GameClientService.DisplayVersion(clientPath) + ".");
                    exitCode = 7;
                    return;
                }

                List<string> desiredIds;
                if (!string.IsNullOrEmpty(_cli.Preset))
                {
                    desiredIds = ResolvePresetIds(catalog, _cli.Preset);
                    if (desiredIds == null)
                    {
                        exitCode = 3;
                        return;
                    }
                }
                else
                {
                    // An unreadable selection is reported separately (exit 8), so it is not
                    // confused with an empty selection (exit 3).
                    if (InstallService.ReadSelectionIds(clientPath, out desiredIds) == ManifestSelectionSource.Unreadable)
                    {
                        CliError(TryFindResource("Mods.SelectionUnreadable") as string ?? "The list of installed mods in this folder could not be read. Close anything that may be using it and try again, or pass /PRESET=\"name\".");
                        exitCode = 8;
                        return;
                    }
                    // Reserved ids are removed before the emptiness check, so a selection holding
                    // only reserved ids counts as nothing selected.
                    desiredIds.RemoveAll(InstallService.IsReservedId);
                    if (desiredIds.Count == 0)
                    {
                        CliError("Nothing is selected for this folder yet. Run the app once to pick mods, or pass /PRESET=\"name\".");
                        exitCode = 3;
                        return;
                    }
                }

                // Status texts come from the current resources with English fallbacks. The patch
                // messages keep their positional placeholders for InstallService to fill.
                var service = new InstallService(catalog)
                {
                    Labels = new InstallLabels
                    {
                        Installing = TryFindResource("Mods.StatusInstalling") as string ?? "Installing",
                        Downloading = TryFindResource("Mods.StatusDownloading") as string ?? "Downloading",
                        Unpacking = TryFindResource("Mods.StatusUnpacking") as string ?? "Unpacking",
                        Removing = TryFindResource("Mods.StatusRemoving") as string ?? "Removing",
                        Cleaning = TryFindResource("Mods.StatusCleaning") as string ?? "Cleaning mods folders...",
                        Patching = TryFindResource("Mods.StatusPatching") as string ?? "Patching",
                        PatchFailed = TryFindResource("Mods.PatchFailed") as string ?? "Patch could not be applied: {0} - {1} ({2})",
                        PatchGameChanged = TryFindResource("Mods.PatchGameChanged") as string ?? "This game version changed {0}. The affected options were skipped - an updated modpack is needed.",
                        PatchUnsupported = TryFindResource("Mods.PatchUnsupported") as string ?? "This option requires a newer version of the application: {0}",
                    }
                };

                // Apply runs on the thread pool while its progress is posted to the splash, which
                // stays null under /VERYSILENT.
                InstallResult result = await Task.Run(() => service.Apply(clientPath, desiredIds, false,
                    info => Dispatcher.BeginInvoke(new Action(() => splash?.SetProgress(info.Text, info.Percent, -1, -1))),
                    null, false, false));

                // Any error makes the whole run exit with 4, and only the first error is quoted in
                // the message.
                if (result.Errors.Count > 0)
                {
                    CliError("Install finished with " + result.Errors.Count + " error(s) - see the log. First: " + result.Errors[0]);
                    exitCode = 4;
                    return;
                }

                Logger.Info("Command-line install finished: " + result.Installed + " installed, " + result.Removed + " removed");
                // The statistics call is given at most 3.5 s through WhenAny, so a slow connection
                // cannot hold up the exit. Its result is not checked.
                if (result.Installed > 0 || result.Removed > 0)
                    await Task.WhenAny(StatsService.SendInstallComplete(Configuration, result.Installed), Task.Delay(3500));
            }
            catch (Exception ex)
            {
                Logger.Error("Command-line install crashed", ex);
                exitCode = 9;
            }
            finally
            {
                CopyLogIfRequested();
                splash?.Close();
                Shutdown(exitCode);
            }
        }

        /// <summary>
        /// Copies the session log to the /LOG target, creating its folder and overwriting any
        /// existing file. It runs from the headless finally block and again from OnExit, so the
        /// last copy includes the exit line. Failures are only logged.
        /// </summary>
        private void CopyLogIfRequested()
        {
            if (string.IsNullOrEmpty(_cli.Log))
                return;
            try
            {
                if (Logger.LogPath != null && File.Exists(Logger.LogPath))
                {
                    string directory = Path.GetDirectoryName(Path.GetFullPath(_cli.Log));
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    File.Copy(Logger.LogPath, _cli.Log, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Log copy to " + _cli.Log + " failed", ex);
            }
        }

        /// <summary>
        /// Accepts either a full language code or its short code, case-insensitively. An empty or
        /// unknown /LANG falls back to the configured language, and the unknown case is logged.
        /// </summary>
        private string ResolveCliLanguage()
        {
            string requested = _cli.Lang;
            if (string.IsNullOrEmpty(requested))
                return Configuration.Config.Language;

            foreach (LanguageOption language in LocalizationService.Languages)
            {
                if (language.Code.Equals(requested, StringComparison.OrdinalIgnoreCase) ||
                    LocalizationService.ShortCodeFor(language.Code).Equals(requested, StringComparison.OrdinalIgnoreCase))
                    return language.Code;
            }

            Logger.Info("Command-line install: unknown /LANG=" + requested + ", using configured language");
            return Configuration.Config.Language;
        }

        /// <summary>
        /// Returns the catalog ids a preset selects, or null after reporting an error. A preset
        /// argument that is not an existing file is looked up by name in the presets folder under
        /// the user's Documents, with the extension appended. Example: /PRESET=Daily looks for
        /// Daily.wowspreset there.
        /// </summary>
        private List<string> ResolvePresetIds(CatalogData catalog, string preset)
        {
            string path = preset;
            if (!File.Exists(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Calvomex_Modpack_Presets", "WoWs_Manager", preset + ".wowspreset");
            if (!File.Exists(path))
            {
                CliError("Preset not found: " + preset);
                return null;
            }

            try
            {
                XElement root = XDocument.Load(path).Root;
                // A missing Game attribute is accepted; only a different non-empty value is
                // rejected.
                string game = (string)root?.Attribute("Game");
                if (!string.IsNullOrEmpty(game) && !game.Equals("WoWs", StringComparison.OrdinalIgnoreCase))
                {
                    CliError("This preset was saved for a different game (" + game + "): " + path);
                    return null;
                }

                // Mod elements with an Id are matched by id. Those without one are matched by
                // their text against the mod's localized name, or against its id when it has no
                // localization. Both sets ignore case.
                List<XElement> entries = root?.Descendants("Mod").ToList() ?? new List<XElement>();
                var ids = new HashSet<string>(
                    entries.Select(element => (string)element.Attribute("Id")).Where(value => !string.IsNullOrEmpty(value)),
                    StringComparer.OrdinalIgnoreCase);
                var names = new HashSet<string>(
                    entries.Where(element => string.IsNullOrEmpty((string)element.Attribute("Id")))
                           .Select(element => element.Value)
                           .Where(value => !string.IsNullOrEmpty(value)),
                    StringComparer.OrdinalIgnoreCase);

                // Name matching uses the command-line language, so the names stored in a preset
                // must be in that language to match.
                string language = ResolveCliLanguage();
                var resolved = new List<string>();
                // Walks every mod in every group, including nested children, through
                // FlattenCatalogMods.
                var allMods = catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(m => FlattenCatalogMods(m));
                foreach (CatalogMod mod in allMods)
                {
                    // Skips disabled mods, selection containers, and mods that would do nothing:
                    // no packages, no actions and no effect on packages.
                    if (!mod.Enabled || mod.SelectionContainer)
                        continue;
                    if (!mod.AllPackages().Any() && mod.Actions.Count == 0 && !mod.AffectsPackages)
                        continue;
                    CatalogLoc loc = CatalogData.PickLoc(mod.Locs, language);
                    if (ids.Contains(mod.Id) || names.Contains(loc?.Name ?? mod.Id))
                        resolved.Add(mod.Id);
                }

                Logger.Info("Command-line install: preset " + path + " resolved to " + resolved.Count + " of " + entries.Count + " entries");
                // Matching only some entries is logged and accepted; matching none is an error.
                if (resolved.Count == 0)
                {
                    CliError("Preset matched no mods of the current catalog: " + path);
                    return null;
                }
                return resolved;
            }
            catch (Exception ex)
            {
                Logger.Error("Preset parse failed: " + path, ex);
                CliError("Preset file could not be read: " + path);
                return null;
            }
        }

        /// <summary>
        /// Depth-first pre-order: each mod is yielded before its children, in the order they are
        /// stored.
        /// </summary>
        private static IEnumerable<CatalogMod> FlattenCatalogMods(CatalogMod mod)
        {
            yield return mod;
            foreach (CatalogMod child in mod.Children)
                foreach (CatalogMod descendant in FlattenCatalogMods(child))
                    yield return descendant;
        }

        /// <summary>
        /// Removes mods from every configured client, each one independently. Missing folders are
        /// skipped, and one client's failure is logged without stopping the rest.
        /// </summary>
        private void UninstallModsFromAllClients()
        {
            foreach (ClientConfig client in Configuration.Config.Clients)
            {
                try
                {
                    if (string.IsNullOrEmpty(client.Path) || !Directory.Exists(client.Path))
                        continue;
                    Logger.Info("Uninstall hand-off: removing mods from " + client.Path);
                    InstallService.UninstallAll(client.Path, null);
                }
                catch (Exception ex)
                {
                    Logger.Error("Uninstall hand-off failed for " + client.Path, ex);
                }
            }
        }

        /// <summary>
        /// Shows a server message once per message id. It returns early when there is no catalog,
        /// no id, no texts, or the id matches the last one shown.
        /// </summary>
        private void ShowServerMessageOnce(CatalogData catalog)
        {
            try
            {
                if (catalog == null || string.IsNullOrEmpty(catalog.MessageId) || catalog.MessageTexts.Count == 0 ||
                    catalog.MessageId == Configuration.Config.Options.LastMessageId)
                    return;

                string text;
                // Text language falls back from the configured language, to en, to whichever text
                // comes first.
                if (!catalog.MessageTexts.TryGetValue(Configuration.Config.Language ?? "en", out text) &&
                    !catalog.MessageTexts.TryGetValue("en", out text))
                    text = catalog.MessageTexts.Values.First();

                // Literal backslash-n sequences in the text become real line breaks. A message
                // that is empty after trimming is not shown and not recorded.
                text = text.Replace("\\n", "\n").Trim();
                if (text.Length == 0)
                    return;

                // The id is saved before the dialog opens, so a crash while it is open does not
                // show the same message again.
                Configuration.Config.Options.LastMessageId = catalog.MessageId;
                Configuration.Save();
                AppDialog.Show(text, "Calvomex's WoWs Mod Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                Logger.Info("Server message shown (Id: " + catalog.MessageId + ")");
            }
            catch (Exception ex)
            {
                Logger.Error("Server message failed", ex);
            }
        }

        /// <summary>
        /// Offered once per installation. The flag is saved before detection even runs, so a
        /// failure or crash never repeats the offer.
        /// </summary>
        private void OfferLegacyMigrationOnce(MainViewModel mainViewModel, CatalogData catalog)
        {
            try
            {
                if (Configuration.Config.Options.LegacyMigrationOffered)
                    return;
                Configuration.Config.Options.LegacyMigrationOffered = true;
                Configuration.Save();

                // With no legacy install found, a hint about loading old presets is shown as a
                // notice instead.
                LegacyModpackInfo legacy = LegacyModpackService.Detect(catalog);
                if (legacy == null)
                {
                    mainViewModel?.Mods?.SetNotice(TryFindResource("Mods.LegacyHint") as string ?? "Coming from the classic modpack? Open the account menu at the top right and pick \"Load preset...\" - it reads the .preset and .reg files the classic installer saved.", 0);
                    return;
                }

                string message = string.Format(TryFindResource("Migration.LegacyFound") as string ?? "A classic Calvomex's Modpack installation was detected.\n\nGame folder: {0}\nMods to import: {1}\n\nUse this folder in the manager and select the same mods?",
                    legacy.GamePath, legacy.CatalogIds.Count);
                string title = TryFindResource("Migration.LegacyTitle") as string ?? "Modpack migration";
                if (AppDialog.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // The migration stops if the legacy game folder cannot be activated as a client.
                if (!mainViewModel.Clients.ActivateClientFolder(legacy.GamePath))
                    return;

                mainViewModel.CurrentViewModel = mainViewModel.Mods;
                int selected = mainViewModel.Mods.ApplySelectionIds(legacy.CatalogIds);
                Logger.Info("Legacy migration done: client " + legacy.GamePath + ", " + selected + " mods selected");

                string gamePath = legacy.GamePath;
                // Existing classic downloads are imported in the background, and the path is
                // copied to a local before the lambda captures it.
                Task.Run(() => LegacyModpackService.ImportClassicDownloads(catalog, gamePath));
            }
            catch (Exception ex)
            {
                Logger.Error("Legacy modpack migration failed", ex);
            }
        }

        /// <summary>
        /// Returns the expected setup digest in lowercase, or an empty string when none is
        /// available. A published SetupSha256 is preferred and must match in full. Otherwise the
        /// value of a ?v= query parameter is used, up to the next &amp;, and only if it is all hex
        /// and at least 8 characters; then isPrefix is set. Example:
        /// ...setup.exe?v=ABCDEF12&amp;x=1 gives abcdef12 as a prefix.
        /// </summary>
        private static string ExpectedSetupDigest(CatalogData catalog, out bool isPrefix)
        {
            isPrefix = false;
            string digest = catalog?.SetupSha256;
            if (!string.IsNullOrEmpty(digest))
                return digest.Trim().ToLowerInvariant();

            string url = catalog?.SetupUrl ?? string.Empty;
            int marker = url.IndexOf("?v=", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
                return string.Empty;

            string value = url.Substring(marker + 3);
            int end = value.IndexOf('&');
            if (end >= 0)
                value = value.Substring(0, end);
            value = value.Trim().ToLowerInvariant();

            foreach (char ch in value)
            {
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
                    return string.Empty;
            }
            if (value.Length < 8)
                return string.Empty;

            isPrefix = true;
            return value;
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters, the same form
        /// ExpectedSetupDigest produces.
        /// </summary>
        private static string Sha256OfFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Makes up to 3 attempts. Each one deletes the target and its .tmp file, then downloads an
        /// http(s) URL or copies any other value as a local path. With no digest available, the
        /// first file is accepted with a warning. A mismatch on the third attempt deletes the file
        /// and throws SetupCorruptException. Download errors themselves propagate at once without a
        /// retry.
        /// </summary>
        private static void DownloadSetupVerified(string setupUrl, string setupPath, CatalogData catalog, string displayName, Action<InstallProgress> report)
        {
            const int maxAttempts = 3;
            bool isPrefix;
            string expected = ExpectedSetupDigest(catalog, out isPrefix);

            for (int attempt = 1; ; attempt++)
            {
                // Leftovers from an earlier attempt or an earlier run are removed. A file that
                // cannot be deleted is only logged, and the next step overwrites it.
                foreach (string stale in new[] { setupPath, setupPath + ".tmp" })
                {
                    try
                    {
                        if (File.Exists(stale))
                            File.Delete(stale);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Could not remove a previous setup file: " + stale, ex);
                    }
                }

                if (setupUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    Downloader.DownloadFile(setupUrl, setupPath, displayName, report, null, 0L, false);
                else
                    File.Copy(setupUrl, setupPath, true);

                if (string.IsNullOrEmpty(expected))
                {
                    Logger.Warn("Setup download: no digest published, cannot verify the file");
                    return;
                }

                string actual = Sha256OfFile(setupPath);
                // A prefix digest from the URL must match the start of the hash; a full digest
                // must match it exactly, ignoring case.
                bool matches = isPrefix
                    ? actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                if (matches)
                {
                    Logger.Info("Setup verified, sha256=" + actual.Substring(0, 12) + (isPrefix ? " (prefix from the URL)" : " (full digest from root.xml)"));
                    return;
                }

                long size = 0;
                try { size = new FileInfo(setupPath).Length; } catch { }

                Logger.Error("Setup does not match its digest (attempt " + attempt + " of " + maxAttempts + "): expected " + expected +
                             ", got " + actual + ", " + size + " bytes", null);

                // The corrupt file is removed before throwing, so it cannot be started by a later
                // step.
                if (attempt >= maxAttempts)
                {
                    try
                    {
                        if (File.Exists(setupPath))
                            File.Delete(setupPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Could not remove the corrupt setup file", ex);
                    }
                    throw new SetupCorruptException("The downloaded installer failed verification " + maxAttempts + " times. Expected " + expected +
                                                    ", last download was " + actual + " (" + size + " bytes).");
                }
            }
        }

        /// <summary>
        /// Returns true only after the setup process has been started and Shutdown called.
        /// FailedUpdateVersion is written before the download begins, so a version whose attempt
        /// was interrupted or failed is not retried automatically on the next start. It is cleared
        /// once the running version reaches it, or when another instance postpones the update.
        /// </summary>
        private async Task<bool> TrySelfUpdateAsync(CatalogData catalog, SplashWindow splash)
        {
            try
            {
                if (!Configuration.Config.Options.AutoUpdateApp)
                {
                    Logger.Info("App auto-update: off (manual check only)");
                    return false;
                }

                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                Version available;
                // Covers every reason not to update: no catalog, no version or setup URL, an
                // unparsable version, or a version not newer than this one. Example: a stored
                // failed version of 2.1.0 with 2.1.0 now running clears the marker.
                if (catalog == null || string.IsNullOrEmpty(catalog.AppVersion) || string.IsNullOrEmpty(catalog.SetupUrl) ||
                    !Version.TryParse(catalog.AppVersion, out available) || available <= current)
                {
                    Version failed;
                    if (!string.IsNullOrEmpty(Configuration.Config.Options.FailedUpdateVersion) &&
                        Version.TryParse(Configuration.Config.Options.FailedUpdateVersion, out failed) && current >= failed)
                    {
                        Configuration.Config.Options.FailedUpdateVersion = "";
                        Configuration.Save();
                    }
                    return false;
                }

                if (string.Equals(Configuration.Config.Options.FailedUpdateVersion, catalog.AppVersion, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Self-update: " + catalog.AppVersion + " already failed once - not retrying automatically");
                    return false;
                }

                Configuration.Config.Options.FailedUpdateVersion = catalog.AppVersion;
                Configuration.Save();
                Logger.Info("Self-update: " + current?.ToString() + " -> " + catalog.AppVersion);

                // A fixed file name in the temp folder, shared with the manual update path, so
                // each download replaces the previous setup.
                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoWsModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                string downloading = TryFindResource("Update.Downloading") as string ?? "Downloading update {0}...";
                splash.BeginPhase(string.Format(downloading, catalog.AppVersion));

                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion,
                    info => Dispatcher.BeginInvoke(new Action(() => splash.SetProgress(null, info.Percent, -1, -1)))));

                splash.BeginPhase(TryFindResource("Update.Installing") as string ?? "Installing update, the app will restart...");
                splash.SetProgress(null, 100, -1, -1);
                // The short delay lets the install phase and 100% show on the splash before
                // anything else happens.
                await Task.Delay(800);

                // Checked only after the download. The marker is cleared here so the next start
                // tries this version again.
                if (UpdateBlockedByOtherInstance(false))
                {
                    Configuration.Config.Options.FailedUpdateVersion = "";
                    Configuration.Save();
                    splash.BeginPhase(TryFindResource("Update.OtherSessionShort") as string ?? "Update postponed - the app is open on another account");
                    await Task.Delay(2500);
                    return false;
                }

                Logger.Info("Starting app update setup: " + setupPath);
                // The setup runs fully silent. /AUTOSTART is passed on only when this launch had
                // it.
                string arguments = "/VERYSILENT /SUPPRESSMSGBOXES";
                if (_cli.AutoStart)
                    arguments += " /AUTOSTART";
                Process.Start(setupPath, arguments);
                Shutdown();
                return true;
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                _startupUpdateCorrupt = true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Self-update failed, continuing with the current version", ex);
                _startupUpdateFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Background check on each timer tick. It fetches the root document over http(s) or from a
        /// local file, and any fetch or parse failure simply returns. The check stamp is recorded
        /// only after a valid version was read. Up to date clears the pending flag and tray hint; a
        /// newer version sets them both.
        /// </summary>
        private async Task AnnounceAppUpdateAsync(MainViewModel mainViewModel, Views.MainWindow window)
        {
            try
            {
                if (mainViewModel?.Mods == null)
                    return;

                string rootText = null;
                await Task.Run(() =>
                {
                    try
                    {
                        if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var client = new WebClient())
                                rootText = client.DownloadString(Brand.RootConfigUrl);
                        }
                        else if (File.Exists(Brand.RootConfigUrl))
                        {
                            rootText = File.ReadAllText(Brand.RootConfigUrl);
                        }
                    }
                    catch
                    {
                    }
                });
                if (rootText == null)
                    return;

                string latest;
                try
                {
                    latest = XDocument.Parse(rootText).Root?.Element("AppVersion")?.Value?.Trim();
                }
                catch
                {
                    return;
                }

                Version available;
                if (string.IsNullOrEmpty(latest) || !Version.TryParse(latest, out available))
                    return;

                UpdateCheckStamp.Record(Configuration);
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                // A missing assembly version is treated as up to date.
                if (current == null || available <= current)
                {
                    mainViewModel.Mods.AppUpdatePending = false;
                    mainViewModel.Mods.AppUpdateVersion = string.Empty;
                    window?.SetTrayUpdateHint(null);
                    return;
                }

                mainViewModel.Mods.AppUpdatePending = true;
                mainViewModel.Mods.AppUpdateVersion = latest;
                window?.SetTrayUpdateHint(latest);

                if (string.Equals(_announcedAppVersion, latest, StringComparison.OrdinalIgnoreCase))
                    return;
                _announcedAppVersion = latest;

                Logger.Info("A newer manager is available: " + latest + " (running " + current.ToString(3) + ")");
                window?.ShowTrayInfo(string.Format(TryFindResource("Update.AvailableBalloon") as string ?? "Version {0} is available. Open the manager and press Check for updates.", latest));
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check for a newer manager: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when mod auto-update is off. A count of zero or less means nothing changed,
        /// and no message is shown.
        /// </summary>
        private async Task RunModsAutoUpdateAsync(MainViewModel mainViewModel, Views.MainWindow window)
        {
            if (!Configuration.Config.Options.AutoUpdateMods)
                return;
            if (await mainViewModel.Mods.AutoUpdateAsync(Configuration) <= 0)
                return;

            string message = TryFindResource("Mods.UpdatedBackground") as string ?? "Mods were updated in the background";
            mainViewModel.Mods.InstallStatus = message;
            // At startup the window is null, so only the status text changes; timer ticks also
            // show a tray balloon.
            window?.ShowTrayInfo(message);
        }

        /// <summary>
        /// Prompts at most once every CacheWarningIntervalDays. Example: last prompt 3 days ago
        /// gives days 3, so skip; 7 days gives a new check. A stored date in the future gives
        /// negative days and does not skip. The date is saved only when the cache is over the
        /// limit, and before the dialog opens.
        /// </summary>
        private async void WarnAboutOversizedCache(MainViewModel mainViewModel)
        {
            try
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime lastWarning;
                if (DateTime.TryParseExact(Configuration.Config.Options.LastCacheWarning, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastWarning))
                {
                    double days = (DateTime.Now.Date - lastWarning.Date).TotalDays;
                    if (days >= 0 && days < CacheWarningIntervalDays)
                        return;
                }

                // Measuring the cache can take a while, so it runs off the UI thread; this method
                // is async void and is not awaited by its caller.
                long bytes = await Task.Run(() => CacheInfo.TotalBytes(Configuration.DataDirectory));
                long limit = Brand.CacheWarningBytes;
                if (bytes < limit)
                    return;

                string size = Downloader.FormatSize(bytes);
                Logger.Warn("Package cache is oversized: " + size + " (limit " + Downloader.FormatSize(limit) + ")");
                Configuration.Config.Options.LastCacheWarning = today;
                Configuration.Save();

                string message = string.Format(TryFindResource("Cache.TooBig") as string ?? "The download cache has grown to {0}.\n\nThese are downloaded mod packages. Clearing them is safe - whatever is needed downloads again.\n\nOpen settings to clear it?", size);
                if (AppDialog.Show(message, "Calvomex's WoWs Mod Manager", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    mainViewModel.ShowSettingsCommand?.Execute(null);
            }
            catch (Exception ex)
            {
                Logger.Error("Cache size check failed", ex);
            }
        }

        /// <summary>
        /// A missing resource key gives an empty label rather than showing the key itself.
        /// </summary>
        private string SplashLabel(string key)
        {
            return TryFindResource(key) as string ?? string.Empty;
        }

        /// <summary>
        /// Reads only SetupUrl, SetupSha256 and AppVersion from the root document into a minimal
        /// CatalogData. If a newer version exists, it hands off to CheckForAppUpdate, which is not
        /// awaited, so NewerAvailable is returned while that confirmation flow continues. The
        /// finally block records the check stamp on every outcome.
        /// </summary>
        public async Task<UpdateCheckOutcome> CheckForAppUpdateManualAsync()
        {
            try
            {
                try
                {
                    string rootText = null;
                    await Task.Run(() =>
                    {
                        try
                        {
                            if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            {
                                using (var client = new WebClient())
                                    rootText = client.DownloadString(Brand.RootConfigUrl);
                            }
                            else if (File.Exists(Brand.RootConfigUrl))
                            {
                                rootText = File.ReadAllText(Brand.RootConfigUrl);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Manual update check: root unavailable", ex);
                        }
                    });
                    if (rootText == null)
                        return UpdateCheckOutcome.ServerUnreachable;

                    var catalog = new CatalogData();
                    try
                    {
                        XElement root = XDocument.Parse(rootText).Root;
                        catalog.SetupUrl = root?.Element("SetupUrl")?.Value?.Trim();
                        catalog.SetupSha256 = root?.Element("SetupSha256")?.Value?.Trim();
                        catalog.AppVersion = root?.Element("AppVersion")?.Value?.Trim();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Manual update check: invalid root response", ex);
                        return UpdateCheckOutcome.InvalidResponse;
                    }

                    Version current = Assembly.GetExecutingAssembly().GetName().Version;
                    Version available;
                    // Missing fields and unparsable versions count as up to date rather than as an
                    // invalid response.
                    if (string.IsNullOrEmpty(catalog.AppVersion) || string.IsNullOrEmpty(catalog.SetupUrl) ||
                        !Version.TryParse(catalog.AppVersion, out available) || !(available > current))
                        return UpdateCheckOutcome.UpToDate;

                    CheckForAppUpdate(catalog, false);
                    return UpdateCheckOutcome.NewerAvailable;
                }
                catch (Exception ex)
                {
                    Logger.Error("Manual update check failed", ex);
                    return UpdateCheckOutcome.ServerUnreachable;
                }
            }
            finally
            {
                UpdateCheckStamp.Record(Configuration);
            }
        }

        /// <summary>
        /// The interactive flag only decides whether an up-to-date result is shown in a dialog. A
        /// newer version always asks for confirmation, then downloads and verifies without
        /// progress. After that it either stops for another running instance or starts the setup
        /// and exits. Errors other than verification failure are only logged.
        /// </summary>
        private async void CheckForAppUpdate(CatalogData catalog, bool interactive = false)
        {
            try
            {
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                Version available;
                if (catalog == null || string.IsNullOrEmpty(catalog.AppVersion) || string.IsNullOrEmpty(catalog.SetupUrl) ||
                    !Version.TryParse(catalog.AppVersion, out available) || !(available > current))
                {
                    if (interactive)
                        AppDialog.Show(TryFindResource("Update.UpToDate") as string ?? "You are running the latest version.",
                                       TryFindResource("Update.Title") as string ?? "Update",
                                       MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string title = TryFindResource("Update.Title") as string ?? "Update available";
                string message = string.Format(TryFindResource("Update.Message") as string ?? "A new version ({0}) is available. Install now?", catalog.AppVersion);
                if (AppDialog.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return;

                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoWsModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion, null));

                if (UpdateBlockedByOtherInstance(true))
                    return;

                Logger.Info("Starting app update setup: " + setupPath);
                // This path runs the setup with /SILENT rather than /VERYSILENT. The window is
                // closed without its confirmation step so the app can exit.
                Process.Start(setupPath, "/SILENT /SUPPRESSMSGBOXES");
                (MainWindow as Views.MainWindow)?.CloseWithoutAsking();
                Shutdown();
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                AppDialog.Show(TryFindResource("Update.AppUpdateCorrupt") as string ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.",
                               TryFindResource("Update.Title") as string ?? "Update",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("Self-update failed", ex);
            }
        }

        /// <summary>
        /// Lifts the version gate only while it is active and nothing is busy. It reloads the
        /// catalog for the active client's version and swaps it in only when that version is now
        /// listed, then restarts the preview mirror and announces the change.
        /// </summary>
        private async Task TryLiftGateAsync(MainViewModel mainViewModel, Views.MainWindow window)
        {
            try
            {
                if (!mainViewModel.Mods.IsGated || mainViewModel.Mods.IsBusy)
                    return;

                string clientVersion = null;
                try
                {
                    ClientConfig activeClient = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                    if (activeClient != null)
                        clientVersion = GameClientService.DisplayVersion(activeClient.Path);
                }
                catch
                {
                    return;
                }
                if (clientVersion == null)
                    return;

                var service = new CatalogService(Configuration);
                CatalogData fresh = await Task.Run(() => service.LoadCatalog(clientVersion, null));
                if (fresh == null || fresh.AvailableVersions.Count == 0 ||
                    !fresh.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)))
                    return;

                Logger.Info("Gate lifted: catalog for game version " + clientVersion + " arrived");
                mainViewModel.Mods.ReplaceCatalog(fresh);
                StartPreviewMirror(service, fresh, mainViewModel.Mods);
                string message = string.Format(TryFindResource("Mods.CatalogArrived") as string ?? "Mods for game version {0} are now available.", clientVersion);
                mainViewModel.Mods.SetNotice(message, 0);
                window?.ShowTrayInfo(message);
            }
            catch (Exception ex)
            {
                Logger.Error("Gate re-check failed", ex);
            }
        }

        private void StartBackgroundUpdates(MainViewModel mainViewModel, Views.MainWindow window)
        {
            // The interval is never below 5 minutes. Example: a configured 2 becomes 5.
            int minutes = Math.Max(5, Configuration.Config.Options.AutoUpdateIntervalMinutes);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
            // The three checks run one after another, each awaited, so a tick completes its gate
            // check before announcing or updating.
            timer.Tick += async (sender, args) =>
            {
                await TryLiftGateAsync(mainViewModel, window);
                await AnnounceAppUpdateAsync(mainViewModel, window);
                await RunModsAutoUpdateAsync(mainViewModel, window);
            };
            timer.Start();
            Logger.Info("Background update timer started (" + minutes + " min)");
        }

        /// <summary>
        /// Counts processes sharing this executable's process name, other than this one, and
        /// disposes each handle. Unlike the session-local mutex, this also sees other Windows
        /// accounts. If counting fails, it returns 0 so an update is not blocked.
        /// </summary>
        private static int OtherInstancesRunning()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                int count = 0;
                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    try
                    {
                        if (process.Id != current.Id)
                            count++;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not count other instances: " + ex.Message);
                return 0;
            }
        }

        private bool UpdateBlockedByOtherInstance(bool interactive)
        {
            int others = OtherInstancesRunning();
            if (others <= 0)
                return false;

            // In the non-interactive startup path the caller shows its own splash text instead of
            // a dialog.
            Logger.Warn("Update not started: " + others + " other instance(s) of this app are running, most likely on another Windows account - the running program cannot be replaced");
            if (interactive)
                AppDialog.Show(MainWindow,
                               TryFindResource("Update.OtherSession") as string ?? "This program is also running on another Windows account, and a running program cannot be replaced.\n\nSign out of the other account, or close the manager there, then check for updates again.",
                               TryFindResource("Clients.RemoveTitle") as string ?? "Attention",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        /// <summary>
        /// While the splash is up, MainWindow is null or a different window type, so a second
        /// launch during startup activates nothing.
        /// </summary>
        private void ActivateMainWindow()
        {
            if (MainWindow is Views.MainWindow window)
            {
                window.ShowFromExternal();
                Logger.Info("Second launch detected - existing window activated");
            }
        }

        /// <summary>
        /// Per-user queue file that holds one full preset path per line.
        /// </summary>
        private static string PendingPresetsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvomex", "WoWsModManager", "pending_presets.txt");

        private static void QueuePresetForRunningInstance(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                // The full path is resolved in the launching process, so a relative argument is
                // taken relative to that process's working directory. Appending lets several
                // launches queue before the primary reads the file. Errors are ignored.
                string fullPath = Path.GetFullPath(path);
                string queueFile = PendingPresetsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(queueFile));
                File.AppendAllText(queueFile, fullPath + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads, trims and drops blank lines, then deletes the file so each path is offered once.
        /// If anything fails, the paths read so far are returned and the error is logged.
        /// </summary>
        private static List<string> TakeQueuedPresets()
        {
            var presets = new List<string>();
            try
            {
                string queueFile = PendingPresetsPath;
                if (!File.Exists(queueFile))
                    return presets;
                presets.AddRange(File.ReadAllLines(queueFile).Select(line => line.Trim()).Where(line => line.Length > 0));
                File.Delete(queueFile);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read the queued preset files", ex);
            }
            return presets;
        }

        /// <summary>
        /// When MainWindow has no MainViewModel yet, the paths are held in _deferredPresets for
        /// OnStartup to offer. Otherwise each path is offered in order.
        /// </summary>
        private void OfferQueuedPresets(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
                return;

            var mainViewModel = MainWindow?.DataContext as MainViewModel;
            if (mainViewModel == null)
            {
                _deferredPresets.AddRange(paths);
                Logger.Info("Preset file received during startup, held: " + string.Join(", ", paths));
                return;
            }

            foreach (string path in paths)
                mainViewModel.Mods.OfferPresetImport(path);
        }

        /// <summary>
        /// UI exceptions are marked handled so the app keeps running, and they trigger the one-time
        /// notice. AppDomain exceptions are only logged, with their terminating flag. Unobserved
        /// task exceptions are logged and marked observed.
        /// </summary>
        private void InstallCrashHandlers()
        {
            DispatcherUnhandledException += (sender, args) =>
            {
                Logger.Error("Unhandled UI exception", args.Exception);
                args.Handled = true;
                ShowCrashNoticeOnce();
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                Logger.Error("Unhandled exception (terminating: " + args.IsTerminating + ")", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                Logger.Error("Unobserved background task exception", args.Exception);
                args.SetObserved();
            };
        }

        /// <summary>
        /// The flag is set before the dialog, so exceptions raised while it is open do not stack
        /// further dialogs. The log path is appended to the text, and a failure to show the dialog
        /// is swallowed.
        /// </summary>
        private void ShowCrashNoticeOnce()
        {
            if (_crashNoticeShown)
                return;
            _crashNoticeShown = true;
            try
            {
                AppDialog.Show((TryFindResource("App.CrashNotice") as string ?? "Something went wrong. The details were written to the log file.\n\nIf this keeps happening, send a diagnostic report from Settings.") +
                               "\n\n" + (Logger.LogPath ?? string.Empty),
                               "Calvomex's WoWs Mod Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every shutdown, including headless ones, so the /LOG copy is refreshed with the
        /// final log lines before the mutex and activation event are released.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("Application exiting");
            CopyLogIfRequested();
            _instanceMutex?.Dispose();
            _activationEvent?.Dispose();
            base.OnExit(e);
        }
    }
}
