/*
 * Connects this machine's Wi-Fi adapter to a network named by SSID and password, and checks
 * whether the adapter is connected to any network, using the wcl Wi-Fi client. Both entry points
 * open a new client, list the interfaces into arrInterfaceItem, take the first interface's id and
 * scan the networks it can see. The scan also stores in targetNetwork the first network whose SSID
 * equals strSSID. OpenWifiSoftApClient then builds a temporary WLAN profile from that network's
 * authentication and cipher, connects, and records the outcome in bSoftClientCon while leaving the
 * client open. bConWifi only reports whether any scanned network carries the connected flag, then
 * closes the client.
 */
using System.Windows;
using Newtonsoft.Json;

namespace Communication.Wifi
{
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security;
    using wclWiFi;
    using System.Collections;
    using NLog;
    using wclCommon;

    public class CWiFiSoftApClient
    {
        /// <summary>
        /// Replaced by each entry point after the previous client is closed; it stays open after
        /// OpenWifiSoftApClient and is closed by bConWifi.
        /// </summary>
        wclWiFiClient Client;
        wclWiFiProfilesManager ProfilesManager;

        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True only when the latest connect attempt returned the success code; set false when the
        /// SSID was not found in the scan or Connect failed.
        /// </summary>
        public bool bSoftClientCon = false;

        /// <summary>
        /// Reset to null at the start of every scan and set only when the SSID matches, so a null
        /// value means the last scan did not see the network.
        /// </summary>
        private NetworkItem targetNetwork;
        string strSSID = "";
        /// <summary>
        /// SSID and password kept from the last OpenWifiSoftApClient call; bConWifi scans with
        /// whatever SSID is still stored here.
        /// </summary>
        string strPWD = "";

        /// <summary>
        /// Holds InterfaceItem objects; it is cleared before each listing, and only the first entry
        /// is used.
        /// </summary>
        private ArrayList arrInterfaceItem = new ArrayList();

        internal class InterfaceItem
        {
            public string InterfaceId { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// A scanned network with each value stored as its ToString text;
        /// ClientConenctUsingTemporaryProfile compares AuthAlg and CypherAlg with enum member names
        /// such as auWpaPsk or caTkip, so these fields must keep that default text.
        /// </summary>
        internal class NetworkItem
        {
            public string ProfileName { get; set; }
            public string Ssid { get; set; }
            public string BssType { get; set; }
            public string NumberOfBss { get; set; }
            public string Connectable { get; set; }
            public string NotConnectableReason { get; set; }
            public string PhyTypes { get; set; }
            public string MorePhys { get; set; }
            public string SignalQuality { get; set; }
            public string SecurityEnabled { get; set; }
            public string AuthAlg { get; set; }
            public string CypherAlg { get; set; }
            public string Flags { get; set; }
        }

        internal class BssItem
        {
            public string Ssid { get; set; }
            public string PhyId { get; set; }
            public string Mac { get; set; }
            public string BssType { get; set; }
            public string PhyType { get; set; }
            public string Rssi { get; set; }
            public string LinkQuality { get; set; }
            public string InRegDomain { get; set; }
            public string BeaconPeriod { get; set; }
            public string Timestamp { get; set; }
            public string HostTimestamp { get; set; }
            public string Capability { get; set; }
            public string Freq { get; set; }
            public string Ies { get; set; }
        }

        internal class ProfileItem
        {
            public string Name { get; set; }
            public string Flags { get; set; }
        }

        public CWiFiSoftApClient()
        {

        }

        /// <summary>
        /// The order matters: strSSID must be set before the scan, because the scan uses it to
        /// choose targetNetwork, and the connect step reads that choice.
        /// </summary>
        public void OpenWifiSoftApClient(string ssid, string pwd)
        {
            _logger.Info("OpenWifiSoftApClient  "+ssid);
            strSSID = ssid;
            strPWD = pwd;
            Client?.Close();
            Client = new wclWiFiClient();

            Client.Open();
            EnumInterfaces();

            Guid guid = Guid.Empty;
            // The boolean result is ignored; when no interface was found, guid stays Guid.Empty
            // and is passed to the scan and connect as is.
            ClientGetInterfaceId(out guid);
            EnumNetworks_ByInterfaces(guid);
            Connect_WifiSoftAp(guid);

          
        }

        /// <summary>
        /// Returns false when the network scan fails, otherwise whether any network seen through
        /// the first interface has the connected flag; the client is closed before returning.
        /// </summary>
        public bool bConWifi()
        {
            Client?.Close();
            Client = new wclWiFiClient();

            Client.Open();
            EnumInterfaces();

            Guid guid = Guid.Empty;
            ClientGetInterfaceId(out guid);
            var bCon = EnumNetworks_ByInterfaces(guid);

            ClientClose();

            return bCon;
        }


        /*  通过客户端接口扫描wifi */
        private void EnumInterfaces()
        {
            wclWiFiInterfaceData[] items = null;

            // Clearing first keeps interfaces from an earlier call from remaining in the list;
            // when the listing fails, the list stays empty.
            this.ClientClearInterfaces();

            var res = Client.EnumInterfaces(out items);
            if (!this.IsSuccess(res))
            {
                return;
            }

            if (items != null)
            {
                for (var i = 0; i < items.Length; ++i)
                {
                    this.arrInterfaceItem.Add(new InterfaceItem
                    {
                        InterfaceId = items[i].Id.ToString(),
                        Description = items[i].Description
                    });
                }
            }

        }

        /// <summary>
        /// Takes the first listed interface and turns its stored id text back into a Guid.
        /// </summary>
        private bool ClientGetInterfaceId(out Guid Id)
        {
            Id = Guid.Empty;

            if (this.arrInterfaceItem.Count > 0)
            {
                InterfaceItem item = (InterfaceItem)this.arrInterfaceItem[0];
                Id = new Guid(item.InterfaceId);
                return true;
            }

            return true;
        }

      
        private bool EnumNetworks_ByInterfaces(System.Guid Id)
        {
            bool anyConnected = false;
            // The filter takes all available networks and adds ad hoc profiles and hidden
            // networks, so a hidden access point can still be matched by SSID.
            wclWiFiAvailableNetworkFilter Filter = wclWiFiAvailableNetworkFilter.dfAllAvailableNetworks;
            Filter |= wclWiFiAvailableNetworkFilter.dfIncludeAllAdhocProfiles;
            Filter |= wclWiFiAvailableNetworkFilter.dfIncludeHiddenNetworks;
            wclWiFiAvailableNetwork[] items = null;
            this.targetNetwork = null;

            var res = Client.EnumAvailableNetworks(Id, Filter, out items);
            if ( !this.IsSuccess(res))
            {
                return false;
            }

            if (items != null)
            {
                //4 nfConnected 
                string connectedFlag = "nfConnected";

                for (var i = 0; i < items.Length; ++i)
                {

           

                    // Flags are compared as text: the ToString output is lowercased and searched
                    // for nfconnected, so the test does not depend on letter case.
                    string flags = items[i].Flags.ToString().ToLower();
                    connectedFlag = connectedFlag.ToLower();
                    if (flags.Contains(connectedFlag))
                    {
                        anyConnected = true;
                    }

                    // The first exact, case-sensitive SSID match stores the network for
                    // connecting. The loop goes on, so every network is checked for the connected
                    // flag.
                    if (this.targetNetwork == null && strSSID == items[i].Ssid)
                    {
                        this.targetNetwork = new NetworkItem
                        {
                            ProfileName = items[i].ProfileName,
                            Ssid = items[i].Ssid,
                            BssType = items[i].BssType.ToString(),
                            NumberOfBss = items[i].NumberOfBssids.ToString(),
                            Connectable = items[i].NetworkConnectable.ToString(),
                            NotConnectableReason = items[i].NotConnectableReason.ToString(),
                            PhyTypes = items[i].PhyTypes.ToString(),
                            MorePhys = items[i].MorePhyTypes.ToString(),
                            SignalQuality = items[i].SignalQuality.ToString(),
                            SecurityEnabled = items[i].SecurityEnabled.ToString(),
                            AuthAlg = items[i].DefaultAuthAlgorithm.ToString(),
                            CypherAlg = items[i].DefaultCipherAlgorithm.ToString(),
                            Flags = items[i].Flags.ToString()
                        };
                    }
                }
            }

            // The result reflects only the connected flag, not whether the wanted SSID was found.
            return anyConnected;
        }

        private void Connect_WifiSoftAp( System.Guid Id)
        {
            ClientConenctUsingTemporaryProfile( Id);
        }


        /// <summary>
        /// Maps the stored algorithm names to profile terms, for example auWpaPsk becomes WPAPSK
        /// and auRsna becomes WPA2, and any name not listed falls through to WPA2PSK.
        /// </summary>
        private void ClientConenctUsingTemporaryProfile( System.Guid Id)
        {
            // Nothing is connected when the scan did not find the SSID.
            if (null == targetNetwork)
            {
                bSoftClientCon = false;
                return;
            }

            string DesiredBSSID = "";

            string s_authentication;
            if (targetNetwork.AuthAlg == "auOpen")
            {
                s_authentication = "open";
            }
            else
            {
                if (targetNetwork.AuthAlg == "auSharedKey")
                {
                    s_authentication = "shared";
                }
                else
                {
                    if (targetNetwork.AuthAlg == "auWpa")
                    {
                        s_authentication = "WPA";
                    }
                    else
                    {
                        if (targetNetwork.AuthAlg == "auWpaPsk")
                        {
                            s_authentication = "WPAPSK";
                        }
                        else
                        {
                            if (targetNetwork.AuthAlg == "auRsna")
                            {
                                s_authentication = "WPA2";
                            }
                            else
                            {
                                s_authentication = "WPA2PSK";
                            }
                        }
                    }
                }
            }
            // Cipher names map the same way: caTkip becomes TKIP, the three WEP names become WEP,
            // and any other value except caNone becomes AES.
            string s_encryption;
            if (targetNetwork.CypherAlg == "caNone")
            {
                s_encryption = "none";
            }
            else
            {
                if (targetNetwork.CypherAlg == "caTkip")
                {
                    s_encryption = "TKIP";
                }
                else
                {
                    if (targetNetwork.CypherAlg == "caWep40" || targetNetwork.CypherAlg == "caWep104" || targetNetwork.CypherAlg == "caWep")
                    {
                        s_encryption = "WEP";
                    }
                    else
                    {
                        s_encryption = "AES";
                    }
                }
            }
            // Escaping keeps XML special characters in the SSID or password from breaking the
            // profile, for example an SSID A&B is written as A&amp;B; the profile asks for a
            // manual connection without automatic switching.
            string xmlSsid = SecurityElement.Escape(targetNetwork.Ssid);
            string ProfileXml = "<?xml version='1.0' encoding='US-ASCII'?><WLANProfile xmlns='http://www.microsoft.com/networking/WLAN/profile/v1'><name>" + xmlSsid + "</name><SSIDConfig><SSID><name>" + xmlSsid + "</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><autoSwitch>false</autoSwitch><MSM><security><authEncryption><authentication>" + s_authentication + "</authentication><encryption>" + s_encryption + "</encryption><useOneX>false</useOneX></authEncryption><sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>" + SecurityElement.Escape(strPWD) + "</keyMaterial></sharedKey></security></MSM></WLANProfile>";

            // Connects through the scanned interface with the temporary profile, the raw SSID and
            // any BSS type.
            var result = Client.Connect(Id, wclWiFiConnectionMode.cmTemporaryProfile, ProfileXml, targetNetwork.Ssid, this.ClientGetNetworkBss(), wclWiFiConnectFlag.None, DesiredBSSID);
            // Only the exact success code counts as connected; any other result clears the flag.
            if (result == (int)wclResult.wclErrorSuccess)
            {
                bSoftClientCon = true;
            }
            else
            {
                bSoftClientCon = false;
            }

            return;
        }


        /// <summary>
        /// Always returns blAny, so the connect does not limit which BSS type is used.
        /// </summary>
        private wclWiFiBssType ClientGetNetworkBss()
        {
            return wclWiFiBssType.blAny;
        }



        /// <summary>
        /// Closes the client and empties the interface list; the Client reference itself is kept.
        /// </summary>
        private void ClientClose()
        {
            Client.Close();
            this.ClientClearInterfaces();
        }


        private bool IsSuccess(int result)
        {
            if (result == (int)wclResult.wclErrorSuccess)
            {
                return true;
            }

            return false;
        }

        private void ClientClearInterfaces()
        {
            this.arrInterfaceItem.Clear();
        }
    }
}
