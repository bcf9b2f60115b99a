// Stand-in for the third-party wcl Bluetooth/Wi-Fi library, namespace wclWiFi. It drives no
// radio; only the members the project calls are here. The Wi-Fi client finds no interface and no
// network on this machine (empty arrays); a wclWiFiInterface, whatever its Id, answers
// WCL_E_DEVICE_NOT_FOUND, and so does the soft AP: it never starts and no device joins it.
using System;
using wclCommon;

namespace wclWiFi
{
    public enum wclResult
    {
        wclErrorSuccess = 0
    }

    [Flags]
    public enum wclWiFiAvailableNetworkFilter
    {
        dfAllAvailableNetworks = 0,
        dfIncludeAllAdhocProfiles = 1,
        dfIncludeHiddenNetworks = 2
    }

    public enum wclWiFiConnectionMode
    {
        cmTemporaryProfile
    }

    [Flags]
    public enum wclWiFiConnectFlag
    {
        None = 0
    }

    public enum wclWiFiBssType
    {
        blAny
    }

    public enum wclWiFiAuthAlgorithm
    {
        auOpen,
        auSharedKey,
        auWpa,
        auWpaPsk,
        auRsna
    }

    public enum wclWiFiCipherAlgorithm
    {
        caNone,
        caWep40,
        caTkip,
        caWep104,
        caWep
    }

    [Flags]
    public enum wclWiFiAvailableNetworkFlags
    {
        nfConnected = 1
    }

    public struct wclWiFiInterfaceData
    {
        public Guid Id;
        public string Description;
    }

    public struct wclWiFiAvailableNetwork
    {
        public string ProfileName;
        public string Ssid;
        public wclWiFiBssType BssType;
        public uint NumberOfBssids;
        public bool NetworkConnectable;
        public uint NotConnectableReason;
        public uint PhyTypes;
        public bool MorePhyTypes;
        public uint SignalQuality;
        public bool SecurityEnabled;
        public wclWiFiAuthAlgorithm DefaultAuthAlgorithm;
        public wclWiFiCipherAlgorithm DefaultCipherAlgorithm;
        public wclWiFiAvailableNetworkFlags Flags;
    }

    public class wclWiFiClient
    {
        public int Open()
        {
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            return wclErrors.WCL_E_SUCCESS;
        }

        public int EnumInterfaces(out wclWiFiInterfaceData[] Interfaces)
        {
            Interfaces = new wclWiFiInterfaceData[0];
            return wclErrors.WCL_E_SUCCESS;
        }

        public int EnumAvailableNetworks(Guid Id, wclWiFiAvailableNetworkFilter Filter,
            out wclWiFiAvailableNetwork[] Networks)
        {
            Networks = new wclWiFiAvailableNetwork[0];
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Connect(Guid Id, wclWiFiConnectionMode Mode, string Profile, string Ssid,
            wclWiFiBssType BssType, wclWiFiConnectFlag Flags, string Bssid)
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }
    }

    /// <summary>Only held in a field by the callers; none of its members is called.</summary>
    public class wclWiFiProfilesManager
    {
    }

    public enum wclWiFiInterfaceState
    {
        isNotReady,
        isConnected,
        isDisconnected
    }

    public enum wclWiFiRadioState
    {
        rsOff,
        rsOn
    }

    public struct wclWiFiPhyRadioState
    {
        public wclWiFiRadioState SoftwareState;
    }

    /// <summary>
    /// One Wi-Fi interface, named by its Id. This machine has none, so every call answers
    /// WCL_E_DEVICE_NOT_FOUND.
    /// </summary>
    public class wclWiFiInterface
    {
        public wclWiFiInterface(Guid Id)
        {
        }

        public int Open()
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int Close()
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int GetState(out wclWiFiInterfaceState State)
        {
            State = wclWiFiInterfaceState.isNotReady;
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int GetRadioState(out wclWiFiPhyRadioState[] States)
        {
            States = new wclWiFiPhyRadioState[0];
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
    }

    /// <summary>A device joined to the soft AP; none ever joins here.</summary>
    public class wclWiFiDirectDevice
    {
    }

    public delegate void wclWiFiDirectSoftAPConnectedEvent(object Sender, wclWiFiDirectDevice Device);

    public delegate void wclWiFiDirectSoftAPDisconnectedEvent(object Sender, wclWiFiDirectDevice Device);

    /// <summary>
    /// A Wi-Fi hotspot. This machine has no Wi-Fi interface, so, as wclWiFiInterface, every call
    /// answers WCL_E_DEVICE_NOT_FOUND and no event is raised.
    /// </summary>
    public class wclWiFiSoftAP
    {
#pragma warning disable CS0067 // raised when the hotspot starts or stops or a device joins; none does here
        public event EventHandler OnStarted;
        public event EventHandler OnStopped;
        public event wclWiFiDirectSoftAPConnectedEvent OnDeviceConnected;
        public event wclWiFiDirectSoftAPDisconnectedEvent OnDeviceDisconnected;
#pragma warning restore CS0067

        public int Start(string Ssid, string Passphrase)
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int Stop()
        {
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int GetSsid(out string Ssid)
        {
            Ssid = string.Empty;
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }

        public int GetPassphrase(out string Passphrase)
        {
            Passphrase = string.Empty;
            return wclErrors.WCL_E_DEVICE_NOT_FOUND;
        }
    }
}
