/*
 * Shows an element only when the bound value and the converter parameter parse to the same
 * integer, so one selected index can choose which of several panels is visible.
 */
using System;
using System.Windows.Data; 
using System.Windows;
namespace PcToPhoneWindow.Converter
{
    public class ViewSelectedVisiblyConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int valueNumber,parameterNumber;
            // Appending an empty string turns null into empty text, so a null value or parameter
            // fails TryParse and collapses; e.g. value 2 with parameter "2" gives Visible, and
            // with "3" gives Collapsed.
            if (int.TryParse(value+"",out valueNumber) && int.TryParse(parameter + "", out parameterNumber) && valueNumber == parameterNumber)
            {
                return Visibility.Visible ;
            }
            return Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
