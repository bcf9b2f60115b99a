// Stand-in for the third-party wcl Bluetooth/Wi-Fi library, namespace wclCommunication: the
// connection states and event delegates shared by its clients and servers. It drives no radio;
// only the members the project calls are here.

namespace wclCommunication
{
    public enum wclClientState
    {
        csDisconnected,
        csConnecting,
        csConnected
    }

    public enum wclServerState
    {
        ssClosed,
        ssActive
    }

    /// <summary>
    /// The data processor of a client connection, passed to OnCreateProcessor/OnDestroyProcessor.
    /// </summary>
    public class wclClientDataConnection
    {
    }

    public delegate void wclClientConnectionConnectEvent(object Sender, int Error);

    public delegate void wclClientConnectionDisconnectEvent(object Sender, int Reason);

    public delegate void wclClientConnectionProcessorEvent(object Sender, wclClientDataConnection Connection);

    public delegate void wclConnectionDataEvent(object Sender, byte[] Data);
}
