using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using NLog;

namespace Communication.Msg
{
    /// <summary>
    /// Reads the connected Wi-Fi networks through the Windows WLAN API (wlanapi.dll). Where that
    /// library does not exist (not Windows) no network is found.
    /// </summary>
    public static class NativeWifi
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private const uint WLAN_CLIENT_VERSION = 2;
        private const int wlan_intf_opcode_current_connection = 7;
        private const int wlan_intf_opcode_channel_number = 8;
        private const int wlan_interface_state_connected = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            public int isState;
        }

        public struct Dot11Ssid
        {
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;

            public override string ToString()
            {
                return Encoding.UTF8.GetString(ucSSID, 0, (int)Math.Min(uSSIDLength, 32));
            }
        }

        public struct Dot11MacAddress
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] bytes;

            public override string ToString()
            {
                return BitConverter.ToString(bytes).Replace("-", ":");
            }
        }

        /// <summary>
        /// WLAN_ASSOCIATION_ATTRIBUTES of the current connection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public int dot11BssType;
            public Dot11MacAddress dot11Bssid;
            public int dot11PhyType;
            public uint dot11PhyIndex;
            public uint wlanSignalQuality;
            public uint rxRate;
            public uint txRate;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_ATTRIBUTES
        {
            public int isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
        }

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr hClientHandle, ref Guid pInterfaceGuid, int OpCode, IntPtr pReserved, out int pdwDataSize, out IntPtr ppData, out int pWlanOpcodeValueType);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Channel number of each connected interface (the caller turns 5 GHz channels into MHz).
        /// </summary>
        public static List<int> GetConnectedNetworkFreq()
        {
            List<int> channels = new List<int>();
            QueryConnected(wlan_intf_opcode_channel_number, data => channels.Add(Marshal.ReadInt32(data)));
            return channels;
        }

        /// <summary>
        /// Association attributes (SSID, BSSID) of each connected interface.
        /// </summary>
        public static List<WlanAssociationAttributes> GetConnectedNetworkSsids()
        {
            List<WlanAssociationAttributes> networks = new List<WlanAssociationAttributes>();
            QueryConnected(wlan_intf_opcode_current_connection, data =>
            {
                var conn = Marshal.PtrToStructure<WLAN_CONNECTION_ATTRIBUTES>(data);
                networks.Add(conn.wlanAssociationAttributes);
            });
            return networks;
        }

        /// <summary>
        /// Runs read on the WlanQueryInterface data of opCode for every connected interface.
        /// </summary>
        private static void QueryConnected(int opCode, Action<IntPtr> read)
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                uint version;
                if (WlanOpenHandle(WLAN_CLIENT_VERSION, IntPtr.Zero, out version, out handle) != 0)
                {
                    return;
                }
                IntPtr list;
                if (WlanEnumInterfaces(handle, IntPtr.Zero, out list) != 0)
                {
                    return;
                }
                try
                {
                    // WLAN_INTERFACE_INFO_LIST: dwNumberOfItems, dwIndex, then the items.
                    int count = Marshal.ReadInt32(list);
                    int size = Marshal.SizeOf<WLAN_INTERFACE_INFO>();
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(IntPtr.Add(list, 8 + i * size));
                        if (info.isState != wlan_interface_state_connected)
                        {
                            continue;
                        }
                        Guid id = info.InterfaceGuid;
                        int dataSize, valueType;
                        IntPtr data;
                        if (WlanQueryInterface(handle, ref id, opCode, IntPtr.Zero, out dataSize, out data, out valueType) == 0)
                        {
                            try
                            {
                                read(data);
                            }
                            finally
                            {
                                WlanFreeMemory(data);
                            }
                        }
                    }
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            }
            catch (DllNotFoundException ex)
            {
                _logger.Info($"wlanapi not available: {ex.Message}");
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    WlanCloseHandle(handle, IntPtr.Zero);
                }
            }
        }
    }
}
