using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views.Pages;
using Wpf.Ui.Controls;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace Calvomex.ModManager.Views;

public partial class MainWindow : FluentWindow
{
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int MONITOR_DEFAULTTONEAREST = 2;
    private const int HTBOTTOMRIGHT = 17;

    private readonly ConfigurationService _configuration;
    private WinFormsNotifyIcon? _trayIcon;

    // The tray icon keeps its plain extracted copy so the update hint can
    // be shown and withdrawn without re-reading the executable; the badged
    // icon is built once, on demand, and disposed when it is withdrawn.
    private System.Drawing.Icon? _trayIconPlain;
    private System.Drawing.Icon? _trayIconBadged;
    private bool _exitRequested;
    private bool _closeWithoutAsking;

    // The presets toggle and its popup sit in the title bar, and the title bar
    // also drags the window. While the popup is open it also covers the title
    // bar, so a press can start on the toggle and end the way toggles and drags
    // never begin on each other - which left the popup stuck open while the
    // window kept dragging. Track whether that happened and cancel the toggle.
    private bool _presetsPressSeen;
    private bool _presetsClosedDuringPress;

    private bool _trayUpdateCheckRunning;

    internal void CloseWithoutAsking()
    {
        _closeWithoutAsking = true;
    }

    private readonly Dictionary<object, UserControl> _pages = new();

    public MainWindow(ConfigurationService configuration)
    {
        _configuration = configuration;
        InitializeComponent();
        RestorePlacement();
        Closing += OnClosingSavePlacement;
        StateChanged += (_, _) =>
        {
            UpdateMaxRestoreGlyph();
            UpdateMaximizedInset();
        };
        UpdateMaxRestoreGlyph();
        HookSearchClearButton();

        // Ctrl+F focuses the Mods-tab search box; other tabs don't show it.
        PreviewKeyDown += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 ||
                DataContext is not MainViewModel vm || !vm.IsModsTabActive)
                return;

            if (e.Key == Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Z && vm.Mods.CanUndo)
            {
                vm.Mods.UndoCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Y && vm.Mods.CanRedo)
            {
                vm.Mods.RedoCommand.Execute(null);
                e.Handled = true;
            }
        };

        // Clicking anywhere outside the search box hands keyboard focus back to the
        // page, so Enter stops jumping and arrows keep selecting the rows.
        PreviewMouseDown += (_, e) =>
        {
            try
            {
                if (!SearchBox.IsKeyboardFocusWithin) return;

                for (DependencyObject? d = e.OriginalSource as DependencyObject;
                     d is not null;
                     d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                {
                    if (ReferenceEquals(d, SearchBox)) return;
                }

                PageHost.Focus();
            }
            catch (Exception exception)
            {
                Logger.Error("Search unfocus failed", exception);
            }
        };

        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            EditionLabel.Text = $"WoWs  ·  v{version!.ToString(3)}  Beta";
            UiScaleService.Attach(this, UiScaleTransform);
        }
        catch (Exception exception)
        {
            Logger.Error("Edition label failed", exception);
        }

        // Defensive: if anything (theme restore, XAML internals) ever swings the
        // window DataContext over to a settings VM, restore the MainViewModel.
        DataContextChanged += OnMainViewModelSwapped;
    }

    private void OnMainViewModelSwapped(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel oldVm)
            oldVm.PropertyChanged -= OnMainViewModelPropertyChanged;

        // A DataContext swap invalidates pages cached against the old VM.
        _pages.Clear();
        PageHost.Children.Clear();

        if (e.NewValue is not MainViewModel main) return;

        main.PropertyChanged += OnMainViewModelPropertyChanged;
        ShowPage(main.CurrentViewModel);

        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                PageFor(main.Mods);
                PageFor(main.Clients);
            }
            catch (Exception exception)
            {
                Logger.Error("Page prebuild failed", exception);
            }
        }));
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentViewModel) &&
            sender is MainViewModel vm)
        {
            ShowPage(vm.CurrentViewModel);
        }
    }

    private UserControl? PageFor(object? viewModel)
    {
        if (viewModel is null) return null;
        if (_pages.TryGetValue(viewModel, out var existing)) return existing;

        UserControl page = viewModel switch
        {
            ClientsViewModel => new ClientsPage(),
            ModsViewModel => new ModsPage(),
            SettingsViewModel => new SettingsPage(),
            _ => null!
        };
        if (page is null)
        {
            Logger.Error($"No page for {viewModel.GetType().Name}");
            return null;
        }

        page.DataContext = viewModel;
        page.Visibility = Visibility.Collapsed;
        PageHost.Children.Add(page);
        _pages[viewModel] = page;
        return page;
    }

    private void ShowPage(object? viewModel)
    {
        var shown = PageFor(viewModel);
        foreach (var page in _pages.Values)
            page.Visibility = ReferenceEquals(page, shown) ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Hook again once loaded; RemoveHook first keeps it from being added twice.
        ReassertMinMaxHook();
        Loaded += (_, _) =>
        {
            ReassertMinMaxHook();
            UpdateMaximizedInset();
        };
    }

    private void ReassertMinMaxHook()
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        if (source is null) return;
        source.RemoveHook(WndProc);
        source.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            AdjustMinMaxInfo(hwnd, lParam);
            handled = true;
        }
        return IntPtr.Zero;
    }

    // A maximized window reaches past the work area; pad the root layout by that
    // overshoot on each side so the content stays on screen.
    private void UpdateMaximizedInset()
    {
        try
        {
            if (WindowState != WindowState.Maximized)
            {
                RootLayout.Margin = new Thickness(0);
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (WindowState != WindowState.Maximized) return;

                    var hwnd = new WindowInteropHelper(this).Handle;
                    if (!GetWindowRect(hwnd, out var rect)) return;

                    var hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                    if (hMonitor == IntPtr.Zero) return;

                    var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                    if (!GetMonitorInfo(hMonitor, ref info)) return;

                    var dpi = VisualTreeHelper.GetDpi(this);
                    RootLayout.Margin = new Thickness(
                        Math.Max(0, info.rcWork.Left - rect.Left) / dpi.DpiScaleX,
                        Math.Max(0, info.rcWork.Top - rect.Top) / dpi.DpiScaleY,
                        Math.Max(0, rect.Right - info.rcWork.Right) / dpi.DpiScaleX,
                        Math.Max(0, rect.Bottom - info.rcWork.Bottom) / dpi.DpiScaleY);
                }
                catch (Exception exception)
                {
                    Logger.Error("Maximized inset failed", exception);
                }
            }), DispatcherPriority.Loaded);
        }
        catch (Exception exception)
        {
            Logger.Error("Maximized inset failed", exception);
        }
    }

    private void AdjustMinMaxInfo(nint hwnd, nint lParam)
    {
        var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;
        var hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (hMonitor != IntPtr.Zero)
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (GetMonitorInfo(hMonitor, ref info))
            {
                mmi.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
                mmi.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
                mmi.ptMaxSize.X = info.rcWork.Right - info.rcWork.Left;
                mmi.ptMaxSize.Y = info.rcWork.Bottom - info.rcWork.Top;
            }
        }

        // ptMinTrackSize is in device pixels; MinWidth/MinHeight (DIPs) scale with DPI.
        double dpiX = 1, dpiY = 1;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            dpiX = dpi.DpiScaleX;
            dpiY = dpi.DpiScaleY;
        }
        catch
        {
            // Falls back to 1:1 before the visual tree is up.
        }
        if (MinWidth > 0) mmi.ptMinTrackSize.X = (int)(MinWidth * dpiX);
        if (MinHeight > 0) mmi.ptMinTrackSize.Y = (int)(MinHeight * dpiY);

        Marshal.StructureToPtr(mmi, lParam, true);
    }

    // --- Title bar / window chrome -----------------------------------------

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsFromPopup(e.OriginalSource)) return;

        if (e.ClickCount == 2) { ToggleMaximize(); return; }
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private static bool IsFromPopup(object source)
    {
        for (var d = source as DependencyObject; d is not null;
             d = LogicalTreeHelper.GetParent(d) ?? (d is Visual ? VisualTreeHelper.GetParent(d) : null))
        {
            if (d is System.Windows.Controls.Primitives.Popup) return true;
        }
        return false;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void UpdateMaxRestoreGlyph()
    {
        // Segoe MDL2: E922 = ChromeMaximize, E923 = ChromeRestore.
        MaxRestoreGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    // Enter commits the typed text and jumps; Esc clears the search box AND
    // hands keyboard focus back to the page, so Esc / arrows / Enter again all
    // reach the page's own handlers.
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // Push the typed text to the view model before jumping.
            SearchBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            if (DataContext is MainViewModel vm && vm.Mods.SearchJumpActive)
            {
                vm.Mods.SearchNextCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        if (e.Key != Key.Escape) return;

        if (sender is System.Windows.Controls.TextBox box) box.Clear();
        if (DataContext is MainViewModel vmEsc) vmEsc.Mods.SearchText = string.Empty;

        DeferFocusToPage();
        e.Handled = true;
    }

    private void DeferFocusToPage()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            Keyboard.Focus(PageHost);
        }));
    }

    // The search box's clear button is a template part: grab it once the
    // template is applied, and show it only while the box holds text.
    private void HookSearchClearButton()
    {
        System.Windows.Controls.Primitives.ButtonBase? clearButton = null;

        void SyncClearButton()
        {
            try
            {
                if (clearButton is null)
                {
                    // Template parts only materialise once the control's
                    // template is applied, so force the template if we still
                    // haven't grabbed the button.
                    SearchBox.ApplyTemplate();
                    clearButton = FindDescendant<System.Windows.Controls.Primitives.ButtonBase>(SearchBox);
                    if (clearButton is not null)
                    {
                        clearButton.Click += (_, _) =>
                        {
                            if (DataContext is MainViewModel vm) vm.Mods.SearchText = string.Empty;
                            DeferFocusToPage();
                        };

                        // The glyph follows the theme's primary text brush.
                        clearButton.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
                    }
                }
                if (clearButton is not null)
                {
                    clearButton.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Search clear-button visibility failed", exception);
            }
        }

        SearchBox.Loaded += (_, _) => SyncClearButton();
        SearchBox.GotKeyboardFocus += (_, _) => SyncClearButton();
        SearchBox.LostKeyboardFocus += (_, _) => SyncClearButton();
        SearchBox.TextChanged += (_, _) => SyncClearButton();
    }

    private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) return null;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            var nested = FindDescendant<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    private void OnResizeGripMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only while the window is in normal mode.
        if (WindowState != WindowState.Normal)
            return;

        const int WM_NCLBUTTONDOWN = 0xA1;
        SendMessage(
            new WindowInteropHelper(this).Handle,
            WM_NCLBUTTONDOWN,
            HTBOTTOMRIGHT,
            IntPtr.Zero);
        e.Handled = true;
    }

    // --- Presets toggle (title-bar filter) ---------------------------------

    private void OnPresetsPopupClosed(object sender, EventArgs e)
    {
        // Only a popup that closed while a press was in flight is a press that
        // lost the toggle; careful presses and clicks away leave this false.
        _presetsClosedDuringPress = _presetsPressSeen;
    }

    private void OnPresetsTogglePressed(object sender, MouseButtonEventArgs e)
    {
        _presetsPressSeen = true;
        _presetsClosedDuringPress = false;
    }

    private void OnPresetsToggleReleased(object sender, MouseButtonEventArgs e)
    {
        var stolen = !_presetsPressSeen || _presetsClosedDuringPress;
        _presetsPressSeen = false;
        _presetsClosedDuringPress = false;
        if (!stolen) return;

        // The popup was dismissed while the button still held mouse capture, so
        // the class handler would cancel the click and refuse to close the popup.
        if (PresetsToggle.IsMouseCaptured) PresetsToggle.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnPresetsOpened(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.Mods.RefreshPresetsCommand.Execute(null);
    }

    private void OnPresetMenuClick(object sender, RoutedEventArgs e)
        => PresetsToggle.IsChecked = false;

    // --- Window placement ---------------------------------------------------

    private void RestorePlacement()
    {
        var options = _configuration.Config.Options;

        // Size first so a new position has both extents to clamp against — clamping
        // left/top with the default size then shifted saved positions off-screen.
        Width = Clamp(options.Width, MinWidth, SystemParameters.VirtualScreenWidth);
        Height = Clamp(options.Height, MinHeight, SystemParameters.VirtualScreenHeight);

        if (!double.IsNaN(options.Left) && !double.IsNaN(options.Top))
        {
            Left = Clamp(options.Left, SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 200);
            Top = Clamp(options.Top, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        if (options.IsMaximized)
            WindowState = WindowState.Maximized;
    }

    internal void EnsureTrayIcon()
    {
        if (_trayIcon is not null) return;

        // The tray icon is taken from the executable's associated icon.
        _trayIconPlain = System.Drawing.Icon.ExtractAssociatedIcon(
            System.Reflection.Assembly.GetExecutingAssembly().Location);

        _trayIcon = new WinFormsNotifyIcon
        {
            Icon = _trayIconPlain,
            Text = "Calvomex's WoWs Mod Manager",
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        var contextMenu = new System.Windows.Forms.ContextMenuStrip();

        // The game is the point of the app, so Play is the first and bold item.
        var play = new System.Windows.Forms.ToolStripMenuItem(
            TryFindResource("Tray.Play") as string ?? "Play", null,
            (_, _) => LaunchFromTray());
        play.Font = new System.Drawing.Font(play.Font, System.Drawing.FontStyle.Bold);
        contextMenu.Items.Add(play);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Opening += (_, _) => play.Text = PlayLabel();
        contextMenu.Items.Add(TryFindResource("Tray.CheckUpdates") as string ?? "Check for Updates", null,
            async (_, _) => await CheckUpdatesFromTray());
        contextMenu.Items.Add(TryFindResource("Tray.Open") as string ?? "Open", null,
            (_, _) => RestoreFromTray());
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Items.Add(TryFindResource("Tray.Exit") as string ?? "Exit", null,
            (_, _) =>
            {
                _exitRequested = true;
                Close();
            });
        _trayIcon.ContextMenuStrip = contextMenu;
    }

    // The tray item says which game Play will start.
    private string PlayLabel()
    {
        var play = TryFindResource("Tray.Play") as string ?? "Play";
        var client = (DataContext as MainViewModel)?.Clients?.Clients
            .FirstOrDefault(c => c.IsActive);
        if (client is null) return play;

        var name = string.IsNullOrWhiteSpace(client.DisplayName)
            ? "World of Warships"
            : client.DisplayName;
        return string.IsNullOrWhiteSpace(client.Source)
            ? $"{play} {name}"
            : $"{play} {name} ({client.Source})";
    }

    private void LaunchFromTray()
    {
        var mods = (DataContext as MainViewModel)?.Mods;
        if (mods?.PlayCommand?.CanExecute(null) == true)
            mods.PlayCommand.Execute(null);
    }

    public void ShowFromExternal() => RestoreFromTray();

    private async Task CheckUpdatesFromTray()
    {
        if (_trayUpdateCheckRunning) return;
        _trayUpdateCheckRunning = true;

        try
        {
            var app = global::System.Windows.Application.Current as App;
            if (app is null) return;

            var outcome = await app.CheckForAppUpdateManualAsync();

            if (outcome == App.UpdateCheckOutcome.NewerAvailable)
            {
                RestoreFromTray();
                return;
            }

            var message = outcome switch
            {
                App.UpdateCheckOutcome.InvalidResponse =>
                    TryFindResource("Update.CheckFailedData") as string
                    ?? "Could not check for updates: unexpected answer from the server.",
                App.UpdateCheckOutcome.UpToDate =>
                    TryFindResource("Update.UpToDate") as string ?? "You have the latest version.",
                _ =>
                    TryFindResource("Update.CheckFailed") as string ?? "Could not check for updates.",
            };

            ShowTrayInfo(message);
        }
        catch (Exception ex)
        {
            Logger.Error("Tray update check failed", ex);
        }
        finally
        {
            _trayUpdateCheckRunning = false;
        }
    }

    // --- Tray icon update hint ---------------------------------------------

    // Once a newer version is found the tray icon carries it: a dot on the icon
    // plus the tooltip.

    private void ShowTrayBadge(bool wanted)
    {
        if (_trayIcon is null || _trayIconPlain is null) return;
        try
        {
            if (!wanted)
            {
                _trayIcon.Icon = _trayIconPlain;
                ReleaseBadgedIcon();
                return;
            }

            _trayIconBadged ??= BuildBadgedIcon(_trayIconPlain);
            if (_trayIconBadged is not null) _trayIcon.Icon = _trayIconBadged;
        }
        catch (Exception exception)
        {
            Logger.Warn("Could not badge the tray icon: " + exception.Message);
        }
    }

    private static System.Drawing.Icon? BuildBadgedIcon(System.Drawing.Icon plain)
    {
        using var baseBitmap = plain.ToBitmap();
        var size = baseBitmap.Width;

        using var composed = new System.Drawing.Bitmap(size, size);
        using (var graphics = System.Drawing.Graphics.FromImage(composed))
        {
            graphics.DrawImage(baseBitmap, 0, 0, size, size);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var diameter = (int)Math.Round(size * 0.46);
            var dot = new System.Drawing.Rectangle(size - diameter - 1, 1, diameter, diameter);
            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(224, 155, 61)))
            using (var outline = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 20, 20, 20), 1.6f))
            {
                graphics.FillEllipse(fill, dot);
                graphics.DrawEllipse(outline, dot);
            }
        }

        var handle = composed.GetHicon();
        try
        {
            // The clone holds its own copy, so the GDI handle can be destroyed.
            using var borrowed = System.Drawing.Icon.FromHandle(handle);
            return (System.Drawing.Icon)borrowed.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    private void ReleaseBadgedIcon()
    {
        if (_trayIconBadged is null) return;
        _trayIconBadged.Dispose();
        _trayIconBadged = null;
    }

    // null/empty version hides the badge and restores the plain tooltip.
    internal void SetTrayUpdateHint(string? version)
    {
        if (_trayIcon is null) return;

        try
        {
            var text = string.IsNullOrEmpty(version)
                ? "Calvomex's WoWs Mod Manager"
                : "Calvomex's WoWs Mod Manager - " + version + " " +
                  (TryFindResource("Update.TrayAvailable") as string ?? "available");

            // A NotifyIcon tooltip is capped at 63 characters.
            _trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            ShowTrayBadge(!string.IsNullOrEmpty(version));
        }
        catch (Exception exception)
        {
            Logger.Warn("Could not update the tray tooltip: " + exception.Message);
        }
    }

    public void ShowTrayInfo(string text)
    {
        if (_trayIcon is null) return;
        _trayIcon.ShowBalloonTip(4000, "Calvomex's WoWs Mod Manager", text, System.Windows.Forms.ToolTipIcon.Info);
    }

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            ReleaseBadgedIcon();
            _trayIconPlain?.Dispose();
            _trayIconPlain = null;
            _trayIcon = null;
        }
        base.OnClosed(e);
    }

    private void OnClosingSavePlacement(object? sender, CancelEventArgs e)
    {
        // Closing is refused while an install is still running.
        if (DataContext is MainViewModel busyCheck && busyCheck.Mods.IsBusy)
        {
            e.Cancel = true;
            Logger.Info("Close blocked: installation in progress");
            return;
        }

        // With minimize-to-tray on, closing the window hides it to the tray instead;
        // the tray "Exit" item sets _exitRequested to close for real.
        if (!_exitRequested && _configuration.Config.Options.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            EnsureTrayIcon();
            Logger.Info("Window hidden to tray");
            return;
        }

        // Every way to leave for real passes through here, because after a close
        // is confirmed nothing is left to ask the user.
        if (!_closeWithoutAsking && !ConfirmDiscardingSelection())
        {
            e.Cancel = true;
            _exitRequested = false;
            return;
        }

        // The dialog above lets go of the thread, so an install could have started while
        // it was still on screen.
        if (DataContext is MainViewModel busyAfterConfirm && busyAfterConfirm.Mods.IsBusy)
        {
            e.Cancel = true;
            _exitRequested = false;
            Logger.Info("Close blocked: an install started while the question was open");
            return;
        }

        try
        {
            var options = _configuration.Config.Options;
            options.IsMaximized = WindowState == WindowState.Maximized;

            // Persist the restored (non-maximized) geometry so the app reopens where it
            // was left off rather than only restoring the maximized flag.
            if (WindowState == WindowState.Normal)
            {
                options.Left = Left;
                options.Top = Top;
                options.Width = Width;
                options.Height = Height;
            }
            else
            {
                var bounds = RestoreBounds;
                options.Left = bounds.Left;
                options.Top = bounds.Top;
                options.Width = bounds.Width;
                options.Height = bounds.Height;
            }

            _configuration.Save();
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to persist window placement", exception);
        }
    }

    private bool ConfirmDiscardingSelection()
    {
        try
        {
            // A selection that was never installed is lost with the process, so ask
            // before it goes. The message names only the kinds of change that apply.
            if (DataContext is not MainViewModel vm) return true;

            var selection = vm.Mods?.DescribeUnsavedSelection();
            if (selection is null) return true;

            // A tray Exit brings the window back first, so the dialog is seen rather
            // than opening on a hidden window the moment the click lands.
            if (!IsVisible)
                try { RestoreFromTray(); }
                catch (Exception exception) { Logger.Error("Could not bring the window back before asking about the selection", exception); }

            Logger.Info($"Close with an unsaved selection: {selection.Added.Count} never installed, {selection.Dropped.Count} unticked but still installed");

            string message;
            if (selection.Added.Count > 0 && selection.Dropped.Count > 0)
                message = string.Format(TryFindResource("Mods.CloseUnsavedBoth") as string
                    ?? "You picked {0} mod(s) that are not installed yet, and unticked {1} that are still in the game.\n\nNothing is saved and nothing in the game changes until you install. Close the app now and both are lost.\n\nClose anyway?", selection.Added.Count, selection.Dropped.Count);
            else if (selection.Added.Count > 0)
                message = string.Format(TryFindResource("Mods.CloseUnsavedPicked") as string
                    ?? "You picked {0} mod(s) that are not installed yet.\n\nA selection is only saved when you install it. Close the app now and these picks are gone, and nothing in the game changes.\n\nClose anyway?", selection.Added.Count);
            else
                message = string.Format(TryFindResource("Mods.CloseUnsavedRemoved") as string
                    ?? "You unticked {0} installed mod(s), and they are still in the game.\n\nMods are only removed when you install. Close the app now and they stay exactly where they are.\n\nClose anyway?", selection.Dropped.Count);

            var title = TryFindResource("Mods.CloseUnsavedTitle") as string ?? "Your selection is not installed";
            if (AppDialog.Show(message, title, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Exclamation, this)
                != System.Windows.MessageBoxResult.Yes)
            {
                Logger.Info("Close cancelled - the selection stays on screen");
                return false;
            }

            if (selection.Added.Count > 0)
                Logger.Block("Closed without installing, these picks were discarded:", selection.Added);
            if (selection.Dropped.Count > 0)
                Logger.Block("Closed without installing, these stay installed:", selection.Dropped);

            return true;
        }
        catch (Exception exception)
        {
            Logger.Error("Unsaved-selection check failed", exception);
            return true;
        }
    }

    private static double Clamp(double value, double min, double max)
    {
        if (double.IsNaN(value)) return min;
        return value < min ? min : value > max ? max : value;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    private void OnPresetItemClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.Controls.ComboBoxItem)?.DataContext
            is not ModsViewModel.PresetEntry entry) return;

        var mods = (DataContext as MainViewModel)?.Mods;
        if (mods is null) return;

        mods.ApplyPresetByName(entry.Name);
    }
}
