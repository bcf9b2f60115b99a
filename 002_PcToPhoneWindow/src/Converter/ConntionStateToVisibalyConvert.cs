/*
 * Sets visibility from the connection UI state, and the converter parameter acts as an inverter.
 * With no parameter, Connected and the in-progress states are Visible and all others are
 * Collapsed. With any non-null parameter the result flips, so paired elements bound to the same
 * state show opposite halves.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Communication.Model;

namespace PcToPhoneWindow.Converter
{
    public class ConntionStateToVisibalyConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            EmUserUIState state = (EmUserUIState)value;
            switch (state)
            {
                case EmUserUIState.Connected:
                case EmUserUIState.Connecting:
                case EmUserUIState.SyncData:
                case EmUserUIState.Recover:
                case EmUserUIState.ConnectAuthorizing:
                    // Only the parameter's presence matters, not its value: even the string
                    // "false" inverts the result.
                    return parameter == null ? Visibility.Visible : Visibility.Collapsed;
                case EmUserUIState.ConnectConfirmed: //点开菜单时候，保证点开菜单显示断开，不显示连接中的动画
                case EmUserUIState.LastBlueConnect:
                case EmUserUIState.ConnectCancel:
                case EmUserUIState.DisConnectRemote:
                case EmUserUIState.ConnectCancelByMySelf:
                case EmUserUIState.ConnectRefuse:
                case EmUserUIState.ConnectFailed:
                case EmUserUIState.ConnectInUsed:
                case EmUserUIState.ConnectAuthFailed:
                // Every state not named above, including numeric values outside the enum, lands in
                // this branch too.
                default:
                    return parameter == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
