/*
 * Shows an element for any EmConnState except Disable, which collapses it, in one-way bindings
 * only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Communication.Model;

namespace PcToPhoneWindow.Converter
{
    public class ConntionStateVisablyConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-EmConnState value makes this cast throw before the comparison.
            if((EmConnState)value != EmConnState.Disable)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
