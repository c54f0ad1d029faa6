/*
 * Shows a themed modal message box and returns a MessageBoxResult, mirroring the standard
 * MessageBox.Show call shape. Show moves to the UI thread if needed, fills in the caption, text,
 * icon and buttons, picks an owner window, and blocks in ShowDialog. It then returns _result.
 * ApplyButtons first sets _result to the answer for dismissing the dialog. The button and key
 * handlers overwrite it and use _buttons to choose between Yes/No and OK/Cancel. Only OKCancel and
 * YesNo get a second button; every other MessageBoxButton value shows a single OK.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Button = Wpf.Ui.Controls.Button;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;

namespace Calvomex.ModManager.Views;

public partial class AppDialog : System.Windows.Window
{
    /// <summary>
    /// The value Show returns. It is preset to the dismiss answer, so closing from the title bar
    /// still gives Cancel or No.
    /// </summary>
    private MessageBoxResult _result;
    /// <summary>
    /// Decides whether the two buttons mean Yes/No or OK/Cancel when a result is set.
    /// </summary>
    private MessageBoxButton _buttons;

    private AppDialog()
    {
        InitializeComponent();
        // The tunnelling Preview event lets the window handle Esc and Enter before the focused
        // button sees them, and marking them handled stops them there.
        PreviewKeyDown += OnKey;
    }

    private string Caption
    {
        set => CaptionText.Text = value ?? string.Empty;
    }

    /// <summary>
    /// DragMove only works while a mouse button is held down, so it is not called on a release.
    /// </summary>
    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    public static MessageBoxResult Show(
        string text,
        string caption = null,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        Window owner = null)
    {
        // Without a WPF Application there is no dispatcher, and the dialog is built on the calling
        // thread.
        var dispatcher = Application.Current?.Dispatcher;
        // Invoke blocks the background caller until the dialog closes and passes its result back.
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(() => Show(text, caption, buttons, icon, owner));

        var dialog = new AppDialog();
        // Empty or null captions fall back to the same text as Brand.ProductName.
        dialog.Caption = string.IsNullOrEmpty(caption) ? "Calvomex's WoWs Mod Manager" : caption;
        dialog.MessageText.Text = text ?? string.Empty;
        dialog.ApplyIcon(icon);
        dialog.ApplyButtons(buttons);

        // An explicit owner wins; otherwise the active window or the main window is used.
        var parent = owner ?? ActiveOwner();
        // WPF refuses an Owner that has not been shown yet, so only a loaded, visible window other
        // than the dialog itself is accepted.
        if (parent != null && !ReferenceEquals(parent, dialog) && parent.IsLoaded && parent.IsVisible)
        {
            dialog.Owner = parent;
        }
        else
        {
            // With no owner, the dialog centres on screen, gets its own taskbar button and
            // activates itself once loaded, so it cannot end up hidden behind other windows.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
            dialog.Loaded += (_, _) => dialog.Activate();
        }

        // Blocks until a handler or the title bar closes the window; _result holds the answer by
        // then.
        dialog.ShowDialog();
        return dialog._result;
    }

    public static MessageBoxResult Show(
        Window owner,
        string text,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon)
    {
        return Show(text, caption, buttons, icon, owner);
    }

    /// <summary>
    /// Returns the first window in Application.Windows that is active, loaded and visible.
    /// Otherwise it returns MainWindow if that is loaded and visible, else null.
    /// </summary>
    private static Window ActiveOwner()
    {
        var app = Application.Current;
        if (app == null) return null;

        foreach (Window window in app.Windows)
        {
            if (window.IsActive && window.IsLoaded && window.IsVisible) return window;
        }

        return app.MainWindow != null && app.MainWindow.IsLoaded && app.MainWindow.IsVisible
            ? app.MainWindow
            : null;
    }

    /// <summary>
    /// Error and Stop share Hand's value, and Warning and Information share Exclamation's and
    /// Asterisk's, so all of them map here. None hides the glyph.
    /// </summary>
    private void ApplyIcon(MessageBoxImage icon)
    {
        string glyph;
        string brushKey;
        switch (icon)
        {
            case MessageBoxImage.Hand:
                glyph = "\uEA39";
                brushKey = "CalvomexErrorBarInkBrush";
                break;
            case MessageBoxImage.Exclamation:
                glyph = "\uE7BA";
                brushKey = "CalvomexWarnBarInkBrush";
                break;
            case MessageBoxImage.Question:
                glyph = "\uE9CE";
                brushKey = "TextFillColorSecondaryBrush";
                break;
            case MessageBoxImage.Asterisk:
                glyph = "\uE946";
                brushKey = "TextFillColorSecondaryBrush";
                break;
            default:
                IconGlyph.Visibility = Visibility.Collapsed;
                return;
        }

        IconGlyph.Text = glyph;
        // A missing resource or one that is not a Brush leaves the glyph's foreground from the
        // XAML.
        if (TryFindResource(brushKey) is Brush brush) IconGlyph.Foreground = brush;
    }

    /// <summary>
    /// Sets the captions, shows the second button when needed, and presets _result to the dismiss
    /// answer. It must run before ShowDialog so that OnKey and OnClosing see the right _buttons.
    /// </summary>
    private void ApplyButtons(MessageBoxButton buttons)
    {
        switch (buttons)
        {
            case MessageBoxButton.OKCancel:
                PrimaryButton.Content = Loc("Dialog.OK", "OK");
                SecondaryButton.Content = Loc("Dialog.Cancel", "Cancel");
                SecondaryButton.Visibility = Visibility.Visible;
                _result = MessageBoxResult.Cancel; // Close button and Esc both mean "no decision"
                break;

            case MessageBoxButton.YesNo:
                PrimaryButton.Content = Loc("Dialog.Yes", "Yes");
                SecondaryButton.Content = Loc("Dialog.No", "No");
                SecondaryButton.Visibility = Visibility.Visible;
                // For YesNo, dismissing counts as No.
                _result = MessageBoxResult.No;
                break;

            default:
                PrimaryButton.Content = Loc("Dialog.OK", "OK");
                // A single-button notice has only one answer, so dismissing it returns OK.
                _result = MessageBoxResult.OK;
                break;
        }

        _buttons = buttons;
        // Focus goes to the primary button once the window is loaded, because focusing earlier
        // would have no visual to land on.
        Loaded += (_, _) => PrimaryButton.Focus();
    }

    /// <summary>
    /// Looks up a localized string among the application resources. It uses the fallback when there
    /// is no application, the key is missing, or the resource is not a string.
    /// </summary>
    private static string Loc(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        // Primary always means the positive answer: Yes for YesNo, OK for everything else.
        _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
        Close();
    }

    private void OnSecondary(object sender, RoutedEventArgs e)
    {
        // Secondary is visible only for OKCancel and YesNo, so this yields No or Cancel.
        _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        Close();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Esc = the benign option: close for notices / cancel for questions.
            if (SecondaryButton.Visibility == Visibility.Visible) OnSecondary(sender, null);
            else OnPrimary(sender, null);
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            // Enter picks the secondary button only when it holds keyboard focus, for example
            // after Tab; otherwise it confirms with the primary.
            if (SecondaryButton.IsKeyboardFocused) OnSecondary(sender, null);
            else OnPrimary(sender, null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs for every close path. If _result was never set, the close counts as No for YesNo and
    /// Cancel otherwise.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_result == MessageBoxResult.None)
            _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        base.OnClosing(e);
    }
}
