/*
 * Picks a status icon path for a connection UI state, for one-way bindings. Connected and the
 * in-progress states get the loading icon, and cancel, refusal and failure states get the warning
 * icon. LastBlueConnect gets the time icon, and every other state gets no path.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Communication.Model;

namespace PcToPhoneWindow.Converter
{
    public class ConntionStateToIconConvert : IValueConverter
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
                    // Connected shares the loading icon with the states that are still in
                    // progress.
                    return "../Images/A2W_icon_loading.png";
                case EmUserUIState.ConnectCancel:
                case EmUserUIState.DisConnectRemote:
                case EmUserUIState.ConnectCancelByMySelf:
                case EmUserUIState.ConnectRefuse:
                case EmUserUIState.ConnectFailed:
                case EmUserUIState.ConnectInUsed:
                case EmUserUIState.ConnectAuthFailed:
                    return "../Images/A2W_icon_warning.png";
                case EmUserUIState.LastBlueConnect:

                    return "../Images/A2W_icon_time.png";
                // Any state not listed above, ConnectConfirmed among them, yields null, so the
                // bound target receives no icon path.
                default:
                    return null;
            }

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
