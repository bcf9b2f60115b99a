/*
 * Acts as the process-wide hub between the WPF views and CommunicationLayer: a lazily created
 * singleton whose Initialize creates the main view model and subscribes to the communication
 * layer's connection, device-list, transfer, settings, distance and radio-state events. It also
 * hooks session lock and unlock and a display-off listener, and moves the calling thread into the
 * multimedia "Pro Audio" scheduling class. The handlers turn those notifications into view-model
 * changes: starting the SDL video link on a background STA thread when a device connects, breaking
 * the link on cancel, refusal, distance or a long display-off, and showing the receive window for
 * incoming files. Most other methods forward to comlayer, so Initialize must run before them, and
 * MainView is assigned from outside before the handlers that use it fire. OnApplicationClose
 * closes the communication layer and undoes the thread scheduling set up in Initialize.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Communication;
using Communication.Model;
using Microsoft.Win32;
using NLog;
using PcToPhoneWindow.Control;
using PcToPhoneWindow.ViewModel;

namespace PcToPhoneWindow.Common
{
    public class AppManager
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing field for SDLConnState; the Connected branch of
        /// Comlayer_OnDeviceConnectStatusChanged starts a new SDL connection only while this is
        /// None, ConnectedFailed or Disconnected.
        /// </summary>
        private EmSDLConnState _sdlConnState;
        /// <summary>
        /// 单例实现
        /// </summary>
        private static AppManager _instance;

        /// <summary>
        /// Backing field for LayoutMode; ViewSwitch writes it directly, and
        /// SwitchHideFromFullScreen reads it to keep the SDL window hidden while the layout is
        /// EdgeHide.
        /// </summary>
        private EmLayoutMode layoutMode;

        public bool NeedRebuildSDL { get; set; } = true;

        /// <summary>
        /// app状态检测
        /// </summary>
        public DisplayListener displaylistener;




        /// <summary>
        /// Handle returned by AvSetMmThreadCharacteristicsA in Initialize; OnApplicationClose
        /// passes it to AvRevertMmThreadCharacteristics only when it is not IntPtr.Zero.
        /// </summary>
        IntPtr AvHandler;
        PcToPhoneWindow.View.AToWView _MainView;
        IntPtr _MainViewHandle;

        /// <summary>
        /// Win32 multimedia class scheduler call: registers the calling thread with the named task
        /// and returns a handle, or IntPtr.Zero if the registration fails.
        /// </summary>
        [DllImport("Avrt.dll", EntryPoint = "AvSetMmThreadCharacteristicsA", ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr AvSetMmThreadCharacteristicsA([MarshalAs(UnmanagedType.LPStr)] string TaskName, out uint TaskIndex);


        /// <summary>
        /// Undoes a registration made by AvSetMmThreadCharacteristicsA, given the handle it
        /// returned.
        /// </summary>
        [DllImport("Avrt.dll", EntryPoint = "AvRevertMmThreadCharacteristics", ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        public static extern bool AvRevertMmThreadCharacteristics(IntPtr Task);

        private PcToPhoneWindow.ViewModel.AToWViewModel _MainViewModel;

        /// <summary>
        /// The CommunicationLayer singleton, assigned in Initialize; the forwarding methods
        /// dereference it without a check, while GetPhoneList and GoToSleep tolerate it being null.
        /// </summary>
        private CommunicationLayer comlayer;


        /// <summary>
        /// 是否是重连
        /// </summary>
        public bool IsReconn;

        /// <summary>
        /// Public backing field of CurrentTerminalUser; writing it directly skips the
        /// PropertyChanged notification that the property setter raises.
        /// </summary>
        public ShareEndUser currentTerminalUser;

        /// <summary>
        /// Cache refreshed on every read of BluetoothIsActive from the live device state.
        /// </summary>
        private bool bluetoothIsActive;

        private View.TransFileIcon transFileIcon;

        /// <summary>
        /// Private so the only instance comes from the Instance property.
        /// </summary>
        private AppManager()
        {
        }

        /// <summary>
        /// 运行时架构
        /// </summary>
        public EmRunTimeArch RunTimeArch { get; set; }

        /// <summary>
        /// 是否是以UWP方式启动的
        /// </summary>
        public bool RunAsUWP { get; set; }

        /// <summary>
        /// 是否系统锁屏状态
        /// </summary>
        public bool IsStateInLocked { get; set; }

        /// <summary>
        /// 是否已经隐藏视频
        /// </summary>
        public bool IsVideoInHidden { get; private set; }


        /// <summary>
        /// 是否已经隐藏在系统托盘中
        /// </summary>
        public bool IsFullScreenHidden { get; private set; }

        /// <summary>
        /// 视图布局
        /// </summary>
        public bool IsLayoutChanging { get; set; }

        /// <summary>
        /// Copied once from comlayer.DeviceState in Initialize and not updated by the state-change
        /// handlers; BluetoothIsActive reads the live value instead.
        /// </summary>
        public EmDeviceState DeviceState { get; private set; }

        #region public props

        public EmLayoutMode LayoutMode
        {
            get
            {
                return layoutMode;
            }
            private set
            {
                layoutMode = value;
            }
        }

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static AppManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created on the first read of Instance; later reads return the same object.
                    _instance = new AppManager();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// 初始化配置文件，清理多余资源
        /// </summary>
        public void Initialize()
        {
            _logger.Info("***********************************************");
            _logger.Info(string.Format("*  AtoWTool Version:${0}", EvritraBusiness.GetAppVersion()));
            _logger.Info("***********************************************");
            //初始化业务类
            EvritraBusiness.Initialize();

            this.NeedRebuildSDL = true;

            // The communication layer is initialised and MainViewModel is created before any
            // handler is attached, because the handlers and the TestStatus check below dereference
            // MainViewModel.
            comlayer = CommunicationLayer.Instance;
            comlayer.Initilize(EmAppType.Ato); 
            MainViewModel = new PcToPhoneWindow.ViewModel.AToWViewModel();
            comlayer.OnDeviceConnectStatusChanged += Comlayer_OnDeviceConnectStatusChanged;
            // Only one of the two device-list handlers is attached, chosen once here; changing
            // TestStatus.ShowTestBlueList later does not swap them.
            if (MainViewModel.TestStatus.ShowTestBlueList)
            {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChangedDemo;
            }
            else {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChanged;
            }

            comlayer.OnFileTransferStatusChanged += Comlayer_OnFileTransferStatusChanged;
            comlayer.OnReceiveTransInfo += Comlayer_OnReceiveTransInfo;
            comlayer.OnSettingConfigChanged += Comlayer_OnSettingConfigChanged;
            comlayer.OnLongDistanced += Comlayer_OnLongDistanced;

            comlayer.OnDeviceStateChanged += Comlayer_OnDeviceStateChanged;
            comlayer.OnWifiDeviceOpend += Comlayer_OnWifiDeviceOpend;
            
            DeviceState = comlayer.DeviceState;

            // Lock and unlock arrive through this static event and are turned into a new video
            // stream mode by SystemEvents_SessionSwitch.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            // Display off for LongOffTime ends the link; 10 minutes as the lock-screen setting's default.
            displaylistener = new DisplayListener() { LongOffTime = TimeSpan.FromMinutes(10) };
            // When the display stays off past LongOffTime, SCDelaylistener_Changed disconnects the
            // selected device.
            displaylistener.LongOffIdead += SCDelaylistener_Changed;
            displaylistener.Register();

            uint taskIndex = 0;
            // The registration applies to the thread running Initialize only; the task index
            // output is not used, and the handle is kept for OnApplicationClose.
            AvHandler = AvSetMmThreadCharacteristicsA("Pro Audio", out taskIndex);
        }

        /// <summary>
        /// Handler for comlayer.OnWifiDeviceOpend, attached in Initialize, that marks Wi-Fi as
        /// started on the login view model.
        /// </summary>
        private void Comlayer_OnWifiDeviceOpend(EmDeviceState wifistate)
        {
            // Tests only the Wi-Fi bit, so other flags in the value do not matter. IsWiFiStart
            // is only ever set to true here, never back to false.
            if ((wifistate & EmDeviceState.WifiAvailable) != 0)
            {
                this.MainViewModel.LoginVM.IsWiFiStart = true;
            }
        }

        /// <summary>
        /// Returns the communication layer's list of supported phones; when comlayer is not yet
        /// set, or the list is null or empty, a fixed list of four model names is returned, so
        /// callers always get a non-empty list.
        /// </summary>
        public List<string> GetPhoneList()
        {
            List<string> ret = comlayer?.GetSupportPhoneList();
            if (ret == null || ret.Count == 0)
            {
                return new List<string>(new string[] { "Z6 Pro", "Z6 Pro 5G", "Z6 青春版", "Z5 Pro GT"});
            }
            return ret;
        }

        /// <summary>
        /// Handler for comlayer.OnDeviceStateChanged: with the Bluetooth flag set it makes the
        /// search control visible, without it the discovered Bluetooth list is cleared.
        /// </summary>
        private void Comlayer_OnDeviceStateChanged(EmDeviceState devicestate)
        {
            // The whole-mask comparison equals a test of the single flag, so BlueAvailable
            // combined with WifiAvailable still passes and WifiAvailable alone does not.
            if ((devicestate & EmDeviceState.BlueAvailable) == EmDeviceState.BlueAvailable)
            {
                if (!MainViewModel.LoginVM.ShowSearchControl)
                {
                    MainViewModel.LoginVM.ShowSearchControl = true;                   
                }
            }
            else {
                ClearBlueList();
            }
            // BlueToothStart is refreshed from comlayer's current state in both branches, not from
            // the devicestate argument.
            MainViewModel.LoginVM.BlueToothStart = AppManager.Instance.BluetoothIsActive;
        }

        /// <summary>
        /// 手动调用窗口关闭
        /// 内部调用动画时触发视图切换 sdl会被挡住
        /// 热键会调用窗口
        /// </summary>
        /// <param name="windowstate">窗口大小、状态变化</param>
        internal void ViewSwitch(EmLayoutMode windowstate)
        {
            // A repeated request for the current mode returns before logging or reading window
            // styles.
            if (layoutMode == windowstate)
            {
                return;
            }
            _logger.Info(string.Format("view switch to {0}- -  -   ->{1}", layoutMode, windowstate));
            layoutMode = windowstate;
            switch (layoutMode)
            {
                case EmLayoutMode.Normal:
                    break;
                case EmLayoutMode.EdgeHide:
                    break;
                case EmLayoutMode.Horizontal:
                    break;
                case EmLayoutMode.FullScreen:
                    break;
                default:
                    break;
            }
            // After each real change, logs the extended window styles of the main view and the SDL
            // window.
            DebugSDLViewState();
        }

        /// <summary>
        /// Hides or shows the main view from full screen; the IsFullScreenHidden check makes
        /// repeated calls with the same value do nothing.
        /// </summary>
        internal void SwitchHideFromFullScreen(bool ishide)
        {
            if (this.IsFullScreenHidden == ishide)
            {
                return;
            }
            if (ishide)
            {
                MainView.Visibility = Visibility.Hidden;
                // Hiding also hides the SDL video window so it does not stay on screen without the
                // main view.
                MainViewModel.HideOrShowSDLWin(true);
                this.IsFullScreenHidden = true;
            }
            else
            {
                MainView.Visibility = Visibility.Visible;
                // On show, the SDL window stays hidden while the layout is EdgeHide; only the main
                // view becomes visible.
                if (this.LayoutMode != EmLayoutMode.EdgeHide)
                {
                    MainViewModel.HideOrShowSDLWin(false);
                }
                this.IsFullScreenHidden = false;
            }
        }

        internal bool IsSupport5G()
        {
            return comlayer.IsSupport5G();
        }

        #region 视频会话

        /// <summary>
        /// 视频隐藏 默认关闭
        /// </summary>
        /// <param name="hidewindow"></param>
        public void ChangeVideoState(bool hidewindow)
        {
            // Only a real change is sent, and the stream mode always carries both the lock flag
            // and the hidden flag, so the phone receives the combined state.
            if (this.IsVideoInHidden != hidewindow)
            {
                this.IsVideoInHidden = hidewindow;
                comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked,IsVideoInHidden);
            }
        }

       

       

        #endregion


        #region 锁屏

        /// <summary>
        /// Handler for SystemEvents.SessionSwitch: lock and unlock update IsStateInLocked and, when
        /// a device is selected, resend the stream mode with the current hidden flag; all other
        /// reasons are only logged.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            _logger.Info(string.Format("Session state :{0}", e.Reason));
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                this.IsStateInLocked = true; 
                if (this.MainViewModel.SelectEndUser != null)
                {
                    comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                this.IsStateInLocked = false;
                if (this.MainViewModel.SelectEndUser != null)
                {
                    comlayer.SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
        }

        /// <summary>
        /// 打开或者关闭蓝牙
        /// 该方法不能单独操作 搜索激活 点击激活 互斥
        /// </summary>
        /// <param name="open"></param>
        internal void OpenBlueTooth(bool open)
        {
            comlayer.OpenBlueTooth(open);           
        }

        /// <summary>
        /// 进入睡眠模式 主要是自动锁屏唤醒 自动关闭蓝牙
        /// </summary>
        /// <param name="lighton"></param>
        internal void GoToSleep(bool lighton)
        {
            if (comlayer != null)
            {
                _logger.Info(string.Format("GoToSleep light ={0}", lighton));
                if (lighton)
                {
                    comlayer.OpenBlueTooth(true);
                    return;
                }
                if (this.MainViewModel.SelectEndUser != null)
                {
                    _logger.Info(string.Format("GoToSleep DisConnect ={0}", this.MainViewModel.SelectEndUser));
                    this.MainViewModel.BreakLink(false);
                }
                _logger.Debug("GoToSleep close bluetooth");
                comlayer.OpenBlueTooth(false);
            }
        }
        #endregion

        
        /// <summary>
        /// Logs every transition as "old &lt;_SDL_&gt; new" and ignores writes of the current
        /// value, so the log lists only real changes.
        /// </summary>
        public EmSDLConnState SDLConnState
        {
            get
            {
                return _sdlConnState;
            }
            set
            {
                if (_sdlConnState != value)
                {
                    _logger.Info(string.Format("{0} <_SDL_> {1}", _sdlConnState, value));
                    _sdlConnState = value;
                }
            }
        }

        /// <summary>
        /// The user argument is not consulted; the currently selected link is broken through the
        /// view model.
        /// </summary>
        private void Comlayer_OnLongDistanced(ShareEndUser user)
        {
            _logger.Info("距离太远了，断开连接");
            MainViewModel.BreakLink(false);
            
        }

        /// <summary>
        /// Only the "navbar" key is used: the value "1" shows the touch buttons and any other value
        /// hides them; all other keys are ignored.
        /// </summary>
        private void Comlayer_OnSettingConfigChanged(Dictionary<string, string> settings)
        {
            _logger.Info("三大金刚等消息");
            if (settings.ContainsKey("navbar"))
            {
                _logger.Info(string.Format("key = navbar; value = {0})", settings["navbar"]));
                MainViewModel.ShowTouchButton = settings["navbar"] == "1";
            }

        }



        #region comlayer
        /// <summary>
        /// Assigned from outside; stays null until then, and the device-list handlers show the tips
        /// window only while it is null.
        /// </summary>
        public PcToPhoneWindow.View.AToWView MainView
        {
            get
            {
                return _MainView;
            }
            set
            {
                _MainView = value;
            }
        }

        /// <summary>
        /// Native handle of the main view, read only by DebugSDLViewState.
        /// </summary>
        public IntPtr MainViewHandle
        {
            get
            {
                return _MainViewHandle;
            }
            set
            {
                _MainViewHandle = value;
            }
        }

        public PcToPhoneWindow.ViewModel.AToWViewModel MainViewModel
        {
            get
            {
                return _MainViewModel;
            }

            set
            {
                _MainViewModel = value;
            }
        }
        public WorkModel WorkModel { get; set; }
        public bool IsApServer { get; set; }

        private Communication.Model.PackageBase currentSharePacket;

        /// <summary>
        /// Raised on every assignment of CurrentSharePacket, including reassigning the same packet.
        /// </summary>
        public event Action OnSharePacketChanged;

        public Communication.Model.PackageBase CurrentSharePacket
        {
            get { return currentSharePacket; }
            set
            {
                currentSharePacket = value;
                if (OnSharePacketChanged != null)
                {
                    OnSharePacketChanged();
                }
            }
        }

        /// <summary>
        ///关闭服务器 保存状态
        /// </summary>
        public void OnApplicationClose()
        {
            _logger.Info("窗口关闭");
            comlayer.Close();
            // The handle is IntPtr.Zero when the registration in Initialize failed, so there is
            // nothing to revert.
            if (AvHandler!=IntPtr.Zero)
            {
                try
                {
                    AvRevertMmThreadCharacteristics(AvHandler);
                }
                catch (Exception)
                {

                }
            }
        }

        public void SendFile(ShareEndUser enduser, PackageBase package)
        {
             comlayer.SendFile(enduser, package);
        }

        private void TransManager_OnReviceTransRequest(TransferInfo transInfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _logger.Info("[接收端]收到数据传输请求."); 
            }));
        }
        #endregion

        #region 视图


        #endregion

        #region NotifyPropertyChanged
        /// <summary>
        /// 交换的数据 传输窗口监听
        /// </summary>
        public ShareEndUser CurrentTerminalUser
        {
            get
            {
                return currentTerminalUser;
            }
            set
            {
                // The notification is raised on every set, even when the same user is assigned
                // again.
                currentTerminalUser = value;
                OnPropertyChanged("CurrentTerminalUser");
            }
        }


        /// <summary>
        /// Raised by OnPropertyChanged; in this class only the CurrentTerminalUser setter triggers
        /// it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        #region Communication


        internal ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return comlayer.GetDeviceList();
        }

        public void Connect(ShareEndUser device,bool isRetry)
        {
            // Recorded before connecting so later ConnectCancel, ConnectFailed and NoSignal
            // notifications report under the reconnect event code or the first-connect event code.
            this.IsReconn = isRetry;
            comlayer.Connect(device,isRetry);
        }


        public void SendSettings(Dictionary<string, string> dic)
        {
            // Settings always go to the currently selected device.
            comlayer.SendSettings(MainViewModel.SelectEndUser, dic);
        }

        public void DisConnect(ShareEndUser device)
        {
            comlayer.DisConnect(device);
        }
        public void ClearBlueList()
        {
            comlayer.ClearBlueList();
        }

        /// <summary>
        /// Tips window created by a device-list handler only while this is null; nothing here sets
        /// it back to null, so it is shown at most once per run, and AppExit closes it.
        /// </summary>
        View.AToWTips aToWTips;
        /// <summary>
        /// 真正的退出
        /// </summary>
        internal void AppExit()
        {
            // The tips window is closed before the communication layer shuts down.
            if (aToWTips != null)
            {
                aToWTips.Close();
            }           
            OnApplicationClose();
        }

        internal PackageBase CreatePackageFrom(string file)
        {
            return comlayer.CreatePackageFrom(file);
        }

        internal PackageBase CreatePackageFrom(string[] files)
        {
            return comlayer.CreatePackageFrom(files);
        }

        /// <summary>
        /// 蓝牙状态判断，被动打开会调用
        /// </summary>
        public bool BluetoothIsActive
        {
            get
            {
                // Recomputed from the live device state on each read: BlueAvailable plus
                // WifiAvailable gives true, WifiAvailable alone gives false.
                bluetoothIsActive = (comlayer.DeviceState & EmDeviceState.BlueAvailable) != 0;
                return bluetoothIsActive;
            }
        }

        public string SessionId {
            get {
                return comlayer.SessionId;
            }
        }

        #endregion

        #region 隐藏开机启动项目
        public void AppSwitchOpen()
        {
          
        }

        public void AppSwitchClose()
        {
          
        }
        #endregion


        public void OnViewChange(int vi)
        {
           
        }


        public void NavPhoneFile(TransferInfo transferInfo)
        {
            comlayer.NavPhoneFile(transferInfo);
        }

        /// <summary>
        /// While this is DropToPc, Comlayer_OnReceiveTransInfo rejects new requests; the Save
        /// branch sets it around the FileDDWatcher call and puts it back to None afterwards.
        /// </summary>
        public EmDropMode DropMode;

        /// <summary>
        /// Handler for incoming transfer requests: accepts, rejects or hands them to the drag-to-PC
        /// flow, and shows or closes the shared receive window.
        /// </summary>
        private void Comlayer_OnReceiveTransInfo(TransferInfo trInfo)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Re-posts itself to the UI dispatcher with the same argument and returns, so
                // everything below runs on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action<TransferInfo>(Comlayer_OnReceiveTransInfo), trInfo);
                return;
            }
            if (DropMode == EmDropMode.DropToPc)
            {
                _logger.Info(string.Format("current operator is draging {0}",trInfo));
                // A request that arrives while a drag is in progress is rejected and removed from
                // the transfer list.
                comlayer.DoRejectTrans(trInfo);
                CommunicationLayer.Instance.GetTransferList().Remove(trInfo);
                return;
            }
            // Stays true unless the Save branch rejects; a request with any other action or
            // gesture skips both branches and still shows the window without being accepted here.
            bool dorecv = true;
            
            // One receive window is reused across requests; MessageWindow_Closed resets the field
            // to null so the next request builds a new one, and removing before adding keeps one
            // subscription.
            if (messageWindow == null)
            {
                messageWindow = new View.MessageWindow("电脑", false);
                messageWindow.Closed -= MessageWindow_Closed;
                messageWindow.Closed += MessageWindow_Closed;
            }
            
            // An explicit open request or a pull-out or triple-finger gesture is accepted straight
            // into the configured save folder, and the window then opens the file.
            if (trInfo.TransAction == EmTransAction.SaveAndOpen || trInfo.TransGesture == EmGesture.PullOut || trInfo.TransGesture == EmGesture.TripleFinger)
            {
                messageWindow.OpenFile = true;
                messageWindow.SetCurrentTransferInfo(trInfo);
                // Saves into the folder configured in the settings view model.
                trInfo.SavePath = MainViewModel.SettingVM.AToWSaveWindowPath;
                _logger.Info(string.Format("SaveAndOpen path = {0} ", trInfo.SavePath));
                comlayer.DoAcceptTrans(trInfo);
            }
            else if (trInfo.TransAction ==EmTransAction.Save)
            {
                //start drag into local windows,change mouse icon
                MainView.SetCursor();
                DropMode = EmDropMode.DropToPc;
                // Waits for the user to drop the file and returns the dropped path; for
                // "D:\Work\report.docx" the SavePath becomes "D:\Work", while an empty result
                // means the drop landed somewhere unknown.
                string savePath = FileDDWatcher.Instance.GetFileDrop(trInfo.Package.Name);                
                DropMode = EmDropMode.None;
                if (!string.IsNullOrEmpty(savePath))
                {
                    messageWindow.OpenFile = false;
                    messageWindow.SetCurrentTransferInfo(trInfo);
                    trInfo.SavePath = Path.GetDirectoryName(savePath);
                    _logger.Info(string.Format("drag file to {0} ", trInfo.SavePath));
                    // Accepts only when the folder exists and its access rules are not protected;
                    // otherwise the request is rejected and marked DiskAccessError but stays in
                    // the transfer list.
                    if (EvritraBusiness.IsDirectoryAccessed(trInfo.SavePath))
                    {
                        comlayer.DoAcceptTrans(trInfo);
                    }
                    else
                    {
                        dorecv = false;
                        _logger.Info("no access right");
                        comlayer.DoRejectTrans(trInfo);
                        trInfo.TranState = EmTransState.DiskAccessError;
                    }
                }
                else
                {
                    _logger.Info("Drag into unknown place..");
                    trInfo.TranState = EmTransState.Refuse;
                    comlayer.DoRejectTrans(trInfo);
                    // Unlike the access-error case, a refused drop is also removed from the
                    // transfer list.
                    CommunicationLayer.Instance.GetTransferList().Remove(trInfo);
                    dorecv = false;
                }
                // Restores the cursor changed by SetCursor, whether the drop was accepted or not.
                MainView.ReleaseCursor();
            }
            if (dorecv)
            {
                MainViewModel.ToPC = true;
                MainViewModel.RefreshTransFileCount();
                if (messageWindow != null)
                {
                    // The window is made topmost only for Show so it comes to the front, then
                    // released so it does not stay above other windows.
                    messageWindow.Topmost = true;
                    messageWindow.Show();
                    messageWindow.SendBigData(true);
                    messageWindow.Topmost = false;
                }
            }
            else {
                // After a rejection, the window is closed only when no transfer is still waiting
                // or transmitting, so other active transfers keep their window.
                var reveTrans = MainViewModel.TransferInfoList.Where(s => { return s.TranState == EmTransState.WillTransmit || s.TranState == EmTransState.Transmitting; });
                if (reveTrans == null || reveTrans.Count() <= 0)
                {
                    messageWindow.Close();
                }
            }
        }
        /// <summary>
        /// Asks the selected phone to start or stop the async screen; without a selected device it
        /// only logs and returns.
        /// </summary>
        public void PhoneOpenAsyncScreen(bool open)
        {
            if (MainViewModel.SelectEndUser == null)
            {
                _logger.Info("未连接状态，没有用户");
                return;
            }
            comlayer.PhoneOpenAsyncScreen(MainViewModel.SelectEndUser, open);
        }
        public View.MessageWindow messageWindow;
        private void MessageWindow_Closed(object sender, EventArgs e)
        {
            // Clearing the field makes the next transfer request create a fresh window instead of
            // using a closed one.
            this.messageWindow = null;
        }

        private void Comlayer_OnFileTransferStatusChanged(Communication.Model.TransferInfo transferInfo)
        {
        }

        /// <summary>
        /// 发现设备发生变化
        /// </summary>
        /// <param name="user">发生变化的设备</param>
        /// <param name="isAdd">移除标记</param>
        private void Comlayer_OnDeviceListChanged(ShareEndUser user, bool isAdd)
        {
            if (user.UserName.Equals(MainViewModel.AToWLastBlue))
            {
                user.UserState = EmUserUIState.LastBlueConnect;
                _logger.Info("—————————LastBlueConnect—————————");
            }
            user.IsVisibaly = MainViewModel.BlueListVisibaly;
            MainViewModel.OnDeviceListChanged(user, isAdd);
            // 系统消息 提示
            if (MainView == null && aToWTips == null && MainViewModel.SettingVM.AToWIsShowTips)
            {
                // Compares the stored value with today's date formatted as "yyyy-MM-dd", so the
                // tips window is skipped on a day it has already been shown.
                if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    _logger.Info("—————————show AToWTips———————————");
                    aToWTips = new View.AToWTips();
                    aToWTips.Topmost = true;
                    aToWTips.Show();
                    aToWTips.Topmost = false;
                }
                else
                {
                    _logger.Info(string.Format("上次弹窗时间={0}，不进行弹框", MainViewModel.ShowAToWTips));
                }
            }
        }

        /// <summary>
        /// 发现设备发生变化 for demo
        /// </summary>
        /// <param name="user">发生变化的设备</param>
        /// <param name="isAdd">移除标记</param>
        private void Comlayer_OnDeviceListChangedDemo(ShareEndUser user, bool isAdd)
        {
            //测试数据 强制蓝牙列表
            if (MainViewModel.TestStatus.ShowTestBlueList)
            {
                if (AppManager.Instance.MainViewModel.TestStatus.TestBlue.Contains(user.UserName))
                {
                    user.UserState = EmUserUIState.TestBlue;
                    _logger.Info("—————————测试状态蓝牙—————————");
                }
                
            }
            if (user.UserName.Equals(MainViewModel.AToWLastBlue))
            {
                user.UserState = EmUserUIState.LastBlueConnect;
                _logger.Info("—————————LastBlueConnect—————————");
            }
            user.IsVisibaly = MainViewModel.BlueListVisibaly;
            MainViewModel.OnDeviceListChanged(user, isAdd);
            // 系统消息 提示
            if (MainView ==null && aToWTips == null&&MainViewModel.SettingVM.AToWIsShowTips)
            {
                if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    _logger.Info("—————————show AToWTips———————————");
                    aToWTips = new View.AToWTips();
                    aToWTips.Topmost = true;
                    aToWTips.Show();
                    aToWTips.Topmost = false;
                }
                else
                {
                    _logger.Info(string.Format("上次弹窗时间={0}，不进行弹框", MainViewModel.ShowAToWTips));
                }
            }
        }

        #region comlayer
        private void Comlayer_OnDeviceConnectStatusChanged(string sessionid, Communication.Model.ShareEndUser user, EmUserUIState state)
        {
            // Connected: clears the reconnection flag and marks the user, then opens the SDL video
            // link to the address and port carried by the user's equipment.
            if (state == EmUserUIState.Connected)
            {
                MainViewModel.LoginVM.Reconnection = false;
                var ip = user.Equipment.SDLHostIP;
                var port = user.Equipment.SDLVideoPort;
                user.UserState = EmUserUIState.Connected;
                _logger.Info(string.Format("({0}) 响应连接事件connected", AppManager.Instance.SessionId));
                
                // The SDL connection is made on a new STA thread, so this handler returns without
                // waiting for it; ip and port are captured before the thread starts.
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    if (MainViewModel.SelectEndUser != null)
                    {
                        _logger.Info(string.Format("({0})SDL_连接 try to conn state {1} ", AppManager.Instance.SessionId, MainViewModel.SelectEndUser)
                       + string.Format(" connstate:{0} userstate:{1}", MainViewModel.SelectEndUser.ConntionState, MainViewModel.SelectEndUser.UserState)
                       + string.Format(" sdlstate:{0} ", AppManager.Instance.SDLConnState));
                        // Prevents a second SDL connection while one is already connecting or
                        // connected.
                        if (SDLConnState == EmSDLConnState.None || SDLConnState == EmSDLConnState.ConnectedFailed || SDLConnState == EmSDLConnState.Disconnected)
                        {
                            PhoneHelper.CreatePhoneConectDirect(ip, port, user.Equipment.VideoCodec);
                        }
                        else {
                            _logger.Info("error state can not conn");
                        }

                    }
                    else { _logger.Error(string.Format("connected {0} SelectEndUser == null",ip)); }
                });
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();

            }
            else if (state == EmUserUIState.DisConnectRemote || state == EmUserUIState.ConnectCancel)  //10
            {
                // Only ConnectCancel reports an event; a remote disconnect just breaks the link,
                // in both cases with BreakLink(false).
                if (state == EmUserUIState.ConnectCancel)
                {
                    if (this.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "cancel");
                    }
                    else {
                        BigDataMethod.reportEvent("AW1007", "fail", "cancel");
                    }                   
                }
              
                // BreakLink is queued asynchronously on the main view's dispatcher so the view
                // model is changed on that window's thread.
                MainView.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    MainViewModel.BreakLink(false);
                }));
                _logger.Info(string.Format("receive blue state {0}, scr_do_action = 100, breaklink", state));
            }
            else if (state == EmUserUIState.ConnectRefuse
                || state == EmUserUIState.ConnectFailed
                || state == EmUserUIState.NoSignal
                || state == EmUserUIState.ConnectInUsed)
            {
                // ConnectRefuse and ConnectInUsed report no event and go straight to breaking the
                // link.
                if (state == EmUserUIState.ConnectFailed)
                {
                    if (this.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "reject");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "reject");
                    }
                }
                else if (state == EmUserUIState.NoSignal)
                {
                    if (this.IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "miss");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "miss");
                    }
                }
                // While the reconnection control is visible, a failure whose session id differs
                // from the current retry's NewTryConnId is ignored, so an older attempt's error
                // does not end the retry in progress.
                if (ReconnectionControl.Instance.Visibility==Visibility.Visible&&ReconnectionControl.Instance.NewTryConnId!=sessionid)
                {
                    _logger.Info(string.Format("Current retry conn ignore error {0} {1}<>{2}",state, ReconnectionControl.Instance.NewTryConnId, sessionid));

                    return;
                }
                MainView.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Failures break the link with true, whereas cancel and remote disconnect use
                    // false.
                    MainViewModel.BreakLink(true);
                }));
                _logger.Info(string.Format("receive  blue  state {0}, scr_do_action = 100, breaklink", state));
            }
        }

        /// <summary>
        /// Sets the execution state of the calling thread and logs the previous state in
        /// hexadecimal.
        /// </summary>
        public void KeepScreen( bool on)
        {
            uint previousState = 0;
            if (on)
            {
                // ES_CONTINUOUS together with ES_SYSTEM_REQUIRED and ES_DISPLAY_REQUIRED keeps the
                // system awake and the display on until cleared.
                previousState=SetThreadExecutionState(0x80000003u);
            }
            else
            {
                // ES_CONTINUOUS alone clears the earlier requirements, letting the system sleep
                // and the display turn off again.
                previousState=SetThreadExecutionState(0x80000000u);
            }
            _logger.Info(string.Format("keep screen {0} {1}",on,previousState.ToString("X")));
        }
        #endregion

        #region SDL
        /*
        * 若要在执行时间内告诉系统系统正在使用，请调用SetThreadExecutionState并将 ES_SYSTEM_REQUIRED标志传递给它。
        * 若要指示显示必须保持打开状态以供用户“查看”（且不能激活省电显示超时），还必须添加ES_DISPLAY_REQUIRED标志。
        * 若要重置空闲计时器，请调用GetLastInputInfo。如果重置空闲计时器，你还应将ES_DISPLAY_REQUIRED标志传递给 SetThreadExecutionState，以防止关闭屏幕。
        * 否则，你应在显示正在使用的情况下只传递ES_SYSTEM_REQUIRED标志。如果你只传递ES_DISPLAY_REQUIRED标志，
        * 则系统会在不久后进入睡眠状态，因为ES_DISPLAY_REQUIRED并不强制系统保持工作，唤醒；你应在调用SetThreadExecutionState时始终将其与ES_SYSTEM_REQUIRED一起使用。
        */

        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        #endregion




        /// <summary>
        /// Test hook that sends the break command to the selected device, and does nothing without
        /// one.
        /// </summary>
        public void _testcmdBreak()
        {
            if (MainViewModel.SelectEndUser != null)
            {
                comlayer._TestCmdBreak(MainViewModel.SelectEndUser);
            }
        }

        /// <summary>
        /// Starts at MinValue so the first call to TopMostRefresh always passes the interval check.
        /// </summary>
        DateTime lastRefreshdt = DateTime.MinValue;
        internal void TopMostRefresh()
        {
            if (_MainViewModel == null || AppManager.Instance.MainView == null)
            {
                return;
            }
            // Throttles to one refresh per 150 ms: calls at 0 ms and 100 ms run only the first,
            // while a call at 200 ms runs again.
            if ((DateTime.Now - lastRefreshdt).TotalMilliseconds < 150)
            {
                _logger.Info(string.Format("刷新失败TopMostRefresh 间隔太短 {0}", _MainViewModel.ViewTopMost));
                return;
            }
            lastRefreshdt = DateTime.Now;
            _logger.Info(string.Format("刷新置顶TopMostRefresh {0}", _MainViewModel.ViewTopMost));
            if (_MainViewModel.ViewTopMost)
            {
                // Detaches the window from the desktop before making it topmost again.
                WndHelper.UnInsertToDesktop(AppManager.Instance.MainView);
                // Setting Topmost to false before true forces a real property change, because
                // assigning a WPF dependency property its current value does not reapply it.
                AppManager.Instance.MainView.Topmost = false;
                AppManager.Instance.MainView.Topmost = _MainViewModel.ViewTopMost;
            }
            else
            {
                // Topmost is cleared before the window is inserted back into the desktop.
                AppManager.Instance.MainView.Topmost = _MainViewModel.ViewTopMost;
                WndHelper.InsertToDesktop(AppManager.Instance.MainView);
            }

        }

        internal void OpenWifiPannel()
        {
            try
            {
                _logger.Info("OpenWifiPannel");
                // Opens the Windows available-networks flyout through the ms-availablenetworks:
                // URI; any failure is logged.
                System.Diagnostics.Process.Start("explorer.exe", @"ms-availablenetworks:");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }



        /// <summary>
        /// After a long display-off, disconnects the selected device through comlayer directly,
        /// without BreakLink.
        /// </summary>
        private void SCDelaylistener_Changed()
        {
            _logger.Info(" SCDelaylistener_Changed ");
            if (MainViewModel.SelectEndUser != null)
            {
                comlayer.DisConnect(MainViewModel.SelectEndUser);
            }

        }

        #region 状态

        /// <summary>
        /// 一盘情况下 UI线程
        /// </summary>
        internal void DebugSDLViewState()
        {
            // GetWindowLong returns 0 for an invalid handle, so a main view or SDL window that has
            // not been created is logged as style 0.
            int viewex = WindowsStyleAPI.GetWindowLong(MainViewHandle, WindowsStyleAPI.GWL_EXSTYLE);
            _logger.Debug(string.Format("view_hand [{0}] ex stype  {1}", MainViewHandle.ToString("X"), viewex.ToString("X")));
            int sdlex = WindowsStyleAPI.GetWindowLong(MainViewModel.PhoneHandle, WindowsStyleAPI.GWL_EXSTYLE);
            _logger.Debug(string.Format("sdl [{0}] ex stype  {1}", MainViewModel.PhoneHandle.ToString("X"), sdlex.ToString("X")));
        }

        #endregion

    }
}
