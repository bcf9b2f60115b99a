using System.Linq;

namespace PcToPhoneWindow.Common
{
    /// notify from lib atow
    public enum EmSDLConnState
    {
        None,
        Disconnected,
        ConnectedFailed,
        Connecting,
        Connected,
        Disconnecting
    }
}
