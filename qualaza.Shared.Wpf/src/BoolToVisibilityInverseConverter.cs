/*
 * Reverses the plain bool-to-visibility mapping: true collapses the element, while false or a
 * non-bool value shows it. Converting back yields true only for Collapsed, so Hidden gives false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriRen.App;

public class BoolToVisibilityInverseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return b ? Visibility.Collapsed : Visibility.Visible;
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v)
            return v == Visibility.Collapsed;
        return false;
    }
}
