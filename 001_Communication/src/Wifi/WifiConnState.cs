/*
 * Holds the UI state, identifier, addresses and access-point client object for one Wi-Fi
 * connection. It has no behaviour, so callers fill in and read its members directly.
 */
using Communication.Model;
using System;
using System.Net.Sockets;
using wclWiFi;

namespace Communication.Wifi
{
    public class WifiConnState
    {
        public EmUserUIState ConnState;
        public Guid Guid { get; set; }
        public string WifiAddress { get; set; }
        public string LocalIP { get; set; }
        public string RemoteIP { get; set; }
        public CWiFiSoftApClient ApClient { get; set; }
    }
}
