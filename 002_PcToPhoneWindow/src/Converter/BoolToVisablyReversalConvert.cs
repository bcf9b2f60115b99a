/*
 * Inverse of the plain bool-to-visibility mapping, for one-way bindings: true collapses the
 * element and false shows it, so a control can be hidden while a flag is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Data;

namespace PcToPhoneWindow.Converter
{
    public class BoolToVisablyReversalConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws if the value is null or not a boxed bool.
            if ((bool)value)
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
