/*
 * Drives a wcl soft access point. InitialWiFiAp must run first, because it creates the wclSoftAP
 * object and wires its events; apStart_WiFi and apStop_WiFi then call into that object. When the
 * access point reports that it has started, a handler reads the SSID and passphrase back into the
 * public fields, or stores an error text for each read that fails. The other event handlers only
 * log. StartServer and StopServer log and set bRunServer under a lock.
 */
using System;
using System.Net.Sockets;
using NLog;
using wclCommon;
using wclWiFi;

namespace Communication.Wifi
{
    public class WiFiSoftAP
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #region WiFi Adapter 没有热点功能

        private wclWiFiSoftAP wclSoftAP;
        public string strSSID;
        public string strPWD;

        public WiFiSoftAP()
        {
        }

        ~WiFiSoftAP()
        {
        }

        /// <summary>
        /// Must run before apStart_WiFi or apStop_WiFi, since those call wclSoftAP directly.
        /// </summary>
        public void InitialWiFiAp()
        {
            wclSoftAP = new wclWiFiSoftAP();
            wclSoftAP.OnStarted += new EventHandler(wclSoftAP_OnStarted);
            wclSoftAP.OnStopped += new EventHandler(wclSoftAP_OnStopped);
            wclSoftAP.OnDeviceConnected += new wclWiFiDirectSoftAPConnectedEvent(wclSoftAP_OnDeviceConnected);
            wclSoftAP.OnDeviceDisconnected += new wclWiFiDirectSoftAPDisconnectedEvent(wclSoftAP_OnDeviceDisconnected);
        }


        private void wclSoftAP_OnStarted(object sender, EventArgs e)
        {
            string value;
            Int32 iRetCode = wclSoftAP.GetSsid(out value);

            // A failed read stores the return code as eight hex digits, so a code of 10 gives
            // "Error 0x0000000A" in place of the name.
            if (iRetCode != wclErrors.WCL_E_SUCCESS)
                value = "Error 0x" + iRetCode.ToString("X8");
            strSSID = value;
            // The same variable is reused for the passphrase; strSSID already holds its copy.
            iRetCode = wclSoftAP.GetPassphrase(out value);
            if (iRetCode != wclErrors.WCL_E_SUCCESS)
                value = "Error 0x" + iRetCode.ToString("X8");
            strPWD = value;
            _logger.Info(string.Format("wclSoftAP_OnStarted {0}  {1}",strSSID, strPWD));
           
        }


        private void wclSoftAP_OnStopped(object sender, EventArgs e)
        {
            _logger.Info("wclSoftAP_OnStopped ");
           
        }

        private void wclSoftAP_OnDeviceDisconnected(object Sender, wclWiFiDirectDevice Device)
        {
            _logger.Info("wclSoftAP_OnDeviceDisconnected ");
        }

        private void wclSoftAP_OnDeviceConnected(object Sender, wclWiFiDirectDevice Device)
        {
            _logger.Info("wclSoftAP_OnDeviceConnected start  ");

           
        }

        /// <summary>
        /// strSSID and strPWD are not set here. They are filled later by wclSoftAP_OnStarted, once
        /// the access point reports that it has started.
        /// </summary>
        public bool apStart_WiFi(string ssid, string pwd)
        {
            _logger.Info("apStart_WiFi");
            // The return code is logged, and false tells the caller that the hotspot did not start.
            int iRetCode = wclSoftAP.Start(ssid, pwd); // WiFi hot spot 名

            _logger.Info(string.Format("apStart_WiFi = {0}",iRetCode));
            return iRetCode == wclErrors.WCL_E_SUCCESS;
        }

        public void apStop_WiFi()
        {
            _logger.Info("apStop_WiFi");
            wclSoftAP.Stop();
        }

        #endregion

        /// <summary>
        /// _ServerLock guards bRunServer, so StartServer and StopServer read and change the flag
        /// one at a time. Each one changes it only when it holds the opposite value.
        /// </summary>
        private object _ServerLock = new object();
        private bool bRunServer = false;
        public  void StopServer()
        {
            _logger.Info("StopServer");
            lock (_ServerLock)
            {
                if (bRunServer)
                {
                    bRunServer = false;
                }
            }
        }

        /// <summary>
        /// The ip argument is only logged.
        /// </summary>
        private void StartServer(string ip)
        {
            _logger.Info($"StartFileServer ap {ip}");

            lock (_ServerLock)
            {
                if (!bRunServer)
                {
                    bRunServer = true;
                }
            }
        }


        public void RunPowershell(string filePath, string parameters)
        {
          
        }

        public void StartMobileHotspot()
        {
        }
    }
}
