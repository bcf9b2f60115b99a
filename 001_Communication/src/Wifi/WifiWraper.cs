/*
 * Wraps the PC side of Wi‑Fi transfers in one shared instance: a file server that peers connect
 * to, a Wi‑Fi Direct server, per-user command channels, and helpers that read or change the local
 * adapter and hotspot settings. StartWifiMantual brings up the Wi‑Fi Direct server and then the
 * file server. Events from the file server are routed through this class into TransManager, keyed
 * by the transfer id. Outgoing work goes either over a user's command channel or over the
 * file-server client channel found by the user's ReadIPAddr. Network change notifications set
 * isNetChanged while the Wi‑Fi Direct server runs, and a restart of either server clears it.
 */
using System.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using NLog;
using Communication.Common;
using wclWiFi;
using Communication.Model;
using Communication.Msg;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Security.Principal;
using System.Diagnostics;
using Windows.Devices.WiFi;
using Windows.Devices.WiFiDirect;
using Communication.CmdChannel;
using System.Windows.Controls;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Communication.Wifi
{
    /// <summary>
    /// The instance from GetInstance is the one the rest of the code uses, and CloseAll and
    /// ConnectAdapter call GetInstance themselves. The flags bRunFileServer and
    /// bRunWifiDirectServer record what is running, so a repeated start or stop call does nothing.
    /// </summary>
    public class WifiWraper
    {
        #region Vars
        /// <summary>
        /// Stays -1 until the file server reports its listening port through
        /// WifiNettyFileServer_OnPort, so callers must start the server and wait for that event
        /// before they can use the value.
        /// </summary>
        public int FileServerPort { get { return nettyFilePort; } }
        private int nettyFilePort = -1;
        private static WifiWraper _instance;
        /// <summary>
        /// Holds the SSID and BSSID text of the network the adapter is joined to, as built by
        /// GetCurrConnSSID.
        /// </summary>
        public class WifiInfo
        {
            public string SSID { get; set; }
            public string BSSID { get; set; }
        }
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private string oldnetwork = string.Empty;
        /// <summary>
        /// Serializes StartFileTransServer and StopFileTransServer so that bRunFileServer and the
        /// server's real state change together.
        /// </summary>
        private object _ServerLock = new object();
        private string ssid, pwd;
        /// <summary>
        /// Set by the network change handlers only while the Wi‑Fi Direct server runs.
        /// StartFileTransServer and StopWifiServer clear it, and IsNetChanged exposes it.
        /// </summary>
        private bool isNetChanged;
        public event Action<int> OnDataTransformed;
        public event Action<TransferInfo> OnProcessChanged;
        /// <summary>
        /// Cache of soft AP client connections keyed by WifiAddress. SendFileWithWifiNetty adds one
        /// entry the first time it sees a Wi‑Fi Direct address, and Conn_Query looks entries up.
        /// </summary>
        List<WifiConnState> lsConn = new List<WifiConnState>();

        /// <summary>
        /// Two counters that ReadyToConnect checks before ConnectAdapter may open a command channel
        /// when the phone owns the P2P group.
        /// </summary>
        int p2pConfirm = 0;
        int responseConfirm = 0;


        WiFiSoftAP wiFiSoftAPHost;
        /// <summary>
        /// Clears both counters so that a new attempt again needs a fresh P2P confirmation and a
        /// fresh response.
        /// </summary>
        public void RestUpdateConfirm()
        {
            p2pConfirm = 0;
            responseConfirm = 0;
        }
        /// <summary>
        /// The increments use Interlocked, so confirmations that arrive on different threads are
        /// all counted.
        /// </summary>
        public void UpdateConnectConfirm()
        {
            Interlocked.Increment(ref p2pConfirm);
        }
        public void UpdateResponseConfirm()
        {
            Interlocked.Increment(ref responseConfirm);
        }

        /// <summary>
        /// True only after each counter has been bumped at least once. For example, two connect
        /// confirmations with no response still give false.
        /// </summary>
        public bool ReadyToConnect()
        {
            return p2pConfirm >= 1 && responseConfirm >= 1;
        }
        TempTargeServer tempTargedServer;
        /// <summary>
        /// Creates the instance lazily on the first call and returns that same object on every
        /// later call.
        /// </summary>
        public static WifiWraper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WifiWraper();
            }
            return _instance;
        }
        WiFiSoftAP wifiSoftAPHost;
        bool bSoftAP;
        CNettyFileServer wifiNettyFileServer;
        bool bRunFileServer;
        bool bRunWifiDirectServer;
        #endregion


        #region Wifi Direct
        /// <summary>
        /// Subscribes to the system's address and availability notifications. Until this is called,
        /// isNetChanged is never set by a network change.
        /// </summary>
        public void Initialize()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

        }
        /// <summary>
        /// 网络断线 连接等等导致
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // A loss or return of connectivity counts as a change only while the Wi‑Fi Direct
            // server runs.
            if (bRunWifiDirectServer)
            {
                isNetChanged = true;
            }
            _logger.Info($"监测到网络变化 {e} chng:{isNetChanged}");
        }
        /// <summary>
        /// Flags a change while the Wi‑Fi Direct server runs, either when no network is available
        /// or when the connected SSID differs from the last one recorded. Then it logs every
        /// interface for diagnosis.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (bRunWifiDirectServer)
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    _logger.Info("网络不可用");
                    isNetChanged = true;
                }
                else
                {
                    string newnetwork = GetCurrNetWorkName();
                    // The first name seen is only stored as the baseline. Comparison starts with
                    // the next notification, so the network that is already joined is not reported
                    // as a change.
                    if (oldnetwork == String.Empty)
                    {
                        oldnetwork = newnetwork;
                    }
                    else if (oldnetwork != newnetwork)
                    {
                        _logger.Info($"网络变化  ${oldnetwork} -> ${newnetwork}");
                        oldnetwork = newnetwork;
                        isNetChanged = true;
                    }
                }
            }

            // The interface dump runs on every address change, whether or not the server is
            // running.
            _logger.Info($"Detect net is changed: {e} chng:{isNetChanged}");
            foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
            {
                _logger.Info($"Network:{net.Name} {net.OperationalStatus} type:{net.NetworkInterfaceType} description:{net.Description} addr: {net.GetPhysicalAddress()}");
            }
        }

        /// <summary>
        /// Decides by interface description: the result is true as soon as an adapter whose
        /// description contains the Wi‑Fi Direct virtual adapter text is Up. Each interface is
        /// logged while the loop scans.
        /// </summary>
        public bool isWifiP2pConnected()
        {
            foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
            {
                _logger.Info($"Network:{net.Name} {net.OperationalStatus} type:{net.NetworkInterfaceType} description:{net.Description} addr: {net.GetPhysicalAddress()}");
                if (net.Description.Contains("Microsoft Wi-Fi Direct Virtual Adapter") && net.OperationalStatus == OperationalStatus.Up)
                    return true;

            }
            return false;
        }



        /// <summary>
        /// Gives an empty string when no network is joined, which the address-change handler then
        /// compares like any other name.
        /// </summary>
        private string GetCurrNetWorkName()
        {
            var info = GetCurrConnSSID();
            if (info != null)
            {
                return info.SSID;
            }
            return string.Empty;
        }
        public bool IsNetChanged
        {
            get { return isNetChanged; }
        }


        /// <summary>
        /// Starts the shared file server under _ServerLock. The server object and its handlers are
        /// set up once, and after that only StartFileServer is called again on restart.
        /// </summary>
        public void StartFileTransServer()
        {
            _logger.Info($"StartFileServer ");

            lock (_ServerLock)
            {
                if (!bRunFileServer)
                {
                    // The handlers are attached on the first start only, so a restart does not
                    // handle each event twice.
                    if (wifiNettyFileServer == null)
                    {
                        wifiNettyFileServer = CNettyFileServer.GetInstance();
                        wifiNettyFileServer.OnTransRequest += WifiNettyFileServer_OnTransRequest;
                        wifiNettyFileServer.OnChannelChange += WifiNettyFileServer_OnChannelChange;
                        wifiNettyFileServer.OnProcessChange += WifiFileServer_OnProcessChange;
                        wifiNettyFileServer.OnClientSendProcessChange += WifiNettyFileServer_OnClientSendProcessChange;
                        wifiNettyFileServer.OnClientSendProcessResult += WifiNettyFileServer_OnClientSendProcessResult;
                        wifiNettyFileServer.OnResult += WifiFileServer_OnResult;
                        wifiNettyFileServer.OnPort += WifiNettyFileServer_OnPort;
                    }
                    // The port really used is not returned here. It comes back through the OnPort
                    // event into nettyFilePort.
                    wifiNettyFileServer.StartFileServer(0);
                    bRunFileServer = true;
                    // A fresh start begins without a pending change, and the current baseline
                    // network is logged for later comparison.
                    isNetChanged = false;
                    _logger.Info($"base network {oldnetwork}");
                }
            }
        }




        /// <summary>
        /// Opens a new command channel for a user with the stored address and port, without the P2P
        /// checks or connection-state updates of ConnectAdapter. It is async void, so callers
        /// cannot await it or see its exceptions.
        /// </summary>
        internal async void ConnectAdapter_CmdServer(ShareEndUser user)
        {
            var ip = user.Equipment.SDLHostIP;
            var port = user.Equipment.CommandPort;
            if (TransManager.IsLogDetail)
            {
                _logger.Debug($"ConnectAdapter ip:{ip} port:{port}");
            }

            user.CmdChannel = new CmdChannelNetty(user);
            user.CmdChannel.OnReviceTextData += CmdChannel_OnReviceTextData;
            var result = await user.CmdChannel.ConnectAsync(ip, port);
            // 等待创建完成
            _logger.Info($"Only协议断开重连.{result} {user.ConntionState}");
            // A user who cancelled while the connect was pending gets the new channel stopped,
            // even if the connect succeeded.
            if (user.UserState == EmUserUIState.ConnectCancelByMySelf)
            {
                _logger.Info($"如果中途取消退出协商线程");
                if (user.CmdChannel != null)
                    user.CmdChannel.Stop();
                return;
            }
            _logger.Info($"其他的状态 {user.UserState} {user.ConntionState}");
            if (!result)
            {
                _logger.Error($"Only协议断开重连失败!!!! - 重试??");
            }
        }


        /// <summary>
        /// Opens the command channel to a user's device and reports Connected or ConnectFailed
        /// through CommunicationLayer. It is async void, so the caller only starts the attempt.
        /// </summary>
        internal async void ConnectAdapter(ShareEndUser user)
        {
            var ip = user.Equipment.SDLHostIP;
            var port = user.Equipment.CommandPort;

            // When the phone owns the P2P group, the attempt goes ahead only if the Wi‑Fi Direct
            // adapter is up, the user is not already connecting or connected, and both
            // confirmations have arrived.
            if (EvritraBusiness.PhoneAsP2POwner)
            {
                if (!isWifiP2pConnected())
                {
                    _logger.Info($"isWifiP2pConnected is not ready.{user}");
                    return;
                }
                if (user != null)
                {
                    if (user.ConntionState == EmConnState.Wifi_Connecting || user.ConntionState == EmConnState.Wifi_Connected)
                    {
                        _logger.Info($"ConnectAdapter is connecting.{user}");
                        return;
                    }
                }
                // Fails until RestUpdateConfirm has been followed by at least one
                // UpdateConnectConfirm and one UpdateResponseConfirm.
                if (!GetInstance().ReadyToConnect())
                {
                    _logger.Info($"P2P Confirm not ready, Skipping it.{user}");
                    return;
                }

                // A missing host address is replaced by the fixed default and written back to the
                // equipment, so later calls reuse it.
                if (ip == null || ip.Length == 0)
                {
                    ip = "192.168.49.1";
                    user.Equipment.SDLHostIP = ip;
                    _logger.Info($"ConnectAdapter use default ip:{ip}");
                }
                // A port of 0 means none was provided. The fixed command port and the video port
                // string are stored on the equipment together.
                if (port == 0)
                {
                    port = 8989;
                    user.Equipment.CommandPort = port;
                    user.Equipment.SDLVideoPort = "5555";
                    _logger.Info($"ConnectAdapter use default port:{port}");
                }
            }
            if (TransManager.IsLogDetail)
            {
                _logger.Debug($"ConnectAdapter ip:{ip} port:{port}");
            }
            // Set before the await, so a second call during the connect sees Wi_Connecting and
            // returns early in the P2P branch.
            user.ConntionState = EmConnState.Wifi_Connecting;

            user.CmdChannel = new CmdChannelNetty(user);
            user.CmdChannel.OnReviceTextData += CmdChannel_OnReviceTextData;
            // The cancel check below runs only after this await finishes, so a cancel during the
            // connect is handled once the attempt ends.
            var result = await user.CmdChannel.ConnectAsync(ip, port);
            // 等待创建完成
            if (user.UserState == EmUserUIState.ConnectCancelByMySelf)
            {
                _logger.Info($"如果中途取消退出协商线程");
                if (user.CmdChannel != null)
                    user.CmdChannel.Stop();
                return;
            }
            // On success, discovery is stopped because a peer has been reached. The early return
            // keeps the failure handling below from running.
            if (result)
            {
                user.ConntionState = EmConnState.Wifi_Connected;
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.Connected);
                WifiDirectServer.Instance.StopDiscovery();
                return;
            }
            user.WifiWay = EmWifiWay.WifiDirectPC; // 不再建议AP 连接
            user.WifiWay = EmWifiWay.HotSpotPC;

            // The failure path stores BlueTooth_ConnectFailed as the connection state and reports
            // ConnectFailed to the UI.
            user.ConntionState = EmConnState.BlueTooth_ConnectFailed;
            _logger.Debug("连接不成功 不再建议 AP 连接");
            CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.ConnectFailed);
        }
        public event Action<ShareEndUser, String> OnRevCommandData;
        /// <summary>
        /// Passes each text message from any user's command channel on to OnRevCommandData
        /// subscribers, together with the user it came from.
        /// </summary>
        private void CmdChannel_OnReviceTextData(ShareEndUser user, string data)
        {
            OnRevCommandData?.Invoke(user, data);
        }
        /// <summary>
        /// Maps a send result from the file server onto TransManager. A result of 1 fails the
        /// transfer with Other and 2 fails it with FileError. Any other result finishes the
        /// transfer only on the last file, for example index 2 of total 3.
        /// </summary>
        private void WifiNettyFileServer_OnClientSendProcessResult(ulong blueaddr, string sguid, int index, int total, long result)
        {
            _logger.Info($"send over  {sguid} {result} [{index}/{total}]");
            if (result == 1)
            {
                var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFailed(innerGuid, EmTransState.Other);
            }
            else if (result == 2)
            {
                var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFailed(innerGuid, EmTransState.FileError);
            }
            else
            if (index + 1 == total)
            {
                var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFinished(innerGuid);
            }
        }
        /// <summary>
        /// 已经文件断开连接
        /// </summary>
        internal void CommandChnlDisConnect(ShareEndUser device)
        {
            // Stops the channel if one exists and clears the reference, so CommandChnlSendMsg
            // afterwards only logs a warning.
            device.CmdChannel?.Stop();
            device.CmdChannel = null;
            _logger.Info($"关闭Command 通道");
        }

        /// <summary>
        /// Forwards send progress to the queued transfer with the same id. Progress for an id that
        /// is not in the queue is dropped.
        /// </summary>
        private void WifiNettyFileServer_OnClientSendProcessChange(ulong blueaddr, string sguid, long fileallbyte, long size, int index, int total)
        {
            var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
            var oneTran = TransManager.Queue.Find(innerGuid);
            if (oneTran != null)
            {
                oneTran._SocketSendClient_OnProcessChange(fileallbyte, size, index, total);
            }
        }
        /// <summary>
        /// Called by the file server once it knows its port. This is the only place where
        /// FileServerPort gets a real value.
        /// </summary>
        private void WifiNettyFileServer_OnPort(int port)
        {
            nettyFilePort = port;
        }

        /// <summary>
        /// 临时启动文件服务
        /// </summary>
        /// <param name="startSelfFileServer"></param>
        /// <param name="targetWifiAddr">目标的Wifi反地址--- 只是目标地址用来连接的.. 可不填写 </param>
        /// <returns></returns>
        public async Task StartWifiMantual(bool startSelfFileServer = true, string targetWifiAddr = "")
        {
            // These two flags only feed the summary log at the end. startwifiap stays false if the
            // Wi‑Fi Direct start throws or does not finish within the wait.
            bool startwifiap = false;
            bool startftpserver = false;
            if (!bRunWifiDirectServer)
            {
                _logger.Info($"启动Wifi 相关 服务, targetWifiAddr:{targetWifiAddr}");
                // While another owner holds the adapter, a lookup of the working Wi‑Fi Direct MAC
                // decides whether that hold is over. An empty result clears OccupyByOther so the
                // start can go on.
                if (EvritraBusiness.OccupyByOther)
                {
                    string macAddr = null;
                    if (string.IsNullOrEmpty(EvritraBusiness.GetWokingWifiDirectMacID(ref macAddr)))
                    {
                        _logger.Info("wifi 设备占用已经解除");
                        EvritraBusiness.OccupyByOther = false;

                    }
                    else
                    {
                        _logger.Info("wifi 设备被占用暂不启动它");
                    }
                }
                if (!EvritraBusiness.OccupyByOther)
                {
                    // The running flag is set before the background start, so a second call that
                    // comes in during the start does not begin another one.
                    bRunWifiDirectServer = true;

                    _logger.Info("启动Wifi direct 服务--开始");
                    try
                    {
                        // Init runs on a pool thread, and the calling thread blocks for up to 10
                        // seconds waiting for it. If the wait times out, the start keeps running
                        // in the background and the method goes on to the file server.
                        Task.Run(() =>
                        {
                            try
                            {
                                WifiDirectServer.Instance.Init(targetWifiAddr);
                                if (EvritraBusiness.CompatOldPhoneP2p)
                                {
                                    WifiDirectServer.Instance.PcHostStart();
                                }
                                _logger.Info("启动Wifi direct 服务--完毕");
                                startwifiap = true;
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex);
                            }

                        }).Wait(TimeSpan.FromSeconds(10));

                    }
                    catch (Exception exr)
                    {
                        _logger.Error(exr, "wifi direct 启动失败 ");
                    }
                }
            }
            try
            {
                // The file server is started on a pool thread and awaited. StartFileTransServer
                // sets bRunFileServer under its lock, and the flag is set again here once the
                // await returns.
                if (!bRunFileServer)
                {
                    await Task.Run(() =>
                    {
                        //启动文件服务
                        _logger.Info("启动 文件传输server");
                        StartFileTransServer();
                        _logger.Info("启动 文件传输server 完成");
                        startftpserver = true;
                    });
                    bRunFileServer = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            _logger.Info($"启动相关服务完成: {(startwifiap ? "[启动Wifi直连] " : " ")}{(startftpserver ? "[启动文件服务] " : " ")}");
        }
        /// <summary>
        ///关闭文件传输服务
        /// </summary>
        public void StopFileTransServer()
        {
            _logger.Info("StopnettyFileServer");
            lock (_ServerLock)
            {
                // Stopping only when the flag is set keeps a call to StopServer from running on a
                // server that was never started.
                if (bRunFileServer)
                {
                    wifiNettyFileServer.StopServer();
                    bRunFileServer = false;
                }
            }
        }
        /// <summary>
        ///关闭WifiDirect服务
        /// </summary>
        public void StopWifiServer()
        {
            _logger.Info($"停止 wifi Server {bRunWifiDirectServer}");
            // The stop runs only if StartWifiMantual had started the server. The P2P host started
            // for older phones is stopped too when that mode is on.
            if (bRunWifiDirectServer)
            {
                _logger.Info("停止 wifi Server begin");
                WifiDirectServer.Instance.Stop();

                if (EvritraBusiness.CompatOldPhoneP2p)
                {
                    WifiDirectServer.Instance.PcHostStop();
                }
                _logger.Info($"停止 wifi Server");
                bRunWifiDirectServer = false;
                isNetChanged = false;
            }
        }

        /// <summary>
        /// 连接Wifi direct的serve
        /// </summary>
        /// <param name="trInfo"></param>
        public void ConnectToWifiDirectServer(TransferInfo trInfo)
        {
            // Only reads the target's Wi‑Fi Direct address and logs. No connection is made here.
            _logger.Info("连接到wifi direct server");
            string wifiDirectAddr = trInfo.EndUser.WifiDirectAddr;

        }

        /// <summary>
        /// Records which file of a multi-file package the peer is asking for, so progress and
        /// results can be matched to it. A request for an unknown id only logs a warning.
        /// </summary>
        private void WifiNettyFileServer_OnTransRequest(ulong device, string uuid, string filename)
        {
            var item = TransManager.Queue.Find(uuid);
            // Requests for a single-file package match here but change nothing.
            if (item != null && item.Package is PacketMultiFile)
            {
                _logger.Info($"WifiNettyFileServer_OnTransRequest 当前传输 {filename} ");
                (item.Package as PacketMultiFile).CurrentFileFullPath = filename;
            }
            else if (item == null)
            {
                _logger.Warn($"传输文件没有找到 {filename} {uuid}");
            }
        }

        /// <summary>
        /// status 1 means a client connected. Every other value is treated as a disconnect.
        /// </summary>
        private void WifiNettyFileServer_OnChannelChange(ulong BlueAddr, int status, string info)
        {
            _logger.Info($"WifiNettyFileServer_OnChannelChange {BlueAddr.ToString("X")} ");
            if (status == 1)
            {
                TransManager.Instance.OnWifiClientConnect(BlueAddr, status, info);
            }
            else
            {
                TransManager.Instance.OnWifiClientDisConnect(BlueAddr, status, info);
            }
        }
        /// <summary>
        /// 文件传输过程中  父类GUID(。。分割） 转换为相应的内部指向的GUID str
        /// </summary>
        /// <param name="blueaddr"></param>
        /// <param name="sguid"></param>
        /// <returns></returns>
        private string ConvertToInnerGuid(ulong blueaddr, string sguid, EmTransDir dir)
        {
            // Returns sguid as it is. Neither blueaddr nor dir changes the result.
            return sguid;
        }
        /// <summary>
        /// 文件接收完成
        /// </summary>
        /// <param name="sguid"></param>
        /// <param name="ret"> -1, 失败  1 成功 0中间过程</param>
        private void WifiFileServer_OnResult(ulong blueaddr, int ret, string sguid, int index, int total)
        {
            // Hands each receive result to TransManager with the transfer index and total, so it
            // can tell a middle file from the last one.
            _logger.Debug($"WifiFileServer_OnResult {ret}---uuid:{sguid} {index}/{total}");
            var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Revice);
            TransManager.Instance.NotifyReviceFileResult(innerGuid, ret, index, total);
        }

        /// <summary>
        /// 当前文件统计进度
        /// </summary>
        /// <param name="sguid"></param>
        /// <param name="filename"></param>
        /// <param name="all"></param>
        /// <param name="count"></param>
        private void WifiFileServer_OnProcessChange(ulong blueaddr, string sguid, string filename, long all, long count, int index, int total)
        {

            var innerGuid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Revice);
            TransManager.Instance.NotifyReviceFileDataChanged(innerGuid, filename, all, count, index, total);
        }

        public void CloseAll()
        {
            // Stops the Wi‑Fi Direct server, the file server if one was created, and the soft AP
            // host, in that order. The file server is stopped directly without clearing
            // bRunFileServer.
            GetInstance().StopWifiServer();
            if (wifiNettyFileServer != null)
            {
                wifiNettyFileServer.StopServer();
            }
            if (wifiSoftAPHost != null)
            {
                wifiSoftAPHost.apStop_WiFi();
            }
        }

        [Obsolete]
        public async void SendFileWithWifi(TransferInfo trInfo)
        {
        }

        /// <summary>
        /// Returns the first cached connection for the address, or null when that address has never
        /// been seen.
        /// </summary>
        private WifiConnState Conn_Query(string wifiDirectAddr)
        {
            return lsConn.FirstOrDefault(t => t.WifiAddress == wifiDirectAddr);
        }


        /// <summary>
        /// Marks the transfer Transmitting, then sends to phones through SendFileToPhoneWhole. For
        /// other device types it joins the peer's soft AP if needed and caches that connection.
        /// </summary>
        public void SendFileWithWifiNetty(TransferInfo trInfo)
        {
            _logger.Info($"send file to  ap server {trInfo}");

            trInfo.TranState = EmTransState.Transmitting;

            // Phones have already connected to this PC's file server, so the file is pushed over
            // that existing channel and the AP path below is skipped.
            if (trInfo.EndUser.EndType == EmEndType.Phone)
            {
                _logger.Info($"发送文件..<{trInfo.Package.Name}>");
                SendFileToPhoneWhole(trInfo.EndUser, trInfo);
                return;
            }
            else
            {
                // Only logs when a file-server channel to this peer already exists. The method
                // carries on either way.
                if (wifiNettyFileServer.GetClientChannel(trInfo.EndUser.ReadIPAddr) != null)
                {
                    _logger.Info($"SendFileWithWifi_AP send cancel");
                }
            }

            //建立连接

            var wifiDev = Conn_Query(trInfo.EndUser.WifiDirectAddr);
            // A connection is made only once per Wi‑Fi Direct address. After that, the cached
            // entry is reused.
            if (wifiDev == null)
            {
                _logger.Info($"Conn_Query");

                string ssid = trInfo.EndUser.ApAddr;
                string pwd = trInfo.EndUser.ApPassword;
                CWiFiSoftApClient client = new CWiFiSoftApClient();
                _logger.Info($"开始连接到远程Ap with {ssid}");
                client.OpenWifiSoftApClient(ssid, pwd);
                int retries = 0;
                // Retries while the client reports no connection, at most three times with 2
                // seconds between them. The post-increment checks 0, 1 and 2, so there can be four
                // open calls and up to 6 seconds of waiting.
                while (!client.bSoftClientCon && (retries++ < 3))
                {
                    Thread.Sleep(2000);
                    client.OpenWifiSoftApClient(ssid, pwd);
                    _logger.Info($"Retry conn with {ssid}");
                }
                // The entry is cached even when all attempts failed, so later calls reuse it
                // rather than trying the connection again.
                wifiDev = new WifiConnState();
                wifiDev.WifiAddress = trInfo.EndUser.WifiDirectAddr;
                wifiDev.ApClient = client;
                lsConn.Add(wifiDev);
            }
            _logger.Info($"连接状态: {wifiDev.ApClient.bSoftClientCon} ");
            string username = trInfo.EndUser.UserName;
            PacketFile pf = trInfo.Package as PacketFile;
            if (pf == null)
                return;
            string filename = pf.FileFullPath;
        }



        private void ClientWifi_OnClientConnected(wclWiFiDirectDevice device)
        {
            _logger.Info("ClientWifi_OnClientConnected");

        }

        internal async Task SendFileNettyCanel(TransferInfo trans)
        {
            CClientDevice client = wifiNettyFileServer.GetClientChannel(trans.EndUser.ReadIPAddr);
            if (client != null)
            {
                _logger.Info($"SendCanelCommand send cancel");
                // Blocks for up to 800 ms waiting for the close, then returns whether or not it
                // has finished.
                client.CloseAsync().Wait(800);
                _logger.Info($"SendCanelCommand send cancel over");
            }
        }

        /// <summary>
        /// Sends over the user's command channel. Without a channel the message is dropped and only
        /// a warning is logged.
        /// </summary>
        internal void CommandChnlSendMsg(ShareEndUser enduser, string msgtranInfo)
        {
            if (enduser.CmdChannel != null)
            {
                enduser.CmdChannel.SendText(msgtranInfo);
            }
            else
                _logger.Warn($"Netty文件连接没有存在.. 等待? [SendMsg]");
        }
        /// <summary>
        /// Sends over the file-server client channel found by the user's ReadIPAddr, which is not
        /// the command channel used by CommandChnlSendMsg.
        /// </summary>
        internal void SendMessage(ShareEndUser enduser, string msgtranInfo)
        {
            var client = CNettyFileServer.GetInstance().GetClientChannel(enduser.ReadIPAddr);
            if (client != null)
            {
                client?.SendText(msgtranInfo);
            }
            else
                _logger.Warn($"Netty文件连接没有存在.. 等待?[SendMessage]");
        }

        /// <summary>
        /// Pushes a single file or every file of a multi-file package over the phone's file-server
        /// channel. If no channel exists, the transfer goes back to WillTransmit and nothing is
        /// sent. It is async void, so errors end up only in the log.
        /// </summary>
        internal async void SendFileToPhoneWhole(ShareEndUser user, TransferInfo trInfo)
        {
            PackageBase pb = trInfo.Package;
            try
            {
                if (pb is PacketFile)
                {
                    PacketFile pf = (PacketFile)pb;
                    _logger.Info($"wifiSendfile wifi 传输文件 {pf.FileFullPath}");

                    var clientChnl = CNettyFileServer.GetInstance().GetClientChannel(user.ReadIPAddr);
                    if (clientChnl == null)
                    {
                        trInfo.TranState = EmTransState.WillTransmit;
                        _logger.Warn($"Netty文件连接没有存在.. 等待?[SendFile]");
                        return;
                    }
                    // A single file is sent as index 0 of a total of 1. Any non-zero result counts
                    // as failure.
                    var result = await clientChnl.SendFile(trInfo.TransId, pf.FileFullPath, 0, 1, 0);
                    if (result != 0)
                    {
                        _logger.Info($"文件发送失败 取消网络 {trInfo.TranState}");
                        // A failure after the user cancelled needs no cancel message. Otherwise
                        // the peer is sent one after a 100 ms pause.
                        if (trInfo.TranState != EmTransState.Cancel)
                        {
                            await Task.Delay(100);
                            _logger.Info($"文件发送失败 取消网络2 {trInfo.TranState}");
                            var ts = trInfo.TranState;
                            TransManager.Instance.SendReviceCanelTrans(trInfo);
                            // Puts back the state read before SendReviceCanelTrans, so any change
                            // that call makes to TranState does not stay.
                            trInfo.TranState = ts;
                        }
                    }
                }
                else if (pb is PacketMultiFile)
                {
                    _logger.Info($"PacketMultiFile  ");
                    // The channel is checked once before the loop so that a missing connection
                    // leaves the whole package in WillTransmit.
                    if (CNettyFileServer.GetInstance().GetClientChannel(user.ReadIPAddr) == null)
                    {
                        trInfo.TranState = EmTransState.WillTransmit;
                        _logger.Warn($"多文件传输连接没有 存在 等待? {trInfo}");
                        return;
                    }
                    var mufile = (PacketMultiFile)pb;
                    int index = 0;
                    foreach (var file in mufile.InnerFiles)
                    {
                        // The channel is looked up again for each file. If it is gone, that file
                        // is skipped without advancing index.
                        var clientChnl = CNettyFileServer.GetInstance().GetClientChannel(user.ReadIPAddr);
                        if (clientChnl != null)
                        {
                            _logger.Warn($"开始发送第{index} 个文件");
                            mufile.CurrentFileFullPath = file.FileFullPath;
                            // CurrentFileFullPath is set before each send so that progress events
                            // refer to the file now being sent. Its index and the package's file
                            // count are passed so the receiver can spot the last file.
                            var result = await clientChnl.SendFile(trInfo.TransId, file.FileFullPath, index, mufile.InnerFiles.Count, 0);
                            if (result != 0)
                            {
                                _logger.Info($"文件发送失败  取消网络 {trInfo.TranState}");
                                // A failure after a cancel ends the loop without notifying the
                                // peer. Any other failure notifies it once and then stops the
                                // remaining files.
                                if (trInfo.TranState == EmTransState.Cancel)
                                    break;
                                await Task.Delay(100);
                                _logger.Info($"文件发送失败  取消网络2 {trInfo.TranState}");
                                var ts = trInfo.TranState;
                                TransManager.Instance.SendReviceCanelTrans(trInfo);
                                trInfo.TranState = ts;
                                break;
                            }
                            index++;
                            // Blocks the thread for 100 ms between files.
                            Thread.Sleep(100);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Probes reachability with a plain TCP connect on a pool thread. A refused or timed-out
        /// connect, a bad IP string or a non-numeric port all throw, are logged and give false.
        /// </summary>
        internal Task<bool> AsynTestPing(string strIP, string strServerPort)
        {
            return Task.Run(() =>
            {
                try
                {
                    using TcpClient client = new TcpClient();
                    client.Connect(IPAddress.Parse(strIP), Convert.ToInt32(strServerPort));
                    if (client != null)
                    {
                        client.Close();
                        _logger.Info("Connect Server success");
                        return true;
                    }
                    _logger.Info("connection failed");
                }
                catch (Exception exp)
                {
                    _logger.Error(exp);
                } 
                return false;
            });
        }

/// <summary>
/// Turns the first reported channel number into a frequency in MHz by linear mapping: channel 36
/// gives 5180, and channel 44 gives (44-36)*5+5180 = 5220. Returns 0 when no network is connected.
/// </summary>
public static int GetCurrConnFreq()
        {
            foreach (var channel in NativeWifi.GetConnectedNetworkFreq())
            {
                return (channel-36)*5+5180;
            }
            return 0;
        }
        /// <summary>
        /// Returns the first connected network only, or null when the adapter is not connected to
        /// any.
        /// </summary>
        public static WifiInfo GetCurrConnSSID()
        {
            foreach (var network in NativeWifi.GetConnectedNetworkSsids())
            {
                var info = new WifiInfo();
                info.SSID = network.dot11Ssid.ToString();
                info.BSSID = network.dot11Bssid.ToString();
                return info;
            }
            return null;
        }
        /// <summary>
        /// Reads the hotspot name and password once and caches both in the ssid and pwd fields.
        /// Later calls return the cached pair even if the settings have changed since.
        /// </summary>
        public string GetSSID(ref string pwd)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                Tuple<string, string> tpl = GetNetAndPwdInfor();
                ssid = tpl.Item1;
                this.pwd = tpl.Item2;
            }
            pwd = this.pwd;
            return ssid;
        }

        /// <summary>
        /// Returns the name and password of the soft AP host when bSoftAP is set. Otherwise they
        /// come from the system hotspot settings in the registry. Any exception is logged, and it
        /// leaves empty strings in the result.
        /// </summary>
        public Tuple<string, string> GetNetAndPwdInfor()
        {
            string ssid = "";
            string pwd = "";
            try
            {
                // If the soft AP branch is taken while wifiSoftAPHost is null, both strings stay
                // empty.
                if (bSoftAP)
                {
                    if (wifiSoftAPHost != null)
                    {
                        ssid = wifiSoftAPHost.strSSID;
                        pwd = wifiSoftAPHost.strPWD;
                    }
                }
                else
                {
                    //从系统注册表读取热点信息
                    var bytes = (byte[])Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\icssvc\Settings").GetValue("PrivateConnectionSettings");
                    // Values shorter than 200 bytes are ignored, so both strings stay empty.
                    if (bytes.Length >= 200)
                    {
                        // The name is UTF-16 text at offset 4, cut at its terminator and at 64
                        // bytes. Stray NULs are removed after decoding.
                        int byteCount = _find_str_count(bytes, 0x4);
                        ssid = System.Text.Encoding.Unicode.GetString(bytes, 0x4, Math.Min(byteCount, 64));
                        ssid = ssid.Replace("\0", "");

                        // The password is UTF-16 text at offset 70, limited to 126 bytes. These
                        // are the same offsets and sizes that SetSSID_Pwd writes.
                        byteCount = _find_str_count(bytes, 70);
                        pwd = System.Text.Encoding.Unicode.GetString(bytes, 70, Math.Min(byteCount, 126));
                        pwd = pwd.Replace("\0", "");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return new Tuple<string, string>(ssid, pwd);
        }
        /// <summary>
        /// Writes a new hotspot name and password into the same registry value that
        /// GetNetAndPwdInfor reads. It does not touch the cached pair in GetSSID.
        /// </summary>
        public static bool SetSSID_Pwd(string ssid, string pwd)
        {
            // Lengths are counted in UTF-16 code units. A 32-character name fills 64 bytes
            // exactly, and a 63-character password fills 126.
            if (ssid.Length < 1 || ssid.Length > 32 || pwd.Length < 1 || pwd.Length > 63)
                return false;
            // Zero-padded buffers of a fixed size overwrite the whole field. A shorter new name
            // therefore leaves no trailing characters from an older, longer one.
            var ssidbyte = new byte[64];
            System.Text.Encoding.Unicode.GetBytes(ssid).CopyTo(ssidbyte, 0);
            var pwdbyte = new byte[126];
            System.Text.Encoding.Unicode.GetBytes(pwd).CopyTo(pwdbyte, 0);

            // The key is opened writable under HKLM. Failures to open, read or write are not
            // caught here and reach the caller.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\icssvc\Settings", true);
            byte[] bytes = (byte[])key.GetValue("PrivateConnectionSettings");
            ssidbyte.CopyTo(bytes, 4);
            pwdbyte.CopyTo(bytes, 70);
            key.SetValue("PrivateConnectionSettings", bytes);
            return true;
        }

        /// <summary>
        /// Counts the bytes of a UTF-16 string that starts at offset, stepping two bytes at a
        /// time until it finds a 00 00 pair. For "AB" stored as 41 00 42 00 00 00 from offset, it
        /// returns 4. If there is no terminator, the scan stops at the last full pair, so the count
        /// is bounded by the array length.
        /// </summary>
        private int _find_str_count(byte[] bs, int offset)
        {
            int i = offset;
            for (; i < bs.Length - 1; i += 2)
            {
                if (bs[i] == 0 && bs[i + 1] == 0)
                    break;
            }
            return i - offset;
        }

        /// <summary>
        /// Reports true if the first Wi‑Fi interface has its software radio on or is connected. A
        /// failure to open the client, list interfaces or open the interface gives false.
        /// </summary>
        public static bool GetWlanState()
        {
            var ret = false;
            wclWiFiClient client = new wclWiFiClient();
            int res = client.Open();
            if (res != 0)
                return ret;

            wclWiFiInterfaceData[] interfaces = null;
            res = client.EnumInterfaces(out interfaces);
            if (res != 0)
            {
                client.Close();
                return ret;
            }
            // The break at the end of the body means only the first listed interface is ever
            // checked.
            for (int i = 0; i < interfaces.Length; i++)
            {
                wclWiFiInterface firstInterface = new wclWiFiInterface(new Guid(interfaces[i].Id.ToString()));
                try
                {
                    wclWiFiInterfaceState state;

                    res = firstInterface.Open();
                    if (res == 0)
                    {
                        // Returns connected network if the interface is not idle
                        res = firstInterface.GetState(out state);
                        if (res == 0)
                        {
                            wclWiFiPhyRadioState[] states;
                            res = firstInterface.GetRadioState(out states);
                            // Either the radio check or the connected check alone is enough to
                            // return true.
                            if (states.Length > 0 && states[0].SoftwareState == wclWiFiRadioState.rsOn)
                            {
                                ret = true;
                            }
                            if (state == wclWiFiInterfaceState.isConnected)
                            {
                                ret = true;
                            }
                        }
                    }
                }
                finally
                {
                    firstInterface.Close();
                }
                // The loop body runs at most once.
                break;
            }
            client.Close();
            return ret;
        }

        /// <summary>
        /// Switches the first listed Wi‑Fi interface on or off. Other interfaces are left as they
        /// are.
        /// </summary>
        public static void ChangeWlanState(bool On = true)
        {
            wclWiFiClient client = new wclWiFiClient();
            int res = client.Open();
            if (res == 0)
            {
                wclWiFiInterfaceData[] interfaces = null;
                res = client.EnumInterfaces(out interfaces);
                if (res == 0 && interfaces != null)
                {
                    for (int i = 0; i < interfaces.Length; i++)
                    {
                        ClientSwitchState(new Guid(interfaces[i].Id.ToString()), On);
                        break;

                    }
                }
            }
            client.Close();
        }

        /// <summary>
        /// Opens the interface, reads its state and closes it again in finally, even if reading the
        /// state throws.
        /// </summary>
        private static void ClientSwitchState(Guid Id, bool On)
        {
            wclWiFiInterface interf = new wclWiFiInterface(Id);
            int res = interf.Open();
            if (res == 0)
            {
                try
                {
                    wclWiFiInterfaceState state;
                    res = interf.GetState(out state);
                    if (res == 0)
                    {
                        // Turns the radio on only from the disconnected state and off only from
                        // the connected state. Any other state leaves it unchanged.
                        if (On == true)
                        {
                            if (state == wclWiFiInterfaceState.isDisconnected)
                            {
                                interf.TurnOn();
                            }
                        }
                        else
                        {
                            if (state == wclWiFiInterfaceState.isConnected)
                            {
                                interf.TurnOff();
                            }
                        }
                    }
                }
                finally
                {
                    interf.Close();
                }
            }
        }
        #endregion

    }
}
