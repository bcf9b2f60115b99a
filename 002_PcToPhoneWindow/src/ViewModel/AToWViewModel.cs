/*
 * Runs the phone screen-mirroring window. LoginVM lists phones, and a connection is started
 * through AppManager. The connection is watched by a one-second timeout timer, a one-shot
 * ten-second list-reset timer and, for phones off the LAN, a fifteen-second different-network
 * timer. fpscr_Callback, registered by RegistCallback, receives native events: the first frame
 * stores the phone window handle and marks the session connected, a quit event clears it, and drag
 * events go to the main view. Buttons send key actions to that handle, panel toggles hide or show
 * the phone window, and BreakLink is the shared teardown.
 */
using Communication;
using Communication.Common;
using Communication.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommandBase = PcToPhoneWindow.Common.CommandBase;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// Raises change notifications through RaisePropertyChanged. Several setters below skip it, so
    /// the view only learns of those values when it reads them.
    /// </summary>
    public class AToWViewModel : ViewModelBase
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private ShareEndUser _SelectEndUser;
        private ObservableCollection<TransferInfo> _TransferInfoList;
        private bool _IsConnect;
        private bool _ShowSetting;
        private bool _ShowTransFile;
        private bool _IsHorizontalScreen;
        private bool _ShowTouchButton;
        private LoginViewModel _LoginVM;
        private SettingViewModel _SettingVM;
        /// <summary>
        /// Name of the phone whose first frame last arrived. It is loaded from the registry and
        /// rewritten by SaveLastBlueID. The reset tick and OnSDLConnectOk use it to mark that phone
        /// and move it to the top of the list.
        /// </summary>
        private string _AToWLastBlue;
        /// <summary>
        /// Stays null unless a connection to a phone off the LAN is waiting for its first frame.
        /// StopDiffNetTimer sets it back to null.
        /// </summary>
        private DispatcherTimer diffNetTimer;
        private int _TransFileCount;
        private bool _ShowRedDot;
        /// <summary>
        /// Ticks once a second so that Timer_out_Tick can count connectSeconds. It is stopped by
        /// the first frame, BreakLink and StopTimeout.
        /// </summary>
        private DispatcherTimer timer_out;
        /// <summary>
        /// One-shot: it is started by state_startcheck and stops itself in its own tick.
        /// </summary>
        private DispatcherTimer timer_resetState;
        /// <summary>
        /// True while the window is collapsed. PackupAnimation and ExpandAnimation change it, and
        /// outside code can only read it through HideWindow.
        /// </summary>
        private bool _HideWindow;
        /// <summary>
        /// Remembers whether MessageClick last pulled the notification panel down, so each click
        /// sends the opposite action. It is a local guess and is never read back from the phone.
        /// </summary>
        private bool _ShowMessage;
        private bool _ViewTopMost;
        private bool _AToWModeSwitch;
        private bool _ClickHotKey;
        private int _PhoneHeight;
        private int _PhoneWidth;
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable for the garbage collector while
        /// native code may still call it. Because it is non-null after the first call,
        /// RegistCallback registers only once.
        /// </summary>
        private WraperAPI.fp_scr_callback fp_callback;
        private BitmapSource _PhoneBackground;
        private BitmapSource _BorderSource;
        /// <summary>
        /// Public backing field. Writing it directly, or through ConnedLayout, raises no change
        /// notification.
        /// </summary>
        public EmConnedLayout _ConnedLayout;
        [Obsolete]
        private bool IsCreate;

        /// <summary>
        /// Shared output buffer passed by ref to scr_do_action for key and panel actions. Its
        /// content is not read after those calls.
        /// </summary>
        private string ret = "";
        private ViewSetting _ViewSettings = new ViewSetting();
        /// <summary>
        /// Keeps the latest native size-change payload while the phone window is hidden. ShowSDLWin
        /// and EndAnimationSetWinState replay it to the view and then clear it to empty.
        /// </summary>
        private string _SizeChangeContent = "";
        /// <summary>
        /// Starts from the same registry value as _AToWLastBlue and is updated on every first
        /// frame. ReconnectionClick looks up a phone by this name.
        /// </summary>
        private string _ReconnectionBlueID = "";
        /// <summary>
        /// True means every phone except the selected one is visible in the list. StartConnecting
        /// sets it false, and the teardown paths set it back to true.
        /// </summary>
        private bool _BlueListVisibaly = true;
        private string _ShowAToWTips = "";
        /// <summary>
        /// Registry subkey under the current user where AToWLastBlue and AToWShowTips are kept.
        /// </summary>
        public string KeyPath = "Software\\Evritra\\PCManager\\AToW";
        private TestStatus _TestStatus = new TestStatus();
        /// <summary>
        /// Stays zero until the first-frame callback supplies the native window handle. While it is
        /// zero, HideSDLWin and ShowSDLWin return at once, and key actions pass a zero handle.
        /// </summary>
        private IntPtr _PhoneHandle = IntPtr.Zero;
        private bool _ToPC = true;

        #region 属性变更
        /// <summary>
        /// Set by the hot-key path. EndAnimationSetWinState reads it to decide between raising
        /// VMHotKeyClick and the normal reshow.
        /// </summary>
        public bool ClickHotKey
        {
            get
            {
                return _ClickHotKey;
            }
            set
            {
                _ClickHotKey = value;
                RaisePropertyChanged(() => ClickHotKey);
            }
        }

        /// <summary>
        /// The setter raises no change notification.
        /// </summary>
        public string ReconnectionBlueID
        {
            get
            {
                return _ReconnectionBlueID;
            }
            set
            {
                _ReconnectionBlueID = value;
            }
        }

        /// <summary>
        /// Read-only: only this class changes the collapsed state, through _HideWindow.
        /// </summary>
        public bool HideWindow
        {
            get { return _HideWindow; }
        }

        public bool AToWModeSwitch
        {
            get
            {
                return _AToWModeSwitch;
            }
            set
            {
                _AToWModeSwitch = value;
                RaisePropertyChanged(() => AToWModeSwitch);
            }
        }

        public TestStatus TestStatus
        {
            get
            {
                return _TestStatus;
            }
            set
            {
                _TestStatus = value;
            }
        }

        /// <summary>
        /// 手机背景图
        /// </summary>
        public BitmapSource PhoneBackground
        {
            get { return _PhoneBackground; }
            set
            {
                _PhoneBackground = value;
                RaisePropertyChanged(() => PhoneBackground);
            }
        }

        /// <summary>
        /// 传输文件是否有红点
        /// </summary>
        public bool ShowRedDot
        {
            get { return _ShowRedDot; }
            set
            {
                _ShowRedDot = value;
                RaisePropertyChanged(() => ShowRedDot);
            }
        }

        /// <summary>
        /// 传输文件未完成数
        /// </summary>
        public int TransFileCount
        {
            get { return _TransFileCount; }
            set
            {
                _TransFileCount = value;
                RaisePropertyChanged(() => TransFileCount);
            }
        }

        /// <summary>
        /// 根据手机机型分配相应的背景图
        /// </summary>
        public BitmapSource BorderSource
        {
            get
            {
                return _BorderSource;
            }
            set
            {
                _BorderSource = value;
                RaisePropertyChanged(() => BorderSource);
            }
        }

        /// <summary>
        /// 是否展示蓝牙列表
        /// </summary>
        public bool BlueListVisibaly
        {
            get { return _BlueListVisibaly; }
        }

        /// <summary>
        /// 文件传输列表
        /// </summary>
        public ObservableCollection<TransferInfo> TransferInfoList
        {
            get
            {
                return _TransferInfoList;
            }
        }

        public ShareEndUser SelectEndUser
        {
            get
            {
                return _SelectEndUser;
            }
            set
            {
                _SelectEndUser = value;
                RaisePropertyChanged(() => SelectEndUser);
            }
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        public bool IsConnect
        {
            get
            {
                return _IsConnect;
            }
            set
            {
                _IsConnect = value;
                // VMConnectWindow gets the new value before PropertyChanged fires. It is raised on
                // every assignment, even when the value is unchanged.
                VMConnectWindow?.Invoke(value);
                RaisePropertyChanged(() => IsConnect);
            }
        }
        /// <summary>
        /// 拖拽方向是否是往电脑拖拽
        /// </summary>
        public bool ToPC
        {
            get
            {
                return _ToPC;
            }
            set
            {
                _ToPC = value;
            }
        }

        public string AToWLastBlue
        {
            get { return _AToWLastBlue; }
        }

        /// <summary>
        /// 手机高度
        /// </summary>
        public int PhoneHeight
        {
            get
            {
                return _PhoneHeight;
            }
            set
            {
                _PhoneHeight = value;
            }
        }

        /// <summary>
        /// 手机宽度
        /// </summary>
        public int PhoneWidth
        {
            get
            {
                return _PhoneWidth;
            }
            set
            {
                _PhoneWidth = value;
            }
        }

        public IntPtr PhoneHandle { get { return _PhoneHandle; } }

        /// <summary>
        /// 是否展示设置
        /// </summary>
        public bool ShowSetting
        {
            get
            {
                return _ShowSetting;
            }
            set
            {
                _ShowSetting = value;
                RaisePropertyChanged(() => ShowSetting);
            }
        }

        /// <summary>
        /// 是否展示传输文件
        /// </summary>
        public bool ShowTransFile
        {
            get
            {
                return _ShowTransFile;
            }
            set
            {
                _ShowTransFile = value;
                RaisePropertyChanged(() => ShowTransFile);
            }
        }
        /// <summary>
        /// 投屏界面设置
        /// </summary>
        public ViewSetting ViewSettings
        {
            get { return _ViewSettings; }
        }

        /// <summary>
        /// 是否展示切回触摸按钮
        /// </summary>
        public bool ShowTouchButton
        {
            get
            {
                return _ShowTouchButton;
            }
            set
            {
                _ShowTouchButton = value;
                _logger.Debug("VMSizeChangeWindow invoken showtouchbutton");
                // Any assignment, true or false, asks the view to resize with empty content.
                VMSizeChangeWindow?.Invoke(true, "");
                RaisePropertyChanged(() => ShowTouchButton);
            }
        }

        /// <summary>
        /// 是否横屏
        /// </summary>
        public bool IsHorizontalScreen
        {
            get
            {
                return _IsHorizontalScreen;
            }
            set
            {
                _IsHorizontalScreen = value;
                RaisePropertyChanged(() => IsHorizontalScreen);
            }
        }

        /// <summary>
        /// 登录视图模型
        /// </summary>
        public LoginViewModel LoginVM
        {
            get { return _LoginVM; }
            set
            {
                _LoginVM = value;
                RaisePropertyChanged(() => LoginVM);
            }
        }

        /// <summary>
        /// 设置视图模型
        /// </summary>
        public SettingViewModel SettingVM
        {
            get
            {
                return _SettingVM;
            }
            set
            {
                _SettingVM = value;
                RaisePropertyChanged(() => SettingVM);
            }
        }


        public string ShowAToWTips
        {
            get { return _ShowAToWTips; }
        }
        /// <summary>
        /// 置顶状态
        /// </summary>
        public bool ViewTopMost
        {
            get
            {
                return _ViewTopMost;
            }
            set
            {
                _ViewTopMost = value;
                RaisePropertyChanged(() => ViewTopMost);
            }
        }

        /// <summary>
        /// 连接状态视图模式
        /// </summary>
        public EmConnedLayout ConnedLayout
        {
            get
            {
                return _ConnedLayout;
            }
            set
            {
                // Writes the public field with no notification, so the view has to read
                // ConnedLayout itself.
                _ConnedLayout = value;
            }
        }

        #endregion

        //视图回调
        public event SizeChangeWindow VMSizeChangeWindow;

        public event ConnectWindow VMConnectWindow;

        public event ShowTrayMenu VMShowTrayMenu;

        public event HotKeyClick VMHotKeyClick;

        /// <summary>
        /// 构造函数
        /// </summary>
        public AToWViewModel()
        {
            //蓝牙列表界面初始化
            LoginVM = new LoginViewModel();
            // Both ReconnectionBlueID and AToWLastBlue are read below from the same AToWLastBlue
            // registry value, so they start out equal.
            LoginVM.ShareEndUsers = AppManager.Instance.GetDeviceList();
            LoginVM.BlueToothStart = AppManager.Instance.BluetoothIsActive;
            LoginVM.SetIsSupport5G(AppManager.Instance.IsSupport5G());


            //投屏设置界面初始化
            SettingVM = new SettingViewModel();

            //用户停止连接超时 60秒,连接按钮置灰
            timer_out = new DispatcherTimer();
            // One-second ticks let connectSeconds drive both the 60-second timeout and the
            // 15-second animation restart. StartConnecting starts this timer.
            timer_out.Interval = TimeSpan.FromSeconds(1);
            timer_out.Tick -= Timer_out_Tick;
            // Removing the handler before adding it leaves exactly one subscription.
            timer_out.Tick += Timer_out_Tick;

            //初始重连用户
            _ReconnectionBlueID = string.Concat(RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", "", RegistryValueKind.String));

            //用户持续连接超时 10s
            timer_resetState = new DispatcherTimer();
            // Only the interval is set here; state_startcheck starts the timer.
            timer_resetState.Interval = TimeSpan.FromSeconds(10);
            timer_resetState.Tick += Timer_resetState_Tick;

            //获取上次版本提示是否展示
            _ShowAToWTips = string.Concat(RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWShowTips", "2019-08-19", RegistryValueKind.String));
            //获取用户上次连接的用户ID
            _AToWLastBlue = string.Concat(RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", "", RegistryValueKind.String));
            //传输界面初始化
            _TransferInfoList = CommunicationLayer.Instance.GetTransferList();
        }

        /// <summary>
        /// Builds the callback delegate once and passes it to scr_initalize, then initializes
        /// native input on the main view's window handle. ConnectingClick calls this before every
        /// StartConnecting, and the null check makes every later call do nothing.
        /// </summary>
        public void RegistCallback()
        {
            try
            {
                if (fp_callback == null)
                {
                    fp_callback =
                     new WraperAPI.fp_scr_callback(fpscr_Callback);
                    WraperAPI.scr_initalize(fp_callback);


                    _logger.Info($"register call back..");

                    // MainView must already be shown and have an HWND here. If it does not, hwndSource
                    // is null, the Handle access throws, and the catch below only logs the error,
                    // while fp_callback stays set so no retry happens.
                    var hwndSource = PresentationSource.FromVisual(AppManager.Instance.MainView as System.Windows.Media.Visual) as HwndSource;
                    //注册输入窗口的句柄
                    var winHandle = hwndSource.Handle;
                    string ret = "";
                    // The local ret receives the native response, which nothing here reads.
                    WraperAPI.scr_do_action(winHandle, (int)ScrAcitonType.SCR_ACTION_INIT_INPUT_WND, "init_input_wnd", ref ret);

                    _logger.Info($"register input wnd");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// This runs once, 10 seconds after state_startcheck. It applies only when no phone is
        /// selected. The last-used phone is shown as LastBlueConnect unless its codec is still
        /// being checked, and the other phones return to None unless a driver sync, a USB
        /// connection or a codec check is in progress.
        /// </summary>
        private void Timer_resetState_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each state_startcheck call produce exactly one reset.
            timer_resetState.Stop();
            if (SelectEndUser == null)  //未选中手机时
            {
                _logger.Info($"重置状态");

                //所有手机重置状态
                int lastBlueIndex = 0;
                foreach (var item in LoginVM.ShareEndUsers)
                {
                    if (item.UserName == _AToWLastBlue)//匹配到上次蓝牙列表
                    {
                        // A phone that is still waiting for its codec (Connecting) keeps that
                        // state rather than being relabelled.
                        if (item.UserState != EmUserUIState.Connecting)
                        {
                            item.UserState = EmUserUIState.LastBlueConnect;
                        }
                        lastBlueIndex = LoginVM.ShareEndUsers.IndexOf(item);

                    }
                    else
                    {
                        // Phones in SyncData, UsbConnect or Connecting keep their state, and every
                        // other phone goes back to None.
                        if (item.UserState != EmUserUIState.SyncData && item.UserState != EmUserUIState.UsbConnect && item.UserState != EmUserUIState.Connecting)
                        {
                            item.UserState = EmUserUIState.None;  //其他手机重置为可连接
                        }
                    }
                }

                // An index of 0 covers both the last phone already being first and no phone
                // matching; no move happens in either case. For example, the last phone at index 3
                // moves to index 0 and the phones above it shift down by one.
                if (lastBlueIndex > 0)//清除旧状态列表置顶
                {
                    LoginVM.ShareEndUsers.Move(lastBlueIndex, 0);
                }
            }
        }

        /// <summary>
        /// 蓝牙连接后启动状态检查
        /// </summary>
        private void state_startcheck()
        {
            _logger.Info($"状态检查");
            // Stop followed by Start restarts the ten-second countdown, so calls made close
            // together push the reset back instead of queuing several resets.
            timer_resetState.Stop();//若进入后台,则不再重置状态
            timer_resetState.Start();
        }



        /// <summary>
        /// Set to 0 by StartConnecting and ResetTimeout; only Timer_out_Tick increments it.
        /// </summary>
        private int connectSeconds = 0;
        /// <summary>
        /// 蓝牙连接超时
        /// </summary>
        private void Timer_out_Tick(object sender, EventArgs e)
        {   
            // Because the check for 60 comes first, ticks 15, 30 and 45 restart the animation,
            // while tick 60, although divisible by 15, takes the timeout path.
            connectSeconds++;
            if (connectSeconds >= 60)//连接超时 
            {
                // BreakLink is marshalled through BeginInvoke, so a tick that arrives before it
                // runs still sees connectSeconds at 60 or more and queues another BreakLink.
                AppManager.Instance.MainView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info("连接超过60s，超时");
                    LoginVM.DoAnimationAgain(false);//停止连接动画
                    BreakLink(false);
                }));
            }
            else
            {
                // With the timer started fresh, the animation restarts at 15, 30 and 45 seconds.
                if (connectSeconds % 15 == 0)//每15秒重新再执行一次连接
                {
                    _logger.Info($"connect {connectSeconds} s , do animation again");
                   LoginVM.DoAnimationAgain(true);                   
                }
            }

        }

        #region Command绑定

        /// <summary>
        /// 返回键
        /// </summary>
        public ICommand ReturnBtnCommand
        {
            // Each time a command property is read it builds a new CommandBase around its handler.
            get
            {
                return new CommandBase(ReturnClick);
            }
        }

        /// <summary>
        /// 主页键
        /// </summary>
        public ICommand HomeBtnCommand
        {
            get
            {
                return new CommandBase(HomeClick);
            }
        }

        /// <summary>
        /// 菜单键
        /// </summary>
        public ICommand MenuBtnCommand
        {
            get
            {
                return new CommandBase(MenuClick);
            }
        }

        /// <summary>
        /// 传输文件
        /// </summary>
        public ICommand TransFileCommand
        {
            get
            {
                // Wraps the overload that takes a parameter, so the command parameter reaches
                // TransFileClick. There a non-null value with a landscape size triggers a resize.
                return new CommandBase(new Action<object>(TransFileClick));
            }
        }

        /// <summary>
        /// 消息
        /// </summary>
        public ICommand MessageBtnCommand
        {
            get
            {
                return new CommandBase(MessageClick);
            }
        }

        /// <summary>
        /// 设置
        /// </summary>
        public ICommand SettingBtnCommand
        {
            get
            {
                return new CommandBase(SettingClick);
            }
        }

        /// <summary>
        /// 收起
        /// </summary>
        public ICommand PutAwayBtnCommand
        {
            get
            {
                // Collapsing is bound to PackupAnimation rather than to PutAwayClick.
                return new CommandBase(PackupAnimation);
            }
        }

        /// <summary>
        /// 全屏
        /// </summary>
        public ICommand FullScreenBtnCommand
        {
            get
            {
                return new CommandBase(FullScreenClick);
            }
        }

        /// <summary>
        /// 投故切换
        /// </summary>
        public ICommand AToWModeSwitchCommand
        {
            get
            {
                return new CommandBase(AToWModeSwitchClick);
            }
        }
        /// <summary>
        /// 置顶模式按钮
        /// </summary>
        public ICommand ViewTopmostCommand
        {
            get
            {
                return new CommandBase(ViewTopmostClick);
            }
        }

        public ICommand MinWinCommand
        {
            get
            {
                return new CommandBase(MinWinClick);
            }
        }

        /// <summary>
        /// 连接手机按钮
        /// </summary>
        public ICommand ConnectBtnCommand
        {
            get
            {
                return new CommandBase(ConnectClick);
            }
        }
        #endregion

        private void MinWinClick()
        {
            // ExpandAnimation restores the window from this minimized state before it animates.
            AppManager.Instance.MainView.WindowState = WindowState.Minimized;
        }

        private void AToWModeSwitchClick()
        {
            // Passes the current AToWModeSwitch value to AppManager.
            AppManager.Instance.PhoneOpenAsyncScreen(AToWModeSwitch);
        }

        /// <summary>
        /// 控制舒适化
        /// </summary>
        private void ResetControl()
        {
            // Before a key is sent, any open panel is closed: its flag is cleared and
            // TransFileClick is called. With both flags false, that call shows the phone window
            // again and sets the layout to Normal.
            if (ShowSetting)
            {
                ShowSetting = false;
                TransFileClick();
            }
            if (ShowTransFile)
            {
                ShowTransFile = false;
                TransFileClick();
            }
        }
        /// <summary>
        /// 回退
        /// </summary>
        private void ReturnClick()
        {
            ResetControl();
            BigDataMethod.clickEvent("AW1011", "key", "back");
            // Uses the handle stored by the first-frame callback; before a connection that handle
            // is zero.
            WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_GOBACK_KEYDOWN, null, ref ret);
        }
        /// <summary>
        /// 主页
        /// </summary>
        private void HomeClick()
        {
            ResetControl();
            BigDataMethod.clickEvent("AW1011", "key", "home");
            WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_HOME_KEYDOWN, null, ref ret);
        }

        /// <summary>
        /// 传输文件未完成数
        /// </summary>
        internal int RefreshTransFileCount()
        {
            // Counts entries on AppManager's main view model that are waiting or transmitting. For
            // example, one finished, one waiting and one transmitting gives 2. It does not update
            // TransFileCount itself.
            return AppManager.Instance.MainViewModel.TransferInfoList
                .Count(s => s.TranState == EmTransState.WillTransmit || s.TranState == EmTransState.Transmitting);
        }

        /// <summary>
        /// 菜单图标
        /// </summary>
        private void MenuClick()
        {
            ResetControl();
            BigDataMethod.clickEvent("AW1011", "key", "menu");
            WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_MENU_KEY_DONW, null, ref ret);
        }
        /// <summary>
        /// 传输文件功能
        /// </summary>
        public void TransFileClick(object parameter = null)
        {
            // Callers change ShowTransFile before calling this. If both panels are open, only
            // settings is closed and the phone window stays hidden. Otherwise the phone window is
            // hidden when the transfer panel is now open, and shown when it is closed.
            if (ShowSetting && ShowTransFile)
            {
                ShowSetting = false;
            }
            else
            {
                HideOrShowSDLWin(ShowTransFile);
            }
            // The layout follows ShowTransFile: FileTrans while the panel is open, Normal when it
            // is closed.
            ConnedLayout = !ShowTransFile ? EmConnedLayout.Normal : EmConnedLayout.FileTrans;

            // A width greater than the height means landscape. Only command-driven calls, which
            // pass a parameter, ask the view to resize.
            if (parameter != null && PhoneWidth > PhoneHeight)
            {
                _logger.Debug("VMSizeChangeWindow invoken TransFileClick");
                VMSizeChangeWindow?.Invoke(true, "");
            }

            BigDataMethod.clickEvent("AW3001");
        }

        /// <summary>
        /// Only the removal of the currently selected phone has an effect. The list becomes visible
        /// again, reconnection is cleared and the visibility is pushed to each item.
        /// </summary>
        internal void OnDeviceListChanged(ShareEndUser user, bool isadd)
        {
            if (!isadd && user == SelectEndUser)
            {
                _BlueListVisibaly = true;
                LoginVM.Reconnection = false;
                SetUserState();
            }
        }

        private const int TIME_RESET = 10;

        /// <summary>
        /// 消息图标
        /// </summary>
        private void MessageClick()
        {
            ResetControl();
            BigDataMethod.clickEvent("AW5001");
            // The first click pulls the panel down, because _ShowMessage starts false; after that,
            // clicks alternate.
            if (!_ShowMessage)
            {
                WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_NOTIFY_PANEL_DOWN, null, ref ret);
                _ShowMessage = true;
            }
            else
            {
                WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_NOTIFY_PANEL_COLLAPSE, null, ref ret);
                _ShowMessage = false;
            }
            BigDataMethod.clickEvent("AW5002");
        }


        /// <summary>
        /// 设置键盘焦点
        /// </summary>
        /// <param name="setFocus"></param>
        public void SetInputWinFocus(int setFocus)
        {
            // Maps 1 to init, 2 to set focus and any other value to lost focus. Callers here pass
            // 2 when the phone window is shown and 3 when it is hidden.
            string inputWitnFocus = "phone_lostfocus_input_wnd";
            switch (setFocus)
            {
                case 1:
                    inputWitnFocus = "init_input_wnd";
                    break;
                case 2:
                    inputWitnFocus = "phone_setfocus_input_wnd";
                    break;
                default:
                    inputWitnFocus = "phone_lostfocus_input_wnd";
                    break;
            }

            string ret = "";
            // Targets the main view's handle, not PhoneHandle. It uses the same action type as
            // RegistCallback, with a different content string.
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_INIT_INPUT_WND, inputWitnFocus, ref ret);
            _logger.Info($"set inputwin focus value = {inputWitnFocus}");
        }

        /// <summary>
        /// 隐藏或显示主窗口
        /// </summary>
        /// <param name="windowHandle">手机窗口句柄</param>
        /// <param name="isHide">如果真，则隐藏窗口，否则显示窗口。</param>
        [Obsolete]
        private void HideOrShowWindow(IntPtr windowHandle, bool isHide)
        {
            // Follows the Win32 ShowWindow values: 0 hides and 5 shows. The phone window is
            // skipped while its handle is zero.
            int showCommand = isHide ? 0 : 5;
            WraperAPI.ShowWindow(windowHandle, showCommand);

            if (PhoneHandle == IntPtr.Zero)
            {
                return;
            }

            WraperAPI.ShowWindow(PhoneHandle, showCommand);
        }

        private void ShowOrHideMainWin(bool isHide)
        {
            int showCommand = isHide ? 0 : 5;

            //显示或隐藏投屏界面
            var hwndSource = PresentationSource.FromVisual(AppManager.Instance.MainView as System.Windows.Media.Visual) as HwndSource;
            // The handle is looked up from the main view's HwndSource on every call, so the main
            // view must already have a window.
            WraperAPI.ShowWindow(hwndSource.Handle, showCommand);
        }

        /// <summary>
        /// Only hiding captures a background screenshot. That screenshot stands in for the phone
        /// window while a panel covers it.
        /// </summary>
        public void HideOrShowSDLWin(bool isHide)
        {
            if (isHide)
                HideSDLWin(true);
            else
                ShowSDLWin();
        }

        private void HideSDLWin(bool getBackground=false)
        {
            // Before the first frame there is no phone window, so nothing is captured or hidden.
            if (PhoneHandle == IntPtr.Zero)
            {
                return;
            }
            int showCommand = 0;
         
            if(getBackground)
                GetPhoneBackground();

            // Input focus is released before the phone window disappears.
            SetInputWinFocus(3);
           
            WraperAPI.ShowWindow(PhoneHandle, showCommand);
        }

        private void ShowSDLWin()
        {
            if (PhoneHandle == IntPtr.Zero)
            {
                return;
            }

            int showCommand = 5;
            // Focus is given to the phone input before the window appears.
            SetInputWinFocus(2);

            WraperAPI.ShowWindow(PhoneHandle, showCommand);

            // Replays a size change that arrived while the window was hidden, then clears it so it
            // is applied only once.
            if(!string.IsNullOrWhiteSpace(_SizeChangeContent))
            {
                _logger.Debug("VMSizeChangeWindow invoken ShowSDLWin");
                VMSizeChangeWindow?.Invoke(true, _SizeChangeContent);
                _SizeChangeContent = "";
            }
        }

        /// <summary>
        /// 将SDL窗体显示为隐藏
        /// </summary>
        /// <param name="isHide">如果真，则隐藏SDL窗体，否则显示为SDL。</param>
        [Obsolete]
        public void HideOrShowSDL(bool isHide)
        {
            // Unlike ShowSDLWin, showing here always asks the view to resize, even when the
            // content is empty.
            if (PhoneHandle == IntPtr.Zero)
            {
                return;
            }
            int showCommand = 0;
            if (isHide)
            {
                SetInputWinFocus(3);

                GetPhoneBackground();
            }
            else
            {
                showCommand = 5;
                SetInputWinFocus(2);
            }

            WraperAPI.ShowWindow(PhoneHandle, showCommand);

            if (!isHide)
            {
                _logger.Debug("VMSizeChangeWindow invoken HideOrShowSDL");
                VMSizeChangeWindow?.Invoke(true, _SizeChangeContent);
                _SizeChangeContent = "";
            }
        }

        private void GetPhoneBackground()
        {
            _logger.Info($"GetPhoneBackground, to set SetBackground");
            // Captures the phone window's current image.
            var capture = WndHelper.GetWindowCapture(PhoneHandle);//实时抓图

            // A null capture leaves the previous background in place.
            if (capture == null)
            {
                return;
            }

            // Assigning through the property raises PropertyChanged, so the view swaps in the
            // screenshot.
            PhoneBackground = WndHelper.GetMapSource(capture);
        }

        /// <summary>
        /// 设置功能
        /// </summary>
        public void SettingClick()
        {
            //1.关闭传输文件按钮
            if (ShowSetting && ShowTransFile)
            {
                // Callers change ShowSetting before calling this. If both panels are open, the
                // transfer panel is closed and the phone window stays hidden.
                ShowTransFile = false;
            }
            else
            {
                // Hides the phone window when settings has just opened, and shows it again when
                // settings has closed.
                HideOrShowSDLWin(ShowSetting);
            }

            ConnedLayout = !ShowSetting ? EmConnedLayout.Normal : EmConnedLayout.Setting;

            BigDataMethod.clickEvent("AW2001");

            //点击关闭状态
            if (ShowSetting)
            {
                // This second event is recorded only when settings is now open.
                BigDataMethod.clickEvent("AW2002");
            }

            //设置永续化设置参数(防止内存溢出)
            SettingVM.PhoneBackground = _PhoneBackground;
        }

        /// <summary>
        /// 收起
        /// </summary>
        [Obsolete]
        public void PutAwayClick(object parameter = null)
        {
            if (parameter == null)//热键收起
            {
                //当热键或者收起状态时，就需要显示界面取切换
                if (ClickHotKey || HideWindow || (!ShowSetting && !ShowTransFile))
                {
                    var hwndSource = PresentationSource.FromVisual(AppManager.Instance.MainView as System.Windows.Media.Visual) as HwndSource;
                    //显示或隐藏主窗口
                    HideOrShowWindow(hwndSource.Handle, false);

                    //如果是在全屏状态,则隐藏-显示
                    if (IsCreate)
                    {
                        HideOrShowSDL(false);

                        IsCreate = false;
                    }
                }

                _HideWindow = false;

                if (ClickHotKey || ShowSetting || ShowTransFile)
                {
                    HideOrShowSDL(true);
                }
            }
            else//小按钮收起
            {
                // The small button flips the collapsed state, whereas the hot-key path always ends
                // expanded.
                _HideWindow = !_HideWindow;
                ConnectTimeHelper.Instance.SaveTime(ConnectType.HideTime);
                BigDataMethod.clickEvent("AW8001");//统计 记录
            }

            //开始动画
            AppManager.Instance.MainView.StartAnimation(_HideWindow);

        }

        /// <summary>
        /// 展开收起
        /// </summary>
        public void ExpandAnimation()
        {
            //解决最小化时，热键无法启动投屏界面问题
            if (AppManager.Instance.MainView.WindowState == WindowState.Minimized)
            {
                // Restores a minimized window so the expand animation can be seen.
                AppManager.Instance.MainView.WindowState = WindowState.Normal;
            }

            // Only a collapsed window is expanded. An already expanded window is just logged, and
            // the animation still runs with false.
            if (!HideWindow)
            {
                _logger.Info("current state is ExpandAnimation, can't to ExpandAnimation");
            }
            else
            {
                BigDataMethod.clickEvent("AW8002");

                _HideWindow = false;

                // HideWindow is now false, so this shows the main window before the animation
                // starts.
                ShowOrHideMainWin(HideWindow);
            }

            AppManager.Instance.MainView.StartAnimation(_HideWindow);
        }


        /// <summary>
        /// 收起
        /// </summary>
        public void PackupAnimation(object parameter)
        {
            // Setting the collapsed state first makes the next call hide the phone window and
            // capture its background. EndAnimationSetWinState hides the main window later.
            _HideWindow = true;//开始收起动画

            BigDataMethod.clickEvent("AW8001");//统计 记录

            // Invoke runs synchronously on the UI thread, so the phone window is hidden before the
            // animation starts.
            AppManager.Instance.MainView.Dispatcher.Invoke(new Action(() =>
            {
                HideOrShowSDLWin(HideWindow);
            }));

            AppManager.Instance.MainView.StartAnimation(_HideWindow);
        }

        /// <summary>
        /// 切换视图样式,全屏显示
        /// </summary>
        private void FullScreenClick()
        {
            _logger.Info($"点击全屏");

            AppManager.Instance.DebugSDLViewState();
            AppManager.Instance.ViewSwitch(EmLayoutMode.FullScreen);

            // In top-most mode the phone window is detached from its parent (parent set to zero)
            // before the native full-screen action.
            if (AppManager.Instance.MainViewModel.ViewTopMost)
            {
                _logger.Debug($"点击全屏解耦");
                WndHelper.SetParent_GWL(AppManager.Instance.MainViewModel.PhoneHandle, IntPtr.Zero);
            }

            WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_FULL_SCREEN, null, ref ret);
        }

        //蓝牙异常,模式切换报错
        public void BreakLink(bool BlueToothBreak = false)
        {
            // Stops timeout counting first. The background field is cleared directly, without
            // notification.
            timer_out.Stop();
            _PhoneBackground = null;

            //关闭所有打开窗口
            if (ShowSetting)
            {
                // Each open panel is closed the same way as in ResetControl: its flag is cleared,
                // then its click handler runs, which shows the phone window and resets the layout.
                ShowSetting = false;
                SettingClick();
            }
            if (ShowTransFile)
            {
                ShowTransFile = false;
                TransFileClick();
            }

            // Makes the phone list visible again, clears reconnection, arms the ten-second reset
            // and pushes visibility to every item.
            _BlueListVisibaly = true;
            LoginVM.Reconnection = false;
            state_startcheck();
            SetUserState();
            // The default argument clears the different-network tip and disposes that timer.
            StopDiffNetTimer();
            // Closing the message window and re-enabling refresh is queued on the dispatcher, so
            // it runs after this method returns.
            AppManager.Instance.MainView.Dispatcher.BeginInvoke(new Action(() =>
            {
                AppManager.Instance.messageWindow?.Close();
                LoginVM.EnableRefresh = true;
            }));


            //连接成功或蓝牙意外断开
            if (IsConnect | BlueToothBreak)
            {
                // Runs when a session was up or when called for a Bluetooth break. Setting
                // IsConnect to false also raises VMConnectWindow(false).
                IsConnect = false;
                ShowTouchButton = false;
                _logger.Info($"主断SDL BreakLink to scr_do_action=100");

                //主断SDL 20190812修复收到SDL Quit 后发送断连

                if (AppManager.Instance.SDLConnState != EmSDLConnState.Connected)
                {
                    // A quit is sent only from the Connected state, which then becomes
                    // Disconnecting. In any other state the code only logs.
                    _logger.Error($"SDL 可能在错误的状态断开 {AppManager.Instance.SDLConnState}");
                }
                else
                {
                    WraperAPI.scr_do_action(_PhoneHandle, (int)ScrAcitonType.SCR_ACTION_QUIT, null, ref ret);

                    AppManager.Instance.SDLConnState = EmSDLConnState.Disconnecting;
                }

                if (IsHorizontalScreen)
                {
                    IsHorizontalScreen = false;
                }
            }


            //用户存在则断开连接
            if (SelectEndUser != null && !BlueToothBreak)
            {
                // A Bluetooth break skips DisConnect. Either way the selection is cleared below.
                AppManager.Instance.DisConnect(SelectEndUser);
            }
            SelectEndUser = null;
            
        }

        /// <summary>
        /// 置顶按钮
        /// </summary>
        private void ViewTopmostClick()
        {
            _logger.Info($"点击置顶");
            _logger.Debug($"TopMostRefresh when click topmost");
            // Refreshes top-most mode before the window is reparented and repositioned.
            AppManager.Instance.TopMostRefresh();

            //主窗体置顶
            if (ConnedLayout == EmConnedLayout.Normal)//正常视图
            {
                // A background is captured only in Normal layout, where the phone window is
                // visible.
                GetPhoneBackground();
            }
            AppManager.Instance.MainView.PhoneSetParent();

            AppManager.Instance.MainView.PhoneSetLocation(false);
        }

        /// <summary>
        /// 手机连接按钮
        /// </summary>
        private void ConnectClick()
        {
            // The ADB connection runs on a new thread so it does not block the UI. Nothing waits
            // for it or reads a result.
            Thread connectThread = new Thread(() =>
            {
                PhoneHelper.CreatePhoneConectByADB(PhoneHelper.GetDeviceName());
            });
            connectThread.Start();
        }

        public void ToShowTrayMenu(System.Drawing.Point p)
        {
            VMShowTrayMenu?.Invoke(p);
        }

        /// <summary>
        /// 投屏动画结束后设置窗体状态
        /// </summary>
        public void EndAnimationSetWinState()
        {
            // Called when an animation ends. A collapsed window hides the main window. After a hot
            // key, VMHotKeyClick is raised. Otherwise any stored size change is replayed, and the
            // phone window is shown if no panel is open.
            AppManager.Instance.ChangeVideoState(HideWindow);

            if (HideWindow)//当收起动画完成后显示
            {
                ShowOrHideMainWin(HideWindow);
            }
            else
            {
                if (ClickHotKey)//当热键处理时
                {
                    VMHotKeyClick?.Invoke();
                }
                else
                {
                    if (IsConnect)//连接成功则调整SDL大小
                    {

                        _logger.Debug("VMSizeChangeWindow invoken EndAnimationSetWinState");

                        VMSizeChangeWindow?.Invoke(true, _SizeChangeContent);
                       
                        _SizeChangeContent = "";
                    }
                    // With a panel open the phone window stays hidden behind it.
                    if (!ShowSetting && !ShowTransFile)
                    {
                        HideOrShowSDLWin(false);
                    }
                }
            }
        }

        /// <summary>
        /// 修改窗体大小
        /// </summary>
        [Obsolete]
        public void ShowWinSizeChange()
        {
            // Replays a stored size change only when the window is expanded and connected.
            if (!_HideWindow && IsConnect && !string.IsNullOrWhiteSpace(_SizeChangeContent))
            {
                _logger.Info($"ShowWinSizeChange:ShowWindow And SizeChange");

                _logger.Debug("VMSizeChangeWindow invoken ShowWinSizeChange");
                VMSizeChangeWindow?.Invoke(true, _SizeChangeContent);

                _SizeChangeContent = "";
            }
            if (_HideWindow)//收起状态
            {
                var hwndSource = PresentationSource.FromVisual(AppManager.Instance.MainView as System.Windows.Media.Visual) as HwndSource;
                HideOrShowWindow(hwndSource.Handle, _HideWindow);
            }

            AppManager.Instance.ChangeVideoState(_HideWindow);

            if (ClickHotKey)
            {
                VMHotKeyClick?.Invoke();
            }
        }


        /// <summary>
        /// 展示传输文件控件
        /// </summary>
        public void ShowTransFileControl()
        {
            // Landscape is switched back to portrait before the panel opens.
            if (IsHorizontalScreen)
            {
                HAndVConvert();
            }

            // If the panel is already open, only its selection is refreshed. Otherwise it opens
            // through the same TransFileClick path used by the button.
            if (ShowTransFile)
            {
                AppManager.Instance.MainView.transControl.SetCurrentSelect();
                _logger.Info($"transfile control is visibaly, set select");
            }
            else
            {
                ShowTransFile = true;
                TransFileClick();
            }
        }

        /// <summary>
        /// 展示程序设置控件
        /// </summary>
        public void ShowSettingControl()
        {

            // Creates and shows the main view if none exists. Only the ShowSetting flag is set
            // here; SettingClick is not called.
            if (AppManager.Instance.MainView == null)
            {
                AppManager.Instance.MainView = new AToWView();
                AppManager.Instance.MainView.Show();

            }

            ShowSetting = true;
        }

        /// <summary>
        /// 横竖屏切换
        /// </summary>
        public void HAndVConvert()
        {
            // Flips the orientation flag and swaps width and height. For example, 400 wide by 800
            // tall becomes 800 by 400 at top 0, with left set to the work area width minus 800.
            // That places the window's right edge at the work area width.
            IsHorizontalScreen = !IsHorizontalScreen;
            double oldHeight = AppManager.Instance.MainView.Height;
            AppManager.Instance.MainView.Height = AppManager.Instance.MainView.Width;
            AppManager.Instance.MainView.Width = oldHeight;
            //尺寸变更后,显示垂直位置居中,水平占据一半屏幕
            AppManager.Instance.MainView.Top = 0;
            AppManager.Instance.MainView.Left = SystemParameters.WorkArea.Width - oldHeight;
        }

        /// <summary>
        /// 存储上次连接成功的用户
        /// </summary>
        private void SaveLastBlueID()
        {
            // Does nothing without a selected phone. The first-frame callback calls this, so only
            // phones that actually delivered a frame are stored.
            if (SelectEndUser != null)
            {
                _AToWLastBlue = SelectEndUser.UserName;
                RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWLastBlue", AToWLastBlue, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// 连接手机按钮
        /// </summary>
        public void ConnectingClick(ShareEndUser shareEndUser,bool isRetry)
        {
            // The selection is set before the codec check. When the codec is missing, the download
            // runs on the thread pool and the phone shows Connecting. A failure sets ConnectFailed
            // and the network error tip on the UI thread; a success registers the callback and
            // starts connecting there. With the codec ready, everything runs synchronously.
            _logger.Info($"ConnectingClick {shareEndUser}  try:{isRetry}");
            //0.检验codec

            CodecHelper.Instance.CheckIsReady();
            SelectEndUser = shareEndUser;
            if (!CodecHelper.Instance.IsReady)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    shareEndUser.UserState = EmUserUIState.Connecting;

                    //------尝试自动下载codec----------
                    if (!CodecHelper.Instance.SynDownloadAndRegistDll())
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            shareEndUser.UserState = EmUserUIState.ConnectFailed;
                            AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = true;
                        }));
                        return;
                    }
                    System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AppManager.Instance.MainViewModel.RegistCallback();
                        StartConnecting(shareEndUser, isRetry);

                    }));

                });
                return;
            }
            // Registers on AppManager's main view model rather than on this instance directly.
            AppManager.Instance.MainViewModel.RegistCallback();
            StartConnecting( shareEndUser, isRetry);
        }
        private void StartConnecting(ShareEndUser shareEndUser, bool isRetry)
        {
            // A null phone returns before any timer starts or any state changes.
            if (shareEndUser == null) return;


            // The count is reset before the timer starts, so the first timeout is a full 60
            // seconds away.
            connectSeconds = 0;
            timer_out.Start();

            SelectEndUser = shareEndUser;
            MoveFirstOrder(SelectEndUser);

            // Hides every other phone and disables refresh while the connection is in progress.
            _BlueListVisibaly = false;
            SetUserState();

            AppManager.Instance.MainView.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoginVM.EnableRefresh = false;
            }));

            // The different-network timer reads SelectEndUser, which was set just above.
            CreateDiffNetTimer();
            // SyncData is one of the states that Timer_resetState_Tick leaves unchanged.
            shareEndUser.UserState = EmUserUIState.SyncData;

            AppManager.Instance.Connect(shareEndUser, isRetry);
        }

        /// <summary>
        /// The 15 second check is armed only when the selected user is not on the LAN.
        /// SelectEndUser must not be null here, and StartConnecting sets it just before calling
        /// this.
        /// </summary>
        private void CreateDiffNetTimer()
        {
            if (SelectEndUser.WifiWay != EmWifiWay.LocalNetWork)//非局域网
            {
                this.diffNetTimer = new DispatcherTimer();
                diffNetTimer.Interval = TimeSpan.FromSeconds(15);
                diffNetTimer.Tick -= DiffNetTimer_Tick;
                diffNetTimer.Tick += DiffNetTimer_Tick;
                diffNetTimer.Start();
            }
        }

        /// <summary>
        /// When the 15 seconds have passed, the different-network tip is shown only if the user is
        /// still not on the LAN. The timer is then disposed either way, so this fires at most
        /// once.
        /// </summary>
        private void DiffNetTimer_Tick(object sender, EventArgs e)
        {
            bool isOnLan = this.SelectEndUser.WifiWay == EmWifiWay.LocalNetWork;
            StopDiffNetTimer(!isOnLan);
        }

        private void StopDiffNetTimer(bool difftips = false)
        {
            // The tip flag is written on every call, even when no timer exists. The default false
            // hides the tip.
            LoginVM.DiffNetTips = difftips;
            if (this.diffNetTimer != null)
            {
                // The handler is removed and the field is set to null, so the next
                // CreateDiffNetTimer builds a fresh timer.
                diffNetTimer.Tick -= DiffNetTimer_Tick;
                diffNetTimer.Stop();
                diffNetTimer = null;
            }
        }

        private void MoveFirstOrder(ShareEndUser selectEndUser)
        {
            if (selectEndUser == null) return;

            // Looks up SelectEndUser, which StartConnecting has just set to the same object as the
            // argument.
            int index = LoginVM.ShareEndUsers.IndexOf(SelectEndUser);
            // An index of -1 (not found) or 0 (already first) leaves the list unchanged.
            if (index > 0)//当不是第一项时置顶
            {
                LoginVM.ShareEndUsers.Move(index, 0);
            }
        }

        /// <summary>
        /// 点击连线动画
        /// </summary>
        public bool ReconnectionClick(bool isConnect = true)
        {
            // With true, the phone named by _ReconnectionBlueID is reconnected. The method returns
            // false when there is no name or that phone is not listed, and true once
            // ConnectingClick has been called. With false, the current link is cancelled.
            _logger.Debug($"ReconnectionClick {isConnect} {_ReconnectionBlueID}");
            if (isConnect)
            {
                if (string.IsNullOrWhiteSpace(_ReconnectionBlueID))
                {
                    return false;
                }

                // The stored ID is the user name, as SaveLastBlueID writes it to the AToWLastBlue key.
                ShareEndUser user = LoginVM.ShareEndUsers.FirstOrDefault(s => s.UserName.Equals(_ReconnectionBlueID));
                if (user == null)
                {
                    _logger.Debug($"Have no found  user:{_ReconnectionBlueID}");
                    return false;
                }
                ConnectingClick(user, true);
            }
            else
            {
                // The selected user is marked ConnectCancelByMySelf before BreakLink clears the
                // selection.
                if (SelectEndUser != null)
                {
                    SelectEndUser.UserState = EmUserUIState.ConnectCancelByMySelf;
                }
                BreakLink(false);
            }
            return true;
        }

        /// <summary>
        /// 设置上次连接状态
        /// </summary>
        private void SetUserState()
        {
            // The selected phone is left unchanged, and every other phone takes BlueListVisibaly.
            // For example, while a connection is in progress the flag is false, so only the
            // selected phone stays visible.
            foreach (var item in LoginVM.ShareEndUsers)
            {
                if (item != SelectEndUser)
                {
                    item.IsVisibaly = BlueListVisibaly;//不包括上次连接的用户隐藏
                }
            }
        }

        public bool HasDirectory(string[] files)
        {
            // A null array counts as having no directory. The method returns at the first path
            // that exists as a directory; paths that do not exist do not count.
            if (files == null)
            {
                return false;
            }
            for (int i = 0; i < files.Length; i++)
            {
                if (Directory.Exists(files[i]))
                {
                    _logger.Info(files[i]);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 设置注册表中的值
        /// </summary>
        public void SetRegeditValue()
        {
            // Stores today's date as yyyy-MM-dd in both the field read by ShowAToWTips and the
            // registry.
            _ShowAToWTips = DateTime.Now.ToString("yyyy-MM-dd");
            RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWShowTips", (DateTime.Now.ToString("yyyy-MM-dd")), RegistryValueKind.String);
        }


        /// <summary>
        /// 停止超时
        /// </summary>
        public void StopTimeout()
        {
            //连接状态上次连接设备置灰
            _logger.Info($"异常状态，停止正在计时的超时time");

            // Unlike BreakLink, this keeps the selection and the session. It only stops counting,
            // shows the list again and arms the ten-second reset.
            timer_out.Stop();               //停止计时
            _logger.Info($"异常状态，重置蓝牙显示列表");
            _BlueListVisibaly = true;
            state_startcheck();
            SetUserState();
        }

        public void ResetTimeout()
        {
            _logger.Info($"RESET正在计时的超时time");

            // Stop followed by Start restarts the one-second interval, and the count goes back to
            // zero.
            timer_out.Stop();               //重载计时
            timer_out.Start();
            connectSeconds = 0;
        }

        /// <summary>
        /// Runs at ApplicationIdle after the first frame. By then SaveLastBlueID has set
        /// _AToWLastBlue to the selected phone, so that phone becomes Connected and every other
        /// phone becomes None.
        /// </summary>
        private void OnSDLConnectOk()
        {
            _logger.Info($"phone sdl conntectok");
            int index = -1;
            int position = 0;
            foreach (var item in LoginVM.ShareEndUsers)
            {
                if (item.UserName == _AToWLastBlue)//匹配到上次蓝牙列表
                {
                    //设置状态
                    item.UserState = EmUserUIState.Connected;
                    index = position;
                }
                else//设置后续状态
                {
                    item.UserState = EmUserUIState.None;
                }
                position++;
            }

            // For example, a match at position 2 gives Move(2, 0). A match already at 0 moves onto
            // itself.
            if (index != -1)//当不是第一项时置顶
            {
                _logger.Info($"调整顺序 {index}->0");
                LoginVM.ShareEndUsers.Move(index, 0);
            }
            _logger.Info($"refresh phone status");

            _logger.Debug($"TopMostRefresh on sdl connect");
            AppManager.Instance.TopMostRefresh();
        }
        /// <summary>
        /// Dispatches native events by category. Drag handlers return their own result. Every other
        /// category returns 1, and so does an exception, which is logged.
        /// </summary>
        private int fpscr_Callback(IntPtr handle, int category,
         [MarshalAs(UnmanagedType.LPTStr)] string content,
         [MarshalAs(UnmanagedType.BStr)] string response
         )
        {
            _logger.Info($"scr_do_callback:{(CategoryType)category} content:{content}");

            try
            {
                switch ((CategoryType)category)
                {
                    //接收文件拖拽到SDL 启动消息
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_BEGIN:
                        // CB_Drag_Enter returns 0 to refuse drags that contain a directory.
                        return CB_Drag_Enter(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_DROP:
                        return CB_Drag_Drop(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_LEAVE:
                        return CB_Drag_Leave(content);
                    case CategoryType.SCR_CATEGORY_FILE_DRAG_OVER:
                        return CB_Drag_Over(content);
                    case CategoryType.SCR_CATEGORY_WIN_CHG_OVER:
                        //设置SDL窗体切换完成后置顶处理
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (AppManager.Instance.MainViewModel.ViewTopMost)
                                {
                                    _logger.Debug($"TopMostRefresh after SCR_CATEGORY_WIN_CHG_OVER ");
                                    // Assigning true again raises PropertyChanged before the
                                    // refresh runs.
                                    AppManager.Instance.MainViewModel.ViewTopMost = true;
                                    AppManager.Instance.TopMostRefresh();
                                }
                            }));
                        }));
                        break;
                    case CategoryType.SCR_CATEGORY_FIRST_FRAME:
                        _logger.Info($"创建SDLWnd change ${SelectEndUser}");

                        // 只有在此回调后才能认为sdl为此状态
                        AppManager.Instance.SDLConnState = EmSDLConnState.Connected; ;
                      
                        StopDiffNetTimer();
                        if (SelectEndUser != null)
                        {
                            _logger.Debug($"user :{SelectEndUser.ConntionState}+ {SelectEndUser.UserState} ");
                        }

                        // Counting stops before the null check, so a missing selection still ends
                        // the timeout. That case returns 1.
                        timer_out.Stop();
                        if (SelectEndUser == null)
                        {
                            _logger.Error($"没有发现选择用户");
                            return 1;
                        }
                        SetInputWinFocus(2);
                        SettingVM.SendSettings(0);

                        //投屏上报大数据
                        if (AppManager.Instance.IsReconn)
                        {
                            BigDataMethod.reportEvent("AW1010","result","success");
                            
                        }
                        else
                        {
                            BigDataMethod.reportEvent("AW1007", "result", "success");
                        }
                        _logger.Info($"界面连接成功后 设置状态");
                        // The phone is marked Connected and its name saved to the registry and to
                        // the reconnect ID. The handle is stored before IsConnect fires
                        // VMConnectWindow, so handlers can use PhoneHandle.
                        SelectEndUser.UserState = EmUserUIState.Connected;
                        SaveLastBlueID();
                        _ReconnectionBlueID = SelectEndUser.UserName;
                        _PhoneHandle = handle;
                        IsConnect = true;

                        //屏蔽拖拽
                        WraperAPI.DragAcceptFiles(handle, false);

                        //统计连接时间
                        ConnectTimeHelper.Instance.SaveTime(ConnectType.CreateTime);

                        _logger.Debug("VMSizeChangeWindow invoken SCR_CATEGORY_FIRST_FRAME");
                        // false marks this as the first-frame resize. The native content is passed
                        // through unchanged.
                        VMSizeChangeWindow?.Invoke(false, content);

                        //蓝牙连接参数
                        LoginVM.Reconnection = false;

                        //update 20190725修改进入全屏,设置未关闭问题
                        if (ShowSetting)
                            ShowSetting = false;
                        // Any open panel is closed by its flag alone, and the layout is set back
                        // to Normal.
                        if (ShowTransFile)
                            ShowTransFile = false;

                        ConnedLayout = EmConnedLayout.Normal;
                        // The list update is deferred to ApplicationIdle, after higher-priority
                        // dispatcher work.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            OnSDLConnectOk();
                        }), DispatcherPriority.ApplicationIdle);
                        break;

                    case CategoryType.SCR_CATEGORY_WINDOW_SIZECHANGED:
                        _logger.Info($"size change IsConnect:{IsConnect} ShowTransFile:{ShowTransFile} ShowSetting:{ShowSetting} _HideWindow:{_HideWindow}");
                        // Any size change also means the session is live, so IsConnect is set and
                        // VMConnectWindow is raised again.
                        IsConnect = true;
                        // While a panel is open or the window is collapsed, only the newest
                        // content is kept. It overwrites any earlier one and is replayed when the
                        // window is shown.
                        if (ShowTransFile || ShowSetting || _HideWindow)//传输文件,设置窗口,收起状态下捕获不显示
                        {
                            _SizeChangeContent = content;
                        }
                        else
                        {
                            _logger.Debug("VMSizeChangeWindow invoken SCR_CATEGORY_WINDOW_SIZECHANGED");

                            VMSizeChangeWindow?.Invoke(true, content);
                        }
                        break;
                    case CategoryType.SCR_CATEGORY_START_SDL_QUIT:
                        //update 添加断开手机人
                        if (SelectEndUser != null)
                        {
                            _logger.Info($"收到SDL断开消息 {SelectEndUser.UserState}+ {SelectEndUser.ConntionState}");

                        }
                        else
                        {
                            _logger.Info($"收到SDL断开消息 ");
                        }
                        // Marked Disconnected whatever the previous state was.
                        AppManager.Instance.SDLConnState = EmSDLConnState.Disconnected;
                        //投屏界面断开
                        if (IsConnect)
                        {
                            IsConnect = false;
                            // The landscape, panel and layout flags are reset only when the
                            // session was in landscape.
                            if (IsHorizontalScreen)
                            {
                                AppManager.Instance.MainView.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ShowTouchButton = false;
                                    IsHorizontalScreen = false;
                                    ShowSetting = false;
                                    ShowTransFile = false;
                                    ConnedLayout = EmConnedLayout.Normal;
                                }));
                            }
                            
                            _logger.Debug("延迟重试连接sdl");
                            // LoginVM.Reconnection is set only if a phone is still selected when
                            // the deferred action runs. If BreakLink has already cleared the
                            // selection, the flag stays false.
                            DelayWorker.DelayInvoke(0, new Action(() =>
                            {
                                _logger.Debug($"延迟重试连接sdl2 {SelectEndUser}");
                                if (SelectEndUser != null)//且需要重连
                                {
                                    LoginVM.Reconnection = true;
                                }
                            }));

                        }
                        // Input focus is released on every quit, connected or not.
                        SetInputWinFocus(3);
                        break;

                    case CategoryType.SCR_CATEGORY_FULLSCREEN:
                        // Keeps the screen awake during full screen, and in top-most mode makes
                        // the phone window top-most.
                        AppManager.Instance.KeepScreen(true);

                        //投屏界面是否置顶
                        if (AppManager.Instance.MainViewModel.ViewTopMost)
                        {
                            WndHelper.SetTopMost(AppManager.Instance.MainViewModel.PhoneHandle);
                        }
                        break;

                    case CategoryType.SCR_CATEGORY_QUIT_FULLSCREEN:
                        _logger.Info($"SCR_CATEGORY_QUIT_FULLSCREEN");
                        // On the dispatcher: switches back to Normal layout, lets the screen sleep
                        // again, removes top-most from the phone window and reparents it. This
                        // reverses FullScreenClick.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            //全屏切回时候,置顶情况下要设置位置
                            AppManager.Instance.ViewSwitch(EmLayoutMode.Normal);
                            AppManager.Instance.KeepScreen(false);

                            //退出全屏需要重建sdl
                            _logger.Info($"SCR_CATEGORY_QUIT_FULLSCREEN - rebuild sdl");

                            //置顶
                            if (AppManager.Instance.MainViewModel.ViewTopMost)
                            {
                                _logger.Debug($"解除置顶状态");

                                WindowsHelper.NoTopmostWindow(AppManager.Instance.MainViewModel.PhoneHandle);
                            }
                            AppManager.Instance.MainView.PhoneSetParent();
                        }));
                        break;

                    // These categories are accepted with 1 and cause no action.
                    case CategoryType.SCR_CATEGORY_LOG://单纯日志
                        break;
                    case CategoryType.SCR_CATEGORY_START_CONNECT_SERVER:
                        break;
                    case CategoryType.SCR_CATEGORY_CONNECT_OK:
                        break;
                    case CategoryType.SCR_CATEGORY_START_SERVER_INFO:
                        break;
                    case CategoryType.SCR_CATEGORY_SERVER_INFO:
                        break;
                    case CategoryType.SCR_CATEGORY_START_SDL_QUIT_FINISH:
                        break;
                    default:
                        break;
                }
                return 1;
            }
            catch (Exception e)
            {
                _logger.Error($"Bootstrap excpetion {e.ToString()}");
            }
            return 1;
        }

        private int CB_Drag_Enter(string content)
        {
            // The content is either a path ending in _TrFile_.dat, whose text holds the list, or
            // the list itself. Entries are separated by '|' and empty entries are dropped. For
            // example, "a.txt||b.png" gives two entries.
            string[] files = null;
            if (content.EndsWith("_TrFile_.dat"))
            {
                string listText = File.ReadAllText(content);
                files = listText.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                files = content.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            // Refuses the drag before the view hears of it if any entry is an existing directory.
            if (HasDirectory(files))
            {
                Console.WriteLine("is directory");
                return 0;
            }
            // Invoke blocks until the view has handled the enter, then the drag is accepted with
            // 1.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                AppManager.Instance.MainView.Do_Drag_Enter(files);
            }));
            return 1;
        }

        private int CB_Drag_Drop(string content)
        {
            // Uses the same parsing as CB_Drag_Enter, but without the directory check.
            string[] files = null;
            if (content.EndsWith("_TrFile_.dat"))
            {
                string listText = File.ReadAllText(content);
                files = listText.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                files = content.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                AppManager.Instance.MainView.Do_Drop_Data(files);
            }));
            return 1;
        }

        private int CB_Drag_Over(string content)
        {
            // Accepts every drag-over without asking the view.
            return 1;
        }

        private int CB_Drag_Leave(string content)
        {
            // Blocks until the view has cleared its drag state.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                AppManager.Instance.MainView.Do_Drag_Leave();
            }));
            return 1;
        }
    }
}
