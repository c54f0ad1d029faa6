// Stand-in for the WPF-UI library's Dark and Light theme dictionaries (the package registry here does not
// serve the library): the colours and brushes the program's XAML and code read.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui
{
    internal static class Palette
    {
        public static ResourceDictionary For(bool light)
        {
            var dictionary = new ResourceDictionary();
            Add(dictionary, null, "ApplicationBackgroundBrush", light ? Color.FromRgb(0xFA, 0xFA, 0xFA) : Color.FromRgb(0x20, 0x20, 0x20));
            Add(dictionary, "TextFillColorPrimary", "TextFillColorPrimaryBrush", light ? Color.FromArgb(0xE4, 0, 0, 0) : Colors.White);
            Add(dictionary, "TextFillColorSecondary", "TextFillColorSecondaryBrush", light ? Color.FromArgb(0x9E, 0, 0, 0) : Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF));
            Add(dictionary, "ControlStrokeColorDefault", "ControlStrokeColorDefaultBrush", light ? Color.FromArgb(0x0F, 0, 0, 0) : Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
            return dictionary;
        }

        private static void Add(ResourceDictionary dictionary, string colorKey, string brushKey, Color color)
        {
            if (colorKey != null)
                dictionary[colorKey] = color;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            dictionary[brushKey] = brush;
        }
    }
}
