/*
 * Code-behind for a WPF page that shows mods grouped by category in a list, with a rail of
 * categories on the left, a column of selected mods and a preview pane. It turns view-model events
 * and property changes into visual-tree work: scrolling the virtualized list to a group or a row,
 * aligning a category header with the viewport top, highlighting the rail category that has been
 * scrolled to, and playing movie and sound previews. Column widths come from the page width and
 * are saved to configuration after splitter drags. A keyboard cursor is driven from the window's
 * PreviewKeyDown and given back to the mouse when the pointer really moves. While a splitter or a
 * window edge is dragged, off-screen LayoutFreezePanel blocks are frozen, and they are thawed
 * later by drag completion, window messages or a timer guard; a borderless window shows the
 * preview at full size over the pane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using WpfWindow = System.Windows.Window;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Calvomex.ModManager.Views.Pages
{
    public partial class ModsPage : UserControl
    {
        /// <summary>
        /// The list column's maximum width is a third of the page width, kept between these two
        /// values. For example, a 1200 px page gives 400, a 600 px page gives 260 (a third would be
        /// 200), and a 2000 px page gives 560.
        /// </summary>
        private const double ListColumnMaxWidth = 560;
        private const double ListColumnMinCap = 260;

        /// <summary>
        /// The default selected-column width is 18% of the content width, kept between 250 and 520.
        /// The width reached by a drag is limited to the free room and to a third of the content,
        /// kept between 250 and 720.
        /// </summary>
        private const double SelectedColumnMinWidth = 250;
        private const double SelectedColumnAutoMaxWidth = 520;
        private const double SelectedColumnShare = 0.18;
        private const double SelectedColumnDragMaxWidth = 720;
        private const double SelectedColumnDragShare = 1.0 / 3;
        private const double SelectedColumnMinCap = 250;
        /// <summary>
        /// Widths that are reserved before the selected column gets any space: the rail is taken
        /// off in ContentWidth, and two splitters plus the preview's minimum are taken off in
        /// SelectedRoom.
        /// </summary>
        private const double RailWidth = 84;
        private const double SplitterWidth = 5;
        private const double PreviewMinWidth = 320;
        /// <summary>
        /// Saved list widths below this are ignored on restore. EffectiveListWidth also uses it as
        /// its floor and as the width it assumes for a non-pixel column.
        /// </summary>
        private const double ListColumnMinWidth = 240;

        /// <summary>
        /// Kept so its events can be unsubscribed when the DataContext changes.
        /// </summary>
        private ModsViewModel _viewModel;
        /// <summary>
        /// The window whose PreviewKeyDown feeds OnModsKeyDown, so arrow and page keys work
        /// wherever focus is in that window.
        /// </summary>
        private Window _keyHost;
        /// <summary>
        /// Pointer position stored after a key moves the cursor. PointerIsStill compares later
        /// mouse events with it, so mouse-move events raised while the pointer has not really moved
        /// do not cancel the keyboard cursor.
        /// </summary>
        private Point _pointerAnchor;

        /// <summary>
        /// True from a rail jump until AlignIndexToTop finishes. It stops scroll-spy from
        /// overriding the clicked category while the list is still moving.
        /// </summary>
        private bool _railJumpInFlight;
        /// <summary>
        /// True while a scroll-to-mod is queued. ScrollListToTop checks it so a category change
        /// does not send the list back to the top over a pending jump.
        /// </summary>
        private bool _modJumpPending;
        /// <summary>
        /// With attempts numbered 0 to 2, AlignIndexToTop scrolls at most three times, and it stops
        /// early once the header is within 4 px of the top.
        /// </summary>
        private const double AlignTolerance = 4;
        private const int MaxAlignAttempts = 2;
        /// <summary>
        /// A group container whose top lies no more than 12 px below the viewport top counts as
        /// scrolled to for the rail highlight.
        /// </summary>
        private const double RailSpyTopThreshold = 12;
        /// <summary>
        /// Merges a burst of ScrollChanged events into one UpdateRailSpy per dispatcher pass.
        /// </summary>
        private bool _railSpyQueued;

        /// <summary>
        /// The saved list width is restored before the first layout. All other sizing, hooks and
        /// subscriptions are wired to the control's lifetime events.
        /// </summary>
        public ModsPage()
        {
            InitializeComponent();
            RestoreListWidth();
            // When the selected panel is hidden its column collapses to zero. When it is shown
            // again, its width and limits are computed afresh.
            SelectedPanel.IsVisibleChanged += (sender, e) => ApplySelectedWidth();
            // Loaded can be raised more than once, so the guard keeps the key handler from being
            // attached twice.
            Loaded += delegate
            {
                if (_keyHost != null) return;
                _keyHost = Window.GetWindow(this);
                if (_keyHost != null) _keyHost.PreviewKeyDown += OnModsKeyDown;
            };
            // The handler is detached on unload so that a window which outlives the page stops
            // calling into it.
            Unloaded += delegate
            {
                if (_keyHost == null) return;
                _keyHost.PreviewKeyDown -= OnModsKeyDown;
                _keyHost = null;
            };
            // Any real mouse movement over the page gives control back from the keyboard cursor to
            // the pointer.
            PreviewMouseMove += OnModsPointerMoved;
            // The old view model is unsubscribed before the new one is taken, so only the current
            // DataContext drives this page. A DataContext that is not a ModsViewModel leaves
            // _viewModel null, and most handlers return early on that.
            DataContextChanged += delegate
            {
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                    _viewModel.PlayAudioRequested -= OnPlayAudioRequested;
                    _viewModel.ScrollToGroupRequested -= OnScrollToGroupRequested;
                    _viewModel.ScrollToModRequested -= OnScrollToModRequested;
                }
                _viewModel = DataContext as ModsViewModel;
                if (_viewModel != null)
                {
                    _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                    _viewModel.PlayAudioRequested += OnPlayAudioRequested;
                    _viewModel.ScrollToGroupRequested += OnScrollToGroupRequested;
                    _viewModel.ScrollToModRequested += OnScrollToModRequested;
                }
            };

            // On unload the window hook is removed and any frozen list blocks are thawed, so a
            // freeze never outlives the page.
            Unloaded += (sender, e) =>
            {
                DetachWindowHook();
                ThawList();
            };
            // The hook needs the window's handle, which can only be reached once the page sits in
            // a window.
            Loaded += (sender, e) => AttachWindowHook();
            // Keeps the list column's cap in step with the page. For example, a 900 px page gives
            // max(260, 300) = 300, so a wider saved column shows at 300 px.
            SizeChanged += (sender, e) =>
            {
                ListColumn.MaxWidth = Math.Min(ListColumnMaxWidth,
                    Math.Max(ListColumnMinCap, ActualWidth / 3));
                ApplySelectedWidth();
            };
        }

        /// <summary>
        /// The configuration service held by the running App. Width reads and saves go through it.
        /// </summary>
        private ConfigurationService Configuration
        {
            get { return ((App)System.Windows.Application.Current).Configuration; }
        }

        /// <summary>
        /// ModListStars holds a pixel width. Values below 240, including an unset zero, leave the
        /// XAML width in place, and larger values are capped at 560; a saved 700 restores as 560.
        /// </summary>
        private void RestoreListWidth()
        {
            try
            {
                double width = Configuration.Config.Options.ModListStars;
                if (width >= ListColumnMinWidth)
                    ListColumn.Width = new GridLength(Math.Min(width, ListColumnMaxWidth), GridUnitType.Pixel);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to restore list column width", ex);
            }
        }

        /// <summary>
        /// Page width minus the rail, and never negative, so it is 0 before the first layout.
        /// </summary>
        private double ContentWidth
        {
            get { return Math.Max(0, ActualWidth - RailWidth); }
        }

        /// <summary>
        /// Applies the same cap as the SizeChanged handler to the list column's pixel width and
        /// treats a star or auto width as 240. For example, on a 900 px page a 350 px column counts
        /// as 300.
        /// </summary>
        private double EffectiveListWidth()
        {
            double cap = Math.Min(ListColumnMaxWidth, Math.Max(ListColumnMinCap, ActualWidth / 3));
            double width = ListColumn.Width.IsAbsolute ? ListColumn.Width.Value : ListColumnMinWidth;
            return Math.Max(ListColumnMinWidth, Math.Min(width, cap));
        }

        /// <summary>
        /// Space left for the selected column after the list, two splitters and the preview's
        /// minimum width. For example, on a 1400 px page the content is 1316, the list counts as
        /// 400, and 1316 - 400 - 10 - 320 = 586.
        /// </summary>
        private double SelectedRoom()
        {
            return Math.Max(0, ContentWidth - EffectiveListWidth()
                - SplitterWidth * 2 - PreviewMinWidth);
        }

        /// <summary>
        /// The largest width the selected column may take: the smaller of the free room and a third
        /// of the content kept within 250 to 720. Continuing the 1400 px page, 1316 / 3 is about
        /// 438.7, which is below 586, so the ceiling is 438.7.
        /// </summary>
        private double SelectedCeiling()
        {
            double shareWidth = Math.Min(SelectedColumnDragMaxWidth,
                Math.Max(SelectedColumnMinWidth, ContentWidth * SelectedColumnDragShare));
            return Math.Min(SelectedRoom(), shareWidth);
        }

        /// <summary>
        /// A saved width wins; otherwise the column gets 18% of the content. On the 1400 px page
        /// there is no saved width, so 1316 * 0.18 = 236.9 is raised to 250, which is under the
        /// 438.7 ceiling.
        /// </summary>
        private void ApplySelectedWidth()
        {
            try
            {
                // A hidden panel gets zero width and no limits, so the column takes no space and
                // the old limits do not block the later resize.
                if (SelectedPanel == null || !SelectedPanel.IsVisible)
                {
                    SelectedColumn.MinWidth = 0;
                    SelectedColumn.MaxWidth = double.PositiveInfinity;
                    SelectedColumn.Width = new GridLength(0);
                    return;
                }
                double content = ContentWidth;
                double saved = Configuration.Config.Options.SelectedPanelWidth;
                double width = saved > 0
                    ? saved
                    : Math.Min(SelectedColumnAutoMaxWidth,
                        Math.Max(SelectedColumnMinWidth, content * SelectedColumnShare));
                // Before the first layout the content width is 0, so the width is applied without
                // limits and SizeChanged clamps it later.
                if (content > 0)
                {
                    double ceiling = SelectedCeiling();
                    width = Math.Min(width, ceiling);
                    // MinWidth drops to the ceiling when space is short, so MinWidth never goes
                    // above MaxWidth.
                    SelectedColumn.MinWidth = Math.Min(SelectedColumnMinWidth, ceiling);
                    SelectedColumn.MaxWidth = ceiling;
                }
                // The width is kept at 1 px or more even when the ceiling has shrunk to zero.
                SelectedColumn.Width = new GridLength(Math.Max(1, width), GridUnitType.Pixel);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to size the selected mods panel", ex);
            }
        }

        /// <summary>
        /// NaN means that no selected-splitter drag is in progress.
        /// </summary>
        private double _selectedWidthAtDragStart = double.NaN;

        /// <summary>
        /// Records the width at the start of a drag so the end of the drag can tell whether
        /// anything changed.
        /// </summary>
        private void OnSelectedSplitterDragStarted(object sender, DragStartedEventArgs e)
        {
            _selectedWidthAtDragStart = SelectedColumn.Width.IsAbsolute
                ? SelectedColumn.Width.Value
                : SelectedColumn.ActualWidth;
        }

        /// <summary>
        /// The width is saved only when a drag was not cancelled and moved the column by at least 1
        /// px. Without that check, a plain click on the splitter would store the current automatic
        /// width, and because any saved width above zero overrides the 18% default, the column
        /// would stop following the page.
        /// </summary>
        private void OnSelectedSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            double started = _selectedWidthAtDragStart;
            _selectedWidthAtDragStart = double.NaN;
            try
            {
                double width = SelectedColumn.Width.IsAbsolute && SelectedColumn.Width.Value > 0
                    ? SelectedColumn.Width.Value
                    : SelectedColumn.ActualWidth;
                if (width <= 0)
                    return;
                if (e.Canceled || (!double.IsNaN(started) && Math.Abs(width - started) < 1))
                    return;
                Configuration.Config.Options.SelectedPanelWidth = width;
                Configuration.Save();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to persist selected panel width", ex);
            }
        }

        /// <summary>
        /// Gives the preview a 16:9 height from its width, capped at 60% of the host's height. For
        /// a host 800 by 600, the 16:9 height is 450, which is cut to 360.
        /// </summary>
        private void OnPreviewHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double height = PreviewHost.ActualWidth * 9.0 / 16.0;
            double ceiling = PreviewHost.ActualHeight * 0.60;
            if (ceiling > 0 && height > ceiling)
                height = ceiling;
            if (height > 0)
                PreviewBorder.Height = height;
        }

        /// <summary>
        /// Choosing an entry closes the play menu by unchecking its toggle.
        /// </summary>
        private void OnPlayMenuClick(object sender, RoutedEventArgs e)
        {
            PlayMenuToggle.IsChecked = false;
        }

        /// <summary>
        /// Time the play menu's popup last closed. DateTime.MinValue means it has never closed.
        /// </summary>
        private DateTime _playMenuClosedAt = DateTime.MinValue;

        private void OnPlayMenuPopupClosed(object sender, EventArgs e)
        {
            _playMenuClosedAt = DateTime.Now;
        }

        /// <summary>
        /// A click on the toggle that dismisses the open popup also checks the toggle again. A
        /// check within 200 ms of the close is undone on the dispatcher, so that click does not
        /// reopen the menu; the undo is deferred so it happens after the Checked event.
        /// </summary>
        private void OnPlayMenuToggleChecked(object sender, RoutedEventArgs e)
        {
            if ((DateTime.Now - _playMenuClosedAt).TotalMilliseconds < 200)
                Dispatcher.BeginInvoke((Action)(() => PlayMenuToggle.IsChecked = false));
        }

        /// <summary>
        /// Only matters while a keyboard cursor is shown: pointer movement of less than half a unit
        /// from the stored anchor counts as no movement.
        /// </summary>
        private bool PointerIsStill(MouseEventArgs e)
        {
            return _viewModel != null
                && _viewModel.HasKeyboardCursor
                && (e.GetPosition(this) - _pointerAnchor).Length < 0.5;
        }

        private void OnModsPointerMoved(object sender, MouseEventArgs e)
        {
            if (PointerIsStill(e)) return;
            _viewModel?.ClearKeyboardCursor();
        }

        /// <summary>
        /// Hovering a row selects its mod and drops the keyboard cursor, except for the
        /// still-pointer events that follow a key press.
        /// </summary>
        private void OnModRowMouseEnter(object sender, MouseEventArgs e)
        {
            if (PointerIsStill(e)) return;
            var row = sender as FrameworkElement;
            if (row == null) return;
            var mod = row.DataContext as ModItem;
            if (mod == null) return;
            var viewModel = DataContext as ModsViewModel;
            if (viewModel == null) return;
            viewModel.ClearKeyboardCursor();
            viewModel.HoverSelect(mod);
        }

        /// <summary>
        /// Clicks on a toggle button inside the row are left to that button; a click anywhere else
        /// toggles the whole row. Focus is cleared first so the window-level key handler no longer
        /// sees a focused text box or Selector and goes on handling keys.
        /// </summary>
        private void OnModRowClick(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                return;
            Keyboard.ClearFocus();
            var row = sender as FrameworkElement;
            if (row == null) return;
            var mod = row.DataContext as ModItem;
            // Rows for unavailable mods ignore clicks.
            if (mod == null || mod.IsUnavailable) return;
            var viewModel = DataContext as ModsViewModel;
            if (viewModel == null) return;
            viewModel.ToggleModCommand.Execute(mod);
            e.Handled = true;
        }

        /// <summary>
        /// The row's context menu opens only while a search filter is active. Otherwise right-click
        /// is used by OnModRowMouseDown to cycle previews.
        /// </summary>
        private void OnModRowContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (_viewModel?.IsSearchFiltering != true)
                e.Handled = true;
        }

        /// <summary>
        /// Closes the context menu that holds the clicked entry. It walks logical parents first and
        /// visual parents as a fallback, because the menu lives in its own popup tree.
        /// </summary>
        private void OnRowMenuEntryClick(object sender, RoutedEventArgs e)
        {
            FrameworkElement current = sender as FrameworkElement;
            while (current != null)
            {
                ContextMenu menu = current as ContextMenu;
                if (menu != null)
                {
                    menu.IsOpen = false;
                    return;
                }
                current = (current.Parent as FrameworkElement)
                    ?? VisualTreeHelper.GetParent(current) as FrameworkElement;
            }
        }

        /// <summary>
        /// Right-click cycles the row's previews, unless a search filter is active, in which case
        /// the context menu opens instead. Middle-click opens the author's page, and a failure to
        /// open it is only logged.
        /// </summary>
        private void OnModRowMouseDown(object sender, MouseButtonEventArgs e)
        {
            var row = sender as FrameworkElement;
            if (row == null) return;
            var mod = row.DataContext as ModItem;
            if (mod == null) return;

            if (e.ChangedButton == MouseButton.Right && mod.HasMultiplePreviews)
            {
                if (_viewModel?.IsSearchFiltering != true)
                {
                    mod.CyclePreview();
                    e.Handled = true;
                    return;
                }
            }

            if (e.ChangedButton == MouseButton.Middle && mod.HasAuthorUrl)
            {
                try
                {
                    Process.Start(mod.AuthorUrl);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the author page of the mod shown in the selected panel. Mods without a URL do
        /// nothing.
        /// </summary>
        private void OnAuthorLinkClick(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ModsViewModel;
            var mod = viewModel?.SelectedMod;
            if (mod == null || !mod.HasAuthorUrl) return;
            try
            {
                Process.Start(mod.AuthorUrl);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
            }
            e.Handled = true;
        }

        /// <summary>
        /// A click on a group header switches every mod in the group, unless the click landed on a
        /// toggle button or the group is unavailable.
        /// </summary>
        private void OnGroupHeaderClick(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                return;

            var header = sender as FrameworkElement;
            if (header == null) return;
            var group = header.DataContext as ModGroup;
            if (group == null || group.IsUnavailable) return;
            group.ToggleAll();
            e.Handled = true;
        }

        /// <summary>
        /// Expands or collapses the category under the banner. Unlike the group header, this has no
        /// availability check.
        /// </summary>
        private void OnCategoryBannerClick(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                return;
            var banner = sender as FrameworkElement;
            if (banner == null) return;
            var group = banner.DataContext as ModGroup;
            if (group == null) return;
            group.CategoryExpanded = !group.CategoryExpanded;
            e.Handled = true;
        }

        /// <summary>
        /// Uses two dispatcher passes at Loaded priority. The first makes the items panel realize
        /// the group's container through ScrollToIndex, and the second, after that layout, finds
        /// the mod's row, brings it into view and may pulse it. _modJumpPending is cleared on
        /// success and on failure, so ScrollListToTop is not blocked for good.
        /// </summary>
        private void OnScrollToModRequested(ModGroup group, ModItem mod, bool pulse)
        {
            if (mod == null) return;
            _modJumpPending = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (group != null && _viewModel != null)
                    {
                        int index = _viewModel.VisibleGroups.IndexOf(group);
                        if (index >= 0)
                        {
                            // The list's items panel, found in its visual tree. The list is
                            // virtualized, so the group's rows exist only after it scrolls the
                            // index into view.
                            var stack = FindVisualChild<BringIntoViewStackPanel>(ModList);
                            stack?.ScrollToIndex(index);
                        }
                    }
                    // A nested pass is needed because FindRowFor can only see the row after the
                    // layout started by ScrollToIndex has run.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            var row = FindRowFor(ModList, mod);
                            if (row != null)
                            {
                                row.BringIntoView();
                                if (pulse)
                                    PulseRow(row);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Catalog jump scroll failed", ex);
                        }
                        finally
                        {
                            _modJumpPending = false;
                        }
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                catch (Exception ex)
                {
                    _modJumpPending = false;
                    Logger.Error("Catalog jump failed", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search for a Border named "Row" whose DataContext is the same object as the
        /// target. It returns the first match, or null when that row has not been realized.
        /// </summary>
        private static Border FindRowFor(DependencyObject root, object dataContext)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var border = child as Border;
                if (border != null && border.Name == "Row" && border.DataContext == dataContext)
                    return border;

                var found = FindRowFor(child, dataContext);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Fades the row's background from a clear copy of the system accent to the accent at alpha
        /// 150 and back, in 220 ms each way, twice, for about 880 ms. FillBehavior.Stop drops the
        /// animated value at the end, and Completed clears the local background only if it still
        /// holds this brush, so a background set in the meantime stays. Without an accent colour
        /// resource the row does not pulse.
        /// </summary>
        private void PulseRow(Border row)
        {
            var accentObj = TryFindResource("SystemAccentColor");
            if (!(accentObj is Color)) return;
            var accent = (Color)accentObj;
            var clear = Color.FromArgb(0, accent.R, accent.G, accent.B);
            var glow = Color.FromArgb(150, accent.R, accent.G, accent.B);
            var brush = new SolidColorBrush(clear);
            row.Background = brush;
            var pulse = new ColorAnimation
            {
                From = clear,
                To = glow,
                Duration = new Duration(TimeSpan.FromMilliseconds(220)),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                FillBehavior = FillBehavior.Stop
            };
            pulse.Completed += (sender, e) =>
            {
                if (row.Background == brush)
                    row.ClearValue(Border.BackgroundProperty);
            };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, pulse);
        }

        /// <summary>
        /// Sets the in-flight flag, scrolls the group's index into view, and on the following
        /// Loaded pass aligns its header with the viewport top. A group that is not among
        /// VisibleGroups is ignored and the flag is left unset.
        /// </summary>
        private void OnScrollToGroupRequested(ModGroup group)
        {
            try
            {
                if (_viewModel == null || group == null) return;
                int index = _viewModel.VisibleGroups.IndexOf(group);
                if (index < 0) return;
                _railJumpInFlight = true;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    var stack = FindVisualChild<BringIntoViewStackPanel>(ModList);
                    stack?.ScrollToIndex(index);
                    Dispatcher.BeginInvoke((Action)(() => AlignIndexToTop(index, 0)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                _railJumpInFlight = false;
                Logger.Error("Scroll to category failed", ex);
            }
        }

        /// <summary>
        /// Takes the container's distance from the viewport top and adds it to the offset; a header
        /// 37 px below the top scrolls down by 37. It checks again on the next Loaded pass and
        /// stops when the header is within 4 px, when the list is at its bottom, when the container
        /// is gone or after the third scroll. Every exit clears _railJumpInFlight so scroll-spy can
        /// resume.
        /// </summary>
        private void AlignIndexToTop(int index, int attempt)
        {
            try
            {
                var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
                if (scrollViewer == null) { _railJumpInFlight = false; return; }

                double? correction = OffsetFromViewportTop(scrollViewer, index);
                if (!correction.HasValue) { _railJumpInFlight = false; return; }

                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + correction.Value);

                if (attempt >= MaxAlignAttempts) { _railJumpInFlight = false; return; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    double? off = OffsetFromViewportTop(scrollViewer, index);
                    if (!off.HasValue || Math.Abs(off.Value) <= AlignTolerance) { _railJumpInFlight = false; return; }
                    // At the bottom of the list, further scrolling cannot move the header up, so
                    // the loop stops there.
                    if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 1) { _railJumpInFlight = false; return; }
                    Logger.Info("Category jump landed " + Math.Round(off.Value)
                        + " px off the viewport top (attempt " + (attempt + 1) + ") - correcting");
                    AlignIndexToTop(index, attempt + 1);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                _railJumpInFlight = false;
                Logger.Error("Align category to top failed", ex);
            }
        }

        /// <summary>
        /// Deferred to the Loaded pass so the new category's content has been laid out first. It
        /// does nothing while a scroll-to-mod is pending.
        /// </summary>
        private void ScrollListToTop()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (_modJumpPending) return;
                    var scroll = FindVisualChild<ScrollViewer>(ModList);
                    scroll?.ScrollToTop();
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not scroll the mod list back to the top", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Y of the group container relative to the ScrollViewer: positive below the top, negative
        /// above it. It is null when the container is not realized or, through the caught
        /// InvalidOperationException, when it is not below that ScrollViewer.
        /// </summary>
        private double? OffsetFromViewportTop(ScrollViewer scrollViewer, int index)
        {
            var container = ModList.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (container == null) return null;
            GeneralTransform transform;
            try
            {
                transform = container.TransformToAncestor(scrollViewer);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            return transform.Transform(new Point(0, 0)).Y;
        }

        /// <summary>
        /// Receives keys from the whole window, so it ignores them when the page is hidden, when
        /// Alt or Ctrl is held, when a Selector has focus, and for Home and End in a text box,
        /// which move the caret. Arrow keys step one row, Page keys step a screenful and Home and
        /// End jump to the ends. After a move the pointer position becomes the anchor and the key
        /// is marked handled; a key that moved nothing is left to other handlers.
        /// </summary>
        private void OnModsKeyDown(object sender, KeyEventArgs e)
        {
            if (_viewModel == null || !IsVisible) return;
            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0)
                return;

            var focused = Keyboard.FocusedElement;
            if (focused is Selector
                || (focused is TextBoxBase && (e.Key == Key.Home || e.Key == Key.End)))
                return;

            ModItem moved;
            switch (e.Key)
            {
                case Key.Up: moved = StepCursor(-1); break;
                case Key.Down: moved = StepCursor(+1); break;
                case Key.PageUp: moved = StepCursor(-RowsPerScreen()); break;
                case Key.PageDown: moved = StepCursor(+RowsPerScreen()); break;
                case Key.Home: moved = _viewModel.EndKeyboardCursor(false); break;
                case Key.End: moved = _viewModel.EndKeyboardCursor(true); break;
                // Space in a text box stays typing. Otherwise the row under the pointer becomes
                // the cursor if there is none, and that row is toggled.
                case Key.Space:
                    if (focused is TextBoxBase) return;
                    PickUpCursorFromPointer();
                    if (!_viewModel.HasKeyboardCursor) return;
                    _viewModel.ToggleKeyboardCursorRow();
                    e.Handled = true;
                    return;
                default: return;
            }
            if (moved == null) return;
            _pointerAnchor = Mouse.GetPosition(this);
            e.Handled = true;
        }

        /// <summary>
        /// Starts from the hovered row when no cursor exists, and passes the view model the first
        /// row on screen together with the step.
        /// </summary>
        private ModItem StepCursor(int step)
        {
            PickUpCursorFromPointer();
            return _viewModel.StepKeyboardCursor(step, FirstRowOnScreen());
        }

        /// <summary>
        /// Lets keyboard navigation continue from the row the mouse points at. Nothing changes when
        /// a cursor already exists or the pointer is off the list.
        /// </summary>
        private void PickUpCursorFromPointer()
        {
            if (_viewModel.HasKeyboardCursor) return;
            ModItem under = RowUnderPointer();
            if (under != null)
                _viewModel.SetKeyboardCursor(under);
        }

        /// <summary>
        /// Null unless the mouse is over the list's ScrollViewer.
        /// </summary>
        private ModItem RowUnderPointer()
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
            if (scrollViewer == null || !scrollViewer.IsMouseOver) return null;
            return RowAt(scrollViewer, Mouse.GetPosition(scrollViewer));
        }

        /// <summary>
        /// Probes a column 12 px in from the left, every 12 px from y = 4, so headers and banners
        /// are skipped until a row is hit. Probing stops at the viewport height or at 400 px, so it
        /// makes at most 33 probes (y = 4 to 388).
        /// </summary>
        private ModItem FirstRowOnScreen()
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
            if (scrollViewer == null) return null;
            for (double y = 4; y < scrollViewer.ViewportHeight && y < 400; y += 12)
            {
                ModItem mod = RowAt(scrollViewer, new Point(12, y));
                if (mod != null) return mod;
            }
            return null;
        }

        /// <summary>
        /// Hit-tests the point and walks up to the first element whose DataContext is a ModItem.
        /// Visual parents are used for visuals and logical parents for content elements such as
        /// text runs, which have no visual parent.
        /// </summary>
        private static ModItem RowAt(ScrollViewer scrollViewer, Point at)
        {
            var hit = scrollViewer.InputHitTest(at) as DependencyObject;
            while (hit != null)
            {
                var element = hit as FrameworkElement;
                if (element != null)
                {
                    var mod = element.DataContext as ModItem;
                    if (mod != null) return mod;
                }
                var contentElement = hit as FrameworkContentElement;
                if (contentElement != null)
                {
                    var mod = contentElement.DataContext as ModItem;
                    if (mod != null) return mod;
                }
                hit = hit is Visual || hit is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(hit)
                    : LogicalTreeHelper.GetParent(hit);
            }
            return null;
        }

        /// <summary>
        /// Takes a page step as the viewport height over 30 px, at least 1. A 615 px viewport gives
        /// 20 rows; without a viewport the step is 10.
        /// </summary>
        private int RowsPerScreen()
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
            if (scrollViewer == null || scrollViewer.ViewportHeight <= 0) return 10;
            return Math.Max(1, (int)(scrollViewer.ViewportHeight / 30));
        }

        /// <summary>
        /// A change in content height may leave the offset past the end, so it is clamped first.
        /// Scroll-spy then runs only in all-categories mode, with no rail jump, search filter or
        /// drag freeze active, and at most once per dispatcher pass.
        /// </summary>
        private void OnModListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0)
                ClampOffsetIntoContent(sender as ScrollViewer);

            if (_viewModel == null || !_viewModel.ShowAllCategories
                || _railJumpInFlight || _viewModel.IsSearchFiltering
                || _splitterDragging || _windowResizing)
                return;
            if (e.VerticalChange == 0 && e.ExtentHeightChange == 0)
                return;
            if (_railSpyQueued) return;

            _railSpyQueued = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _railSpyQueued = false;
                UpdateRailSpy();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When the content shrinks and the offset sits more than 1 px beyond ScrollableHeight, the
        /// list is moved back to its last valid offset. This is skipped while a splitter or window
        /// drag freeze is active.
        /// </summary>
        private void ClampOffsetIntoContent(ScrollViewer scrollViewer)
        {
            try
            {
                if (scrollViewer == null || _splitterDragging || _windowResizing) return;
                double overshoot = scrollViewer.VerticalOffset - scrollViewer.ScrollableHeight;
                if (overshoot <= 1) return;
                Logger.Info("Mod list scrolled past its content by " + Math.Round(overshoot)
                    + " px after it changed height (" + Math.Round(scrollViewer.ExtentHeight)
                    + " px) - the position was brought back");
                scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not bring the mod list scroll back into range", ex);
            }
        }

        /// <summary>
        /// Near the bottom (within 2 px), the last group that shows a banner wins, because the last
        /// categories may never reach the top. Otherwise the realized container whose top is
        /// highest while still no more than 12 px below the viewport top is taken, and the search
        /// walks back to the nearest group that shows a banner. With tops at -300, -20, 8 and 140,
        /// the container at 8 is chosen; if no banner group is found at or before it, null is
        /// highlighted.
        /// </summary>
        private void UpdateRailSpy()
        {
            try
            {
                if (_viewModel == null || !_viewModel.ShowAllCategories
                    || _railJumpInFlight || _viewModel.IsSearchFiltering)
                    return;
                var scrollViewer = FindVisualChild<ScrollViewer>(ModList);
                if (scrollViewer == null) return;

                var visible = _viewModel.VisibleGroups;
                if (scrollViewer.ScrollableHeight > 0
                    && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 2)
                {
                    for (int tail = visible.Count - 1; tail >= 0; tail--)
                    {
                        if (visible[tail].ShowCategoryBanner)
                        {
                            _viewModel.HighlightScrolledCategory(visible[tail].OwnerCategory);
                            return;
                        }
                    }
                }
                int armed = -1;
                double armedY = double.NegativeInfinity;
                for (int i = 0; i < visible.Count; i++)
                {
                    var container = ModList.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                    if (container == null) continue;
                    GeneralTransform transform;
                    try
                    {
                        transform = container.TransformToAncestor(scrollViewer);
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    double top = transform.Transform(new Point(0, 0)).Y;
                    if (top <= RailSpyTopThreshold && top > armedY)
                    {
                        armedY = top;
                        armed = i;
                    }
                }
                if (armed < 0) return;

                ModGroup owner = null;
                for (int i = armed; i >= 0; i--)
                {
                    if (visible[i].ShowCategoryBanner)
                    {
                        owner = visible[i];
                        break;
                    }
                }
                _viewModel.HighlightScrolledCategory(owner?.OwnerCategory);
            }
            catch (Exception ex)
            {
                Logger.Error("Rail scroll-spy failed", ex);
            }
        }

        /// <summary>
        /// Depth-first search that checks each child before going into it and before the next
        /// sibling, and returns the first T found. A null parent gives null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                var match = child as T;
                if (match != null) return match;
                var deeper = FindVisualChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Walks visual parents up to a ToggleButton. A non-visual source such as a text run stops
        /// the walk and counts as outside.
        /// </summary>
        private static bool IsWithinToggleButton(DependencyObject source)
        {
            while (source != null)
            {
                if (source is ToggleButton)
                    return true;
                if (source is Visual || source is System.Windows.Media.Media3D.Visual3D)
                    source = VisualTreeHelper.GetParent(source);
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The progress host's size drives both the fill clip and the width of the status text.
        /// </summary>
        private void OnProgressHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateProgressTextClip();
            UpdateStatusFit();
        }

        /// <summary>
        /// The status text gets the host width minus a fixed reserve, at least 60; an 800 px host
        /// leaves 394. Both copies of the text share one frozen clip that is at least 26 px tall.
        /// </summary>
        private void UpdateStatusFit()
        {
            if (ProgressHost == null || OperationText == null || OperationTextOnFill == null) return;
            const double operationReserve = 374 + 32;
            double width = ProgressHost.ActualWidth - operationReserve;
            if (double.IsNaN(width) || width < 60) width = 60;
            var clip = new RectangleGeometry(new Rect(0, 0, width,
                Math.Max(26, ProgressHost.ActualHeight)));
            clip.Freeze();
            OperationText.Width = width;
            OperationTextOnFill.Width = width;
            OperationText.Clip = clip;
            OperationTextOnFill.Clip = clip;
        }

        /// <summary>
        /// Clips the copy of the text drawn over the bar to the filled part, taking ProgressValue
        /// as a percentage. For a 500 px host at 40 the clip is 200 px wide, and a negative result
        /// is clamped to 0.
        /// </summary>
        private void UpdateProgressTextClip()
        {
            if (_viewModel == null) return;
            try
            {
                double width = ProgressHost.ActualWidth * _viewModel.ProgressValue / 100.0;
                ProgressTextFill.Clip = new RectangleGeometry(
                    new Rect(0, 0, Math.Max(0, width), Math.Max(0, ProgressHost.ActualHeight)));
            }
            catch (Exception ex)
            {
                Logger.Error("Progress text clip failed", ex);
            }
        }

        /// <summary>
        /// Dispatches on the property name. The keyboard cursor state goes to the KeyboardCursor
        /// attached property on this page, a new selection stops any sound, a category change
        /// scrolls the rail to it (and the list to the top in single-category mode), and
        /// MovieSource starts or stops the preview movie.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ProgressValue")
            {
                UpdateProgressTextClip();
                return;
            }
            if (e.PropertyName == "HasKeyboardCursor")
            {
                KeyboardCursor.SetActive(this, _viewModel.HasKeyboardCursor);
                return;
            }
            if (e.PropertyName == "SelectedMod")
            {
                StopAudioPreview();
                return;
            }
            if (e.PropertyName == "SelectedCategory")
            {
                try
                {
                    var category = _viewModel?.SelectedCategory;
                    if (category != null)
                    {
                        // Deferred so the rail has laid out any change before it scrolls.
                        Dispatcher.BeginInvoke((Action)(() => RailList.ScrollIntoView(category)),
                            System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                    if (_viewModel != null && !_viewModel.ShowAllCategories)
                    {
                        ScrollListToTop();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Rail scroll-into-view failed", ex);
                }
                return;
            }
            if (e.PropertyName != "MovieSource")
                return;
            try
            {
                if (string.IsNullOrEmpty(_viewModel.MovieSource))
                {
                    PreviewMovie.Stop();
                    PreviewMovie.Source = null;
                }
                else
                {
                    // The source has to be an absolute URI. Anything else throws, and the error is
                    // logged without playing.
                    PreviewMovie.Source = new Uri(_viewModel.MovieSource, UriKind.Absolute);
                    PreviewMovie.Play();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Movie playback failed", ex);
            }
        }

        /// <summary>
        /// Clearing MovieSource lets the MovieSource branch of the property handler stop the
        /// element and drop its source.
        /// </summary>
        private void OnMovieEnded(object sender, RoutedEventArgs e)
        {
            _viewModel.MovieSource = null;
        }

        /// <summary>
        /// In the preview pane, left-click opens the full-size view unless it lands on a button,
        /// right-click cycles previews and middle-click opens the author page.
        /// </summary>
        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ModItem mod = _viewModel?.SelectedMod;
            if (mod == null) return;
            if (e.ChangedButton == MouseButton.Left)
            {
                if (!IsInsideButton(e.OriginalSource as DependencyObject))
                    OpenPreviewZoom();
                return;
            }
            if (e.ChangedButton == MouseButton.Right && mod.HasMultiplePreviews)
            {
                mod.CyclePreview();
                e.Handled = true;
                return;
            }
            if (e.ChangedButton == MouseButton.Middle && mod.HasAuthorUrl)
            {
                try
                {
                    Process.Start(mod.AuthorUrl);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to open author page: " + mod.AuthorUrl, ex);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// The tooltip shows only when the text is trimmed. The text is measured without limits and
        /// the tooltip is suppressed if it fits within 0.5 px; entries with structure always keep
        /// their tooltip.
        /// </summary>
        private void OnTrimmedTextToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var text = sender as TextBlock;
            if (text == null) return;
            var entry = text.DataContext as SelectedEntry;
            if (entry != null && entry.HasStructure) return;
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (text.DesiredSize.Width <= text.ActualWidth + 0.5)
                e.Handled = true;
        }

        /// <summary>
        /// Walks visual parents looking for any ButtonBase.
        /// </summary>
        private static bool IsInsideButton(DependencyObject source)
        {
            while (source != null)
            {
                if (source is ButtonBase)
                    return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Does nothing while a movie plays. The preview is loaded no larger than the work area,
        /// and its natural size in device-independent units is its pixel size over the DPI scale: a
        /// 1920 px wide image at scale 1.5 is 1280 units wide. If the pane already shows it that
        /// wide (within 1 unit), zooming adds nothing; otherwise the window is placed, shown,
        /// snapped over the pane, and the inline image is hidden.
        /// </summary>
        private void OpenPreviewZoom()
        {
            try
            {
                if (_viewModel?.MovieSource != null) return;
                var work = CurrentWorkArea();
                var bitmap = LoadPreviewAtFullSize(_viewModel?.SelectedMod?.CurrentPreviewPath, work);
                if (bitmap == null) return;
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double naturalWidth = bitmap.PixelWidth / dpi.DpiScaleX;
                double naturalHeight = bitmap.PixelHeight / dpi.DpiScaleY;
                if (naturalWidth <= 0 || naturalHeight <= 0) return;
                if (PreviewImage.ActualWidth >= naturalWidth - 1) return;
                EnsureZoomWindow();
                _zoomImage.Source = bitmap;
                PlaceZoomWindow(naturalWidth, naturalHeight, dpi, work);
                _zoomWindow.Show();
                _zoomWindow.Activate();
                SnapZoomToPreview(work);
                PreviewImage.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open the full-size preview", ex);
            }
        }

        /// <summary>
        /// Reads only the header first (DelayCreation) to get the pixel size, rewinds, and decodes
        /// with OnLoad so the data is read before the stream closes. An image larger than the work
        /// area is decoded at a smaller width, and its height follows its shape: 4000 by 3000 into
        /// 1920 by 1040 uses scale min(0.48, 0.347), giving 1386 px. The bitmap is frozen before it
        /// is returned; a missing file or a read error gives null.
        /// </summary>
        private static BitmapSource LoadPreviewAtFullSize(string path, System.Drawing.Rectangle work)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None);
                    int width = frame.PixelWidth;
                    int height = frame.PixelHeight;
                    if (width <= 0 || height <= 0) return null;
                    stream.Position = 0;
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    if (width > work.Width || height > work.Height)
                    {
                        double scale = Math.Min(
                            (double)work.Width / width,
                            (double)work.Height / height);
                        image.DecodePixelWidth = Math.Max(1, (int)(width * scale));
                    }
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read the preview image " + path, ex);
                return null;
            }
        }

        /// <summary>
        /// The zoom window and its image are created on first use and cleared when the window
        /// closes.
        /// </summary>
        private WpfWindow _zoomWindow;
        private Image _zoomImage;
        /// <summary>
        /// Room around the image for its drop shadow inside the transparent window.
        /// </summary>
        private const double ShadowMargin = 26;

        /// <summary>
        /// Builds the borderless, transparent, owned zoom window once. Any click except right,
        /// Escape, or losing activation closes it, and a change of selected mod closes it through a
        /// property subscription. The Closed handler acts only if the closing window is still the
        /// current one; CloseZoomWindow clears the field first, so after it the handler does
        /// nothing.
        /// </summary>
        private void EnsureZoomWindow()
        {
            if (_zoomWindow != null) return;

            _zoomImage = new Image { Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(_zoomImage, BitmapScalingMode.HighQuality);

            var host = new Border
            {
                Margin = new Thickness(ShadowMargin),
                Background = Brushes.Transparent,
                Child = _zoomImage,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 28,
                    ShadowDepth = 8,
                    Direction = 270,
                    Opacity = 0.75,
                    Color = Colors.Black
                }
            };

            _zoomWindow = new WpfWindow
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                ShowInTaskbar = false,
                Background = Brushes.Transparent,
                Owner = WpfWindow.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.Manual,
                Cursor = Cursors.Hand,
                Content = host
            };
            _zoomWindow.MouseDown += OnZoomWindowMouseDown;
            _zoomWindow.KeyDown += delegate(object s, KeyEventArgs args)
            {
                if (args.Key == Key.Escape) CloseZoomWindow();
            };
            _zoomWindow.Deactivated += delegate(object s, EventArgs args)
            {
                // Closing is deferred to the dispatcher at Input priority instead of closing
                // inside the activation change.
                Dispatcher.BeginInvoke((Action)CloseZoomWindow,
                    System.Windows.Threading.DispatcherPriority.Input);
            };
            if (_viewModel != null)
                _viewModel.PropertyChanged += OnViewModelPropertyChangedWhileZoomed;
            _zoomWindow.Closed += delegate(object s, EventArgs args)
            {
                if (ReferenceEquals(_zoomWindow, s))
                {
                    _zoomWindow = null;
                    _zoomImage = null;
                    PreviewImage.Visibility = Visibility.Visible;
                    if (_viewModel != null)
                        _viewModel.PropertyChanged -= OnViewModelPropertyChangedWhileZoomed;
                }
            };
        }

        /// <summary>
        /// Twice ShadowMargin (2 × 26): the total margin around the image, which is taken off the
        /// window size to give the image size.
        /// </summary>
        private const double ZoomPagePadding = 52;

        /// <summary>
        /// Converts the work area to device-independent units and scales the image down, never up,
        /// to fit with padding. It then centres the window on the preview and keeps it inside the
        /// work area. For example, a 2400 by 1200 image in a 1920 by 1080 area at scale 1 gets
        /// min(1, 1868/2400, 1028/1200) = 0.778, so the image is 1868 by 934 and the window 1920 by
        /// 986.
        /// </summary>
        private void PlaceZoomWindow(double naturalWidth, double naturalHeight,
            DpiScale dpi, System.Drawing.Rectangle work)
        {
            double areaWidth = work.Width / dpi.DpiScaleX;
            double areaHeight = work.Height / dpi.DpiScaleY;
            double scale = Math.Min(
                1.0,
                Math.Min((areaWidth - ZoomPagePadding) / naturalWidth,
                    (areaHeight - ZoomPagePadding) / naturalHeight));
            double windowWidth = naturalWidth * scale + ZoomPagePadding;
            double windowHeight = naturalHeight * scale + ZoomPagePadding;
            double left = work.Left / dpi.DpiScaleX + (areaWidth - windowWidth) / 2;
            double top = work.Top / dpi.DpiScaleY + (areaHeight - windowHeight) / 2;
            if (PreviewImage.ActualWidth > 0 && PreviewImage.ActualHeight > 0)
            {
                try
                {
                    // Centring over the inline preview replaces the centre of the work area, and
                    // if the position cannot be read, the work-area centre is kept.
                    Point centre = PreviewImage.PointToScreen(new Point(
                        PreviewImage.ActualWidth / 2, PreviewImage.ActualHeight / 2));
                    left = centre.X / dpi.DpiScaleX - windowWidth / 2;
                    top = centre.Y / dpi.DpiScaleY - windowHeight / 2;
                }
                catch (Exception ex)
                {
                    Logger.Error("Cannot read the preview position for the full-size view", ex);
                }
            }
            left = Clamp(left, work.Left / dpi.DpiScaleX,
                work.Right / dpi.DpiScaleX - windowWidth);
            top = Clamp(top, work.Top / dpi.DpiScaleY,
                work.Bottom / dpi.DpiScaleY - windowHeight);

            _zoomImage.Width = windowWidth - ZoomPagePadding;
            _zoomImage.Height = windowHeight - ZoomPagePadding;
            _zoomWindow.Width = windowWidth;
            _zoomWindow.Height = windowHeight;
            _zoomWindow.Left = left;
            _zoomWindow.Top = top;
        }

        /// <summary>
        /// When the window is larger than the range (max below min), the value is pinned to min,
        /// keeping the left or top edge on screen.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            return max < min ? min : Math.Min(Math.Max(value, min), max);
        }

        private static int Clamp(int value, int min, int max)
        {
            return max < min ? min : Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Matches the Win32 RECT layout of four sequential ints, as GetWindowRect fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Repeats the centring in device pixels, the unit shared by GetWindowRect, PointToScreen
        /// and the WinForms work area. It uses the real size of the shown window and moves it
        /// without resizing (zero size arguments). It is skipped when the window has no handle or
        /// the preview has no size.
        /// </summary>
        private void SnapZoomToPreview(System.Drawing.Rectangle work)
        {
            try
            {
                if (_zoomWindow == null || PreviewImage.ActualWidth <= 0 || PreviewImage.ActualHeight <= 0)
                    return;
                IntPtr handle = new WindowInteropHelper(_zoomWindow).Handle;
                NativeRect windowRect;
                if (handle == IntPtr.Zero || !GetWindowRect(handle, out windowRect))
                    return;
                int zoomWidth = windowRect.Right - windowRect.Left;
                int zoomHeight = windowRect.Bottom - windowRect.Top;
                Point topLeft = PreviewImage.PointToScreen(new Point(0, 0));
                Point bottomRight = PreviewImage.PointToScreen(new Point(
                    PreviewImage.ActualWidth, PreviewImage.ActualHeight));
                int centreX = (int)((topLeft.X + bottomRight.X) / 2);
                int centreY = (int)((topLeft.Y + bottomRight.Y) / 2);
                int left = Clamp(centreX - zoomWidth / 2, work.Left, work.Right - zoomWidth);
                int top = Clamp(centreY - zoomHeight / 2, work.Top, work.Bottom - zoomHeight);
                SetWindowPos(handle, IntPtr.Zero, left, top, 0, 0, 0x0015);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot place the full-size preview over the pane", ex);
            }
        }

        /// <summary>
        /// Work area, in device pixels, of the monitor that holds this page's window. If that
        /// cannot be read, the primary screen's is used.
        /// </summary>
        private System.Drawing.Rectangle CurrentWorkArea()
        {
            try
            {
                var window = WpfWindow.GetWindow(this);
                if (window != null)
                    return WinFormsScreen.FromHandle(
                        new WindowInteropHelper(window).Handle).WorkingArea;
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot read the current monitor size", ex);
            }
            return WinFormsScreen.PrimaryScreen.WorkingArea;
        }

        /// <summary>
        /// Right-click cycles to the next preview and reloads the zoomed image. Any other button
        /// closes the zoom.
        /// </summary>
        private void OnZoomWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                ModItem mod = _viewModel?.SelectedMod;
                if (mod != null && mod.HasMultiplePreviews)
                {
                    mod.CyclePreview();
                    RefreshZoomWindow();
                }
                e.Handled = true;
                return;
            }
            CloseZoomWindow();
            e.Handled = true;
        }

        /// <summary>
        /// Loads the selected mod's current preview again and places the window for its size. If
        /// the new preview cannot be read, the zoom closes.
        /// </summary>
        private void RefreshZoomWindow()
        {
            try
            {
                if (_zoomWindow == null) return;
                var work = CurrentWorkArea();
                var bitmap = LoadPreviewAtFullSize(_viewModel?.SelectedMod?.CurrentPreviewPath, work);
                if (bitmap == null)
                {
                    CloseZoomWindow();
                    return;
                }
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                _zoomImage.Source = bitmap;
                PlaceZoomWindow(bitmap.PixelWidth / dpi.DpiScaleX,
                    bitmap.PixelHeight / dpi.DpiScaleY, dpi, work);
                SnapZoomToPreview(work);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to refresh the full-size preview", ex);
            }
        }

        /// <summary>
        /// Active only while the zoom is open, so a new selection never leaves another mod's image
        /// on screen.
        /// </summary>
        private void OnViewModelPropertyChangedWhileZoomed(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedMod")
                CloseZoomWindow();
        }

        /// <summary>
        /// Fields are cleared before Close so that calls made while closing, from Deactivated or
        /// Closed, return at once. The inline image comes back and the property subscription is
        /// removed before the window goes.
        /// </summary>
        private void CloseZoomWindow()
        {
            var window = _zoomWindow;
            if (window == null) return;
            _zoomWindow = null;
            _zoomImage = null;
            PreviewImage.Visibility = Visibility.Visible;
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChangedWhileZoomed;
            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to close the full-size preview", ex);
            }
        }

        /// <summary>
        /// Created on the first sound request and reused after that.
        /// </summary>
        private MediaPlayer _audioPlayer;

        /// <summary>
        /// The current sound is stopped before a new file opens, so a request replaces it. The path
        /// must be absolute.
        /// </summary>
        private void OnPlayAudioRequested(string localPath)
        {
            try
            {
                if (_audioPlayer == null)
                    _audioPlayer = new MediaPlayer();
                _audioPlayer.Stop();
                _audioPlayer.Open(new Uri(localPath, UriKind.Absolute));
                _audioPlayer.Play();
            }
            catch (Exception ex)
            {
                Logger.Error("Sound preview playback failed", ex);
            }
        }

        /// <summary>
        /// Errors while stopping are ignored.
        /// </summary>
        private void StopAudioPreview()
        {
            try
            {
                _audioPlayer?.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks more than FreezeMargin beyond either edge of the viewport are frozen. The margin
        /// is max(450, half the viewport): a 700 px viewport gives 450, and a 1200 px viewport
        /// gives 600.
        /// </summary>
        private const double FreezeMarginFloor = 450;
        private const double FreezeMarginShare = 0.5;
        /// <summary>
        /// Freeze modes. Each blocks offset clamping and scroll-spy while set, and ThawList clears
        /// both.
        /// </summary>
        private bool _splitterDragging;
        private bool _windowResizing;

        private static double FreezeMargin(double viewport)
        {
            return Math.Max(FreezeMarginFloor, viewport * FreezeMarginShare);
        }

        /// <summary>
        /// Thaws any earlier freeze, then freezes the blocks far outside the list's viewport for
        /// the duration of the splitter drag. The guard thaws them if DragCompleted never arrives.
        /// </summary>
        private void OnSplitterDragStarted(object sender, DragStartedEventArgs e)
        {
            try
            {
                ThawList();
                double viewport = ModList.ActualHeight;
                if (viewport <= 0) return;
                _splitterDragging = true;
                FreezeOffScreenBlocks(ModList, 0, viewport, FreezeMargin(viewport));
                RestartFreezeGuard();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to freeze the mod list for the drag", ex);
                ThawList();
            }
        }

        /// <summary>
        /// Panels this page froze. It owns them until ThawList thaws each one.
        /// </summary>
        private readonly List<LayoutFreezePanel> _frozenBlocks = new List<LayoutFreezePanel>();

        /// <summary>
        /// Adds each visual's offset to get its top relative to the list. A LayoutFreezePanel that
        /// ends at or above -margin, or starts at or below viewport + margin, is frozen and not
        /// entered; anything else is searched further. With a 600 px viewport and a 450 margin, a
        /// block at 1100 is frozen (1100 ≥ 1050), and so is a 200 px block at -700, whose bottom at
        /// -500 is ≤ -450.
        /// </summary>
        private void FreezeOffScreenBlocks(DependencyObject parent, double top, double viewport, double margin)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                double childTop = child is Visual
                    ? top + VisualTreeHelper.GetOffset((Visual)child).Y
                    : top;
                var block = child as LayoutFreezePanel;
                if (block != null && (childTop + block.ActualHeight <= -margin
                    || childTop >= viewport + margin))
                {
                    block.Freeze();
                    _frozenBlocks.Add(block);
                    continue;
                }
                FreezeOffScreenBlocks(child, childTop, viewport, margin);
            }
        }

        /// <summary>
        /// Clears both freeze modes, stops the guard, and thaws and forgets every frozen block.
        /// </summary>
        private void ThawList()
        {
            _splitterDragging = false;
            _windowResizing = false;
            _freezeGuard?.Stop();
            if (_frozenBlocks.Count == 0) return;
            foreach (var block in _frozenBlocks)
                block.Thaw();
            _frozenBlocks.Clear();
        }

        /// <summary>
        /// Thaws first so the list lays out at real sizes, then saves the list column's width.
        /// Unlike the selected splitter, this saves even when the width is unchanged.
        /// </summary>
        private void OnSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            ThawList();
            try
            {
                double width = ListColumn.Width.IsAbsolute && ListColumn.Width.Value > 0
                    ? ListColumn.Width.Value
                    : ListColumn.ActualWidth;
                Configuration.Config.Options.ModListStars = width;
                Configuration.Save();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to persist list column width", ex);
            }
        }

        /// <summary>
        /// Win32 messages watched through the window hook, with the WM_SIZE kinds and sizing edges
        /// that the handlers compare against.
        /// </summary>
        private const int WM_SIZE = 0x0005;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int WM_EXITSIZEMOVE = 0x0562;
        private const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// SysCommandMask clears the low four bits of WM_SYSCOMMAND's wParam. For SC_SIZE the code
        /// reads those bits as the edge being dragged.
        /// </summary>
        private const int SC_SIZE = 0xF000;
        private const int SysCommandMask = 0xFFF0;
        private const int SizeRestored = 0;
        private const int SizeEdgeLeft = 1;
        private const int SizeEdgeRight = 2;
        private const int SizeEdgeTop = 3;
        private const int SizeEdgeBottom = 6;

        private HwndSource _windowSource;
        private HwndSourceHook _windowHook;
        /// <summary>
        /// An edge gesture is armed by a width-changing SC_SIZE and disarmed by EndEdgeGesture. It
        /// records whether height may also change and the page width seen last.
        /// </summary>
        private bool _edgeGestureArmed;
        private bool _edgeGestureGrowsHeight;
        private double _edgeGesturePageWidth;
        /// <summary>
        /// Timer that thaws freezes whose end was never signalled. Each restart gives it another
        /// 500 ms.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _freezeGuard;
        private const double FreezeGuardMilliseconds = 500;

        /// <summary>
        /// Detaches any earlier hook first, so repeated Loaded events keep a single hook. The
        /// delegate is kept in a field so the same instance can be removed later; without a window
        /// handle nothing is attached.
        /// </summary>
        private void AttachWindowHook()
        {
            try
            {
                Window window = Window.GetWindow(this);
                if (window == null) return;
                IntPtr handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero) return;
                HwndSource source = HwndSource.FromHwnd(handle);
                if (source == null) return;
                DetachWindowHook();
                if (_windowHook == null)
                    _windowHook = OnWindowMessage;
                _windowSource = source;
                source.AddHook(_windowHook);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to watch the window for edge drags", ex);
            }
        }

        /// <summary>
        /// Removes the hook from the source it was added to, and forgets the source even if removal
        /// fails.
        /// </summary>
        private void DetachWindowHook()
        {
            try
            {
                if (_windowSource != null && _windowHook != null)
                    _windowSource.RemoveHook(_windowHook);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to stop watching the window", ex);
            }
            _windowSource = null;
        }

        /// <summary>
        /// Only watches messages. It never marks them handled and always returns zero, and an error
        /// ends any edge gesture.
        /// </summary>
        private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                switch (message)
                {
                    case WM_SYSCOMMAND:
                        OnWindowSysCommand(wParam.ToInt64());
                        break;
                    case WM_SIZE:
                        OnWindowSize(wParam.ToInt64());
                        break;
                    case WM_EXITSIZEMOVE:
                        EndEdgeGesture();
                        break;
                    case WM_DPICHANGED:
                        ThawList();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Window message handling failed", ex);
                EndEdgeGesture();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Any system command other than sizing ends the gesture, and so does a top or bottom edge,
        /// which does not change the width. Left and right arm it with height fixed; any other edge
        /// value arms it with height allowed to grow. The current page width is the starting point.
        /// </summary>
        private void OnWindowSysCommand(long wParam)
        {
            if ((wParam & SysCommandMask) != SC_SIZE)
            {
                EndEdgeGesture();
                return;
            }
            long edge = wParam & 0xF;
            if (edge == SizeEdgeTop || edge == SizeEdgeBottom)
            {
                EndEdgeGesture();
                return;
            }
            _edgeGestureArmed = true;
            _edgeGestureGrowsHeight = edge != SizeEdgeLeft && edge != SizeEdgeRight;
            _edgeGesturePageWidth = ActualWidth;
        }

        /// <summary>
        /// Minimize, maximize or any kind other than restored ends the gesture. While a window
        /// freeze is active, each size message only restarts the guard. Otherwise the freeze starts
        /// once the width, less one more step of the latest shrink, falls below the breakpoint:
        /// with a breakpoint of 1200, going from 1215 to 1190 (a 25 px shrink) gives 1165, which
        /// starts the freeze.
        /// </summary>
        private void OnWindowSize(long kind)
        {
            if (kind != SizeRestored)
            {
                EndEdgeGesture();
                return;
            }
            if (!_edgeGestureArmed) return;
            if (_windowResizing)
            {
                RestartFreezeGuard();
                return;
            }
            double width = ActualWidth;
            double widthShrink = Math.Max(0, _edgeGesturePageWidth - width);
            _edgeGesturePageWidth = width;
            double breakpoint = CapBreakpoint();
            if (breakpoint <= 0 || width - widthShrink >= breakpoint) return;
            FreezeListForWindowGesture(_edgeGestureGrowsHeight);
        }

        /// <summary>
        /// Page width at which a third of the page starts to cut into the list's current width
        /// (three times that width; a 400 px list gives 1200). A list at or under 260 is never cut,
        /// because the cap never goes below 260, so 0 turns the check off.
        /// </summary>
        private double CapBreakpoint()
        {
            double current = ListColumn.Width.IsAbsolute && ListColumn.Width.Value > 0
                ? ListColumn.Width.Value
                : ListColumn.ActualWidth;
            return current > ListColumnMinCap ? current * 3 : 0;
        }

        /// <summary>
        /// When height can also grow, the margin is widened to the work area's height beyond the
        /// viewport, so blocks that a taller window would show stay live. For example, a 500 px
        /// viewport with a 1040 unit work area gives max(450, 540) = 540.
        /// </summary>
        private void FreezeListForWindowGesture(bool heightCanGrow)
        {
            try
            {
                ThawList();
                double viewport = ModList.ActualHeight;
                if (viewport <= 0) return;
                double margin = FreezeMargin(viewport);
                if (heightCanGrow)
                    margin = Math.Max(margin, WorkAreaHeight() - viewport);
                _windowResizing = true;
                FreezeOffScreenBlocks(ModList, 0, viewport, margin);
                RestartFreezeGuard();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to freeze the mod list for the window drag", ex);
                ThawList();
            }
        }

        /// <summary>
        /// Work-area height of the window's monitor in device-independent units, dividing pixels by
        /// a DPI scale of at least 0.1. On error, WPF's primary work area is used.
        /// </summary>
        private double WorkAreaHeight()
        {
            try
            {
                WpfWindow window = WpfWindow.GetWindow(this);
                IntPtr handle = window == null
                    ? IntPtr.Zero
                    : new WindowInteropHelper(window).Handle;
                WinFormsScreen screen = handle == IntPtr.Zero
                    ? WinFormsScreen.PrimaryScreen
                    : WinFormsScreen.FromHandle(handle);
                double scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
                return screen.WorkingArea.Height / Math.Max(0.1, scale);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read the work area", ex);
                return SystemParameters.WorkArea.Height;
            }
        }

        /// <summary>
        /// The timer is created once and restarted on each call, which resets its 500 ms. A
        /// window-drag freeze thaws after 500 ms with no size message. A splitter freeze thaws only
        /// once the left button is up, and until then the timer keeps ticking.
        /// </summary>
        private void RestartFreezeGuard()
        {
            if (_freezeGuard == null)
            {
                _freezeGuard = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(FreezeGuardMilliseconds)
                };
                _freezeGuard.Tick += delegate
                {
                    if (_windowResizing)
                    {
                        _freezeGuard.Stop();
                        ThawList();
                        return;
                    }
                    if (_frozenBlocks.Count == 0 || Mouse.LeftButton == MouseButtonState.Pressed)
                        return;
                    _freezeGuard.Stop();
                    Logger.Info("Mod list thawed by the guard - the drag ended without DragCompleted");
                    ThawList();
                };
            }
            _freezeGuard.Stop();
            _freezeGuard.Start();
        }

        /// <summary>
        /// Disarms the gesture. A window-drag freeze thaws at once; otherwise only the guard timer
        /// stops, and a splitter freeze is left for DragCompleted.
        /// </summary>
        private void EndEdgeGesture()
        {
            _edgeGestureArmed = false;
            if (_windowResizing)
            {
                ThawList();
                return;
            }
            _freezeGuard?.Stop();
        }
    }
}
