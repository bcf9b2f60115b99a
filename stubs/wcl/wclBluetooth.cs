// Stand-in for the third-party wcl Bluetooth/Wi-Fi library, namespace wclBluetooth. It drives no
// radio; only the members the project calls are here.
//
// This machine has no Bluetooth radio, so wclBluetoothManager.Open succeeds, raises AfterOpen and
// is Active, but holds no radio: Count stays 0. The project already handles that case and keeps
// running: BlueToothDevice.GetRadio() returns null, IsAvailable() is false (CommunicationLayer
// clears BlueAvailable), SearchStart and BeginListen log "No one Bluetooth Radio found" and return.
// The radio argument of Listen/Start/Connect is not used: Listen and Start succeed and raise their
// started events; Connect starts an attempt that fails, reported later through
// OnConnect(sender, WCL_E_CONNECTION_TIMEOUT) because no remote device is ever in range. Reads,
// writes and disconnects on a link that is not connected return WCL_E_CONNECTION_NOT_ACTIVE.
using System;
using System.Threading;
using wclCommon;
using wclCommunication;

namespace wclBluetooth
{
    /// <summary>
    /// Raises a connect result after the Connect call has returned, as a radio would: on the
    /// caller's synchronization context when it has one (the WPF dispatcher), else on the pool.
    /// </summary>
    internal static class wclEventPost
    {
        internal static void Post(Action Raise)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(state => Raise(), null);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(state => Raise());
            }
        }
    }

    public enum wclBluetoothDiscoverKind
    {
        dkClassic
    }

    public static class wclUUIDs
    {
        /// <summary>The Bluetooth SIG Serial Port Profile service class UUID (0x1101).</summary>
        public static readonly Guid SerialPortServiceClass_UUID = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public delegate void wclBluetoothRadioEvent(object Sender, wclBluetoothRadio Radio);

    /// <summary>
    /// A local Bluetooth radio. The manager never lists one on this machine; the members answer as
    /// for a radio that is not there.
    /// </summary>
    public class wclBluetoothRadio
    {
        public bool Available
        {
            get { return false; }
        }

        public int GetRemoteName(long Address, out string Name)
        {
            Name = string.Empty;
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int Discover(byte Timeout, wclBluetoothDiscoverKind Kind)
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int TurnOn()
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int TurnOff()
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int RemoteUnpair(long Address)
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }
    }

    public class wclBluetoothManager
    {
        private readonly wclBluetoothRadio[] FRadios = new wclBluetoothRadio[0];

        public event EventHandler AfterOpen;
        public event EventHandler BeforeClose;
#pragma warning disable CS0067 // raised when a radio changes state; there is none here
        public event wclBluetoothRadioEvent OnStatusChanged;
#pragma warning restore CS0067

        public bool Active { get; private set; }

        public int Count
        {
            get { return FRadios.Length; }
        }

        public wclBluetoothRadio this[int Index]
        {
            get { return FRadios[Index]; }
        }

        public int Open()
        {
            if (Active)
            {
                return wclErrors.WCL_E_ALREADY_ACTIVE;
            }
            Active = true;
            if (AfterOpen != null)
            {
                AfterOpen(this, EventArgs.Empty);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            if (!Active)
            {
                return wclErrors.WCL_E_NOT_ACTIVE;
            }
            if (BeforeClose != null)
            {
                BeforeClose(this, EventArgs.Empty);
            }
            Active = false;
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    #region RFCOMM

    public delegate void wclRfCommServerConnectEvent(object Sender, wclRfCommServerClientConnection Client, int Error);

    public delegate void wclRfCommServerDataEvent(object Sender, wclRfCommServerClientConnection Client, byte[] Data);

    public delegate void wclRfCommServerDisconnectEvent(object Sender, wclRfCommServerClientConnection Client, int Reason);

    /// <summary>
    /// An RFCOMM server. Listen makes it active; no remote device ever connects to it here.
    /// </summary>
    public class wclRfCommServer
    {
#pragma warning disable CS0067 // raised by remote devices; none is ever in range here
        public event wclRfCommServerConnectEvent OnConnect;
        public event wclRfCommServerDataEvent OnData;
        public event wclRfCommServerDisconnectEvent OnDisconnect;
#pragma warning restore CS0067

        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public Guid Service { get; set; }
        public string ServiceName { get; set; }
        public wclServerState State { get; private set; }

        public int Listen(wclBluetoothRadio Radio)
        {
            if (State == wclServerState.ssActive)
            {
                return wclErrors.WCL_E_ALREADY_ACTIVE;
            }
            State = wclServerState.ssActive;
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            if (State != wclServerState.ssActive)
            {
                return wclErrors.WCL_E_NOT_ACTIVE;
            }
            State = wclServerState.ssClosed;
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    /// <summary>
    /// A remote device's connection to a wclRfCommServer. The stand-in never creates one, as no
    /// remote device connects; there is no link behind it.
    /// </summary>
    public class wclRfCommServerClientConnection
    {
        public long Address { get; private set; }
        public wclRfCommServer Server { get; private set; }

        public int Write(byte[] Data, out uint Written)
        {
            Written = 0;
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }

        public int Disconnect()
        {
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }
    }

    /// <summary>
    /// An RFCOMM client. Connect starts an attempt that always fails: OnConnect reports
    /// WCL_E_CONNECTION_TIMEOUT after Connect has returned, and the client is never connected.
    /// </summary>
    public class wclRfCommClient
    {
        public event wclClientConnectionConnectEvent OnConnect;
#pragma warning disable CS0067 // raised on a connected link; the client never gets connected here
        public event wclConnectionDataEvent OnData;
        public event wclClientConnectionDisconnectEvent OnDisconnect;
        public event wclClientConnectionProcessorEvent OnCreateProcessor;
        public event wclClientConnectionProcessorEvent OnDestroyProcessor;
#pragma warning restore CS0067

        public long Address { get; set; }
        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public uint Timeout { get; set; }
        public byte Channel { get; set; }
        public Guid Service { get; set; }
        public wclClientState State { get; private set; }

        public int Connect(wclBluetoothRadio Radio)
        {
            if (State != wclClientState.csDisconnected)
            {
                return wclErrors.WCL_E_ALREADY_ACTIVE;
            }
            State = wclClientState.csConnecting;
            wclEventPost.Post(() =>
            {
                State = wclClientState.csDisconnected;
                if (OnConnect != null)
                {
                    OnConnect(this, wclErrors.WCL_E_CONNECTION_TIMEOUT);
                }
            });
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Disconnect()
        {
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }

        public int Write(byte[] Data, out uint Written)
        {
            Written = 0;
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }
    }

    #endregion

    #region Bluetooth LE beacons

    public delegate void wclBluetoothLeManufacturerRawFrameEvent(object Sender, long Address, long Timestamp,
        sbyte Rssi, ushort CompanyId, byte[] Data);

    /// <summary>
    /// Watches for LE advertisements. Start makes it monitor; no beacon is ever received here.
    /// </summary>
    public class wclBluetoothLeBeaconWatcher
    {
#pragma warning disable CS0067 // raised for received advertisements; none is received here
        public event wclBluetoothLeManufacturerRawFrameEvent OnManufacturerRawFrame;
#pragma warning restore CS0067
        public event EventHandler OnStarted;
        public event EventHandler OnStopped;

        public bool Monitoring { get; private set; }

        public int Start(wclBluetoothRadio Radio)
        {
            if (Monitoring)
            {
                return wclErrors.WCL_E_ALREADY_ACTIVE;
            }
            Monitoring = true;
            if (OnStarted != null)
            {
                OnStarted(this, EventArgs.Empty);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Stop()
        {
            if (!Monitoring)
            {
                return wclErrors.WCL_E_NOT_ACTIVE;
            }
            Monitoring = false;
            if (OnStopped != null)
            {
                OnStopped(this, EventArgs.Empty);
            }
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    /// <summary>
    /// Advertises a manufacturer-specific LE beacon (CompanyId, Data). Nothing goes on air here.
    /// </summary>
    public class wclBluetoothLeCustomBeacon
    {
        public event EventHandler OnStarted;
        public event EventHandler OnStopped;

        public byte[] Data { get; set; }
        public ushort CompanyId { get; set; }
        public bool Advertising { get; private set; }

        public int Start(wclBluetoothRadio Radio)
        {
            if (Advertising)
            {
                return wclErrors.WCL_E_ALREADY_ACTIVE;
            }
            Advertising = true;
            if (OnStarted != null)
            {
                OnStarted(this, EventArgs.Empty);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Stop()
        {
            if (!Advertising)
            {
                return wclErrors.WCL_E_NOT_ACTIVE;
            }
            Advertising = false;
            if (OnStopped != null)
            {
                OnStopped(this, EventArgs.Empty);
            }
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    #endregion

    #region GATT

    public enum wclGattOperationFlag
    {
        goReadFromDevice
    }

    public enum wclGattProtectionLevel
    {
        plNone
    }

    public struct wclGattUuid
    {
        public bool IsShortUuid;
        public ushort ShortUuid;
        public Guid LongUuid;
    }

    public struct wclGattService
    {
        public wclGattUuid Uuid;
        public ushort Handle;
    }

    public struct wclGattCharacteristic
    {
        public wclGattUuid Uuid;
    }

    /// <summary>
    /// A GATT client. Connect starts an attempt that always fails, reported through OnConnect
    /// after Connect has returned; reads and writes answer WCL_E_CONNECTION_NOT_ACTIVE.
    /// </summary>
    public class wclGattClient
    {
        public event wclClientConnectionConnectEvent OnConnect;
#pragma warning disable CS0067 // raised on a connected link; the client never gets connected here
        public event wclClientConnectionDisconnectEvent OnDisconnect;
#pragma warning restore CS0067

        public long Address { get; set; }

        public int Connect(wclBluetoothRadio Radio)
        {
            wclEventPost.Post(() =>
            {
                if (OnConnect != null)
                {
                    OnConnect(this, wclErrors.WCL_E_CONNECTION_TIMEOUT);
                }
            });
            return wclErrors.WCL_E_SUCCESS;
        }

        public int ReadServices(wclGattOperationFlag Flag, out wclGattService[] Services)
        {
            Services = null;
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }

        public int ReadCharacteristics(wclGattService Service, wclGattOperationFlag Flag,
            out wclGattCharacteristic[] Characteristics)
        {
            Characteristics = null;
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }

        public int WriteCharacteristicValue(wclGattCharacteristic Characteristic, byte[] Value,
            wclGattProtectionLevel Protection)
        {
            return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }
    }

    #endregion
}
