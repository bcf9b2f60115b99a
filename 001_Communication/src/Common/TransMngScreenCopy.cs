/*
 * Implements the same transfer context for screen-copy mode, where file offers, accepts, rejects
 * and cancels travel over the Wi-Fi command channel while the hello still goes over Bluetooth. It
 * also handles the peer's hello response. The status in that response leads to one of four
 * outcomes: refusal, remote cancel or disconnect, a limited retry when the peer is in use, or
 * acceptance. After acceptance, the peer's address, ports, network type and codec are read from
 * the message and applied on the WPF dispatcher. That step stores them on the end user, may stop
 * the local Wi-Fi server, and connects the adapter. The retryTime field carries the in-use retry
 * count from one hello response to the next.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using NLog;
using System.Threading.Tasks;
using System.Windows;

namespace Communication.Common
{
    public class TransMngScreenCopy : ITransContext
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Counts reconnects made after an INUSED reply that carries this device's own name. It is
        /// capped at 3 and reset by REJECTED, CANCELED and ACCEPTED replies. It is one counter per
        /// instance, not one per endpoint.
        /// </summary>
        private int retryTime;

        /// <summary>
        /// Sends the accept package.
        /// </summary>
        public void SendAcceptPackage(TransferInfo trans)
        {
            _logger.Info($"I am accept file {trans.Package.Name}");
            var package = trans.Package;

            ulong peerAddr = trans.EndUser.ReadIPAddr;

            JObject job = new JObject();
            // The message type is EmNetMsgType.FILE while the status value comes from
            // EmBlueStateType.ACCEPTED.
            job["type"] = (int)EmNetMsgType.FILE;
            job["status"] = (int)EmBlueStateType.ACCEPTED;
            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;
            string msgjson = job.ToString(Newtonsoft.Json.Formatting.None);
            if (TransManager.IsLogDetail)
                _logger.Debug($"{peerAddr.ToString("X12")} {msgjson}");

            // The state is set to WillTransmit before the accept is written to the command
            // channel.
            trans.TranState = EmTransState.WillTransmit;
            WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, msgjson);
        }

        public void SendRejectPackage(TransferInfo trans)
        {
            var package = trans.Package;

            ulong peerAddr = trans.EndUser.ReadIPAddr;

            JObject job = new JObject();
            job["type"] = (int)EmNetMsgType.FILE;
            job["status"] = (int)EmNetMsgState.REJECT;
            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            string msgjson = job.ToString(Newtonsoft.Json.Formatting.None);

            if (TransManager.IsLogDetail)
                _logger.Debug($"{peerAddr.ToString("X12")} {msgjson}");

            // The end user is read into a local before UnRegister, and the reject is sent to that
            // local.
            var endUser = trans.EndUser;
            TransManager.Queue.UnRegister(trans.TransId);
            WifiWraper.GetInstance().CommandChnlSendMsg(endUser, msgjson);
        }

        public static string Build_Cancel_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile pf = trInfo.Package as PacketFile;

                job["type"] = (int)EmNetMsgType.FILE;
                job["status"] = (int)EmNetMsgState.CANCEL;
                job["uuid"] = trInfo.TransId;
                job["filename"] = pf.Name;
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                job["type"] = (int)EmNetMsgType.FILE;
                job["status"] = (int)EmNetMsgState.CANCEL;
                job["uuid"] = trInfo.TransId;
            }

            // breaknet is true only when the transfer is Transmitting at the moment the message is
            // built. It is added for every package type, so an unknown package type produces a
            // message holding breaknet alone.
            job["breaknet"] = trInfo.TranState == EmTransState.Transmitting;
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The request is a file offer (sdl_fileop_request). The MD5 covers one file, or all inner
        /// files for a multi-file package, so hashing runs on the caller's thread before anything
        /// is sent.
        /// </summary>
        public static string Build_Trans_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile pf = trInfo.Package as PacketFile;

                // gesture carries the transfer's TransGesture as an int.
                job["type"] = (int)HsProtoFileOp.sdl_fileop_request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["uuid"] = trInfo.TransId;
                job["filename"] = pf.Name;
                job["filesize"] = pf.FileSize;
                job["count"] = 1;
                job["gesture"] = (int)trInfo.TransGesture;
                job["md5"] = EvritraBusiness.GetMd5FromFile(pf.FileFullPath);
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile mpf = trInfo.Package as PacketMultiFile;

                job["type"] = (int)HsProtoFileOp.sdl_fileop_request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["uuid"] = trInfo.TransId;
                job["filename"] = mpf.Name;
                job["filesize"] = mpf.Size;

                job["count"] = mpf.InnerFiles.Count;
                job["gesture"] = (int)trInfo.TransGesture;
                job["md5"] = EvritraBusiness.GetMd5FromFiles(mpf.InnerFiles);
            }

            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Several fields are fixed: freq is always 0, p2p and heartbeat are always true, and retry
        /// echoes the argument. fileport is the Wi-Fi file server's port and netip is the local IP.
        /// When OccupyByOther is set, the hello also carries the SSID, and apip repeats
        /// LocalWifiIP.
        /// </summary>
        public static string Build_Hello_MSG(bool isrety)
        {
            JObject job = new JObject();
            job["type"] = (int)EmNetMsgType.HELLO;
            job["status"] = (int)EmNetMsgState.OK;
            job["mt"] = EvritraBusiness.GetMachineType();
            job["name"] = EvritraBusiness.GetDeviceName();
            job["retry"] = isrety;
            job["p2p"] = true;
            int freq = 0;
            job["freq"] = freq;
            _logger.Debug($"===>freq {freq}");
            job["fileport"] = WifiWraper.GetInstance().FileServerPort;
            job["heartbeat"] = true;
            job["netip"] = EvritraBusiness.GetLocalIP();
            if (EvritraBusiness.OccupyByOther)
            {
                _logger.Warn("P2p被占用");
                job["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
                job["wifiip"] = EvritraBusiness.LocalWifiIP;
                string dummy = string.Empty;
                job["ssid"] = EvritraBusiness.GetSSID(ref dummy);
                job["apip"] = EvritraBusiness.LocalWifiIP;
            }
            else
            {
                job["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
                job["wifiip"] = EvritraBusiness.LocalWifiIP;
            }
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Being async void, the method returns to its caller at the first await, and callers
        /// cannot wait for the cancel to complete.
        /// </summary>
        public async void SendCancelPackage(TransferInfo trans)
        {
            string jsonmsg = Build_Cancel_File_MSG(trans);
            ulong peerAddr = trans.EndUser.ReadIPAddr;

            if (TransManager.IsLogDetail)
                _logger.Debug($"send cancel {peerAddr.ToString("X12")} + {jsonmsg}");

            WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, jsonmsg);
            // If the transfer is Transmitting, it waits 100 ms and checks the state again. If the
            // transfer reached Finish meanwhile, it returns early, leaving the transfer registered
            // and its state untouched. Otherwise it sets Cancel and awaits the Wi-Fi cancel.
            if (trans.TranState == EmTransState.Transmitting)
            {
                _logger.Warn($"传输过程中, 断网取消传输. {trans.TranState}  {trans.Package.Name}");
                await Task.Delay(100);
                if (trans.TranState != EmTransState.Finish)
                {
                    trans.TranState = EmTransState.Cancel;
                    await WifiWraper.GetInstance().SendFileNettyCanel(trans);
                }
                else
                {
                    _logger.Info($"取消状态发生改变.已经传输完成.");
                    return;
                }
            }

            // The state ends as Cancel on every path but a Finish seen above.
            trans.TranState = EmTransState.Cancel;
            TransManager.Queue.UnRegister(trans.TransId);
        }

        public void StartPackageTrans(TransferInfo trInfo)
        {
            // Building the offer computes the MD5 of the package, so this call blocks until
            // hashing completes. The method changes no transfer state.
            var msg = Build_Trans_File_MSG(trInfo);
            string name = trInfo.Package.Name;
            ShareEndUser endPoint = trInfo.EndUser;
            ulong peerAddr = trInfo.EndUser.ReadIPAddr;

            if (TransManager.IsLogDetail)
                _logger.Debug($"[{trInfo.TransDir}]StartTrans to ip:{peerAddr.ToString("X12")} {trInfo.TransDir} with {msg}");

            WifiWraper.GetInstance().CommandChnlSendMsg(endPoint, msg);
        }

        /// <summary>
        /// A missing status is treated as COMPLETED, which matches none of the four branches. Such
        /// a reply skips straight to reading the peer's endpoint data and leaves UserState and
        /// retryTime unchanged.
        /// </summary>
        internal void ParseMessage_SDLHelloResp(ShareEndUser bendpoint, JObject job)  /*蓝牙接收处理方法*/
        {
            string ip = string.Empty;
            string videoport = string.Empty;
            int fileport = 0;
            int nettype = 0;
            int commandport = 0;

            EmBlueStateType statusType = EmBlueStateType.COMPLETED;

            if (job["status"] != null)//被拒绝链接,/取消链接
                statusType = (EmBlueStateType)((job["status"]).Value<int>());
            // A refusal disconnects the Bluetooth client, reports ConnectRefuse and clears the
            // retry count.
            if (statusType == EmBlueStateType.REJECTED)
            {
                _logger.Info("对方拒绝了连接");
                bendpoint.UserState = EmUserUIState.ConnectRefuse;
                bendpoint.BlueClient.DisConnect();
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectRefuse);
                retryTime = 0;
                return;
            }
            else if (statusType == EmBlueStateType.CANCELED)
            {
                if (retryTime != 0)
                {
                    _logger.Warn("retryTime reset");
                    retryTime = 0;
                }

                // If the peer was already in one of the three Wi-Fi connection states, the cancel
                // is reported as a remote disconnect; otherwise as a connect cancel. In both cases
                // the endpoint moves to DisConnecting, and all devices for it are disposed.
                if (bendpoint.ConntionState == EmConnState.Wifi_Connected ||
                    bendpoint.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr ||
                    bendpoint.ConntionState == EmConnState.Wifi_ConnectError)
                {
                    _logger.Info($"对方中断了连接 {bendpoint.ConntionState}");
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.DisConnectRemote;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);
                }
                else
                {
                    _logger.Info($"对方取消了连接 {bendpoint.UserState}");
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.ConnectCancel;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectCancel);
                }

                TransManager.Instance.DisposeAllDevice(bendpoint);
                return;
            }
            else if (statusType == EmBlueStateType.INUSED)
            {

                _logger.Info($"对方正在使用 {bendpoint.ConntionState} retry:{retryTime}");
                string nameofuser = (job["name"]).Value<string>();
                var localname = EvritraBusiness.GetDeviceName();
                // When the in-use peer reports this device's own name, the link is broken and
                // re-established, up to three times. With retryTime at 0, 1 and 2 it retries; at 3
                // the endpoint is marked ConnectInUsed.
                if (nameofuser == localname && retryTime < 3)
                {
                    retryTime++;
                    TransManager.Instance.BreakBlueAndConn(bendpoint);
                    return;
                }

                bendpoint.UserState = EmUserUIState.ConnectInUsed;
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectInUsed);
                return;
            }
            else if (statusType == EmBlueStateType.ACCEPTED)
            {
                _logger.Info($"对方接受了连接 {bendpoint.ConntionState}");
                bendpoint.UserState = EmUserUIState.Connecting;
                retryTime = 0;
            }

            if (job["ip"] != null)
                ip = (job["ip"]).Value<string>();
            if (job["port"] != null)
                videoport = (job["port"]).Value<string>();
            // commandport is read as a string and parsed with int.Parse, while fileport and
            // nettype are read directly as ints.
            if (job["commandport"] != null)
                commandport = int.Parse((job["commandport"]).Value<string>());
            else
                _logger.Error("no commandport");
            if (job["fileport"] != null)
                fileport = (job["fileport"]).Value<int>();
            if (job["nettype"] != null)
                nettype = job["nettype"].Value<int>();

            // The codec defaults to 27 when the peer sends none.
            int codecValue = 27;
            if (job["codec"] != null)
                codecValue = job["codec"].Value<int>();

            // BeginInvoke queues the update on the UI thread without waiting, so this method
            // returns before the values are applied.
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                OnMessageSDRRevicePhoneInfo(bendpoint, ip, commandport,
                                      videoport, fileport, nettype, codecValue);
            }));

        }
        public void OnMessageSDRRevicePhoneInfo(ShareEndUser user,
                                                string ip,
                                                int cmdport,
                                                string videoport,
                                                int fileport,
                                                int nettype,
                                                int codec)
        {
            // nettype is cast straight to EmWifiWay. The peer's IP, video port, command port, file
            // port and codec are then stored on the user's Equipment for the adapter connection
            // that follows.
            user.WifiWay = (EmWifiWay)nettype;
            user.Equipment.SDLHostIP = ip;
            user.Equipment.SDLVideoPort = videoport;
            user.Equipment.CommandPort = cmdport;
            user.Equipment.TransFilePort = fileport;
            user.Equipment.VideoCodec = codec;
            // A peer on the local network causes the local Wi-Fi server to be stopped before the
            // confirmation update and the adapter connection.
            if (user.WifiWay == EmWifiWay.LocalNetWork)
            {
                _logger.Debug($"局域网已存在,暂停WifiDirect");
                WifiWraper.GetInstance().StopWifiServer();
            }
            WifiWraper.GetInstance().UpdateResponseConfirm();
            WifiWraper.GetInstance().ConnectAdapter(user);
        }

        public void SendHelloWhenConntected(ShareEndUser btep, bool isretry)
        {
            var msg = Build_Hello_MSG(isretry);
            // The endpoint enters Wifi_PreConnect before the hello is sent over Bluetooth, and its
            // pending task is cleared afterward.
            btep.ConntionState = EmConnState.Wifi_PreConnect;
            BlueToothDevice.GetInstance().SendMessage(btep, msg, (int)EmRetryType.None);
            btep.NextTask = EmTask.None;
        }

        public void OnMsgFileAccepted(TransferInfo trinfo)
        {
            // In this mode an accepted file only produces a log entry; nothing is sent here.
            _logger.Info($"[发送端]收到接受端同意的消息 {trinfo.ToString()}");
        }

        public void OnMsgHelloResponse(TransferInfo trinfo)
        {
            _logger.Info($"[发送端]收 到接受端同意的消息 {trinfo.ToString()}");
        }
    }
}
