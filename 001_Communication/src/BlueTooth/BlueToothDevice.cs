/*
 * Wraps the wcl Bluetooth library in one lazily created instance. An RFCOMM server accepts
 * incoming links and decodes their data into text or thumbnail-file events. An LE beacon watcher
 * parses manufacturer frames tagged with COMPANY_ID into addresses and name parts, then registers
 * peers in the shared BlueToothQueue. RFCOMM clients made by Connect exchange messages with
 * registered endpoints, and a GATT client writes the SSID to a phone. Initialize must run first;
 * opening the manager schedules SearchStart after 1000 ms, and the watcher's start schedules
 * BeginListen after another 1000 ms, which starts the server and the beacon.
 */
using Communication.Common;
using Communication.Message;
using Communication.Model;
using NLog;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using wclBluetooth;
using wclCommon;
using wclCommunication;

namespace Communication.BlueTooth
{
    internal class BlueToothDevice
    {
        #region ble

        /// <summary>
        /// Public and static, so a new value applies to the next frame; OnManufacturerRawFrame
        /// returns at once for any other CompanyId.
        /// </summary>
        public static UInt16 COMPANY_ID = 709; /// 厂商编号，非厂商编号不会触发扫描
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Service GUID used by ConnectToService for outgoing RFCOMM clients; the server in
        /// BeginListen listens on the library's SerialPortServiceClass_UUID instead.
        /// </summary>
        private Guid SERIALPORTSERIVCECLASS = new Guid(
            0x5e8945bf, 0x1397, 0xa5e2, 0x02, 0xc5, 0x08, 0x00, 0x20, 0x0c, 0x9a, 0x67);
        /// <summary>
        /// Shared registry of server-side and locate clients; every lookup by address (Find) and
        /// every register/unregister in this class goes through it.
        /// </summary>
        private BlueToothQueue blueConns = BlueToothQueue.GetInstance();
        /// <summary>
        /// Set to 1 when the beacon watcher starts successfully and to 0 only on the start error
        /// 0x50005; any other start error leaves the previous value.
        /// </summary>
        public int BlueState = 0;
        /// <summary>
        /// Filled by GetInstance; the static BlueConns property reads through it, so GetInstance
        /// must have run before BlueConns is used.
        /// </summary>
        private static BlueToothDevice _instance;
        private wclBluetoothManager wclBluetoothManager;
        private wclBluetoothLeBeaconWatcher wclBluetoothLeBeaconWatcher;
        /// <summary>
        /// Created in Initialize, rebuilt and started by BeginListen, stopped by EndListen.
        /// </summary>
        private MultiBeacon mBeacon;
        public const byte SdpServiceNameAttributeType = 37;
        private const UInt32 CLIENT_LINK_TIME_OUT = 3000;
        /// <summary>
        /// Created in Initialize and set to null by CloseAll; BeginListen uses it, so Initialize
        /// must precede listening.
        /// </summary>
        private wclRfCommServer Server;
        /// <summary>
        /// Raised for each text message from the RFCOMM server, with the sender found by address in
        /// blueConns.
        /// </summary>
        public event Action<ShareEndUser, string> OnSeriveReviceData;
        /// <summary>
        /// Raised for each file message from the server, with the path of the thumbnail just
        /// written.
        /// </summary>
        public event Action<ShareEndUser, string> OnFileReviceData;
        /// <summary>
        /// Raised for each message from an outgoing client, only when its endpoint is found in
        /// blueConns.
        /// </summary>
        public event Action<ShareEndUser, string> OnClientReviceData;
        /// <summary>
        /// Raised on the WPF dispatcher after every client connect attempt, with the endpoint
        /// (possibly null) and the library error code.
        /// </summary>
        public event Action<ShareEndUser, int> OnClientConnected;
        /// <summary>
        /// Raised with true after the manager opens or a radio becomes available, with false when a
        /// radio becomes unavailable.
        /// </summary>
        public event Action<bool> OnBlueDeviceStateChanged;
        /// <summary>
        /// Path of the most recent thumbnail written from a file message; each new file message
        /// overwrites it.
        /// </summary>
        public string lastThumbfile;


        /// <summary>
        /// Set by BeginListen from GetRadio and passed to both Server.Listen and the beacon.
        /// </summary>
        private wclBluetoothRadio Radio;
        private const string SERVICE_NAME = "LENOVOPOST";
        private string WIFIPWDSTR = "EVRITRA";
        /// <summary>
        /// ASCII bytes of WIFIPWDSTR, filled by Initialize.
        /// </summary>
        private byte[] BSWIFIPWDSTR;
        private const UInt64 UFLAG = 87232116311372UL;
        /// <summary>
        /// Scratch buffers reused across frames. Array.Clear zeroes all 8 bytes before 6 address
        /// bytes are copied in, so the top two bytes of the resulting UInt64 are always 0.
        /// </summary>
        byte[] g_bsaddr = new byte[8]; //blue
        byte[] g_pcaddr = new byte[8]; //pc

        /// <summary>
        /// Lazy creation without a lock. The constructor does no setup, so callers must still call
        /// Initialize; TurnOn does this.
        /// </summary>
        public static BlueToothDevice GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BlueToothDevice();
            }
            return _instance;
        }

        /// <summary>
        /// Dereferences _instance directly and needs GetInstance to have been called first.
        /// </summary>
        public static BlueToothQueue BlueConns
        {
            get
            {
                return _instance.blueConns;
            }
        }

        /// <summary>
        /// Builds a new server, manager, watcher and beacon, and wires their handlers. Each call
        /// replaces the previous references; CloseAll releases them, and TurnOn calls this before
        /// turning the radio on.
        /// </summary>
        public void Initialize()
        {
            //正式的蓝牙
            {
                string devicename = string.Empty;
                this.BSWIFIPWDSTR = Encoding.ASCII.GetBytes(WIFIPWDSTR);
                Server = new wclRfCommServer();
                Server.OnConnect += new wclRfCommServerConnectEvent(Server_OnConnect);
                Server.OnData += new wclRfCommServerDataEvent(Server_OnData);
                Server.OnDisconnect += new wclRfCommServerDisconnectEvent(Server_OnDisconnect);

                wclBluetoothManager = new wclBluetoothManager();
                wclBluetoothManager.AfterOpen += wclBluetoothManager_AfterOpen;
                wclBluetoothManager.BeforeClose += wclBluetoothManager_BeforeClose;
                wclBluetoothManager.OnStatusChanged += wclBluetoothManager_OnStatusChanged;

                wclBluetoothLeBeaconWatcher = new wclBluetoothLeBeaconWatcher();
                wclBluetoothLeBeaconWatcher.OnManufacturerRawFrame += wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame;
                wclBluetoothLeBeaconWatcher.OnStarted += wclBluetoothLeBeaconWatcher_OnStarted;
                wclBluetoothLeBeaconWatcher.OnStopped += wclBluetoothLeBeaconWatcher_OnStopped;
                mBeacon = new MultiBeacon();
            }
        }

        /// <summary>
        /// Closes and nulls the server, stops the watcher, then closes the manager and nulls both.
        /// Afterwards GetRadio returns null and SearchStart returns early, and Initialize is needed
        /// before further use. The watcher and manager are used without null checks, so Initialize
        /// must have run first.
        /// </summary>
        internal void CloseAll() {
            _logger.Info("blue tooth CloseAll");
            if (Server != null) {
                Server.Close();
                Server = null;
            }
            wclBluetoothLeBeaconWatcher.Stop();
            wclBluetoothLeBeaconWatcher = null;
            wclBluetoothManager.Close();
            wclBluetoothManager = null;
        }

        /// <summary>
        /// Removes the client from the server-side registry; Reason is only logged.
        /// </summary>
        private void Server_OnDisconnect(object Sender, wclRfCommServerClientConnection Client, int Reason) {
            _logger.Info(string.Format("Server_OnDisconnect {0}  {1}", Client.Address.ToString("X12"), Reason));
            blueConns.UnRegisterRemoteClient(Client);
        }

        /// <summary>
        /// Registers the client under the name that GetRemoteName returns for its address on the
        /// first available radio; the Error argument is not checked.
        /// </summary>
        private void Server_OnConnect(object Sender, wclRfCommServerClientConnection Client, int Error) {
            _logger.Info("Server_OnConnect " + Client.Address.ToString("X12"));
            string strRemoteName;
            GetRadio().GetRemoteName(Client.Address, out strRemoteName);
            blueConns.RegisterRemoteClient(Client, strRemoteName);
        }

        /// <summary>
        /// Each connection has its own decoder from MessageDecoder.GetInstance(Client). DecodeData
        /// returns false while a message is still incomplete, and the chunk is kept for later. Once
        /// it returns true, every queued message is popped. File messages become a temp thumbnail
        /// plus OnFileReviceData, and text messages go to OnSeriveReviceData. Messages of other
        /// types are skipped.
        /// </summary>
        private void Server_OnData(object Sender, wclRfCommServerClientConnection Client, byte[] Data) {
            MessageDecoder decoder;
            decoder = MessageDecoder.GetInstance(Client);
            if (!decoder.DecodeData(Data)) {
                _logger.Info("解析不完整，等下一个包");
                return;
            } else {
                MessageData message = decoder.PopData();
                while (message != null) {
                    if (message.Type == EmNettyMsgType.File) {
                        lastThumbfile = EvritraBusiness.WriteTempThumb(message.Data);
                        _logger.Info(string.Format("写入缩率图文件 {0}", lastThumbfile));

                        ShareEndUser user = blueConns.Find((UInt64)Client.Address);
                        if (this.OnFileReviceData != null) {
                            this.OnFileReviceData.Invoke(user, this.lastThumbfile);
                        }
                        // The connection's decoder is reset after every file message, before the
                        // next PopData.
                        decoder.Reset();
                    } else if (message.Type == EmNettyMsgType.Text) {
                        string msg = message.GetText();
                        // Logs at most 200 characters; Math.Min keeps Substring in range for
                        // shorter messages.
                        _logger.Debug(string.Format("Server_OnData c:[{0}] {1} ", Client.Address.ToString("X"), msg.Substring(0, Math.Min(200, msg.Length))));
                        // A handler exception is logged here, so later messages popped from the
                        // same chunk are still delivered.
                        try {
                            ShareEndUser user = blueConns.Find((UInt64)Client.Address);
                            if (this.OnSeriveReviceData != null) {
                                this.OnSeriveReviceData.Invoke(user, msg);
                            }
                        } catch (Exception e) {
                            _logger.Error(e);
                        }
                    }
                    message = decoder.PopData();
                }
                return;
            }
        }

        /// <summary>
        /// True only when Open returns WCL_E_SUCCESS; any other code is logged as 8 hex digits.
        /// </summary>
        public bool OpenBlueTooth() {
            int rect;
            rect = wclBluetoothManager.Open();
            if (rect != wclErrors.WCL_E_SUCCESS) {
                _logger.Error("Open Error: 0x" + rect.ToString("X8"));
            }
            return (rect == wclErrors.WCL_E_SUCCESS);
        }

        /// <summary>
        /// Closes the manager; false with the code logged on failure, true otherwise.
        /// </summary>
        public bool CloseBlueTooth() {
            _logger.Info("blue tooth closebluetooth");
            int rect;
            rect = wclBluetoothManager.Close();
            if (rect != wclErrors.WCL_E_SUCCESS) {
                _logger.Error("Open Error: 0x" + rect.ToString("X8"));
                return false;
            }
            return true;
        }

        public bool CheckBluetoothState()
        {
            return wclBluetoothManager.Active;
        }

        /// <summary>
        /// With true, opens the manager and starts a classic discovery with argument 10 on the
        /// first available radio. If no radio is available, the Open result (success) is returned.
        /// With false, it closes the manager and returns the Close result.
        /// </summary>
        public int StartWorking(bool state) {
            _logger.Info(string.Format("StartWorking {0}", state));
            int rect;
            if (state)
            {
                rect = wclBluetoothManager.Open();
                if (rect != wclErrors.WCL_E_SUCCESS)
                {
                    _logger.Error("Open Error: 0x" + rect.ToString("X8"));
                    return rect;
                }
                else
                {
                    var radio = GetRadio();
                    if (radio != null)
                    {
                        rect = radio.Discover(10, wclBluetoothDiscoverKind.dkClassic);
                    }
                    return rect;
                }
            }
            else
            {
                rect = wclBluetoothManager.Close();
                if (rect != wclErrors.WCL_E_SUCCESS)
                {
                    _logger.Error("Stop Error: 0x" + rect.ToString("X8"));
                }
                return rect;
            }
        }

        /// <summary>
        /// Scans radios in index order and returns the first whose Available is true. It returns
        /// null when none is available or the manager is null after CloseAll. Callers such as
        /// ConnectToService and NotifyPhoneEnd pass the result straight to the library.
        /// </summary>
        public wclBluetoothRadio GetRadio()
        {
            if (wclBluetoothManager == null)
            {
                return null;
            }
            int i;
            for (i = 0; i < wclBluetoothManager.Count; i++)
            {
                if (wclBluetoothManager[i].Available)
                {
                    return wclBluetoothManager[i];
                }
            }
            return null;
        }

        public bool IsAvailable()
        {
            // True exactly when GetRadio finds an available radio.
            return GetRadio() != null;
        }


        // 打开蓝牙
        public int TurnOn()
        {
            // Returns -1 when no available radio is found after Initialize; otherwise the radio's
            // TurnOn result.
            _logger.Info("bluetooth turn on");
            Initialize();
            int rect = -1;
            wclBluetoothRadio radio = GetRadio();
            if (radio != null)
            {
                rect = radio.TurnOn();
            }
            return rect;
        }

        // 关闭蓝牙
        public int TurnOff()
        {
            _logger.Info("bluetooth turn off");
            // The radio is turned off before CloseAll, which sets the manager to null. The result
            // is -1 when no radio is found.
            int rect = -1;
            wclBluetoothRadio radio = GetRadio();
            if (radio != null)
            {
                rect = radio.TurnOff();
            }
            CloseAll();
            return rect;
        }

        /// <summary>
        /// Stops any running beacon first, then requires an active manager with exactly one radio.
        /// More than one radio throws a message-less Exception to whoever called this; none logs
        /// and returns. A Listen failure is only logged, and the beacon still starts when
        /// IsStartBeacon is set.
        /// </summary>
        public void BeginListen () {
            EndListen();
            if (!wclBluetoothManager.Active) {
                _logger.Error("Bluetooth Manager was not opened ");
                return;
            }
            if (wclBluetoothManager.Count > 1)
            {
                // Raised only when Count exceeds 1; the earlier Active check has already passed.
                throw new Exception();
            }
           else if (wclBluetoothManager.Count == 0)
            {
                _logger.Error("No one Bluetooth Radio found ");
                return;
            }
            Radio = GetRadio();
            if (Radio != null)
            {
                /// 监听连接
                Server.Authentication = true;
                Server.Encryption = false;
                Server.Service = wclUUIDs.SerialPortServiceClass_UUID;
                Server.ServiceName = SERVICE_NAME;
                var rect = Server.Listen(Radio);
                if (rect != wclErrors.WCL_E_SUCCESS)
                {
                    _logger.Info("LENOVOPOST Error: 0x" + rect.ToString("X8"));
                }
            }
            // Beacon data is rebuilt before every start, so advertising reflects the current state
            // of EvritraBusiness.
            if (EvritraBusiness.IsStartBeacon)
            {
                mBeacon.BuildBeaconData();
                //开始广播 
                mBeacon.StartBeacon(Radio);
            }
        }

        /// <summary>
        /// Concatenates two arrays, first then second; for lengths 3 and 2 the result has 5 bytes,
        /// with second copied starting at offset 3.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }

        /// <summary>
        /// Stops only the beacon; the RFCOMM server keeps listening.
        /// </summary>
        public void EndListen()
        {
            mBeacon.StopBeacon();
        }

        /// <summary>
        /// Guards in order: manager present, watcher present, manager active, at least one radio.
        /// The watcher then starts on radio index 0, not on GetRadio's choice. Exceptions are
        /// logged and swallowed. This runs 1000 ms after the manager opens or a radio becomes
        /// available.
        /// </summary>
        public void SearchStart()
        {
            try {
                if (this.wclBluetoothManager == null) {
                    _logger.Warn("wclBluetoothManager was null");
                    return;
                }
                if (this.wclBluetoothLeBeaconWatcher == null) {
                    _logger.Warn("wclBluetoothLeBeaconWatcher was null");
                    return;
                }
                if (!wclBluetoothManager.Active) {
                    _logger.Warn("Bluetooth Manager was not opened");
                    return;
                }
                if (wclBluetoothManager.Count <= 0) {
                    _logger.Warn("No one Bluetooth Radio found");
                    return;
                }
                _logger.Warn(string.Format("Bluetooth watch {0}", wclBluetoothLeBeaconWatcher.Monitoring));
                int rect = wclBluetoothLeBeaconWatcher.Start(this.wclBluetoothManager[0]);
                if (rect != wclErrors.WCL_E_SUCCESS) {
                    _logger.Info("Error: 0x" + rect.ToString("X8"));
                    if (rect == 0x50005) {
                        this.BlueState = 0;
                    }
                } else {
                    this.BlueState = 1;
                }

            } catch (Exception e) {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Needs an active manager; a Stop failure is only logged.
        /// </summary>
        public void SearchStop ()
        {
            if (!wclBluetoothManager.Active)
            {
                _logger.Info("Bluetooth Manager was not opened");
                return;
            }
            int rect = this.wclBluetoothLeBeaconWatcher.Stop();
            if (rect != wclErrors.WCL_E_SUCCESS)
            {
                _logger.Info("Error: 0x" + rect.ToString("X8"));
            }
        }

        /// <summary>
        /// After notifying listeners, SearchStart runs 1000 ms later. When the watcher reports
        /// started, BeginListen follows another 1000 ms after that.
        /// </summary>
        private void wclBluetoothManager_AfterOpen(object sender, EventArgs e) {
            if (this.OnBlueDeviceStateChanged != null) {
                this.OnBlueDeviceStateChanged.Invoke(true);
            }
            //开始
            DelayWorker.DelayInvoke(1000, new Action(() => {
                SearchStart();
            }));
        }
        private void wclBluetoothManager_BeforeClose(object sender, EventArgs e) {
            _logger.Info("wclBluetoothManager_BeforeClose");
        }
        /// <summary>
        /// An available radio follows the same path as AfterOpen. An unavailable one only raises
        /// false; the watcher is not stopped here.
        /// </summary>
        private void wclBluetoothManager_OnStatusChanged(object Sender, wclBluetoothRadio Radio) {
            string status;
            if (Radio.Available) {
                if (this.OnBlueDeviceStateChanged != null) {
                    this.OnBlueDeviceStateChanged.Invoke(true);
                }
                //开始
                DelayWorker.DelayInvoke(1000, new Action(() => {
                    SearchStart();
                }));
                status = "AVAILABLE";
            } else {
                status = "UNAVAILABLE";
                if (this.OnBlueDeviceStateChanged != null) {
                    this.OnBlueDeviceStateChanged.Invoke(false);
                }
            }
            _logger.Info("wclBluetoothManager_OnStatusChanged " + status);
        }

        /// <summary>
        /// 暂时废弃，因为这会阻塞住UI线程
        /// </summary>
        /// <param name="Address"></param>
        /// <returns></returns>
        private string GetRealRemoteName(Int64 Address) {   
            // Returns the empty string when no radio is available; otherwise whatever
            // GetRemoteName leaves in remoteName, with a warning if the call fails.
            wclBluetooth.wclBluetoothRadio radio = GetRadio();
            string remoteName = String.Empty;
            if (radio !=null  && radio.GetRemoteName(Address, out remoteName) != wclErrors.WCL_E_SUCCESS) {
                _logger.Warn("no find remote name");
            }
            return remoteName;
        }
         

        /// <summary>
        /// 扫表到广播包时候触发
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Address"></param>
        /// <param name="Timestamp"></param>
        /// <param name="Rssi"></param>
        /// <param name="CompanyId"></param>
        /// <param name="Data"></param>
        private void wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame(
            object Sender, Int64 Address, Int64 Timestamp, SByte Rssi, UInt16 CompanyId, Byte[] Data)
        {
            //扫描到外设广播包
            if (CompanyId != COMPANY_ID)
            {
                return;
            }
            /// [PC Data] beacon
            /// FFFFFFFFFFFF000418B853E0000000000000
            /// [Phone Data] beacon
            /// 08F1B100000000000E13
            UInt64 reqID,blueaddr;
            // Three layouts are told apart by byte 0 and bytes 6 and 7. A phone frame has at least
            // 8 bytes, Data[6] below 10 and Data[0] not 0xff. A frame starting with 0xff with
            // zeros at 6 and 7 carries a request id and phone info. Any other 0xff frame is a PC
            // frame, and every remaining frame is dropped. The defaults of 1 are used only when no
            // branch overwrites them.
            reqID = 0;
            blueaddr = 0;
            string remName = null;
            string phoneInfo = string.Empty;
            int nCollector = 1;
            int nSeq = 1;
            try
            {
                // Frame bytes 0..5 are reversed, so the first frame byte becomes the most
                // significant. For example, 11 22 33 44 55 66 becomes 66 55 44 33 22 11 00 00,
                // which reads as 0x112233445566.
                if (Data.Length >= 8 && Data[6] < 10 && Data[0] != 0xff)
                {
                    nCollector = Data[6];
                    nSeq = Data[7];
                    //手机
                    Array.Clear(g_bsaddr, 0, 8);
                    Buffer.BlockCopy(Data, 0, g_bsaddr, 0, 6);
                    Array.Reverse(g_bsaddr, 0, 6);
                    blueaddr = BitConverter.ToUInt64(g_bsaddr, 0);
                    // Only sequence 1 carries a second address (the request id) at bytes 8..13, so
                    // its name part starts at 14. Other sequences start the name part at 8, which
                    // matches the offset given to CollectionPartName below.
                    if (nSeq == 1)
                    {
                        Array.Clear(g_bsaddr, 0, 8);
                        Buffer.BlockCopy(Data, 8, g_bsaddr, 0, 6);
                        Array.Reverse(g_bsaddr, 0, 6);
                        reqID = BitConverter.ToUInt64(g_bsaddr, 0);
                        
                        int nameLength = EvritraBusiness.GetZeroByteLength(Data, 14);
                        remName = Encoding.UTF8.GetString(Data, 14, nameLength);
                    }
                    else
                    {
                        int nameLength = EvritraBusiness.GetZeroByteLength(Data, 8);
                        remName = Encoding.UTF8.GetString(Data, 8, nameLength);
                    }
                    // In demo mode the frame is parsed but neither checked nor registered.
                    if (EvritraBusiness.IsBlueToothDemo)
                    {
                        return;
                    }
                }
                else if (Data.Length >= 8 && Data[6] == 0 && Data[7] == 0)
                {
                    // Reads the first 8 bytes as a little-endian UInt64, including the leading
                    // 0xff.
                    reqID = BitConverter.ToUInt64(Data, 0);
                    phoneInfo = Encoding.UTF8.GetString(Data, 8, Data.Length - 8);
                    _logger.Info(string.Format("scan.bluetooth ..addr:{0} <{1}> ({2})",
                                               reqID.ToString("X"), phoneInfo, remName));
                }
                else
                {
                    // Frames not starting with 0xff land here when shorter than 8 bytes or when
                    // Data[6] is 10 or more, and are dropped. An empty frame throws on Data[0] and
                    // is caught below.
                    if (Data[0] == 0xff)
                    {
                        if (!EvritraBusiness.IsScanPC)
                        {
                            return;
                        }
                        //PC蓝牙
                        nCollector = Data[8];
                        nSeq = Data[7];
                        // Only a frame with both values above 3 is dropped; for example, count 4
                        // with sequence 2 still passes.
                        if (nCollector > 3 && nSeq > 3)
                        {
                            //与主线程时间不同步，跳过错误包
                            return;
                        }
                        Array.Clear(g_pcaddr, 0, 8);
                        // Bytes 1..6 are copied without reversal, so Data[1] is least significant.
                        // For example, 11 22 33 44 55 66 reads as 0x665544332211.
                        Buffer.BlockCopy(Data, 1, g_pcaddr, 0, 6);
                        UInt64 pcAddr = BitConverter.ToUInt64(g_pcaddr, 0);
                        reqID = pcAddr;
                        int nameLength = EvritraBusiness.GetZeroByteLength(Data, 9);
                        remName = Encoding.UTF8.GetString(Data, 9, nameLength);
                        // Only a None result from CheckExistBeacon leads to name collection and
                        // registration. For PC frames, blueaddr is still 0 here.
                        var state = blueConns.CheckExistBeacon(reqID, Address, blueaddr, Rssi);
                        if (state == EmBlueState.None)
                        {
                            BlueToothQueue.CollName coll = blueConns.CollectionPartName(pcAddr, reqID, nCollector, nSeq, Data, 9);
                            if (coll != null)
                            {
                                // PC peers are registered with a zero sender address and the empty
                                // phoneInfo, since no PC branch sets it.
                                blueConns.RegisterLocateClient(null,  /*  unicastAddress */
                                                               coll.blueaddr,  /* 对面的蓝牙地址 */
                                                               Address,   /*  客户端的蓝牙地址 */ 
                                                               0,      /* client心跳包 */
                                                               coll.RemoteName,   /* 远程的名称 */
                                                               phoneInfo, /* pc只有手机信息 */
                                                               EmEndType.Pc  /* 终端类型 */);
                                _logger.Info(string.Format("scan[pc].. <{0}> ({1})", coll.blueaddr.ToString("X"), coll.RemoteName));
                            }
                        }
                    }
                    return;
                }
            }
            catch (Exception exc)
            {
                // A frame too short for its layout is dropped, not registered half-parsed.
                _logger.Error(exc);
                return;
            }
            
            ///过滤自己
            {
                // CheckExistBeacon runs for every frame that got this far. Only a None result on a
                // non-0xff frame collects the name part and registers a Phone endpoint, with
                // blueaddr as the sender address.
                var state = blueConns.CheckExistBeacon(reqID, Address, blueaddr, Rssi);
                if (state == EmBlueState.None && Data[0] != 0xff)
                {
                    BlueToothQueue.CollName coll = blueConns.CollectionPartName(blueaddr, reqID, nCollector, nSeq, Data, (nSeq == 1 ? 14: 8));
                    if (coll != null)
                    {
                        blueConns.RegisterLocateClient(null,  /*  unicastAddress */
                                                       coll.blueaddr,  /* 对面的蓝牙地址 */
                                                       Address,   /*  客户端的蓝牙地址 */ 
                                                       blueaddr,      /*发送端蓝牙地址 */ 
                                                       coll.RemoteName,   /* 远程的名称 */
                                                       phoneInfo, /* pc只有手机信息 */
                                                       EmEndType.Phone  /* 终端类型 */);
                    }
                }
            }
        }

        private void Client_OnDestroyProcessor(object Sender, wclClientDataConnection Connection) {
            _logger.Info("Client_OnDestroyProcessor");
        }
        /// <summary>
        /// Sender is cast to wclRfCommClient because Connect wires this handler only on
        /// wclRfCommClient instances.
        /// </summary>
        private void Client_OnCreateProcessor(object Sender, wclClientDataConnection Connection) {
            var client = (wclRfCommClient)Sender;
            _logger.Info(String.Format("Client_OnCreateProcessor {0}",  client.Address.ToString("X")));
        }

        /// <summary>
        /// Removes the client from the locate registry by its connection object.
        /// </summary>
        private void Client_OnDisconnect(object Sender, int Reason) {
            var client = (wclRfCommClient)Sender;
            _logger.Info(String.Format("Client_OnDisconnect  {0}", client.Address.ToString("X")));
            blueConns.UnRegisterLocateClient(client);
        }

        /// <summary>
        /// The endpoint is looked up by the client's address. Success marks it BlueTooth_Connected.
        /// Failure marks it BlueTooth_ConnectFailed unless it is already DisConnecting, backdates
        /// LastActiveTime, and maps known error codes. The event is raised in every case, even when
        /// endpoint is null.
        /// </summary>
        private void Client_OnConnect(object Sender, int Error) {
            var client = (wclRfCommClient)Sender;

            var endpoint = blueConns.Find((UInt64)client.Address);
            _logger.Info(String.Format("Client_OnConnect: getinfo {0}  Error:{1} {2}", client.Address.ToString("X"), Error.ToString("X"), endpoint));

            if (endpoint != null) {
                if (Error == wclErrors.WCL_E_SUCCESS) {
                    endpoint.ConntionState = EmConnState.BlueTooth_Connected;
                } else {
                   if (endpoint.ConntionState != EmConnState.DisConnecting) {
                        endpoint.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                    }
                    endpoint.LastActiveTime = DateTime.Now.AddSeconds(-6); //这一秒里搜不到端点

                    //请求超时
                    if (Error == 0x50020) {
                        endpoint.BlueErrorCode = EmBlueErrorCode.TimeOut;
                    //连接被断开
                    } else if (Error == 0x50016 ||
                                Error == 0x50041) {
                        endpoint.BlueErrorCode = EmBlueErrorCode.BrokenNeedRestart;
                        //设备正忙，正在被另外一个进程使用着。
                    } else if(Error == 0x50034 || Error == 0x50029) {
                        _logger.Info(String.Format("蓝牙正在被使用 {0}", Error.ToString("X")));
                        // A busy radio disconnects the endpoint's BlueClient, using a second
                        // lookup by the same address.
                        var endp = blueConns.Find((UInt64)client.Address);
                        if (endp != null) {
                            DisConnect(endp);
                        }
                    }
                    //一般是说不兼容
                    else if (Error == 0x50035) {
                        _logger.Info(String.Format("协议可能不一致 {0}", Error.ToString("X")));
                    } else {
                        _logger.Info(String.Format("其他异常情况 {0}", Error.ToString("X")));
                    }
                }
            }
            //Action
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                if (this.OnClientConnected != null) {
                    this.OnClientConnected.Invoke(endpoint, Error);
                }
            }));
        }

        /// <summary>
        /// Decodes per sender like Server_OnData, but every popped message is read as text; file
        /// messages are not distinguished on this side.
        /// </summary>
        private void Client_OnData(object Sender, byte[] Data) {
            MessageDecoder decoder;
            decoder = MessageDecoder.GetInstance(Sender);
            if (!decoder.DecodeData(Data)) {
                return;
            }
            var client = (wclRfCommClient)Sender;
            // One chunk can complete several messages, so the queue is drained.
            while (decoder.CanPop) {
                var msg = decoder.PopData().GetText();
                if (TransManager.IsLogDetail) {
                    // Only the first 15 characters are logged, and only when detailed logging is
                    // on.
                    _logger.Info(String.Format("Client_OnData [{0}] {1}...", client.Address.ToString("X"), msg.Substring(0, Math.Min(15, msg.Length))));
                }
                try {
                    if (this.OnClientReviceData != null) {
                        // The endpoint is looked up only when a handler is subscribed; a message
                        // from an unknown address is logged and dropped.
                        var endpoint = blueConns.Find((UInt64)client.Address);
                        if (endpoint != null) {
                            this.OnClientReviceData.Invoke(endpoint, msg);
                        } else {
                            _logger.Error("can not find bluetooth");
                        }
                    }
                } catch (Exception e) {
                    _logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Connects with authentication on, encryption off, a 10000 ms timeout, channel 0 and the
        /// SERIALPORTSERIVCECLASS service, via the radio from GetRadio. The returned code only
        /// covers starting the call; the outcome is also delivered to Client_OnConnect as its
        /// Error.
        /// </summary>
        private int ConnectToService(wclRfCommClient Client) {
            int rect = -1;
            wclBluetooth.wclBluetoothRadio radio = GetRadio();
            Client.Authentication = true;
            Client.Encryption = false;
            Client.Timeout = 10000;   ///ms
            Client.Channel = 0;
            Client.Service = SERIALPORTSERIVCECLASS;
            rect = Client.Connect(radio);
            if (rect != wclErrors.WCL_E_SUCCESS) {
                _logger.Error("Error: 0x" + rect.ToString("X8"));
            }
            return rect;
        }

        /// <summary>
        /// Listening and beacon advertising begin 1000 ms after the watcher reports started.
        /// </summary>
        private void wclBluetoothLeBeaconWatcher_OnStarted(object sender, EventArgs e) {
            _logger.Info("wclBluetoothLeBeaconWatcher_OnStarted ");
            DelayWorker.DelayInvoke(1000, new Action(() => {
                BeginListen();
            }));
        }

        private void wclBluetoothLeBeaconWatcher_OnStopped(object sender, EventArgs e) {
            _logger.Info("wclBluetoothLeBeaconWatcher_OnStopped ");
        }

        #region GattClient

        /// <summary>
        /// Creates the endpoint's GattClient and wires its handlers only once, then points it at
        /// ActiveAddress each call. A Connect failure is only logged.
        /// </summary>
        internal void NotifyPhoneEnd(ShareEndUser btep, string tranInfo) {
            if (btep.GattClient == null) {
                btep.GattClient = new wclGattClient();
                btep.GattClient.OnConnect += new wclClientConnectionConnectEvent(GattClient_OnConnect);
                btep.GattClient.OnDisconnect += new wclClientConnectionDisconnectEvent(GattClient_OnDisconnect);
            }

            btep.GattClient.Address = btep.ActiveAddress;
            var radio = GetRadio();
            ushort wVersion;
            // On Windows 10 with wVersion 1607 or higher, the peer is unpaired before connecting;
            // other versions connect without unpairing.
            if (wclHelpers.wclGetWinVer(out wVersion) == wclWinVer.wvWin10 && wVersion >= 1607) {
                radio.RemoteUnpair(btep.GattClient.Address);
            }
            int Error = btep.GattClient.Connect(radio);
            if (Error != wclErrors.WCL_E_SUCCESS) {
                _logger.Info(string.Format(" NotifyPhoneEnd Error{0}", Error));
            }
            btep.GattClient.Connect(GetRadio());
        }

        /// <summary>
        /// Runs even when Error is not success, since the code only logs it. It reads services from
        /// the device, logs each UUID (short ones as 4 hex digits), reads the characteristics of
        /// one service, and writes the SSID to the first characteristic. Any failure code logs and
        /// returns, and exceptions are logged by the catch.
        /// </summary>
        private void GattClient_OnConnect(object Sender, int Error) {
            _logger.Info("GattClient_OnDisconnect");
            if (Error != wclErrors.WCL_E_SUCCESS) {
                _logger.Info(string.Format("GattClient_OnDisconnect Error {0}", Error));
            }
            var options = wclGattOperationFlag.goReadFromDevice;
            wclGattService[] Services;
            try {
                var gattClient = (wclGattClient)Sender;
                int rect = gattClient.ReadServices(options, out Services);
                if (rect != wclErrors.WCL_E_SUCCESS) {
                    _logger.Error("Error: 0x" + rect.ToString("X8"));
                    return;
                }

                if (Services == null) {
                    return;
                }

                foreach (var Service in Services) {
                    string uuid;
                    if (Service.Uuid.IsShortUuid) {
                        uuid = Service.Uuid.ShortUuid.ToString("X4");
                    } else {
                        uuid = Service.Uuid.LongUuid.ToString();
                    }
                    _logger.Info(String.Format("s2 {0} {1} {2}", uuid, Service.Uuid.IsShortUuid.ToString(), Service.Handle.ToString("X4")));
                }

                // Read all characteristics of the service
                wclGattCharacteristic[] Characteristics;
                // The third service in ReadServices' order (index 2) is chosen, so the result
                // depends on the order the device reports.
                wclGattService service = Services[2];
                rect = gattClient.ReadCharacteristics(service, options, out Characteristics);
                if (rect != wclErrors.WCL_E_SUCCESS) {
                    _logger.Error("Error: 0x" + rect.ToString("X8"));
                    return;
                }
               
                if (Characteristics == null) {
                    return;
                }

                int i = 0;
                foreach (var Characteristic in Characteristics) {
                    if (Characteristic.Uuid.IsShortUuid) {
                        Characteristic.Uuid.ShortUuid.ToString("X4");
                    } else {
                        Characteristic.Uuid.LongUuid.ToString();
                    }
                }

                _logger.Info("读取第一个属性");
                // i is never changed after being set to 0, so this is always the first
                // characteristic.
                var sCharacteristic = Characteristics[i];
                var ssid = EvritraBusiness.GetSSID();
                var bytes = Encoding.UTF8.GetBytes(ssid);
                
               // The SSID goes out as UTF-8 bytes with no protection level.
               rect = gattClient.WriteCharacteristicValue(sCharacteristic, bytes, wclGattProtectionLevel.plNone);
                if (rect != wclErrors.WCL_E_SUCCESS) {
                    _logger.Error("Error: 0x" + rect.ToString("X8"));
                    return;
                }
            } catch (Exception e) {
                _logger.Error(e);
            }
        }

        private void GattClient_OnDisconnect(object Sender, int Reason) {
            _logger.Info("GattClient_OnDisconnect");
        }
        #endregion

        #region client

        /// <summary>
        /// Does nothing and returns -1 when the endpoint's BlueClient is already connected.
        /// Otherwise a fresh client is built with all five handlers and addressed by ReadIPAddr. It
        /// is stored in ClientSelf and the endpoint is marked BlueTooth_Connecting whatever
        /// ConnectToService returned; Client_OnConnect later sets the final state.
        /// </summary>
        internal int Connect(ShareEndUser bendpoint) {
            int rect = -1;
            if (!bendpoint.BlueClient.IsConnected) {
                wclRfCommClient client = new wclRfCommClient();
                client.OnConnect += new wclClientConnectionConnectEvent(Client_OnConnect);
                client.OnData += new wclConnectionDataEvent(Client_OnData);
                client.OnDisconnect += new wclClientConnectionDisconnectEvent(Client_OnDisconnect);
                client.OnCreateProcessor += new wclClientConnectionProcessorEvent(Client_OnCreateProcessor);
                client.OnDestroyProcessor += new wclClientConnectionProcessorEvent(Client_OnDestroyProcessor);
                client.Address = (Int64)bendpoint.ReadIPAddr;
                rect = ConnectToService(client);
                bendpoint.BlueClient.ClientSelf = client;
                bendpoint.ConntionState = EmConnState.BlueTooth_Connecting;
                _logger.Warn("开始连接一个client Connect");
            }
            return rect;
        }

        internal int DisConnect(ShareEndUser bendpoint) {
            // Closes through the endpoint's BlueClient and returns its result.
            return bendpoint.BlueClient.DisConnect();
        }

        internal int SendMessageFile(ShareEndUser bendpoint, string filename) {
            // The file is serialized into one byte message and sent over the endpoint's client
            // like text.
            return SendMessage(bendpoint, MessageEncoder.SerializeFileMessage(filename));
        }

        internal int SendMessage(ShareEndUser bendpoint, string msg, int client1server2 = 0) {

            // With detailed logging on, the whole unserialized text is logged before it is
            // encoded.
            if (TransManager.IsLogDetail) {
                _logger.Debug(string.Format("sendmessage {0}", msg));
            }
            return SendMessage(bendpoint, MessageEncoder.SerializeText(msg), client1server2);
        }

        /// <summary>
        /// Messages go out only through the endpoint's own BlueClient. Null endpoints and
        /// unconnected clients are logged and return -1; otherwise the write's result, 0 on success.
        /// </summary>
        private int SendMessage(ShareEndUser bendpoint, byte[] msg, int client1server2 = 0) {
            int rect = -1;
            if (bendpoint == null) {
                _logger.Info("Client may has conn error. bendpoint is null");
                return rect;
            }
            if (!bendpoint.BlueClient.IsConnected) {
                _logger.Info("Client may has conn error. BlueClient is not isConnect");
                _logger.Info(bendpoint.BlueClient.DetailInfo());
                return rect;
            }
            return bendpoint.BlueClient.SendMessage(msg);
        }
        #endregion
        #endregion
    }
}
