/*
 * Provides two attached bool properties for keyboard navigation. Active inherits down the element
 * tree, so setting it on a container reaches every descendant. ScrollIntoView asks its element to
 * bring itself into view each time it turns true.
 */
using System.Windows;
using System.Windows.Threading;

namespace Calvomex.ModManager.Views;

/// <summary>
/// Attached flags for keyboard navigation: an inherited Active flag that styles can
/// trigger on, and a ScrollIntoView flag that brings its element into view once set.
/// </summary>
public static class KeyboardCursor
{
    /// <summary>
    /// Inherits lets item templates trigger on Active without setting it on each element.
    /// </summary>
    public static readonly DependencyProperty ActiveProperty =
        DependencyProperty.RegisterAttached("Active", typeof(bool), typeof(KeyboardCursor),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty ScrollIntoViewProperty =
        DependencyProperty.RegisterAttached("ScrollIntoView", typeof(bool), typeof(KeyboardCursor),
            new PropertyMetadata(false, OnScrollIntoViewChanged));

    public static void SetActive(DependencyObject element, bool value) => element.SetValue(ActiveProperty, value);
    public static bool GetActive(DependencyObject element) => (bool)element.GetValue(ActiveProperty);

    public static void SetScrollIntoView(DependencyObject element, bool value) => element.SetValue(ScrollIntoViewProperty, value);
    public static bool GetScrollIntoView(DependencyObject element) => (bool)element.GetValue(ScrollIntoViewProperty);

    private static void OnScrollIntoViewChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true acts. Setting true again while it is already true raises no
        // change, so it must go back to false before it can fire again.
        if (!(bool)e.NewValue || sender is not FrameworkElement element) return;

        // Loaded priority defers the call until layout has run and the element has bounds; any
        // exception is ignored.
        element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
        {
            try { element.BringIntoView(); } catch { }
        }));
    }
}
