using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views.Pages
{
    public partial class SettingsPage
    {
        // maintenance: we cap our own log so it stays light for as long as the app is open
        private const int DebugMaxLines = 3000;

        private INotifyCollectionChanged _debugRows;
        private DebugViewModel _debugModel;

        // lets find light up just the matches near the line we're on instead of the whole document
        private const int PaintBand = 40;
        private DispatcherTimer _paintTimer;
        private int _paintedFrom;
        private int _paintedTo = -1;

        // set when the theme changed while the Debug section wasn't the one showing,
        // so its log gets repainted once that section comes back on screen
        private bool _debugThemeStale;

        public SettingsPage()
        {
            InitializeComponent();

            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is INotifyPropertyChanged oldModel)
                {
                    oldModel.PropertyChanged -= OnSettingsPropertyChanged;
                }
                if (e.NewValue is INotifyPropertyChanged newModel)
                {
                    newModel.PropertyChanged += OnSettingsPropertyChanged;
                }
                AttachDebugLog();
            };
            Loaded += (_, _) =>
            {
                ThemeService.Applied -= OnThemeApplied;
                ThemeService.Applied += OnThemeApplied;
                AttachDebugLog();
            };
            ThemeService.Applied += OnThemeApplied;
            Unloaded += (_, _) => ThemeService.Applied -= OnThemeApplied;
        }

        private void OnOptionCardClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DependencyObject card)
            {
                return;
            }
            CheckBox check = FindChild<CheckBox>(card);
            if (check != null && check.IsEnabled)
            {
                check.IsChecked = !check.IsChecked.GetValueOrDefault();
            }
        }

        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    return match;
                }
                T deeper = FindChild<T>(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private void OnCustomModRowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }
            if (sender is ListBoxItem row && row.IsSelected)
            {
                row.IsSelected = false;
                e.Handled = true;
            }
        }

        private bool CustomModsSectionShowing()
            => DataContext is SettingsViewModel vm && vm.SelectedSection == "CustomMods";

        private void OnCustomModsDragOver(object sender, DragEventArgs e)
        {
            e.Effects = CustomModsSectionShowing() && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnCustomModsDrop(object sender, DragEventArgs e)
        {
            if (!CustomModsSectionShowing() || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            // drop lands on the page, not the list, so the paths are picked up right here
            // only if the Custom Mods section is on screen; dropping them while another section is
            // showing simply does nothing
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && DataContext is SettingsViewModel vm)
            {
                vm.AddCustomModFiles(paths);
            }
            e.Handled = true;
        }

        private void OnVersionClicked(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
            {
                vm.RegisterVersionClick();
            }
        }

        // the richtext only holds our last N rows. a new one just gets added on the end
        // instead of redoing the whole log from scratch

        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static readonly SolidColorBrush DoneBrush = Frozen(Color.FromRgb(76, 175, 80));

        private void AttachDebugLog()
        {
            DebugViewModel model = (DataContext as SettingsViewModel)?.Debug;
            if (model == null || ReferenceEquals(model, _debugModel))
            {
                return;
            }
            if (_debugRows != null)
            {
                _debugRows.CollectionChanged -= OnDebugRowsChanged;
            }
            // the view model is the same instance for as long as the window is open, so our
            // own lifetime subscriptions would otherwise stack up every time this page loads
            // and the log would repaint that many times over on every event
            if (_debugModel != null)
            {
                _debugModel.JumpRequested -= OnDebugJump;
                _debugModel.Cleared -= OnDebugSearchCleared;
            }

            if (_debugModel != null)
            {
                _debugModel.PropertyChanged -= OnDebugModelChanged;
            }
            _debugModel = model;
            _debugRows = model.Rows;
            _debugRows.CollectionChanged += OnDebugRowsChanged;
            _debugModel.JumpRequested += OnDebugJump;
            _debugModel.Cleared += OnDebugSearchCleared;
            _debugModel.PropertyChanged += OnDebugModelChanged;
            RebuildDebugLog();
        }

        // typing has to find all of the matches so it can bring the first one into view and
        // let you step through them, but only the lines near the current one ever get shaded by
        // our own highlight colour, never the whole document at once

        private void OnDebugModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DebugViewModel.Search) && e.PropertyName != nameof(DebugViewModel.MatchLabel))
            {
                return;
            }
            if (_debugModel != null && !_debugModel.HasSearch)
            {
                _paintTimer?.Stop();
                PaintMatches();   // paints nothing now and clears whatever earlier pass left behind
                return;
            }
            SchedulePaint();
        }

        private void OnDebugJump(int rowIndex)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    string needle = _debugModel?.Search;
                    if (string.IsNullOrEmpty(needle))
                    {
                        return;
                    }
                    FlowDocument doc = DebugLog.Document;
                    int firstVisible = (_debugModel?.Rows.Count ?? 0) - doc.Blocks.Count;
                    int position = rowIndex - Math.Max(0, firstVisible);
                    if (position < 0)
                    {
                        DebugLog.ScrollToHome();
                        return;
                    }
                    Block block = doc.Blocks.FirstBlock;
                    for (int i = 0; i < position && block != null; i++)
                    {
                        block = block.NextBlock;
                    }
                    if (block is not Paragraph paragraph)
                    {
                        return;
                    }
                    Tuple<TextPointer, TextPointer> hit = FindInParagraph(paragraph, needle);
                    double sideways = DebugLog.HorizontalOffset;   // bringing a line into view moves your sideways scroll with it
                    if (hit == null)
                    {
                        paragraph.BringIntoView();
                    }
                    else
                    {
                        hit.Item1.Paragraph?.BringIntoView();
                    }
                    DebugLog.ScrollToHorizontalOffset(sideways);
                }
                catch
                {
                    // layout not measured yet on a freshly built document, so just leave the scroll alone
                }
            }, DispatcherPriority.Background);
        }

        private void SchedulePaint()
        {
            if (_paintTimer == null)
            {
                _paintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                _paintTimer.Tick += (_, _) =>
                {
                    _paintTimer.Stop();
                    PaintMatches();
                };
            }
            _paintTimer.Stop();
            _paintTimer.Start();
        }

        private void PaintMatches()
        {
            if (_debugModel == null)
            {
                return;
            }
            try
            {
                System.Collections.Generic.List<Block> blocks = DebugLog.Document.Blocks.ToList();
                string needle = _debugModel.HasSearch ? _debugModel.Search : string.Empty;

                int currentRow = _debugModel.ShownRow;   // -1 means 'at the end', which is the 'after' side of every row
                int trimmedFrom = Math.Max(0, _debugModel.Rows.Count - blocks.Count);
                int centre = string.IsNullOrEmpty(needle) || currentRow < 0 ? blocks.Count - 1 : currentRow - trimmedFrom;
                int first = Math.Max(0, centre - PaintBand), last = Math.Min(blocks.Count - 1, centre + PaintBand);

                if (_paintedTo >= _paintedFrom && blocks.Count > 0)
                {
                    // wipe out whatever we painted before, by pointing at it rather than re-walking the whole log a character at a time
                    int from = Math.Min(_paintedFrom, blocks.Count - 1), to = Math.Min(_paintedTo, blocks.Count - 1);
                    new TextRange(blocks[from].ContentStart, blocks[to].ContentEnd)
                        .ApplyPropertyValue(TextElement.BackgroundProperty, null);
                }
                _paintedFrom = 0;
                _paintedTo = -1;
                if (string.IsNullOrEmpty(needle))
                {
                    return;
                }

                var matches = new System.Collections.Generic.List<Tuple<TextPointer, TextPointer>>();
                for (int i = first; i <= last; i++)
                {
                    if (blocks[i] is Paragraph paragraph)
                    {
                        matches.AddRange(FindAllInParagraph(paragraph, needle));
                    }
                }

                var accent = (Brush)FindResource("CalvomexAccentBrush");
                foreach (Tuple<TextPointer, TextPointer> hit in matches)
                {
                    new TextRange(hit.Item1, hit.Item2).ApplyPropertyValue(TextElement.BackgroundProperty, accent);
                }
                if (matches.Count > 0)
                {
                    _paintedFrom = first;   // only what we actually shaded gets cleared next time, so nothing else ever gets swept up with it
                    _paintedTo = last;
                }
            }
            catch
            {
                // pure cosmetics, if the document moved under us for a moment just skip this pass
            }
        }

        private static System.Collections.Generic.List<Tuple<TextPointer, TextPointer>> FindAllInParagraph(Paragraph paragraph, string needle)
        {
            var hits = new System.Collections.Generic.List<Tuple<TextPointer, TextPointer>>();
            TextPointer position = paragraph.ContentStart;
            while (position != null && position.CompareTo(paragraph.ContentEnd) < 0)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string text = position.GetTextInRun(LogicalDirection.Forward);
                    int index = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                    while (index >= 0)
                    {
                        TextPointer start = position.GetPositionAtOffset(index);
                        TextPointer end = start?.GetPositionAtOffset(needle.Length);
                        if (start == null || end == null)
                        {
                            break;
                        }
                        hits.Add(Tuple.Create(start, end));
                        index = text.IndexOf(needle, index + needle.Length, StringComparison.OrdinalIgnoreCase);
                    }
                }
                position = position.GetNextContextPosition(LogicalDirection.Forward);
            }
            return hits;
        }

        private static Tuple<TextPointer, TextPointer> FindInParagraph(Paragraph paragraph, string needle)
        {
            TextPointer position = paragraph.ContentStart;
            while (position != null && position.CompareTo(paragraph.ContentEnd) < 0)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string text = position.GetTextInRun(LogicalDirection.Forward);
                    int index = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        TextPointer start = position.GetPositionAtOffset(index);
                        TextPointer end = start?.GetPositionAtOffset(needle.Length);
                        if (start != null && end != null)
                        {
                            return Tuple.Create(start, end);
                        }
                    }
                }
                position = position.GetNextContextPosition(LogicalDirection.Forward);
            }
            return null;
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SettingsViewModel.SelectedSection))
            {
                return;
            }
            if ((DataContext as SettingsViewModel)?.SelectedSection != "Debug")
            {
                return;
            }

            if (_debugModel != null)
            {
                _debugModel.Search = string.Empty;   // opening the section starts without a leftover search
            }
            if (_debugThemeStale)
            {
                // a theme changed while this tab wasn't the one on screen, so its log is still
                // drawn in the old palette; repaint the whole log over the new colours
                _debugThemeStale = false;
                RebuildDebugLog();
            }
            // jumps to the end of the log while this tab is the one on screen
            Dispatcher.BeginInvoke(() =>
            {
                try { DebugLog.ScrollToEnd(); } catch { }
            }, DispatcherPriority.Background);
        }

        private void OnDebugSearchCleared()
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    Keyboard.ClearFocus();
                    DebugLog.Focus();
                    Keyboard.Focus(DebugLog);   // keyboard focus only, so your selection survives clearing the search too
                }
                catch
                {
                }
            }, DispatcherPriority.Normal);
        }

        private void OnPageKeyDown(object sender, KeyEventArgs e)
        {
            if ((DataContext as SettingsViewModel)?.SelectedSection != "Debug")
            {
                return;   // never steals ctrl+f from wherever else you actually are
            }
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                DebugSearchBox.Focus();
                DebugSearchBox.SelectAll();   // so the next thing you type replaces whatever was last there
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && _debugModel != null)
            {
                if (_debugModel.Search.Length > 0)
                {
                    _debugModel.Search = string.Empty;
                }
                OnDebugSearchCleared();   // also classes an already-empty search as finished, so your selection can land
                e.Handled = true;
            }
        }

        private void OnDebugSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _debugModel == null)
            {
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                _debugModel.PreviousMatchCommand.Execute(null);
            }
            else
            {
                _debugModel.NextMatchCommand.Execute(null);
            }
            e.Handled = true;
        }

        // catches a switch that re-skins the whole app while this page is loaded: the log is
        // repainted right away when the Debug section is showing, otherwise it is marked stale
        // and repainted once that section comes back on screen
        private void OnThemeApplied()
        {
            if (_debugModel == null)
            {
                return;
            }
            if (!DebugSectionShowing())
            {
                _debugThemeStale = true;
                return;
            }
            _debugThemeStale = false;
            // the theme's overrides have to be fully applied before anything reads them back,
            // so wait until the dispatcher has had its turn first
            Dispatcher.BeginInvoke((Action)RebuildDebugLog);
        }

        private bool DebugSectionShowing()
            => IsVisible
                && (DataContext as SettingsViewModel)?.SelectedSection == "Debug";

        private void OnDebugRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems == null)
            {
                // anything but a plain append (trimmed or cleared) rebuilds from scratch
                RebuildDebugLog();
                return;
            }
            FlowDocument doc = DebugLog.Document;
            bool follow = IsDebugScrolledToEnd();
            foreach (DebugRow row in e.NewItems)
            {
                doc.Blocks.Add(BuildDebugLine(row));
            }
            while (doc.Blocks.Count > DebugMaxLines)
            {
                doc.Blocks.Remove(doc.Blocks.FirstBlock);
            }
            if (follow)
            {
                DebugLog.ScrollToEnd();
            }
        }

        private bool IsDebugScrolledToEnd()
        {
            try
            {
                return DebugLog.VerticalOffset >= DebugLog.ExtentHeight - DebugLog.ViewportHeight - 1;
            }
            catch
            {
                return true;   // not measured yet, which is when the log is still being filled anyway
            }
        }

        private void RebuildDebugLog()
        {
            if (_debugModel == null)
            {
                return;
            }
            DebugRows rows = _debugModel.Rows;
            var doc = new FlowDocument { PageWidth = 4000, LineHeight = 15, FontFamily = DebugLog.FontFamily, FontSize = DebugLog.FontSize };
            bool follow = _debugModel.ResetScrollOnRebuild || IsDebugScrolledToEnd();

            // making a fresh document always snaps the view back to the very top, so anyone
            // reading the log while it fills up (or after it crossed the cap) would get bounced
            // to the start on every single repaint
            double wasAt = DebugLog.VerticalOffset;
            double sideways = DebugLog.HorizontalOffset;   // same idea as above: don't bounce you back to the start, sideways, again

            for (int i = Math.Max(0, rows.Count - DebugMaxLines); i < rows.Count; i++)
            {
                doc.Blocks.Add(BuildDebugLine(rows[i]));
            }
            DebugLog.Document = doc;
            if (follow)
            {
                DebugLog.ScrollToEnd();
            }
            else
            {
                // the new document's own layout pass happens a beat after this returns, and
                // setting the offset too early just gets wiped back to zero when it lands
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        DebugLog.ScrollToVerticalOffset(wasAt);
                        DebugLog.ScrollToHorizontalOffset(sideways);
                    }
                    catch
                    {
                        // nothing recoverable either way, so leave it at the top
                    }
                }, DispatcherPriority.Loaded);
            }
        }

        // colours are picked per run from the row's kind when the line is built
        private Paragraph BuildDebugLine(DebugRow row)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            var timeRun = new Run(row.Time.PadRight(15));
            timeRun.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
            paragraph.Inlines.Add(timeRun);
            paragraph.Inlines.Add(StyledRun(row.Text, ResourceKeyForKind(row.Kind), row.Kind == "step" || row.Kind == "done"));
            return paragraph;
        }

        private Run StyledRun(string text, string key, bool bold)
        {
            var run = new Run(text);
            // no key means the shared frozen "done" colour, everything else comes from the theme
            run.Foreground = key == null ? DoneBrush : (Brush)FindResource(key);
            if (bold)
            {
                run.FontWeight = FontWeights.SemiBold;
            }
            return run;
        }

        private static string ResourceKeyForKind(string kind) => kind switch
        {
            "error" => "CalvomexErrorBarInkBrush",
            "warn" => "CalvomexWarnBarInkBrush",
            "done" => null,
            "step" => "TextFillColorPrimaryBrush",
            _ => "TextFillColorPrimaryBrush"
        };
    }
}
