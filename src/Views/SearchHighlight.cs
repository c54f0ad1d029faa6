using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Renders a mod name with case-insensitive matches of the given search term wrapped in a semi-transparent
    /// accent background; when there is no term or no match the name is plain. Both properties re-render the inlines.
    /// </summary>
    public static class SearchHighlight
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(SearchHighlight), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty TermProperty =
            DependencyProperty.RegisterAttached("Term", typeof(string), typeof(SearchHighlight), new PropertyMetadata(null, OnChanged));

        public static string GetSource(DependencyObject element) { return (string)element.GetValue(SourceProperty); }
        public static void SetSource(DependencyObject element, string value) { element.SetValue(SourceProperty, value); }
        public static string GetTerm(DependencyObject element) { return (string)element.GetValue(TermProperty); }
        public static void SetTerm(DependencyObject element, string value) { element.SetValue(TermProperty, value); }

        private static bool Contains(string text, string fragment)
        {
            if (string.IsNullOrEmpty(text) || (fragment == null)) return false;
            string trimmed = fragment.Trim();
            return (trimmed.Length > 0) && (text.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock block = d as TextBlock;
            if (block == null) return;

            string text = GetSource(block) ?? string.Empty;
            string term = (GetTerm(block) ?? string.Empty).Trim();

            // A term change that leaves the name unmatched both before and after needs no rebuild.
            if (ReferenceEquals(e.Property, TermProperty) && !Contains(text, (string)e.OldValue) && !Contains(text, (string)e.NewValue))
                return;

            block.Inlines.Clear();

            if (!Contains(text, term))
            {
                block.Text = text;
                block.FontWeight = FontWeights.Normal;
                return;
            }

            // Whole name in bold, matched fragments additionally on a semi-transparent copy of the accent colour.
            block.FontWeight = FontWeights.Bold;
            Brush highlight = null;
            object accentObj = Application.Current == null ? null : Application.Current.TryFindResource("CalvomexAccent");
            if (accentObj is Color accent)
            {
                highlight = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B));
                highlight.Freeze();
            }

            int idx = 0;
            while (idx < text.Length)
            {
                int found = text.IndexOf(term, idx, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    block.Inlines.Add(new Run(text.Substring(idx)));
                    break;
                }
                if (found > idx) block.Inlines.Add(new Run(text.Substring(idx, found - idx)));
                block.Inlines.Add(new Run(text.Substring(found, term.Length)) { Background = highlight });
                idx = found + term.Length;
            }
        }
    }
}
