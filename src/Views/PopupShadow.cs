/*
 * Only ComboBoxes are handled: setting Enabled to true hooks DropDownOpened, and setting it to
 * false unhooks it. The wrapping runs inside that handler, after the template has produced the
 * popup. A private Applied flag stored on each combo makes the wrapping run at most once per
 * combo. The flag is set only after the popup's child has been swapped, so a lookup that finds
 * nothing leaves it unset and the next opening tries again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Gives a ComboBox's dropdown a soft drop shadow. On the first opening the popup's child is wrapped in a grid
    /// together with a shadow-casting border that copies the child's corner radius and margin and is painted with
    /// ApplicationBackgroundBrush; the grid leaves room for the shadow at the bottom-right.
    /// No-op if the template lookup fails; other failures are logged.
    /// </summary>
    public static class PopupShadow
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PopupShadow),
                new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Marks a combo whose popup has already been wrapped; it is private, so XAML cannot set
        /// it.
        /// </summary>
        private static readonly DependencyProperty AppliedProperty =
            DependencyProperty.RegisterAttached("Applied", typeof(bool), typeof(PopupShadow), new PropertyMetadata(false));

        public static bool GetEnabled(DependencyObject element) { return (bool)element.GetValue(EnabledProperty); }
        public static void SetEnabled(DependencyObject element, bool value) { element.SetValue(EnabledProperty, value); }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComboBox combo = d as ComboBox;
            if (combo == null) return;
            // Removing the handler first keeps repeated true assignments from subscribing it
            // twice.
            combo.DropDownOpened -= OnDropDownOpened;
            if (true.Equals(e.NewValue)) combo.DropDownOpened += OnDropDownOpened;
        }

        private static void OnDropDownOpened(object sender, EventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null || (bool)combo.GetValue(AppliedProperty)) return;
            try
            {
                object candidate = combo.Template == null ? null : combo.Template.FindName("Popup", combo);
                // Falls back to the PART_Popup template name when no part is named Popup.
                if (candidate == null && combo.Template != null) candidate = combo.Template.FindName("PART_Popup", combo);
                Popup popup = candidate as Popup;
                FrameworkElement host = popup == null ? null : popup.Child as FrameworkElement;
                if (host == null) return;

                var shadowBorder = new Border
                {
                    CornerRadius = (host as Border)?.CornerRadius ?? new CornerRadius(8),
                    Margin = host.Margin,
                    Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Direction = 270, Opacity = .5, Color = Colors.Black }
                };
                // Example: a host margin of 4 on the right and bottom gives a grid margin of 12 on
                // each side, and a host margin of 16 or more gives 0.
                var layer = new Grid { Margin = new Thickness(0, 0, Math.Max(0, 16 - host.Margin.Right), Math.Max(0, 16 - host.Margin.Bottom)) };
                shadowBorder.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
                // The host must be detached before it can join the grid, because an element can
                // have only one parent.
                popup.Child = null;
                layer.Children.Add(shadowBorder);
                // Added after the shadow border, so it draws above it.
                layer.Children.Add(host);
                popup.Child = layer;
                combo.SetValue(AppliedProperty, true);
            }
            catch (Exception ex)
            {
                // Applied stays unset here, so later openings try again.
                Services.Logger.Error("Dropdown shadow failed", ex);
            }
        }
    }
}
