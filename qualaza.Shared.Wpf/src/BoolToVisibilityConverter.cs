/*
 * Maps a bool to visibility for WPF bindings. True shows the element, while false or any non-bool
 * collapses it. Converting back yields true only for Visible, so Hidden gives false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriRen.App;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return b ? Visibility.Visible : Visibility.Collapsed;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v)
            return v == Visibility.Visible;
        return false;
    }
}
