/*
 * Fills a RichTextBox from a list of changelog entries through the attached Source property. Each
 * change wires the box's link and wheel handlers once, then rebuilds a FlowDocument. For each
 * entry it adds the date, the title, a bulleted item list with URLs turned into hyperlinks, and a
 * divider. Clicked links are opened by starting the URL as a process. Wheel events are passed on
 * to the box's visual parent. Any failure while building is logged and leaves an empty document.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views;

/// <summary>
/// Renders changelog entries into a RichTextBox document with clickable links and hands
/// wheel scrolling over to the surrounding viewer.
/// </summary>
public static class ChangelogDocument
{
    /// <summary>
    /// Only a RichTextBox target reacts; on other elements the value is stored but ignored.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(IEnumerable), typeof(ChangelogDocument),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Flag kept on each box so that repeated Source changes do not add duplicate handlers.
    /// </summary>
    private static readonly DependencyProperty IsWiredProperty =
        DependencyProperty.RegisterAttached("IsWired", typeof(bool), typeof(ChangelogDocument),
            new PropertyMetadata(false));

    private static readonly Regex UrlPattern = new(
        @"(https?://[^\s<>""]+|www\.[^\s<>""]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static void SetSource(DependencyObject element, IEnumerable value) =>
        element.SetValue(SourceProperty, value);

    public static IEnumerable GetSource(DependencyObject element) =>
        (IEnumerable)element.GetValue(SourceProperty);

    private static void OnSourceChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not RichTextBox box) return;
        try
        {
            // Wiring happens before building, so links in the new document are already handled
            // when it appears.
            Wire(box);
            box.Document = Build(box, e.NewValue as IEnumerable);
        }
        catch (System.Exception ex)
        {
            Logger.Error("Failed to build the changelog document", ex);
            // The fallback assignment has its own guard, so nothing escapes the property-changed
            // callback.
            try { box.Document = new FlowDocument(); } catch { /* nothing to do */ }
        }
    }

    private static void Wire(RichTextBox box)
    {
        if ((bool)box.GetValue(IsWiredProperty)) return;

        box.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnRequestNavigate));
        box.PreviewMouseWheel += OnPreviewMouseWheel;
        box.SetValue(IsWiredProperty, true);
    }

    private static FlowDocument Build(RichTextBox box, IEnumerable entries)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left
        };

        // Inherit the viewer's theme-driven typography.
        document.SetBinding(TextElement.FontFamilyProperty, new Binding("FontFamily") { Source = box });
        // Binding to the box rather than copying the values means later theme or font changes on
        // the box reach the document.
        document.SetBinding(TextElement.FontSizeProperty, new Binding("FontSize") { Source = box });
        document.SetBinding(TextElement.ForegroundProperty, new Binding("Foreground") { Source = box });

        // A null source still gets an empty document that carries the typography bindings.
        if (entries == null) return document;

        foreach (var item in entries)
        {
            // Items that are not ChangelogEntry are skipped without an error.
            if (item is ChangelogEntry entry) AppendEntry(document, entry);
        }

        return document;
    }

    private static void AppendEntry(FlowDocument document, ChangelogEntry entry)
    {
        // Empty parts of an entry add no block, so an entry with no date, title or items still
        // adds its divider.
        if (!string.IsNullOrEmpty(entry.Date))
        {
            var date = new Paragraph(new Run(entry.Date))
            {
                FontStyle = FontStyles.Italic,
                FontSize = 15,
                Margin = new Thickness(0)
            };
            // A resource reference, not a fixed brush, so the date follows theme switches.
            date.SetResourceReference(Paragraph.ForegroundProperty, "TextFillColorSecondaryBrush");
            document.Blocks.Add(date);
        }

        if (!string.IsNullOrEmpty(entry.Title))
        {
            document.Blocks.Add(new Paragraph(new Run(entry.Title))
            {
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 14)
            });
        }

        if (entry.Items != null && entry.Items.Count > 0)
        {
            var list = new List
            {
                MarkerStyle = TextMarkerStyle.Disc,
                Margin = new Thickness(16, 0, 0, 0),
                Padding = new Thickness(20, 0, 0, 0)
            };

            foreach (var itemText in entry.Items)
            {
                // Each item gets its own paragraph with a bottom margin for spacing between
                // bullets.
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                AppendWithLinks(paragraph.Inlines, itemText);
                list.ListItems.Add(new ListItem(paragraph));
            }
            document.Blocks.Add(list);
        }

        // An empty paragraph with only a top border acts as a horizontal rule. It is added after
        // every entry, including the last one.
        var divider = new Paragraph
        {
            Margin = new Thickness(0, 20, 0, 36),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        divider.SetResourceReference(Paragraph.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        document.Blocks.Add(divider);
    }

    private static void AppendWithLinks(InlineCollection inlines, string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        int position = 0;
        foreach (Match match in UrlPattern.Matches(text))
        {
            // Plain text between the previous match and this one.
            if (match.Index > position)
                inlines.Add(new Run(text.Substring(position, match.Index - position)));

            // Trim trailing punctuation so sentence endings are not part of the link.
            string url = match.Value.TrimEnd('.', ',', ';', ':', ')', ']', '!', '?');
            string target = url.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase)
                ? "http://" + url
                : url;

            // Text that matched but is not a valid absolute URI stays as plain text.
            if (System.Uri.TryCreate(target, System.UriKind.Absolute, out var uri))
            {
                var link = new Hyperlink(new Run(url))
                {
                    NavigateUri = uri,
                    Cursor = Cursors.Hand,
                    ToolTip = target
                };
                // The link colour follows the theme accent through a resource reference.
                link.SetResourceReference(TextElement.ForegroundProperty, "CalvomexAccentBrush");
                inlines.Add(link);
            }
            else
            {
                inlines.Add(new Run(url));
            }

            // The punctuation trimmed off is put back as plain text right after the link.
            if (url.Length < match.Value.Length)
                inlines.Add(new Run(match.Value.Substring(url.Length)));

            // Moves past the whole match, trimmed part included, so nothing is written twice.
            position = match.Index + match.Value.Length;
        }

        // Adds the text after the last match, or the whole text when nothing matched.
        if (position < text.Length)
            inlines.Add(new Run(text.Substring(position)));
    }

    private static void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // Starting the URL as a process leaves opening it to the system handler. A failure is
            // only logged.
            Process.Start(e.Uri.AbsoluteUri);
        }
        catch (System.Exception ex)
        {
            Logger.Error("Failed to open changelog link: " + e.Uri, ex);
        }
        // Handled is set even on failure, so the hyperlink does not try its own navigation as
        // well.
        e.Handled = true;
    }

    /// <summary>
    /// A RichTextBox takes the wheel for itself, so it never reaches the page
    /// ScrollViewer. Marking the event handled and re-raising it on the parent hands the
    /// scrolling over while keeping the text box in place.
    /// </summary>
    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Events that another handler already took are left alone.
        if (sender is not UIElement box || e.Handled) return;

        e.Handled = true;
        // The event stays handled even without a visual parent, so the box never scrolls itself.
        if (VisualTreeHelper.GetParent(box) is not UIElement parent) return;

        // A fresh bubbling MouseWheel event from the parent carries the same delta up to the
        // enclosing ScrollViewer.
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = box
        });
    }
}
