/*
 * Serves as the single entry point through which the UI drives Bluetooth discovery, Wi-Fi
 * connections and file transfers, and through which it hears back via events. Initilize hooks
 * callbacks from TransManager, BlueToothDevice and BlueToothQueue into this class, then probes
 * hardware with ResetDevice, so it must run before the other calls. The private deviceState flags
 * record Bluetooth and Wi-Fi availability and are updated by ResetDevice, Connect and the
 * Bluetooth callback. Several raise methods marshal onto the WPF dispatcher so handlers run on the
 * UI thread, while others raise events on whatever thread called them. Control commands such as
 * key presses, settings and screen modes are serialized as compact JSON and sent through the Wi-Fi
 * command channel.
 */
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static Communication.WifiDirectServer;

namespace Communication
{
    /// <summary>
    /// Implements ICommunication as a singleton; the constructor is private, so callers reach it
    /// only through Instance.
    /// </summary>
    public class CommunicationLayer : ICommunication
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created on the first read of Instance and returned unchanged afterwards.
        /// </summary>
        private static CommunicationLayer _instance;

        private CommunicationLayer()
        {
        }

        /// <summary>
        /// Creates the instance on first read and returns that same object on every later read.
        /// </summary>
        public static CommunicationLayer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CommunicationLayer();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Carries the user and whether it is connected, raised synchronously on the thread that
        /// delivered the Bluetooth search result.
        /// </summary>
        public event Action<ShareEndUser, bool> OnDeviceListChanged;

        /// <summary>
        /// Raised on the UI dispatcher, asynchronously, whenever BlueToothQueue raises its own
        /// OnLongDistanced.
        /// </summary>
        public event Action<ShareEndUser> OnLongDistanced;

        /// <summary>
        /// Carries the whole deviceState flag set after a Bluetooth availability change, raised on
        /// the callback's thread.
        /// </summary>
        public event Action<EmDeviceState> OnDeviceStateChanged;

        /// <summary>
        /// Raised on the UI thread with the whole flag set once WLAN is found switched on.
        /// </summary>
        public event Action<EmDeviceState> OnWifiDeviceOpend;

        public event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged; //主要关于UI状态

        public event Action<TransferInfo> OnFileTransferStatusChanged;

        public event Action<TransferInfo> OnReceiveTransInfo;

        public event Action<Dictionary<string, string>> OnSettingConfigChanged;

        /// <summary>
        /// Reads through to TransManager on every access, so the value changes after Connect calls
        /// SessionCreateNew.
        /// </summary>
        public string SessionId { get { return TransManager.Instance.SessionId; } }

        /// <summary>
        /// Must run once before any other member: it casts the integer argument to
        /// EMApplicationMode, subscribes to the transfer and Bluetooth callbacks, calls
        /// TrimIdleStart on the queue, probes hardware through ResetDevice, and only then
        /// initializes the Wi-Fi wrapper.
        /// </summary>
        public void Initilize(int type)
        {
            EvritraBusiness.Initialize();
            EvritraBusiness.AppModel = (EMApplicationMode)type;
            TransManager.Instance.Initialize();
            TransManager.Instance.RevicedTransRequest += Instance_OnReviceTransRequest;
            BlueToothDevice.GetInstance().Initialize();
            BlueToothDevice.GetInstance().OnBlueDeviceStateChanged += CommunicationLayer_OnBlueDeviceStateChanged;
            BlueToothQueue.GetInstance().TrimIdleStart();
            BlueToothQueue.GetInstance().OnSearchedEndPoint += CommunicationLayer_OnSearchedEndPoint;

            BlueToothQueue.GetInstance().OnLongDistanced += CommunicationLayer_OnLongDistanced;
            //先在前台按照定义，获取硬件情况上报
            //获取目前蓝牙 WIFI 可用状态
            this.ResetDevice();

            WifiWraper.GetInstance().Initialize();
            _logger.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            // Local addresses are logged only when TransManager.IsLogDetail is set.
            if (TransManager.IsLogDetail) { _logger.Debug($"bluraddr:{EvritraBusiness.LocalBlueAddrString}"); };
            if (TransManager.IsLogDetail) { _logger.Debug($"wifiaddr:{EvritraBusiness.LocalWifiAddr}"); };
            _logger.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^");
        }

        /// <summary>
        /// Sets or clears only the BlueAvailable bit and leaves WifiAvailable as it was; for
        /// example WifiAvailable|BlueAvailable with available=false becomes WifiAvailable. The
        /// event is raised directly, not through the dispatcher.
        /// </summary>
        private void CommunicationLayer_OnBlueDeviceStateChanged(bool available)
        {
            if (available) deviceState |= EmDeviceState.BlueAvailable;
            else deviceState &= ~(EmDeviceState.BlueAvailable);
            if (OnDeviceStateChanged != null) OnDeviceStateChanged(deviceState);
        }

        internal void FireWIFIStatusChanged(EmDeviceState state)
        {
            _logger.Debug($"FireWIFIStatusChanged {state} ");
            // Off the UI thread the method re-posts itself to the dispatcher and returns, so
            // handlers run only on the UI thread; this requires Application.Current to exist.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<EmDeviceState>(FireWIFIStatusChanged), state);
                return;
            }
            if (OnWifiDeviceOpend != null) OnWifiDeviceOpend(state);
        }

        private void CommunicationLayer_OnLongDistanced(ShareEndUser usr)
        {
            if (OnLongDistanced != null)
            {
                // Posts even when already on the UI thread, so handlers always run later rather
                // than inside this call.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(OnLongDistanced, usr);
            }
        }

        /// <summary>
        /// 初始化网络权限，静默更改，此操作可能超过3秒
        /// </summary>
        public void ResetDevice()
        {
            // Blocks the calling thread: Bluetooth is started and its flag set from IsAvailable,
            // then if WLAN is off it is switched on and the thread sleeps 2 seconds before
            // rechecking, so callers such as Initilize and OpenBlueTooth can take more than 2
            // seconds.
            BlueToothDevice.GetInstance().StartWorking(true);
            if (!BlueToothDevice.GetInstance().IsAvailable())
            {
                _logger.Error("蓝牙设备未开启");
                deviceState &= ~(EmDeviceState.BlueAvailable);
            }
            else
            {
                deviceState |= EmDeviceState.BlueAvailable;
            }
            if (!WifiWraper.GetWlanState())
            {
                WifiWraper.ChangeWlanState(true);
                _logger.Error("延时启动网络连接");
                System.Threading.Thread.Sleep(2000);
                if (WifiWraper.GetWlanState())
                {
                    deviceState |= EmDeviceState.WifiAvailable;
                    FireWIFIStatusChanged(deviceState);
                }
            }

            // The final Wi-Fi flag is chosen from three cases: WLAN still off clears it; another
            // hotspot open sets OccupyByOther and clears it; otherwise OccupyByOther is reset and
            // the flag set.
            if (!WifiWraper.GetWlanState())
            {
                deviceState &= ~(EmDeviceState.WifiAvailable);
            }
            else if (!EvritraBusiness.CheckOtherHotSpotIsOpen())
            {
                EvritraBusiness.OccupyByOther = false;
                deviceState |= EmDeviceState.WifiAvailable;
            }
            else
            {
                EvritraBusiness.OccupyByOther = true;
                _logger.Error("Wifi 设备已经被其他应用占用");
                EvritraBusiness.OccupyByOther = true;
                deviceState &= ~(EmDeviceState.WifiAvailable);
            }
        }

        /// <summary>
        /// Bit flags of EmDeviceState; each bit is set with |= and cleared with &amp;= ~, so
        /// Bluetooth and Wi-Fi availability change independently of each other.
        /// </summary>
        private EmDeviceState deviceState;

        public EmDeviceState DeviceState
        {
            get { return deviceState; }
        }

        /// <summary>
        /// Stops Bluetooth work before closing the Bluetooth and Wi-Fi connections; deviceState
        /// keeps its last value.
        /// </summary>
        public void Close()
        {
            BlueToothDevice.GetInstance().StartWorking(false);
            BlueToothDevice.GetInstance().CloseAll();
            WifiWraper.GetInstance().CloseAll();
        }

        #region 外部可见函数

        public ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return BlueToothQueue.GetInstance().UIDeviceList;
        }

        public ObservableCollection<TransferInfo> GetTransferList()
        {
            return TransManager.Queue.GetAllTrans();
        }

        /// <summary>
        /// The 8 bytes of the ulong are reversed into most-significant-first order on a
        /// little-endian machine, joined as hex pairs, and the first 6 characters dropped to remove
        /// the two top bytes; for example 0x0000AABBCCDDEEFF gives 00:00:AA:BB:CC:DD:EE:FF, then
        /// AA:BB:CC:DD:EE:FF.
        /// </summary>
        public static string ConvertToRealAddr(ulong macAddress)
        {
            return string.Join(":", BitConverter.GetBytes(macAddress).Reverse().Select(b => { return b.ToString("X2"); })).Substring(6);
        }

        /// <summary>
        /// Only toggles Bluetooth work through StartWorking; unlike ResetDevice it does not update
        /// deviceState.
        /// </summary>
        public void SetBlueWork(bool work)
        {
            _logger.Info($"SetBluework {work}");
            BlueToothDevice.GetInstance().StartWorking(work);
        }

        /// <summary>
        /// 仅允许从未连接的状态重连
        /// </summary>
        /// <param name="device"></param>
        /// <param name="isRetry"></param>
        public async void Connect(ShareEndUser device, bool isRetry = false)
        {
            // Being async void, callers cannot await completion and exceptions go to the
            // synchronization context; progress is reported only through events and the device's
            // state fields. A new session is created and the device reset to None and Connecting
            // before the first await.
            _logger.Info($"开始连接 to {device} constate:{device.ConntionState} ustate:{device.UserState},wifiAddr:{device.WifiDirectAddr}, {device.WifiAddrUInt}，{ConvertToRealAddr(device.WifiAddrUInt)} {device.UserName} retry= {isRetry} blue:{device.BlueClient.IsConnected}");
            TransManager.Instance.SessionCreateNew();
            device.ConntionState = EmConnState.None;
            device.UserState = EmUserUIState.Connecting;
            // The Wi-Fi Direct address is rebuilt from WifiAddrUInt on every attempt and passed on
            // to StartWifiMantual below.
            device.WifiDirectAddr = ConvertToRealAddr(device.WifiAddrUInt);

            if (!WifiWraper.GetWlanState())
            {
                WifiWraper.ChangeWlanState(true);
                _logger.Info("延时启动网络连接");
                // The do-while tests trycnt-- > 0 after each wait, so it waits at most 5 times
                // (counter 4, 3, 2, 1, 0), up to 10 seconds, leaving early once WLAN reports on.
                // Handler exceptions are logged so they cannot end the connect.
                int trycnt = 4;
                do
                {
                    await Task.Delay(2000);
                    if (WifiWraper.GetWlanState())
                    {
                        deviceState |= EmDeviceState.WifiAvailable;
                        try { FireWIFIStatusChanged(deviceState); } catch (Exception e) { _logger.Error(e); }
                        _logger.Info("网络连接后 上报更改事件2");
                        break;
                    }
                } while (trycnt-- > 0);
            }

            // When the network changed, the peer is first told to disconnect over Bluetooth, given
            // 100 ms, disconnected, then given 400 ms more before the Wi-Fi server is considered.
            if (WifiWraper.GetInstance().IsNetChanged)
            {
                if (device.BlueClient.IsConnected)
                {
                    //先通知对方
                    BlueToothDevice.GetInstance().SendMessage(device, TransManager.Instance.BuildDisconnectMsg());
                    await Task.Delay(100);
                    BlueToothDevice.GetInstance().DisConnect(device);
                    await Task.Delay(400);
                }

                // IsNetChanged is read again after the teardown waits, so the Wi-Fi server is
                // stopped only if the flag is still set at that point.
                if (WifiWraper.GetInstance().IsNetChanged)
                {
                    _logger.Debug("网络已变化 - stop");
                    WifiWraper.GetInstance().StopWifiServer();
                }
                else
                {
                    _logger.Debug("网络未发生变化- 不断");
                }
            }

            await Task.Delay(10);

            // OccupyByOther is refreshed right before StartWifiMantual so the Wi-Fi start sees the
            // current hotspot situation.
            if (EvritraBusiness.CheckOtherHotSpotIsOpen())
            {
                EvritraBusiness.OccupyByOther = true;
            }
            else
            {
                EvritraBusiness.OccupyByOther = false;
            }
            //尝试开始wifi
            await WifiWraper.GetInstance().StartWifiMantual(true, device.WifiDirectAddr);// 第一个参数 true 为可人为参与的

            //蓝牙
            EvritraBusiness.TempIsRetry = isRetry;
            // The state was set to None above, so unless it changed during the awaits this first
            // branch runs: an open Bluetooth link gets only a Hello, with the UI state forced to
            // ConnectConfirmation, otherwise a Bluetooth connect starts. The last branch does the
            // same for any other state after logging an error.
            if ((device.ConntionState == EmConnState.None) ||
                device.ConntionState == EmConnState.Wifi_PreConnect ||
                device.ConntionState == EmConnState.BlueTooth_Connected ||
                device.ConntionState == EmConnState.Wifi_ConnectError
                )
            {
                //同时检测 当前蓝牙是否已经连接成功，如果连接成功了就只发送Hello消息
                if (device.BlueClient.IsConnected)
                {
                    //在此设置状态，以强制不使用Refused等状态
                    device.UserState = EmUserUIState.ConnectConfirmation;
                    _logger.Info("当前已经连接..");
                    TransManager.Instance.SendHello(device);
                }
                else BlueToothDevice.GetInstance().Connect(device);//注意回调触发que更新顺序
            }
            else if (device.ConntionState == EmConnState.BlueTooth_Connected)
            {
                WifiWraper.GetInstance().ConnectAdapter(device);
            }
            else
            {
                _logger.Error($"Error: 重连失败特殊情况 {device.ConntionState}");
                if (device.BlueClient.IsConnected)
                {
                    //在此设置状态，以强制不使用Refused等状态
                    device.UserState = EmUserUIState.ConnectConfirmation;
                    _logger.Info("当前已经连接..");
                    TransManager.Instance.SendHello(device);
                }
                else BlueToothDevice.GetInstance().Connect(device);
            }
        }

        /// <summary>
        /// Only the two Wi-Fi connected states count as an established link and get a user
        /// disconnect; every other state, including None, is treated as a connect in progress and
        /// cancelled.
        /// </summary>
        public void DisConnect(ShareEndUser device)
        {
            _logger.Info($"断开连接(主动){device} {device.ConntionState} {device.UserState}");
            if (device.ConntionState == EmConnState.Wifi_Connected || device.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr)
            {
                TransManager.Instance.DoUserDisconnected(device);
            }
            else
            {

                TransManager.Instance.DoUserCancelConnecting(device);

            }
        }

        /// <summary>
        /// A null package only logs a warning. Transfers start only in Wifi_Connected,
        /// BlueTooth_ConnectFailed or Wifi_Connedted_With_BlueErr; in any other state the package
        /// is dropped with a log line and the caller is not told.
        /// </summary>
        public void SendFile(ShareEndUser device, PackageBase package)
        {
            if (package == null) { _logger.Warn("发送文件状态异常"); return; }
            if (device.ConntionState == EmConnState.Wifi_Connected || device.ConntionState == EmConnState.BlueTooth_ConnectFailed || device.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr)
            {
                TransManager.Instance.StartTransPack(package, device);
            }
            else
            {
                _logger.Info($"发送文件状态异常 当前状态 {device.UserState} {device.ConntionState}");
            }
        }

        /// <summary>
        /// 取消传送
        /// </summary>
        /// <param name="tranInfo"></param>
        public void DoCancelTrans(TransferInfo tranInfo)
        {
            _logger.Debug($"取消取消Trans: {tranInfo}");
            TransManager.Instance.SendReviceCanelTrans(tranInfo);
        }

        public void DoRejectTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.SendServerRejectTrans(tranInfo);
        }

        public void DoAcceptTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.SendServerAcceptTrans(tranInfo);
        }

        /// <summary>
        /// Sends one character as compact JSON on the command channel; for example 'a' becomes
        /// {"type":7,"key":"a"}.
        /// </summary>
        public void SendKeyChar(ShareEndUser device, char c)
        {
            //更新协议, 95长连接001JSON协议调整
            string msg = new Newtonsoft.Json.Linq.JObject { ["type"] = 7, ["key"] = c.ToString() }.ToString(Newtonsoft.Json.Formatting.None);
            WifiWraper.GetInstance().CommandChnlSendMsg(device, msg);
        }

        /// <summary>
        /// Off the UI thread this posts the three-argument overload with SessionId read now, so the
        /// event carries the session current at the call; on the UI thread SessionId is read when
        /// raising.
        /// </summary>
        internal void FireConnectStatusChanged(ShareEndUser user, EmUserUIState state)
        {
            _logger.Debug($"FireConnectStatusChanged {state} {user}");
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<string, ShareEndUser, EmUserUIState>(FireConnectStatusChanged), SessionId, user, state);
                return;
            }
            if (OnDeviceConnectStatusChanged != null) OnDeviceConnectStatusChanged(SessionId, user, state);
        }

        /// <summary>
        /// Same dispatcher hop as the overload above, but the session id comes from the caller
        /// instead of TransManager.
        /// </summary>
        internal void FireConnectStatusChanged(string sessionid, ShareEndUser user, EmUserUIState state)
        {
            _logger.Debug($"FireConnectStatusChanged {state} {user}");
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<string, ShareEndUser, EmUserUIState>(FireConnectStatusChanged),sessionid, user, state);
                return;
            }

            if (OnDeviceConnectStatusChanged != null) OnDeviceConnectStatusChanged(sessionid, user, state);
        }

        /// <summary>
        /// Only reports with conn false change state: any state other than None, the two Wi-Fi
        /// connected states and DisConnecting is downgraded to BlueTooth_ConnectFailed, and a
        /// status event fires only when the UI state is already ConnectFailed. OnDeviceListChanged
        /// is raised for every report.
        /// </summary>
        private void CommunicationLayer_OnSearchedEndPoint(ShareEndUser user, bool conn)
        {
            //蓝牙搜索命令已经添加了用户，只标记掉线用户
            if (!conn) //只标记主动断开
            {
                if (user.ConntionState != EmConnState.None &&
                    user.ConntionState != EmConnState.Wifi_Connedted_With_BlueErr &&
                    user.ConntionState != EmConnState.Wifi_Connected &&
                    user.ConntionState != EmConnState.DisConnecting
                )
                {
                    user.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                }
                if (user.UserState == EmUserUIState.ConnectFailed)
                {
                    FireConnectStatusChanged(SessionId, user, user.UserState);
                }
            }
            if (OnDeviceListChanged != null) OnDeviceListChanged(user, conn);
        }

        #endregion 外部可见函数

        #region 内部回调函数

        /// <summary>
        /// Raised synchronously on the caller's thread, unlike the connect status events.
        /// </summary>
        internal void FireOnFileTransferStatusChanged(TransferInfo trInfo)
        {
            if (OnFileTransferStatusChanged != null)
            {
                OnFileTransferStatusChanged(trInfo);
            }
        }

        /// <summary>
        /// Forwards TransManager's RevicedTransRequest, subscribed in Initilize, to
        /// OnReceiveTransInfo on the same thread.
        /// </summary>
        private void Instance_OnReviceTransRequest(TransferInfo trInfo)
        {
            if (OnReceiveTransInfo != null)
            {
                OnReceiveTransInfo(trInfo);
            }
        }

        internal void FireOnSettingConfigChanged(Dictionary<string, string> settings)
        {
            if (OnSettingConfigChanged != null) OnSettingConfigChanged(settings);
        }

        #endregion 内部回调函数

        /// <summary>
        /// Wraps the single path in a one-element array and passes true as PacketLoadFiles' second
        /// argument, while the array overload below leaves that argument at its default.
        /// </summary>
        public PackageBase CreatePackageFrom(string file)
        {
            return EvritraBusiness.PacketLoadFiles(new string[] { file }, true);
        }

        public PackageBase CreatePackageFrom(string[] files)
        {
            return EvritraBusiness.PacketLoadFiles(files);
        }

        //新增功能函数
        /// <summary>
        /// 线上在线状态获取UI下发动态配置文件
        /// </summary>
        /// <param name="device"></param>
        /// <param name="keyvalues">协议key-UI设置名字，协议value值-设置的实际值</param>
        public void SendSettings(ShareEndUser device, Dictionary<string, string> keyvalues)
        {
            Newtonsoft.Json.Linq.JObject json = new Newtonsoft.Json.Linq.JObject();
            json["type"] = (int)HsProtoFileOp.sdl_setting;
            // Keys become JSON properties in enumeration order, so a key named type would replace
            // the type value set above.
            foreach (var setting in keyvalues)
            {
                if (setting.Value != null)
                {
                    if (setting.Key == "lockscreen")
                    {
                        int lockscreen = -1;
                        // TryParse writes 0 to lockscreen when parsing fails, so a non-numeric lockscreen
                        // value is sent as 0. Other keys are sent as strings, and a null value
                        // leaves its key out. For example, {"lockscreen":"1"} is sent as
                        // {"type":6,"lockscreen":1}.
                        int.TryParse(setting.Value, out lockscreen);
                        json["lockscreen"] = lockscreen;
                    }
                    else
                    {
                        json[setting.Key] = setting.Value;
                    }
                }
            }
            var msg = json.ToString(Newtonsoft.Json.Formatting.None);
            //发送到用户的体验频道
            WifiWraper.GetInstance().CommandChnlSendMsg(device, msg);
        }

        /// <summary>
        /// Turning on returns 1 after TurnOn and a full ResetDevice, which may block for 2 seconds;
        /// turning off returns TurnOff's own result and leaves deviceState unchanged.
        /// </summary>
        public int OpenBlueTooth(bool op)
        {
            if (op)
            {
                BlueToothDevice.GetInstance().TurnOn();
                ResetDevice();
                return 1;
            }
            else
            {
                return BlueToothDevice.GetInstance().TurnOff();
            }
        }

        /// <summary>
        /// 发送文件在手机上的定位命令
        /// </summary>
        /// <param name="trinfo"></param>
        public void NavPhoneFile(TransferInfo trinfo)
        {
            try
            {
                // Any exception here, including one from a null Package, is logged instead of
                // thrown.
                var json = new Newtonsoft.Json.Linq.JObject { ["type"] = (int)EmBlueMsgType.SDLNavPhoneFile, ["uuid"] = trinfo.TransId, ["filename"] = trinfo.Package.Name };
                var msg = json.ToString(Newtonsoft.Json.Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(trinfo.EndUser, msg);
            }
            catch (Exception e) { _logger.Error(e, "定位手机文件异常"); }
        }

        /// <summary>
        /// 清除蓝牙缓存
        /// </summary>
        public void ClearBlueList()
        {
            BlueToothQueue.GetInstance().ClearBlueList();
        }

        public void SetVideoStreamMode(ShareEndUser user, bool islock, bool hided)
        {
            if (user == null) return;
            try
            {
                EmPCSessionMode mode = EmPCSessionMode.UnLockAndUnTie;
                // The lock flag contributes 2 and the hide flag 1, so islock=true with hided=true
                // gives 3 and islock=true with hided=false gives 2; the result is sent as the
                // integer status.
                mode = (EmPCSessionMode)(((islock ? 2 : 0)) | (hided ? 1 : 0));
                _logger.Info($"SetVideoStreamMode {islock} {hided} {mode}");

                var json = new Newtonsoft.Json.Linq.JObject { ["type"] = (int)EmBlueMsgType.SDLPCSessionState, ["status"] = (int)mode };
                var msg = json.ToString(Newtonsoft.Json.Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
            }
            catch (Exception e) { _logger.Error(e, "发送手机状态"); }
        }

        public void PhoneOpenAsyncScreen(ShareEndUser user, bool open)
        {
            if (user == null) return;
            try
            {
                // Status is 1 to open and 0 to close; a null user returns before anything is sent.
                var json = new Newtonsoft.Json.Linq.JObject { ["type"] = (int)EmBlueMsgType.SDLPhoneAsyncScreen, ["status"] = ((open ? 1 : 0)) };
                var msg = json.ToString(Newtonsoft.Json.Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
                _logger.Info($"手机异步投屏 {msg}");
            }
            catch (Exception e) { _logger.Error(e, "发送异步投屏状态"); }
        }
        /// <summary>
        /// 获取所有支持手机列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetSupportPhoneList()
        {
            List<string> phones = new List<string>();
            try
            {
                // The supportlist value under EvritraOne is split on semicolons and blank entries
                // dropped, so "a;;b; " yields a and b. Any failure, such as a null config value,
                // is logged and the list built so far, possibly empty, is returned.
                var entries = EvritraBusiness.GetConfigByKey("EvritraOne", "supportlist").Split(';');
                for (int i = 0; i < entries.Length; i++)
                {
                    if (string.IsNullOrEmpty(entries[i]) || string.IsNullOrWhiteSpace(entries[i])) continue;
                    phones.Add(entries[i]);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return phones;
        }

        //for test only , break user conenction
        public void _TestCmdBreak(ShareEndUser user)
        {
            try
            {
                // Stops the user's command channel directly; any exception, including one from a
                // null user, is logged and not rethrown.
                user.CmdChannel.Stop();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public bool IsSupport5G()
        {
            // Delegates to the WifiDirectServer singleton's own 5G check.
            return WifiDirectServer.Instance.IsSupport5G();
        }
    }
}
