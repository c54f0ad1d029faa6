/*
 * Negates a bool in both binding directions; null or a value that is not a bool counts as false
 * and converts to true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Calvomex.ModManager.Views;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }
}
