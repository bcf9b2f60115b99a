/*
 * Inverts a Visibility value for one-way bindings, so one control can be shown exactly when
 * another is not.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Data;

namespace PcToPhoneWindow.Converter
{
    public class VisiblyReversalConvert : IValueConverter
    {
        /// <summary>
        /// The cast throws if the bound value is null or not a boxed Visibility.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible gives Collapsed, and both Hidden and Collapsed give Visible.
            return (Visibility)value == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
