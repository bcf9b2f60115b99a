/*
 * Turns a connection UI state into the status text shown to the user, looking up each message by a
 * resource key through GlobalClass.GetString. Several states share a text. ConnectConfirmed yields
 * no text, and states not listed fall through as the enum value itself. The conversion is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Communication.Model;
using Multilanguage;
namespace PcToPhoneWindow.Converter
{
    public class ConntionStateToStringConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            EmUserUIState state = (EmUserUIState)value;
            switch (state)
            {
                case EmUserUIState.Connected:
                    return GlobalClass.GetString("emUserUIState.Connected");
                case EmUserUIState.Connecting:
                case EmUserUIState.SyncData:
                case EmUserUIState.Recover:
                    // SyncData and Recover are reported to the user with the same text as
                    // Connecting.
                    return GlobalClass.GetString("emUserUIState.Connecting");
                case EmUserUIState.ConnectRefuse:
                    return GlobalClass.GetString("emUserUIState.ConnectRefuse");
                case EmUserUIState.ConnectCancel:
                    return GlobalClass.GetString("emUserUIState.ConnectCancel");
                case EmUserUIState.ConnectCancelByMySelf:
                    return GlobalClass.GetString("emUserUIState.ConnectCancelByMySelf");
                case EmUserUIState.DisConnectRemote:
                    return GlobalClass.GetString("emUserUIState.DisConnectRemote");
                case EmUserUIState.ConnectFailed:
                    return GlobalClass.GetString("emUserUIState.ConnectFailed");
                case EmUserUIState.LastBlueConnect:
                    return GlobalClass.GetString("emUserUIState.LastBlueConnect");
                case EmUserUIState.ConnectInUsed:
                    return GlobalClass.GetString("emUserUIState.ConnectInUsed");
                case EmUserUIState.ConnectAuthorizing:
                    return GlobalClass.GetString("emUserUIState.ConnectAuthorizing");
                case EmUserUIState.ConnectAuthFailed:
                    return GlobalClass.GetString("emUserUIState.ConnectAuthFailed");
                case EmUserUIState.ConnectConfirmed:
                    // With a null result, the bound text shows nothing while the state is
                    // ConnectConfirmed.
                    return null;
                default:
                    // An unlisted state returns the boxed enum value, so the binding shows its
                    // name rather than a translated string.
                    return state;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
