/*
 * Routes JSON command messages that arrive over Bluetooth or the Wifi command channel to handlers
 * chosen by their integer "type" field, and keeps one shared TransQueue of TransferInfo records
 * for both sending and receiving. Initialize must run first: it subscribes to the Bluetooth and
 * Wifi events and picks the transContext strategy from the application mode, which StartTransPack,
 * SendHello and the accept, reject and cancel sends then call. Transfers are registered in the
 * queue by id, looked up again when responses, data blocks and progress reports arrive, and
 * unregistered when they finish, fail, are refused or are cancelled. After a completion the next
 * queued transfer starts only when none is in progress. Disconnect paths tear down Bluetooth, the
 * command channel, the file server and the Wifi server together, and a session id lets delayed
 * error handling drop work once a newer session has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Communication.Model;
using System.IO;
using Communication.Wifi;
using Communication.BlueTooth;
using System.Runtime.CompilerServices;
using NLog;

namespace Communication.Common
{
    /// <summary>
    /// 文件传输的管理器  传输的数据使用queue 进行管理
    /// 建立传输连接后 出发onxxx 功能
    /// </summary>
    internal class TransManager
    {
        /// <summary>
        /// Single shared instance, created on the first read of either Queue or Instance, so both
        /// getters always hand out the same object and queue.
        /// </summary>
        private static TransManager _instance;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Global switch for verbose logging of message bodies. Initialize sets it to true only
        /// when the local config key "logdetail" holds exactly "1".
        /// </summary>
        public static bool IsLogDetail = false;

        /// <summary>
        /// Strategy object set only in Initialize, and only for the QuickTrans or ScreenCopy mode.
        /// StartTransPack, SendHello, OnClientConnected and the accept, reject and cancel sends
        /// call it without a null check, so Initialize must have run in one of those modes first.
        /// </summary>
        ITransContext transContext;
        /// <summary>
        /// Private so that callers can only reach the class through Instance or Queue.
        /// </summary>
        private TransManager()
        {
        }
        /// <summary>
        /// The one transfer queue. Internal code uses _queue and the static Queue property
        /// interchangeably because both reach this same field.
        /// </summary>
        private TransQueue _queue = new TransQueue();
        public static TransQueue Queue
        {

            get
            {
                // Queue also creates the instance, so the queue can be read before Instance has
                // ever been touched.
                if (_instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance._queue;
            }
        }
        public static TransManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Wires every incoming event to this manager and chooses the transfer strategy. The
        /// handlers are attached with +=, so each extra call to Initialize adds another
        /// subscription and the same message would then be handled more than once.
        /// </summary>
        public void Initialize()
        {
            _logger.Info("transmanager init");
            // Server-side and client-side Bluetooth receive events share one dispatcher. Wifi
            // command data reaches the same dispatcher through TransManager_OnRevCommandData.
            BlueToothDevice.GetInstance().OnSeriveReviceData += new Action<ShareEndUser, string>(TransManager_OnSeriveOrClientReviceData);
            BlueToothDevice.GetInstance().OnFileReviceData += new Action<ShareEndUser, string>(TransManager_OnFileReviceData);
            BlueToothDevice.GetInstance().OnClientReviceData += new Action<ShareEndUser, string>(TransManager_OnSeriveOrClientReviceData);
            BlueToothDevice.GetInstance().OnClientConnected += new Action<ShareEndUser, int>(TransManager_OnClientConnected);

            // Endpoint search results are used only to drop the transfers of endpoints that
            // disappear.
            BlueToothQueue.GetInstance().OnSearchedEndPoint += new Action<ShareEndUser, bool>(TransManager_OnSearchedEndPoint);

            WifiWraper.GetInstance().OnRevCommandData += new Action<ShareEndUser, string>(TransManager_OnRevCommandData);

            // In any other mode transContext stays null.
            if (EvritraBusiness.AppModel == EMApplicationMode.QuickTrans)
            {
                transContext = new TransMngQuickPost();
            }
            else if (EvritraBusiness.AppModel == EMApplicationMode.ScreenCopy)
            {
                transContext = new TransMngScreenCopy();
            }

            string strLog = string.Empty;
            // When the key is absent, IsLogDetail keeps its current value.
            if (EvritraBusiness.LocalConfigTryGet("logdetail", out strLog))
            {
                TransManager.IsLogDetail = "1" == strLog;
            }
        }


        /// <summary>
        /// Empty until SessionCreateNew runs. OnWifiCmdChannelError compares a snapshot of it after
        /// a delay, to tell whether a reconnect has started a new session in the meantime.
        /// </summary>
        string sessionId = string.Empty;
        /// <summary>
        /// ReConnecting calls this, which makes delayed callbacks from the previous session stale.
        /// </summary>
        internal void SessionCreateNew()
        {
            sessionId = EvritraBusiness.GenerateShortUuid();
            _logger.Info(string.Format("Create session id {0}", sessionId));
        }
        public string SessionId
        {
            get { return sessionId; }
        }


        /// <summary>
        /// Only removal is handled. When an endpoint is lost, each of its transfers is unregistered
        /// from the queue, and newly found endpoints are ignored.
        /// </summary>
        void TransManager_OnSearchedEndPoint(ShareEndUser user, bool add)
        {
            if (!add)
            {
                RemoveUser(user);
            }

        }

        /// <summary>
        /// Written by OnMessageReviceRequest, so it holds the most recent incoming transfer record.
        /// </summary>
        TransferInfo lastReventTran;
        void TransManager_OnFileReviceData(ShareEndUser btep, string thumbfile)
        {
        }

        /// <summary>
        /// A connect code of 0 means success: the UI state becomes ConnectConfirmation and a hello
        /// goes out carrying the current retry flag, which ReConnecting sets to true before it
        /// connects. Any other code reports ConnectFailed. Exceptions are logged rather than thrown
        /// back to the Bluetooth event source.
        /// </summary>
        internal void TransManager_OnClientConnected(ShareEndUser btep, int connCode)
        {
            try
            {
                if (0 == connCode)
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectConfirmation);
                    transContext.SendHelloWhenConntected(btep, EvritraBusiness.TempIsRetry);
                }
                else
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectFailed);
                }
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }

        /// <summary>
        /// Starts sending a package to one endpoint. It refuses duplicates, creates a TransferInfo
        /// in the WillTransmit state, adds it to the user's list and to the queue, then lets the
        /// mode strategy begin the actual transfer.
        /// </summary>
        internal void StartTransPack(PackageBase package, ShareEndUser enduser)
        {
            _logger.Info("[发送端]准备数据发送..." + package.Name);

            // The guard matches the same package object while its record is still waiting or
            // transmitting. A package whose earlier record finished, failed or was cancelled can
            // be sent again. The null test on enduser covers only this guard, because
            // enduser.AddTrans below needs a non-null endpoint.
            if (enduser != null
                && enduser.TransmissionList != null
                && enduser.TransmissionList.Any(t => t.Package == package
                   && (t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting)
                   )
                )
            {
                _logger.Info("传输的数据已经存在, 不需要再次传输");
                return;
            }

            TransferInfo transInfo = new TransferInfo();
            transInfo.EndUser = enduser;
            transInfo.Package = package;

            // Setting WillTransmit right away lets the guard above catch a second call made before
            // the strategy starts sending.
            transInfo.TranState = EmTransState.WillTransmit;
            transInfo.StartTime = DateTime.Now;

            enduser.AddTrans(transInfo);
            // The record is registered under the user name and package name. Later lookups such as
            // Find use the transfer id.
            Queue.Register(transInfo.EndUser.UserName, transInfo.Package.Name, transInfo);

            _logger.Info(string.Format("当前传输的数量 {0} / {1}", Queue.TransingNum, Queue.Count));

            transContext.StartPackageTrans(transInfo);
        }
        internal void SendHello(ShareEndUser device)
        {
            transContext.SendHelloWhenConntected(device, EvritraBusiness.TempIsRetry);
        }
        /// <summary>
        /// Only unregisters the transfers from the queue; the user's own TransmissionList is left
        /// as it is.
        /// </summary>
        void RemoveUser(ShareEndUser user)
        {
            foreach (TransferInfo info in user.TransmissionList)
            {
                _queue.UnRegister(info.TransId);
            }
        }
        /// <summary>
        /// True while at least one queued transfer has the given direction. With no argument it
        /// checks Send.
        /// </summary>
        internal bool HasTransfering(EmTransDir dir = EmTransDir.Send)
        {
            return this._queue.TransDirCount(dir) > 0;
        }

        /// <summary>
        /// Command-channel messages are logged cut to 20 characters, then go through the same
        /// dispatcher as Bluetooth data.
        /// </summary>
        void TransManager_OnRevCommandData(ShareEndUser user, string data)
        {
            if (IsLogDetail)
            {
                _logger.Info(string.Format("..Command channel revivce mesg..{0}", EvritraBusiness.StringCut(data, 20)));
            }
            TransManager_OnSeriveOrClientReviceData(user, data);
        }

        // 删除传输过来的文件
        internal void DeleteTransFile(TransferInfo trans)
        {
            if (trans.TransDir == EmTransDir.Send)
            {
                return;
            }


            PackageBase pack = trans.Package;
            // For a multi-file package only the file at CurrentFileFullPath is removed, so files
            // already finished earlier in the batch remain on disk.
            if (pack is PacketMultiFile)
            {
                string curFile = (pack as PacketMultiFile).CurrentFileFullPath;
                try
                {
                    _logger.Info(string.Format("删除传输文件{0}", curFile));
                    if (!string.IsNullOrEmpty(curFile))
                    {
                        File.Delete(curFile);
                    }
                }
                catch (Exception ee)
                {
                    _logger.Error(ee);
                }
            }
            else if (pack is PacketFile)
            {
                string curFile = (pack as PacketFile).FileFullPath;
                try
                {
                    _logger.Info(string.Format("删除传输 文件{0}", curFile));
                    if (!string.IsNullOrEmpty(curFile))
                    {
                        File.Delete(curFile);
                    }
                }
                catch (Exception ee)
                {
                    _logger.Error(ee);
                }
            }
        }

        /// <summary>
        /// Reports the "alive" flag taken from the last hello response that carried one.
        /// </summary>
        public bool IsKeepP2PAlive()
        {
            return p2pAlive;
        }
        /// <summary>
        /// Changed only by a successful hello that has an "alive" key; otherwise it keeps its
        /// previous value.
        /// </summary>
        public bool p2pAlive;
        /// <summary>
        /// The p2pAddr from the last accepted hello.
        /// </summary>
        public string lastTargetDevice;



        /// <summary>
        /// ★重点 数据传输 被接受的地方 ..
        /// </summary>
        /// <param name="bendpoint"></param>
        /// <param name="clentdata"></param>
        void TransManager_OnSeriveOrClientReviceData(ShareEndUser bendpoint, string clentdata)
        {
            // Central dispatcher. The text is parsed as JSON, the integer "type" picks the
            // handler, and a message without "type" is logged and dropped. Any exception from
            // parsing or from a handler is caught at the end and logged, so one bad message never
            // reaches the event source.
            if (IsLogDetail)
            {
                _logger.Debug(string.Format("OnSeriveReviceData  {0}", EvritraBusiness.StringCut(clentdata, 250)));
            }
            try
            {
                JObject job = JObject.Parse(clentdata);
                if (job["type"] == null)
                {
                    _logger.Error("json 不带type ");
                    return;
                }

                // The value is compared with HsProtoFileOp members. An unmatched value falls
                // through to the final else and is logged as unknown.
                int type = job["type"].Value<int>();
                if (type == (int)HsProtoFileOp.sdl_getinfo_request)
                {
                    if (IsLogDetail)
                    {
                        // A deep clone is masked so that only the logged copy loses the appwd
                        // value; the original job still carries it to ParseMessage_Blue_Conn.
                        JObject logJob = (JObject)job.DeepClone();
                        if (logJob["appwd"] != null)
                        {
                            logJob["appwd"] = "***";
                        }
                        _logger.Info(string.Format("更新getinfo的信息 {0}", logJob.ToString(Formatting.None)));
                    }
                    ParseMessage_Blue_Conn(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.sdl_hello_request)
                {
                    // A hello that carries "p2pAddr" sets up the direct Wifi link. A hello without
                    // it is treated as a ScreenCopy hello response: the as-cast yields null in any
                    // other mode, and the resulting exception is logged by the catch below.
                    if (job.ContainsKey("p2pAddr"))
                    {
                        int status = job["status"].Value<int>();
                        // Only status 0 proceeds; any other status is logged and nothing else
                        // changes.
                        if (0 == status)
                        {
                            if (job.ContainsKey("alive"))
                            {
                                p2pAlive = job["alive"].Value<bool>();
                            }
                            // In compatibility mode the PC-hosted P2P group is stopped first,
                            // because the phone becomes the group owner.
                            if (EvritraBusiness.CompatOldPhoneP2p)
                            {
                                WifiDirectServer.Instance.PcHostStop();
                            }
                            EvritraBusiness.PhoneAsP2POwner = true;
                            string p2paddr = job["p2pAddr"].Value<string>();

                            // The converted address is used only in the log line below.
                            string destAddrStr = CommunicationLayer.ConvertToRealAddr(bendpoint.WifiAddrUInt);

                            _logger.Debug(string.Format("收到ACCEPTED: {0} {1}, keep p2p alive:{2}",
                                destAddrStr, p2paddr, p2pAlive));

                            // Order matters here: the discovery target is reset and the state is
                            // confirmed before the target address is set, and the address must be
                            // set before Start so the server starts toward the phone's p2p
                            // address.
                            Communication.Wifi.DiscoveryWrapper.GetInstance().ResetTargetDevice();

                            bendpoint.UserState = EmUserUIState.ConnectConfirmed;
                            CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectConfirmed);
                            WifiWraper.GetInstance().RestUpdateConfirm();//去除可以 wifiserver没有按时启动
                            WifiDirectServer.Instance.setTargetWifiAddr(p2paddr);

                            WifiDirectServer.Instance.Start(bendpoint);

                            lastTargetDevice = p2paddr;

                        }
                        else
                        {
                            _logger.Error(string.Format("unknow state {0}", status));
                        }
                    }
                    else
                    {
                        if (IsLogDetail)
                        {
                            _logger.Debug(string.Format("收到SDLHelloResp {0}", clentdata));
                        }
                        (transContext as TransMngScreenCopy).ParseMessage_SDLHelloResp(bendpoint, job);
                    }
                }
                else if (type == (int)HsProtoFileOp.sdl_ping_request)
                {
                    // The reply is built by hand with type 999 and the local short time, and it
                    // always goes out on the endpoint's command channel, whichever transport
                    // delivered the ping.
                    string data = "{\"type\":999,\"time\":\"" + DateTime.Now.ToShortTimeString() + "\"}";
                    bendpoint.CmdChannel.SendText(data);
                    if (IsLogDetail)
                    {
                        _logger.Info(data);
                    }
                }
                else if (type == (int)HsProtoFileOp.sdl_fileop_request)
                {
                    // The SDL request and response variants are parsed exactly like
                    // s_trans_request and s_trans_accept.
                    ParseMessage_SDL_FileRequest(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.sdl_fileop_response)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug(string.Format("收到sdl file Response {0}", clentdata));
                    }
                    ParseMessage_SDL_FileResponse(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.sdl_disconnect_request)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug(string.Format("收到手机断开连接请求 {0}", clentdata));
                    }
                    ParseMessage_SDL_DisconnectRequest(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.s_trans_accept)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug(string.Format("收到Response {0}", clentdata));
                    }
                    ParseMessage_Response(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.s_trans_request)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug(string.Format("收到Request {0}", clentdata));
                    }
                    ParseMessage_Request(bendpoint, job);
                }
                else if (type == (int)HsProtoFileOp.sdl_setting)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug(string.Format("收到Setting {0}", clentdata));
                    }
                    ParseMessage_Setting(bendpoint, job);
                }

                // bt 蓝牙传输指令
                // 请求一个文件
                else if (type == (int)HsProtoFileOp.trans_file_data_reqn)
                {
                    // Sending side of the Bluetooth block transfer: the peer asks for one block.
                    // Only uuid and fileindex decide the reply, and fileindex defaults to 0 when
                    // it is absent.
                    _logger.Info("revice trans_file_data_reqn");
                    string devicename = "";
                    if (job["devicename"] != null)
                    {
                        devicename = job["devicename"].Value<string>();
                    }
                    string guid = string.Empty;
                    if (job["uuid"] != null)
                    {
                        guid = job["uuid"].Value<string>();
                    }
                    string filename = "";
                    if (job["filename"] != null)
                    {
                        filename = job["filename"].Value<string>();
                    }

                    int fileindex = 0;
                    if (job["fileindex"] != null)
                    {
                        fileindex = job["fileindex"].Value<int>();
                    }
                    int filecount = 1;
                    if (job["filecount"] != null)
                    {
                        filecount = job["filecount"].Value<int>();
                    }
                    // If the uuid is unknown, for example because the transfer was already
                    // unregistered, the request is dropped.
                    TransferInfo trInfo = this._queue.Find(guid);
                    if (trInfo == null)
                    {
                        _logger.Info("Can find transferInfo");
                        return;
                    }

                    OnMessageBDataMoreRequest(trInfo, fileindex, bendpoint);
                }
                else if (type == (int)HsProtoFileOp.s_get_info_response) //文件接受端
                {
                    string devicename = "";
                    string ICO = "";
                    string wifidirect = "";
                    string appaddr = string.Empty;
                    string appwd = string.Empty;
                    int apptype = 0;
                    if (job["devicename"] != null)
                    {
                        devicename = job["devicename"].Value<string>();
                    }
                    if (job["ico"] != null)
                    {
                        ICO = job["ico"].Value<string>();
                    }
                    if (job["wifiserver"] != null)
                    {
                        wifidirect = job["wifiserver"].Value<string>();
                    }
                    if (job["aptype"] != null)
                    {
                        apptype = job["aptype"].Value<int>();
                    }
                    if (job["apaddr"] != null)
                    {
                        appaddr = job["apaddr"].Value<string>();
                    }
                    if (job["appwd"] != null)
                    {
                        appwd = job["appwd"].Value<string>();
                    }
                    OnMessageGetInfoResponse(bendpoint, devicename, ICO, wifidirect, apptype, appaddr, appwd);
                }
                else if (type == (int)HsProtoFileOp.s_trans_data_response)
                {
                    // Receiving side of the Bluetooth block transfer. The defaults index 0 and
                    // count 1 make a message without these fields count as a single final block,
                    // which closes the file.
                    string filename = "";
                    int fileindex = 0;
                    int filecount = 1;
                    string filedata = "";

                    string guid = string.Empty;
                    if (job["uuid"] != null)
                    {
                        guid = job["uuid"].Value<string>();
                    }
                    if (job["filename"] != null)
                    {
                        filename = job["filename"].Value<string>();
                    }

                    if (job["fileindex"] != null)
                    {
                        fileindex = job["fileindex"].Value<int>();
                    }
                    if (job["filecount"] != null)
                    {
                        filecount = job["filecount"].Value<int>();
                    }
                    if (job["filedata"] != null)
                    {
                        filedata = job["filedata"].Value<string>();
                    }

                    OnMessageBDataResponse(bendpoint, guid, filename, fileindex, filecount, filedata);
                }
                else
                {
                    // An unknown type is logged with the full message text.
                    _logger.Error("[server]未识别的协议" + clentdata);
                }
            }
            catch (Exception ee)
            {
                // The raw text is logged only in detail mode; the exception itself is always
                // logged.
                if (IsLogDetail)
                {
                    _logger.Warn(string.Format("jsonstr:{0}", clentdata));
                }
                _logger.Error(ee);
            }
        }
        /// <summary>
        /// Drops the Bluetooth link if it is up and then always reconnects. The disconnect message
        /// is sent without retry, the calling thread pauses 100 ms before the link is closed, and
        /// then the method waits 400 ms before logging the resulting state.
        /// </summary>
        internal async void BreakBlueAndConn(ShareEndUser user)
        {
            if (user.BlueClient.IsConnected)
            {
                _logger.Info("Conn request disconnect");
                BlueToothDevice.GetInstance().SendMessage(user, this.BuildDisconnectMsg(), (int)EmRetryType.None);
                System.Threading.Thread.Sleep(100);
                _logger.Info("Conn do disconnect");
                BlueToothDevice.GetInstance().DisConnect(user);

                await Task.Delay(400);
                _logger.Info(string.Format("Conn state {0} {1}", user, user.ConntionState));
            }

            //网路没有变化..需要重连直接断开  用于角标重连

            if (WifiWraper.GetInstance().IsNetChanged)
            {
                _logger.Debug("wifi state change stopserver");
                WifiWraper.GetInstance().StopWifiServer();
            }
            else
            {
                _logger.Debug("网络未发生变化- 不断");
            }
            ReConnecting(user);
        }

        /// <summary>
        /// A new session id is created first, so OnWifiCmdChannelError callbacks still pending from
        /// the old session cancel themselves. Wifi is then started toward the device's address.
        /// TempIsRetry is set before hello or connect, so SendHelloWhenConntected receives true
        /// whether it is called here directly or later from OnClientConnected.
        /// </summary>
        async void ReConnecting(ShareEndUser device)
        {
            _logger.Info(string.Format("内部重连..{0}", device));
            Instance.SessionCreateNew();
            device.ConntionState = EmConnState.None;
            device.UserState = EmUserUIState.Connecting;
            await Task.Delay(10);

            await WifiWraper.GetInstance().StartWifiMantual(true, CommunicationLayer.ConvertToRealAddr(device.WifiAddrUInt));

            EvritraBusiness.TempIsRetry = true;
            if (device.BlueClient.IsConnected)
            {
                device.UserState = EmUserUIState.ConnectConfirmation;
                _logger.Info(string.Format("当前已经连接.. {0}", device));
                Instance.SendHello(device);
            }
            else
            {
                _logger.Info(string.Format("当前连接为空..连接..  {0}", device));
                BlueToothDevice.GetInstance().Connect(device);
            }
        }

        /// <summary>
        /// Copies every key except "type" into a string dictionary and raises the settings event on
        /// the UI dispatcher. Nested values become their JSON text through ToString.
        /// </summary>
        void ParseMessage_Setting(ShareEndUser bendpoint, JObject job)
        {
            Dictionary<string, string> dicCfg = new Dictionary<string, string>();
            foreach (var kv in job)
            {
                if (kv.Key == "type") continue;

                dicCfg.Add(kv.Key, kv.Value.ToString());
            }

            // BeginInvoke only queues the work on the application's UI thread and returns at once,
            // so the event fires after this handler has returned.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _logger.Info("收到setting 参数等信息");
                CommunicationLayer.Instance.FireOnSettingConfigChanged(dicCfg);
            }));
        }
        /// <summary>
        /// Status 2 releases everything at once. Status 3, the value BuildDisconnectMsg sends,
        /// first marks the connection DisConnecting, reports DisConnectRemote to the UI and
        /// releases everything 500 ms later. Other values are only logged.
        /// </summary>
        void ParseMessage_SDL_DisconnectRequest(ShareEndUser bendpoint, JObject job)
        {
            int status = job["status"].Value<int>();

            if (status == 2)
            {
                _logger.Info("手机端中断连接");
                bendpoint.ConntionState = EmConnState.None;

                DisposeAllDevice(bendpoint);
            }
            else if (status == 3)
            {
                _logger.Info(string.Format("对方中断了连接 2-3 {0}", bendpoint.ConntionState));

                bendpoint.ConntionState = EmConnState.DisConnecting;
                bendpoint.UserState = EmUserUIState.DisConnectRemote;
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);
                DelayWorker.DelayInvoke(500, new Action(() =>
                {
                    DisposeAllDevice(bendpoint);
                }));
            }
            else
            {
                _logger.Error("not support" + job.ToString());
            }
        }

        void ParseMessage_SDL_FileResponse(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Response(bendpoint, job);
        }
        void ParseMessage_SDL_FileRequest(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Request(bendpoint, job);
        }
        #region[ 蓝牙 接受消息的处理 ]
        /// <summary>
        /// Handles a getinfo request. Fields from the peer are copied onto the endpoint, and a
        /// field missing from the message still overwrites the stored value with an empty string or
        /// 0. The reply is then built by OnMessageGetInfoRequest.
        /// </summary>
        void ParseMessage_Blue_Conn(ShareEndUser bendpoint, JObject job)
        {
            string devicename = "";
            string ICO = "";
            string wifidirect = "";
            string appaddr = string.Empty;
            string appwd = string.Empty;
            int apptype = 0;
            if (job["devicename"] != null)
            {
                devicename = job["devicename"].Value<string>();
            }
            if (job["ico"] != null)
            {
                ICO = job["ico"].Value<string>();
            }
            if (job["wifiserver"] != null)
            {
                wifidirect = job["wifiserver"].Value<string>();
            }
            if (job["aptype"] != null)
            {
                apptype = job["aptype"].Value<int>();
            }
            if (job["apaddr"] != null)
            {
                appaddr = job["apaddr"].Value<string>();
            }
            if (job["appwd"] != null)
            {
                appwd = job["appwd"].Value<string>();
            }

            ShareEndUser btdevice = bendpoint;
            if (btdevice != null)
            {
                btdevice.UserName = devicename;
                btdevice.UserIcon = ICO;
                btdevice.WifiDirectAddr = wifidirect;
                btdevice.ApType = apptype;
                btdevice.ApAddr = appaddr;
                btdevice.ApPassword = appwd;
            }
            OnMessageGetInfoRequest(bendpoint);
        }
        /// <summary>
        /// Reads the file offer with defaults, such as count 1 and gesture Drag. The thumbnail is
        /// converted from its base64 text before the offer is passed to OnMessageReviceRequest.
        /// </summary>
        void ParseMessage_Request(ShareEndUser bendpoint, JObject job)
        {
            string filename = string.Empty;
            long filesize = 0L;
            int count = 1;
            string guid = string.Empty;
            string thumbnail = string.Empty;
            int action = 0;


            EmGesture gesture = EmGesture.Drag;
            string md5 = string.Empty;
            if (job["uuid"] != null)
            {
                guid = job["uuid"].Value<string>();
            }
            if (job["filename"] != null)
            {
                filename = job["filename"].Value<string>();
            }
            if (job["action"] != null)
            {
                action = job["action"].Value<int>();
            }
            if (job["filesize"] != null)
            {
                filesize = job["filesize"].Value<long>();
            }
            if (job["count"] != null)
            {
                count = job["count"].Value<int>();
            }
            _logger.Info(string.Format("[接收端]tranfilerequest: {0} {1} {2} {3}", guid, filename, filesize, count));
            if (job["thumbnail"] != null)
            {
                thumbnail = EvritraBusiness.ConvertBaseb4ToThumb(job["thumbnail"].Value<string>());
            }
            if (job["gesture"] != null)
            {
                // The enum cast accepts any integer, so an out-of-range gesture value is stored as
                // it is.
                gesture = (EmGesture)job["gesture"].Value<int>();
            }
            if (job["md5"] != null)
            {
                md5 = job["md5"].Value<string>();
            }
            OnMessageReviceRequest(bendpoint, guid, filename, filesize, count, thumbnail, action, gesture, md5);
        }
        /// <summary>
        /// Only the statuses REJECT, CANCEL and OK are acted on; any other status is ignored
        /// without a log entry.
        /// </summary>
        void ParseMessage_Response(ShareEndUser bendpoint, JObject job)
        {
            int status = job["status"].Value<int>();
            /// 服务器端拒绝
            if (status == (int)EmNetMsgState.REJECT)
            {
                _logger.Info("服务器端已拒绝2");
                string guid = string.Empty;
                if (job["uuid"] != null)
                {
                    guid = job["uuid"].Value<string>();
                }
                OnMessageRejectResponse(guid);
            }
            /// 服务器端 结束
            else if (status == (int)EmNetMsgState.CANCEL)
            {
                _logger.Info("tranfilecancel:对方已经中断传输");
                string guid = string.Empty;
                if (job["uuid"] != null)
                {
                    guid = job["uuid"].Value<string>();
                }
                OnMessageCancel(guid);
            }
            /// 服务器端 允许
            else if (status == (int)EmNetMsgState.OK)
            {
                _logger.Info("s_trans_accept:服务器端已允许2");
                string guid = string.Empty;
                if (job["uuid"] != null)
                {
                    guid = job["uuid"].Value<string>();
                }
                // The acceptance can arrive after the transfer was released, for example after a
                // timeout, in which case nothing happens.
                TransferInfo curTrans = this._queue.Find(guid);
                if (curTrans == null)
                {
                    _logger.Info("超时失败,没有找到原来的trans, 有可能是已经释放");
                    return;
                }

                // The strategy is told first, then OnTaskDataEvent may start a queued transfer,
                // but only if none is in progress.
                transContext.OnMsgFileAccepted(curTrans);

                OnTaskDataEvent(curTrans.EndUser, EmUserUIState.Connected, 2);
            }
        }
        #endregion
        /// <summary>
        /// A Wifi client joined. It is looked up by its Bluetooth address, whose hex form is
        /// logged, and a queued transfer is resumed through OnTaskDataEvent. An unknown address is
        /// logged and ignored.
        /// </summary>
        internal void OnWifiClientConnect(ulong blueaddr, int flag, string info)
        {
            _logger.Info(string.Format("OnWifiClientConnect join in {0}", blueaddr.ToString("X")));
            this._queue.GetWillPostData();
            ShareEndUser user = BlueToothDevice.BlueConns.Find(blueaddr);
            if (user == null)
            {
                _logger.Error(string.Format("找不到对应的蓝牙地址 {0}", blueaddr.ToString("X")));
                return;
            }
            _logger.Info("Client reconnect");
            OnTaskDataEvent(user, EmUserUIState.Connecting, 2);
        }
        internal void OnWifiClientDisConnect(ulong blueaddr, int flag, string info)
        {
        }
        internal void OnBlueToothError(string sessionid, ShareEndUser enduser)
        {
        }

        /// <summary>
        /// 只断掉了协议连接 数据连接还存在 
        /// 内部重连
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="enduser"></param>
        internal void OnWifiCmdChannelError_Only(string sessionid, ShareEndUser enduser)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _logger.Info(string.Format("{0} 单独断开了协议通道, 尝试重连 ", sessionId));
                DelayWorker.DelayInvoke(1800, new Action(() =>
                {
                    WifiWraper.GetInstance().ConnectAdapter_CmdServer(enduser);
                }));
            }));
        }

        /// <summary>
        /// Handles a lost Wifi command channel after an 1800 ms delay. The callback stops if the
        /// session changed meanwhile or the endpoint is already in state None. In state
        /// DisConnecting it skips teardown but still reports the UI state. Otherwise it marks
        /// Wifi_ConnectError and, when Bluetooth is still up, sends a disconnect, closes Bluetooth,
        /// stops the file server, clears the queue and stops the Wifi server when the network
        /// changed.
        /// </summary>
        internal void OnWifiCmdChannelError(string sessionid, ShareEndUser enduser)
        {
            // This local copy shadows the field so the closures see the session id from the time
            // of the error. Example: if ReConnecting creates a new id within 1800 ms, the ids
            // differ and the callback returns early.
            string sessionId = this.sessionId;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _logger.Info(string.Format("{0} 网络已经断开 2.0 ", sessionId));
                DelayWorker.DelayInvoke(1800, new Action(() =>
                {
                    _logger.Info(string.Format("{0} 网络已经断开 2.1 {1}", sessionId, enduser.ConntionState));
                    if (Instance.SessionId != sessionId)
                    {
                        _logger.Info(string.Format("Session changed cancel event {0} {1}", sessionId, Instance.SessionId));
                        return;
                    }
                    if (enduser.ConntionState == EmConnState.None)//已经disconnect
                    {
                        return;
                    }
                    // DoUserDisconnected and DoUserCancelConnecting set DisConnecting before their
                    // own teardown, so this branch skips a second teardown during that window.
                    if (enduser.ConntionState != EmConnState.DisConnecting)
                    {
                        enduser.ConntionState = EmConnState.Wifi_ConnectError;
                        if (enduser.BlueClient.IsConnected)
                        {
                            _logger.Debug("网络异常, 同步断开蓝牙");
                            BlueToothDevice.GetInstance().SendMessage(enduser, this.BuildDisconnectMsg(), (int)EmRetryType.None);
                            System.Threading.Thread.Sleep(100);
                            BlueToothDevice.GetInstance().DisConnect(enduser);
                            _logger.Debug("Net error break ");
                            WifiWraper.GetInstance().StopFileTransServer();
                            Queue.ClearAll();
                            if (WifiWraper.GetInstance().IsNetChanged)
                            {
                                WifiWraper.GetInstance().StopWifiServer();
                            }

                        }
                    }

                    _logger.Info(string.Format("网络已经断开 3(delay ){0} {1}", enduser.ConntionState, enduser.UserState));

                    CommunicationLayer.Instance.FireConnectStatusChanged(enduser, enduser.UserState);
                }));
            }));
        }
        /// <summary>
        /// send msg
        /// </summary>
        /// <returns></returns>
        public string BuildDisconnectMsg()
        {
            return new JObject
             {
                 {"type",(int)HsProtoFileOp.sdl_disconnect_request},
                 {"status",3},
                 {"name",EvritraBusiness.GetDeviceName()},
                 {"wifiaddr",EvritraBusiness.LocalWifiAddr}
             }.ToString(Formatting.None);
        }

        /// <summary>
        /// Full teardown for one device: the Bluetooth link, the command channel, the file transfer
        /// server and the Wifi server, in that order. The final queue clear takes no device
        /// argument.
        /// </summary>
        internal void DisposeAllDevice(ShareEndUser device)
        {
            _logger.Info(string.Format("释放所有连接 {0} {1} {2}", device, device.ConntionState, device.UserState));
            BlueToothDevice.GetInstance().DisConnect(device);
            WifiWraper.GetInstance().CommandChnlDisConnect(device);
            WifiWraper.GetInstance().StopFileTransServer();

            WifiWraper.GetInstance().StopWifiServer();


            _queue.ClearAll();
        }

        /// <summary>
        /// Sends the disconnect notice over Bluetooth only in the connected or Wifi-connecting
        /// states, because none is sent while Bluetooth is still connecting or has failed. A send
        /// on the command channel is always attempted. The state then becomes DisConnecting and
        /// everything is released after 600 ms.
        /// </summary>
        internal async void DoUserDisconnected(ShareEndUser device)
        {
            _logger.Info(string.Format("DisConnect curr state is when connected {0}", device.ConntionState));
            string msg = BuildDisconnectMsg();
            if (device.ConntionState == EmConnState.BlueTooth_Connecting
                || device.ConntionState == EmConnState.BlueTooth_ConnectFailed)
            {
                _logger.Info(string.Format("未连接不发送指令 ={0}", device.ConntionState));
            }
            else if (device.ConntionState == EmConnState.BlueTooth_Connected
                || device.ConntionState == EmConnState.Wifi_PreConnect
                || device.ConntionState == EmConnState.Wifi_Connecting)
            {
                BlueToothDevice.GetInstance().SendMessage(device, msg, (int)EmRetryType.None);
            }
            WifiWraper.GetInstance().CommandChnlSendMsg(device, msg);
            device.ConntionState = EmConnState.DisConnecting;

            await Task.Delay(600);

            DisposeAllDevice(device);
        }
        /// <summary>
        /// Cancels a connection in progress. The state is set first so OnWifiCmdChannelError leaves
        /// the teardown to this method. The notice goes over Bluetooth, and the release follows 600
        /// ms later.
        /// </summary>
        internal async void DoUserCancelConnecting(ShareEndUser device)
        {
            _logger.Info(string.Format("DisConnect curr state is on connecting {0}", device.ConntionState));
            device.ConntionState = EmConnState.DisConnecting;
            device.UserState = EmUserUIState.ConnectCancelByMySelf;
            string msg = BuildDisconnectMsg();
            BlueToothDevice.GetInstance().SendMessage(device, msg, (int)EmRetryType.None);
            await Task.Delay(600);
            //延时 保证sendmsg成功
            DisposeAllDevice(device);
        }

        /// <summary>
        /// After the receiver agrees, the file is handed to the Wifi sender.
        /// </summary>
        void OnMessageAcceptResponse_Blue(TransferInfo trinfo)
        {
            _logger.Info("[发送端 ]收到接受端同意的消息 " + trinfo);
            WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
        }
        /// <summary>
        /// 蓝牙接受到另外一端发过来的文件数据 写入文件
        /// -new 蓝牙 文件写入
        /// </summary>
        /// <param name="bendpoint"></param>
        /// <param name="guid"></param>
        /// <param name="filename"></param>
        /// <param name="fileindex"></param>
        /// <param name="filecount"></param>
        /// <param name="filedata"></param>
        void OnMessageBDataResponse(ShareEndUser bendpoint, string guid, string filename, int fileindex, int filecount, string filedata)
        {
            TransferInfo trInfo = this._queue.Find(guid);
            if (trInfo == null)
            {
                _logger.Info("Can not find transferInfo " + guid);
                return;
            }

            string filepath = trInfo.SavePath;
            // The saver is requested again for every block and targets trInfo.SavePath with the
            // announced block count.
            BlueSaver blueSaver = trInfo.TempCreateBlueSaver(filepath, filecount);

            _logger.Info("准备写入文件" + filepath);


            byte[] buffer = EvritraBusiness.GetBase64Btye(filedata);
            blueSaver.WriteBlock(buffer);
            if (fileindex == filecount - 1)
            {
                blueSaver.Close();
                blueSaver = null;
                trInfo.TranState = EmTransState.Finish;
                trInfo.FinishTime = DateTime.Now;
                _queue.UnRegister(trInfo.TransId);
            }
            else
            {
                _logger.Info("请求下一个文件" + filepath);
                JObject jsonobj = new JObject();

                jsonobj["type"] = (int)HsProtoFileOp.trans_file_data_reqn;
                jsonobj["uuid"] = guid;
                jsonobj["filename"] = filename;
                jsonobj["fileindex"] = fileindex + 1;
                jsonobj["filecount"] = filecount;


                // The next-block request repeats the uuid, filename and count, so the sender can
                // find the transfer again by uuid.
                string msg = jsonobj.ToString(Formatting.None);
                BlueToothDevice.GetInstance().SendMessage(bendpoint, msg, (int)EmRetryType.None);
            }
        }
        /// <summary>
        /// 接受到 getinfo 的反馈
        /// 主要是反馈了wifi server的状态
        /// </summary>		
        void OnMessageGetInfoResponse(ShareEndUser bendpoint, string devicename, string ICO, string wifidirect, int aptype, string appaddr, string appwd)
        {
            //普通的 连接方式
            BlueToothDevice.BlueConns.Find(bendpoint.ReadIPAddr);
            bendpoint.WifiDirectAddr = wifidirect;
            bendpoint.UserIcon = ICO;
            bendpoint.UserName = devicename;
            bendpoint.ApType = aptype;
            bendpoint.ApAddr = appaddr;
            bendpoint.ApPassword = appwd;
            _logger.Info(string.Format("获取服务基础信息 {0} ", bendpoint));
            OnTaskDataEvent(bendpoint, EmUserUIState.Connecting, 1);

        }
        #region[client event]
        /// <summary>
        /// Starts at most one transfer at a time, and only when TransingNum is below 1. In the
        /// Connecting state it acts only for flag values 1 or 2; in the Connected state the flag is
        /// not read; all other states do nothing. Both HasAskTransQuest branches send through the
        /// same Wifi call and differ only in what they log.
        /// </summary>
        private void OnTaskDataEvent(ShareEndUser client, EmUserUIState state, int bluestate)
        {
            if (state == EmUserUIState.Connecting)
            {
                if (bluestate == 1 || bluestate == 2)
                {
                    if (_queue.TransingNum < 1)//没有正在传输的数据
                    {
                        TransferInfo trinfo = _queue.PickNextTrans();
                        if (trinfo != null)
                        {
                            if (trinfo.HasAskTransQuest)
                            {
                                _logger.Info(string.Format("★发起文件重试的机会 {0}", trinfo));
                                WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
                            }
                            else
                            {
                                _logger.Info("?自报家门");
                                _logger.Info(string.Format("重新发起请求[排队暂停] {0}", trinfo));
                                WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
                            }
                        }
                        else
                        {
                            _logger.Info("?自报家门");
                            _logger.Info("重启连接,但是没有发现需要继续传的数据");
                        }
                    }
                    else
                    {
                        _logger.Error("传输已经有一个");
                    }
                }
            }
            else if (state == EmUserUIState.Connected)
            {
                if (_queue.TransingNum < 1)//没有正在传输的数据
                {
                    TransferInfo trinfo = _queue.PickNextTrans();
                    if (trinfo != null)
                    {
                        _logger.Info(string.Format("★发送下一个文件 {0}", trinfo));
                        WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
                    }
                    else
                    {
                        _logger.Info("★没有找到下一个需要发送的数据");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Answers a getinfo request with the local device name, a fixed icon name, the local Wifi
        /// address and the network address and password. The send is queued on the UI dispatcher.
        /// </summary>
        void OnMessageGetInfoRequest(ShareEndUser client)
        {
            JObject jsonobj = new JObject();
            jsonobj["type"] = (int)HsProtoFileOp.sdl_getinfo_respone;
            jsonobj["devicename"] = EvritraBusiness.GetDeviceName();
            jsonobj["ico"] = "1.jpg";
            jsonobj["wifiserver"] = EvritraBusiness.LocalWifiAddr;

            // Item1 goes into "apaddr" and Item2 into "appwd".
            Tuple<string, string> tpl = WifiWraper.GetInstance().GetNetAndPwdInfor();
            jsonobj["apaddr"] = tpl.Item1;
            jsonobj["appwd"] = tpl.Item2;
            jsonobj["result"] = "ok";
            string msg = jsonobj.ToString(Formatting.None);
            // Only the cloned log copy is masked; msg, which is built before the clone, is sent
            // unmasked.
            JObject logobj = (JObject)jsonobj.DeepClone();
            logobj["appwd"] = "***";
            _logger.Info("反馈getinfo的请求  " + logobj.ToString(Formatting.None));
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                BlueToothDevice.GetInstance().SendMessage(client, msg, (int)EmRetryType.None);

            }));
        }

        /// <summary>
        /// Sending side of the block transfer: the requested block is read, base64-encoded and sent
        /// together with the total block count. Example with MaxBlockCount 4: the request for index
        /// 3 sends the last block and finishes the transfer at once, without waiting for the peer.
        /// </summary>
        void OnMessageBDataMoreRequest(TransferInfo trInfo, int fileindex, ShareEndUser client)
        {
            BlueSender blueSender = trInfo.TempCreateBlueSender("exit_file");

            string jsonstr = new JObject
             {
                 {"type",(int)HsProtoFileOp.s_trans_data_response},
                 {"uuid",trInfo.TransId},
                 {"filename",blueSender.FileName},
                 {"fileindex",fileindex},
                 {"filecount",blueSender.MaxBlockCount},
                 {"filedata",EvritraBusiness.GetBase64FromBS(blueSender.ReadBlock(fileindex))}
             }.ToString(Formatting.None);

            BlueToothDevice.GetInstance().SendMessage(client, jsonstr, (int)EmRetryType.None);

            if (fileindex + 1 == blueSender.MaxBlockCount)
            {
                DoSenderFinished(trInfo.TransId);
            }
        }
        /// <summary>
        /// 发送端停止传输
        /// </summary>
        /// <param name="guid"></param>
        public void DoSenderFinished(string guid)
        {
            TransferInfo trInfo = this._queue.Find(guid);
            if (trInfo != null)
            {
                _logger.Info(string.Format("DoSenderFinished {0} {1} ", trInfo, trInfo.TransDir));
                trInfo.TranState = EmTransState.Finish;
                trInfo.FinishTime = DateTime.Now;
                trInfo.EndUser.TransFinish(trInfo);
                trInfo.EndUser.UpdateIconState();
                _queue.UnRegister(guid);

                // This runs after UnRegister, so TransingNum no longer counts the finished
                // transfer when OnTaskDataEvent picks the next one.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info("传输完下一个?");
                    /// 单线程传输 传输下一个
                    OnTaskDataEvent(trInfo.EndUser, EmUserUIState.Connected, 1);



                }));
                if (trInfo.TransAction == EmTransAction.SaveAndOpen)//若勾选了另存为, 则打开该文档
                {
                    var fileObj = trInfo.Package as PacketFile;
                    if (fileObj != null)
                    {

                        // For a single file the save-as name is preferred and the package path is
                        // the fallback; the file's read-only flag is changed before it is opened.
                        string filename = trInfo.SaveAsFileName;
                        if (string.IsNullOrEmpty(filename) && fileObj != null)
                        {
                            filename = fileObj.FileFullPath;
                        }

                        _logger.Info(string.Format("打开文档 {0}", filename));
                        EvritraBusiness.ModifyFileReadOnly(filename);
                        EvritraBusiness.OpenFile(filename);
                    }
                    else
                    {
                        // For a multi-file package only the first inner file is opened, and only
                        // if it exists on disk.
                        PacketMultiFile multiObj = trInfo.Package as PacketMultiFile;
                        if (multiObj.InnerFiles.Count > 0)
                        {
                            string filename = multiObj.InnerFiles[0].FileFullPath;
                            if (File.Exists(filename))
                            {
                                EvritraBusiness.OpenFile(filename);
                            }
                        }
                        else
                        {
                            _logger.Info("multifile count is null");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calls to DebugList only take effect in builds that define DEBUG; they dump every queued
        /// transfer with its state.
        /// </summary>
        [Conditional("DEBUG")]
        void DebugList()
        {
            foreach (TransferInfo info in this._queue.GetAllTrans())
            {
                _logger.Debug(string.Format("debug list item {0} {1}", info, info.TranState));
            }
        }
        /// <summary>
        /// A Cancel state already set is kept; otherwise the given failure state is stored. Unlike
        /// DoSenderFinished, this method does not start the next queued transfer.
        /// </summary>
        public void DoSenderFailed(string guid, EmTransState failed)
        {
            TransferInfo trInfo = this._queue.Find(guid);
            if (trInfo != null)
            {
                _logger.Info(string.Format("OnSenderFailed {0} cur:{1}", failed, trInfo.TranState));

                if (trInfo.TranState == EmTransState.Cancel)
                {
                    trInfo.TranState = EmTransState.Cancel;
                }
                else
                {
                    trInfo.TranState = failed;
                }
                trInfo.EndUser.TransFinish(trInfo);
                trInfo.EndUser.UpdateIconState();
                _queue.UnRegister(guid);
            }
        }
        /// <summary>
        /// 点击rejecttrans 
        /// </summary>
        /// <param name="guid"></param>
        public void OnMessageRejectResponse(string guid)
        {
            TransferInfo trinfo = this._queue.Find(guid);
            if (trinfo == null) return;
            trinfo.TranState = EmTransState.Refuse;
            trinfo.EndUser.TransReject(trinfo);
            _queue.UnRegister(guid);

        }
        /// <summary>
        /// The cancel event is raised after the transfer has left the queue, so handlers see a
        /// record that Find no longer returns.
        /// </summary>
        void OnMessageCancel(string guid)
        {
            TransferInfo trinfo = this._queue.Find(guid);
            if (trinfo == null)
            {
                return;
            }

            trinfo.TranState = EmTransState.Cancel;
            trinfo.EndUser.TransCancel(trinfo);
            _queue.UnRegister(guid);
            RevicedTransCancel?.Invoke(trinfo);
        }

        /// <summary>
        /// Raised with each newly registered incoming transfer.
        /// </summary>
        public event Action<TransferInfo> RevicedTransRequest;
        public event Action<TransferInfo> RevicedTransCancel;
        /// <summary>
        /// 另外一端发起文件的传输 
        /// 初始化文件传输队列
        /// 创建传输文件对象,. PacketFile
        /// 内部转发消息给界面 TransRequest
        /// </summary>
        public void OnMessageReviceRequest(ShareEndUser btep, string guid, string filename, long filesize,
            int count, string thumbnail, int action, EmGesture gestuer, string md5)
        {
            if (string.IsNullOrEmpty(guid))
            {
                _logger.Error("guid is empty");
                return;
            }

            ShareEndUser client = btep;
            if (client == null)
            {
                _logger.Error("找不到接受对象");
                return;
            }

            PackageBase curPackageItem = null;
            //建立包
            if (count == 1)
            {
                curPackageItem = new PacketFile();
                curPackageItem.Name = filename;
                curPackageItem.Size = filesize;
                ((PacketFile)curPackageItem).FileSize = filesize;
                if (!string.IsNullOrEmpty(thumbnail))
                {
                    curPackageItem.ICO = thumbnail;
                }
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                {
                    curPackageItem.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                }
                _logger.Info(string.Format("set image  {0}", curPackageItem.ICO));
            }
            else
            {
                curPackageItem = new PacketMultiFile(count);
                curPackageItem.Name = filename;
                curPackageItem.Size = filesize;
                if (!string.IsNullOrEmpty(thumbnail))
                {
                    curPackageItem.ICO = thumbnail;
                }
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                {
                    curPackageItem.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                }
                _logger.Info(string.Format("set image multi  {0}", curPackageItem.ICO));
            }

            TransferInfo objTransInfo = new TransferInfo();
            objTransInfo.TransDir = EmTransDir.Revice;
            objTransInfo.EndUser = client;
            objTransInfo.Package = curPackageItem;
            objTransInfo.TransAction = (EmTransAction)action;
            objTransInfo.PackageMd5 = md5;
            objTransInfo.TransGesture = gestuer;
            if (string.IsNullOrEmpty(objTransInfo.SavePath))
            {
                // Both branches store the same local path, so single and multi-file offers share
                // one save folder.
                if (count == 1)
                {
                    objTransInfo.SavePath = EvritraBusiness.GetLocalStorePath();
                }
                else
                {
                    objTransInfo.SavePath = EvritraBusiness.GetLocalStorePath();
                }
            }

            objTransInfo.TransId = guid;

            lastReventTran = objTransInfo;

            _queue.Register(client.UserName, filename, objTransInfo);

            RevicedTransRequest?.Invoke(objTransInfo);
        }
        /// <summary>
        /// 接受方 取消传输
        /// </summary>
        internal void SendReviceCanelTrans(TransferInfo trInfo)
        {
            _logger.Info(string.Format("取消文件Server cancel file {0}  {1}", trInfo.TranState,
                trInfo.Package.Name));
            if (trInfo.TranState != EmTransState.Transmitting && trInfo.TranState != EmTransState.WillTransmit)
            {
                _logger.Error(string.Format("The cancel item in error state {0}", trInfo.TranState));
            }

            //发包处理
            transContext.SendCancelPackage(trInfo);

            Instance.DeleteTransFile(trInfo);
            _logger.Info("删除传输文件");
        }
        /// <summary>
        /// True when the offered file is already present locally. Multi-file packages never
        /// qualify. An earlier transfer of the same file is tried first, through _copyTransFile.
        /// Otherwise a file at SavePath plus the package name counts only if it stays inside
        /// SavePath and its MD5 equals the offered one.
        /// </summary>
        internal bool CanReadFromCache(TransferInfo trans)
        {
            //mulit file 不支持
            if (trans.Package is PacketMultiFile)
            {
                return false;
            }

            TransferInfo oldTrans = _queue.FindHasTransedFile(trans);
            if (oldTrans != null)
            {
                if (_copyTransFile(oldTrans, trans))
                {
                    return true;
                }
            }

            // Path.Combine returns the name itself when the name is rooted, and a name like
            // "..\\x" leaves the folder after normalisation, so both cases are rejected by
            // IsInsideFolder.
            string curFullPath = System.IO.Path.Combine(trans.SavePath, trans.Package.Name);
            if (!IsInsideFolder(trans.SavePath, curFullPath))
            {
                _logger.Warn(string.Format("file name out of save path {0}", trans.Package.Name));
                return false;
            }
            // An offer without an MD5 never matches a file on disk.
            if (!string.IsNullOrEmpty(trans.PackageMd5)
                && trans.PackageMd5 == EvritraBusiness.GetMd5FromFile(curFullPath))
            {
                _logger.Info("read from app revice path");
                (trans.Package as PacketFile).FileFullPath = curFullPath;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 接受传输
        /// </summary>
        /// <param name="trans"></param>
        internal void SendServerAcceptTrans(TransferInfo trans)
        {
            _logger.Info("Server accept file " + trans.TransId);
            if (CanReadFromCache(trans))
            {
                _logger.Info("发现重复数据Md5,直接打开");
                this.DoSenderFinished(trans.TransId);
                transContext.SendCancelPackage(trans);
                trans.TranState = EmTransState.Finish;
            }
            else
            {
                transContext.SendAcceptPackage(trans);
            }
        }
        /// <summary>
        /// 复制已经传输的文件到缓存目录
        /// </summary>
        /// <param name="oldtransfer"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        bool _copyTransFile(TransferInfo oldtransfer, TransferInfo trans)
        {
            if (oldtransfer.Package is PacketFile)
            {
                _logger.Info("单文件传递");
                var oldPacket = oldtransfer.Package as PacketFile;
                var newPakcet = trans.Package as PacketFile;

                if (EvritraBusiness.GetMd5FromFile(oldPacket.FileFullPath) != trans.PackageMd5)
                {
                    _logger.Warn(string.Format("文件被篡改 无法复制或继续使用 {0}", oldPacket.FileFullPath));
                    return false;
                }

                if (oldtransfer.SavePath == trans.SavePath)
                {
                    newPakcet.FileFullPath = oldPacket.FileFullPath;
                }
                else
                {                    
                    string copyPath = EvritraBusiness.GetLocalStorePath(trans.SavePath, trans.Package.Name);
                    if (!IsInsideFolder(trans.SavePath, copyPath))
                    {
                        _logger.Warn(string.Format("file name out of save path {0}", trans.Package.Name));
                        return false;
                    }
                    newPakcet.FileFullPath = copyPath;
                    //设置当前包的名称
                    trans.SetCurFile(0, newPakcet.FileFullPath);
                    File.Copy(oldPacket.FileFullPath, newPakcet.FileFullPath);
                }
                return true;
            }

            _logger.Info("多文件传递不支持");

            if (oldtransfer.SavePath == trans.SavePath)
            {
                return true;
            }

            _logger.Warn("无法确认此批文件的md5 等多个文件的合法行, 请重新传输");

            return false;
        }
        /// <summary>
        /// Both paths are normalised with GetFullPath, and the base gets a trailing separator, so
        /// "C:\\a" does not count as containing "C:\\ab\\f". An empty base means the current
        /// directory. The comparison ignores case, and any path error yields false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fullPath)
        {
            try
            {
                string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                    && !basePath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
                {
                    basePath += System.IO.Path.DirectorySeparatorChar;
                }
                string target = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder)
                    ? System.IO.Path.Combine(".", fullPath)
                    : fullPath);
                return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
                return false;
            }
        }
        /// <summary>
        /// 拒绝传输
        /// </summary>
        /// <param name="trans"></param>
        internal void SendServerRejectTrans(TransferInfo trans)
        {
            _logger.Info("Server reject file " + trans.TransId);
            //发包处理
            transContext.SendRejectPackage(trans);

        }

        public void BreakTrans(TransferInfo trInfo, EmTransState state)
        {
        }
        #region[revive callback]
        /// <summary>
        /// 实时 改变传输状态
        /// udp  or tcp file transfer status send to view
        /// </summary>
        /// <param name="id"></param>
        /// <param name="filename"></param>
        /// <param name="fileallbyte"></param>
        /// <param name="fileBytesDone"></param>
        /// <param name="index"></param>
        /// <param name="total"></param>
        public void NotifyReviceFileDataChanged(string id, string filename, long fileallbyte,
            long fileBytesDone, int index, int total)
        {
            TransferInfo trans = _queue.Find(id);
            if (trans != null)
            {
                trans._SocketSendClient_OnProcessChange(fileallbyte, fileBytesDone, index, total);
            }
        }
        /// <summary>
        /// 实时 改变传输结果
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ret"></param>
        /// <param name="index"></param>
        /// <param name="total"></param>
        public void NotifyReviceFileResult(string id, int ret, int index, int total)
        {
            TransferInfo trans = _queue.Find(id);
            if (trans == null)
            {
                _logger.Info(string.Format("文件完成没有找到{0} ", id));
                // When exactly one transfer is queued, its id is logged to compare with the id
                // that was not found.
                if (_queue.Count == 1)
                {
                    _logger.Debug(string.Format("实际是 {0} ", _queue.GetAllTrans()[0].TransId));
                }
                return;
            }
            _logger.Info(string.Format("NotifyReviceFileResult {0}  {1}  本次接受{2}/{3} {4} {5}",
                id, ret, index, total, trans.TempSaveFile,trans.SavePath));


            /// 改名
            if (ret == 0 && trans.TempSaveFile.EndsWith(".temp") && File.Exists(trans.TempSaveFile))
            {
                string newName = EvritraBusiness.FileRecoveryTempFile(trans.TempSaveFile);
                if (string.IsNullOrEmpty(newName))
                {
                    _logger.Error(string.Format("change name failed {0} {1}", trans.TempSaveFile, newName));
                }
                else
                {
                    if (trans.Package is PacketFile)
                    {
                        PacketFile pfile = trans.Package as PacketFile;
                        // An existing path is kept, so only an empty path is replaced by the
                        // renamed file.
                        if (string.IsNullOrEmpty(pfile.FileFullPath))
                        {
                            pfile.FileFullPath = newName;
                        }
                    }
                    else if (trans.Package is PacketMultiFile)
                    {
                        (trans.Package as PacketMultiFile).SetFullPathName(index, newName);
                    }
                }

            }

            if (total == index + 1)
            {
                _SocketReviceClient_OnResult(trans, ret);
                if (ret == 0)
                {
                    trans.TranState = EmTransState.Finish;
                    trans.FinishTime = DateTime.Now;
                }
                else
                {
                    trans.TranState = EmTransState.NetError;
                }
            }
        }
        /// <summary>
        /// ret 0 means success and goes through DoSenderFinished, so received files also trigger
        /// the next queued transfer and any SaveAndOpen handling. Any other value records NetError
        /// through DoSenderFailed.
        /// </summary>
        private void _SocketReviceClient_OnResult(TransferInfo trinfo, int ret)
        {
            if (ret == 0)
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输完成");
                trinfo.TranState = EmTransState.Finish;
                trinfo.FinishTime = DateTime.Now;
                Instance.DoSenderFinished(trinfo.TransId);

            }
            else
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输失败");
                trinfo.TranState = EmTransState.NetError;
                Instance.DoSenderFailed(trinfo.TransId, EmTransState.NetError);
                _logger.Info("_SocketSendClient_OnResult[接受]传输失败over");
            }
        }

        #endregion
    }
}
