// Stand-in for the WPF-UI library (Wpf.Ui.Appearance), which the package registry here does not serve:
// the theme and accent managers the program calls, writing the resources its XAML and code read.
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Dark, Light }

    public static class ApplicationThemeManager
    {
        private static ResourceDictionary _current;

        /// <summary>Swaps the Dark or Light palette into the application resources, first among the merged dictionaries.</summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.None, bool updateAccent = true)
        {
            var app = Application.Current;
            if (app == null)
                return;
            var merged = app.Resources.MergedDictionaries;
            if (_current != null)
                merged.Remove(_current);
            _current = Palette.For(theme == ApplicationTheme.Light);
            merged.Insert(0, _current);
        }
    }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Writes SystemAccentColor, its Primary shade (and brush) and its Secondary shade to the top-level application resources.</summary>
        public static void Apply(Color systemAccent, ApplicationTheme theme = ApplicationTheme.Light, bool systemGlassColor = false)
        {
            var resources = Application.Current?.Resources;
            if (resources == null)
                return;
            bool dark = theme != ApplicationTheme.Light;
            resources["SystemAccentColor"] = systemAccent;
            Write(resources, "SystemAccentColorPrimary", Shade(systemAccent, dark ? 0.15 : -0.1));
            resources["SystemAccentColorSecondary"] = Shade(systemAccent, dark ? 0.3 : -0.2);
        }

        /// <summary>The Windows accent colour (DWM colorization), or a plain blue where Windows does not say.</summary>
        public static Color GetColorizationColor()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
                if (key?.GetValue("ColorizationColor") is int argb)
                    return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            catch (Exception)
            {
                // no registry: the default below
            }
            return Color.FromRgb(0x00, 0x78, 0xD4);
        }

        private static void Write(ResourceDictionary resources, string key, Color color)
        {
            resources[key] = color;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key + "Brush"] = brush;
        }

        private static Color Shade(Color color, double amount)
        {
            byte Mix(byte channel) => (byte)Math.Round(amount >= 0
                ? channel + (255 - channel) * amount
                : channel * (1 + amount));
            return Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));
        }
    }
}
