/*
 * Starts the desktop process as a single instance. The first copy, detected through a named mutex,
 * sets up logging, analytics and the view-model, applies command-line switches, builds the tray
 * entry and main window, and may register hot keys. A later copy only turns its arguments into a
 * window message, posts it to the first copy's window and exits. The tray (an owned NotifyIcon, or
 * a separate tray process plus the TrayMenu popup) and the hot keys reach the running window
 * through the same posted-message codes. Shutdown runs through APPShuwdown, which tears down
 * views, tray and mutex while a timer thread forces process termination after half a second.
 */
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PcToPhoneWindow
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set by IsFirstWindow and kept in a field for the process lifetime, so the named mutex
        /// stays open while this instance runs.
        /// </summary>
        private Mutex mutex;

        public MainWindow window;

        private AToWTips aToWTips;

        /// <summary>
        /// Custom window-message codes posted to the main window. ConvertMsgCode picks one from a
        /// second launch's arguments, and the tray left-click and hot-key paths post
        /// AToW_SHOW_MESSAGE.
        /// </summary>
        public const int AToW_SHOW_MESSAGE = 1257;
        public const int AToW_SHOW_SETTING = 1258;
        public const int AToW_SHUT_DOWN = 1259;
        public const int AToW_SHOW_MENU = 1260;
        public const int AToW_SHOW_TRAY = 1261;

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Windows.Forms.ToolStripMenuItem BreakLinkMenu;

        /// <summary>
        /// Assigned only at the end of the first-instance branch, so it is still null during
        /// startup and stays null in a forwarding instance.
        /// </summary>
        public static App Instance = null;

        /// <summary>
        /// Does no startup work; the running path uses the args overload called from MainApp.Main.
        /// </summary>
        public App() : base()
        {
        }
        /// <summary>
        /// The unhandled-exception hook is installed before the instance check, so both the primary
        /// and the forwarding path are covered.
        /// </summary>
        public App(string[] args)
            : base()
        {
            InitializeComponent();
            var isShow = true;

            //0.添加未处理的异常的拦截
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            if (IsFirstWindow())//1.验证当前是否是第一个窗体，如果不是第一个窗体就给第一个窗体发送消息，然后退出
            {
                //error system32/configsystemprofile....
                System.IO.Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.BaseDirectory);
                //1.1  配置日志工具NLog
                InitiateLogger();
                //1.1  配置 大数据埋点信息
                BigDataMethod.Init();
                // AppManager must be initialized before the handlers below attach to its
                // MainViewModel.
                AppManager.Instance.Initialize();
                // Removing before adding keeps a single subscription even if this runs more than
                // once.
                AppManager.Instance.MainViewModel.VMConnectWindow -= MainViewModel_VMConnectWindow;
                AppManager.Instance.MainViewModel.VMConnectWindow += MainViewModel_VMConnectWindow;
                // The popup tray menu is wired only when the separate tray process owns the icon;
                // otherwise the NotifyIcon menu from AddTrayIcon is used.
                if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
                {
                    AppManager.Instance.MainViewModel.VMShowTrayMenu -= MainViewModel_VMShowTrayMenu;
                    AppManager.Instance.MainViewModel.VMShowTrayMenu += MainViewModel_VMShowTrayMenu;
                }

                // Arguments are lowercased and joined with leading spaces, e.g. {"--UWP","--Tray"}
                // gives " --uwp --tray", and the checks below are substring tests on that line.
                var argLine = "";
                foreach (var item in args)
                {
                    argLine += " " + item.ToLower();
                }
                // Runs before the switches are read and can shut the app down, see SetStartUp.
                SetStartUp(argLine);
                if (argLine.Contains("tray"))
                {
                    isShow = false;
                }
                if (argLine.Contains("--uwp"))
                {
                    //UWP启动方式
                    AppManager.Instance.RunAsUWP = true;
                    // For UWP launches the auto-start setting is hidden unless the joined line
                    // contains the prefixed tray token tested here; a bare "--tray" does not match
                    // it.
                    if (!argLine.Contains("zalrefen:--tray"))
                    {
                        AppManager.Instance.MainViewModel.SettingVM.ShowAutoStartupSetting = false;
                    }
                }
                //2.配置托盘。
                AddTrayIcon();
                //3.程序资源字典的添加
                AddResourceDictionary();
                //4.窗口的创建,并向窗口发送消息

                window = new MainWindow(isShow);
                window.APPShuwdownEvent -= Window_APPShuwdownEvent;
                window.APPShuwdownEvent += Window_APPShuwdownEvent;
                // Shown before the hot-key thread starts, so the window exists when AddHotKey asks
                // for its handle.
                window.Show();


                //5.显示设备Tips
                AppManager.Instance.MainViewModel.SettingVM.ShowWaitView();

                if (AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
                {
                    // Runs off the UI thread because it reads a config file; the registration
                    // itself is queued back to the dispatcher.
                    Thread thread = new Thread(AddHotKey);
                    thread.Start();
                }
                Instance = this;
            }
            else
            {
                // Forwarding instance: send the mapped code to the running window and exit without
                // creating any UI.
                SendMsgToMainForm(ConvertMsgCode(args));
                Environment.Exit(0);

            }
        }

        /// <summary>
        /// Tracks start-up state in a per-user registry value. When the stored value is 0 or 1 and
        /// the arguments contain "show", it writes 2 and turns auto-start on; otherwise it writes
        /// 1, turns auto-start off and calls APPShuwdown. Any other stored value leaves everything
        /// untouched. Example: a bare launch gets "--show" from Main, so a stored 0 becomes 2 and
        /// the app keeps running.
        /// </summary>
        private void SetStartUp(string arg)
        {

            string subKey = @"Software\Evritra\PCManager\AToW";
            int startUpState = (int)RegeditReadHelper.GetCurrentUserRegValue(subKey, "AToWIsStartUp1", 0);
            if (startUpState == 0 || startUpState == 1)
            {
                if (arg.Contains("show"))
                {
                    //显示窗口.启用开机启动,打开大窗口
                    RegeditReadHelper.SetOrCreateCurrentUser(subKey, "AToWIsStartUp1", "2", RegistryValueKind.DWord);
                    RegeditReadHelper.SetOrCreateCurrentUser(subKey, "AToWIsStartUp", "1", RegistryValueKind.DWord);
                    AppManager.Instance.MainViewModel.SettingVM.AToWIsStartUp = true;
                }
                else
                {
                    RegeditReadHelper.SetOrCreateCurrentUser(subKey, "AToWIsStartUp1", "1", RegistryValueKind.DWord);
                    RegeditReadHelper.SetOrCreateCurrentUser(subKey, "AToWIsStartUp", "0", RegistryValueKind.DWord);

                    APPShuwdown();
                }
            }

        }

        /// <summary>
        /// Creates the named mutex with initial ownership; createdNew comes back false when another
        /// process already created it. If the field is already set, nothing is created and false is
        /// returned, so only the first call can report true.
        /// </summary>
        internal bool IsFirstWindow()
        {
            var createdNew = false;
            if (mutex == null)
            {
                mutex = new Mutex(true, "ZalreFenMutex", out createdNew);
            }
            return createdNew;
        }

        /// <summary>
        /// Used at shutdown to dispose the mutex handle; a mutex is created here under the assembly
        /// name only when none exists yet.
        /// </summary>
        internal bool DisposeWindow()
        {
            var createdNew = false;
            if (mutex == null)
            {
                mutex = new Mutex(true, Assembly.GetExecutingAssembly().GetName().Name, out createdNew);
            }
            mutex.Dispose();
            return createdNew;
        }


        /// <summary>
        /// Registers Ctrl+~ and Shift+Enter only when the "hotkey" entry in the "config" section of
        /// C:\config.ini reads "1"; any other value registers nothing.
        /// </summary>
        private void AddHotKey()
        {
            string hotKeyOpen = "0";

            WndHelper.LocalConfigTryGet("hotkey", ref hotKeyOpen, @"C:\config.ini", "config");

            if (hotKeyOpen == "1")
            {
                try
                {
                    if (window != null)
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // WindowInteropHelper needs the window's own thread, which is why this
                            // runs inside BeginInvoke; the handle is stored before any key is
                            // registered.
                            HotKeyManger.GetInstance().handle = new WindowInteropHelper(window).Handle;
                            HotKeyManger.GetInstance().ShowDeviceTips += App_ShowDeviceTips;

                            //此处设置自定义快捷键
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().MessageID, System.Windows.Forms.Keys.Oemtilde, KeyModifiers.Ctrl);//   CTRL+~
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().MessageID, System.Windows.Forms.Keys.Return, KeyModifiers.Shift);//SHIFT+回车

                        }));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Hot-key callback: flags the click in the view-model, then posts the same show code as a
        /// tray left-click.
        /// </summary>
        private void App_ShowDeviceTips()
        {
            //添加快捷键
            AppManager.Instance.MainViewModel.ClickHotKey = true;
            SendMsgToMainForm(AToW_SHOW_MESSAGE);
        }

        private void Window_APPShuwdownEvent()
        {
            APPShuwdown();
        }

        /// <summary>
        /// RemoveTrayIcon nulls the icon, so running this after APPShuwdown has already removed it
        /// is harmless.
        /// </summary>
        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            RemoveTrayIcon();
            AppManager.Instance.OnApplicationClose();
        }
        /// <summary>
        /// Logs to Phone_log.txt under the ProgramData logs folder, creating the folder first. By
        /// default Info and above are written, and the file is rolled past 512 KB with one archive
        /// kept. With logdetail=1 in C:\config.ini, Debug and above are written with a 1 MB
        /// threshold and two archives.
        /// </summary>
        private void InitiateLogger()
        {
            //C: ProgramData Evritra devicecenter logs
            var programdata = Environment.GetEnvironmentVariable("Programdata");
            programdata += @"\Evritra\devicecenter\logs\";
            Common.EvritraBusiness.MakeSurePath(programdata);
            var filename = programdata + "Phone_log.txt";

            LoggingConfiguration config = new LoggingConfiguration();

            var logfile = new FileTarget("logfile")
            {
                FileName = filename,
                Layout = "${longdate}|${threadid}|${level:uppercase=true}|${logger}|${message}",
                Encoding = System.Text.Encoding.UTF8,
                MaxArchiveFiles = 1,
                ArchiveAboveSize = 512 * 1024,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                KeepFileOpen = false

            };

            bool logdetail = false;
            string logdetailparam = "0";
            if (WndHelper.LocalConfigTryGet("logdetail", ref logdetailparam, @"C:\config.ini", "config") && logdetailparam == "1")
            {
                logdetail = true;
            }
            // 如果 logdetail 1 然后log.档的大小扩大2倍，level全部显示
            if (logdetail)
            {

                logfile.MaxArchiveFiles = 2;
                logfile.ArchiveAboveSize = 1 * 1024 * 1024;
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);
            }
            else
            {

                config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile);

            }

            // Replaces the whole NLog configuration; loggers obtained earlier, such as the static
            // _logger, use it from here on.
            LogManager.Configuration = config;
        }
        // 错误日志文件
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The try keeps a non-Exception payload (ex is then null) or a logging failure from
            // throwing out of this handler; a terminating exception then ends the process with
            // code -1.
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                Exception ex = e.ExceptionObject as Exception;
                string error = "UnhandledException : \n\n";
                logger.Error($" {e.IsTerminating}" + error + ex.Message + Environment.NewLine + ex.StackTrace);

            }
            catch { }

            if (e.IsTerminating)
            {
                Environment.Exit(-1);
            }

        }
        /// <summary>
        /// Logs UI-thread exceptions, plus the first inner exception, and marks them handled so the
        /// dispatcher keeps running.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            logger.Error("app-error:" + e.Exception.Message + e.Exception.StackTrace);
            if (e.Exception.InnerException != null)
            {
                logger.Error(e.Exception.InnerException);
            }
            //标记异常已被我们处理过，防止报UnhandledException异常
            e.Handled = true;

        }
        /// <summary>
        /// Called before MainWindow is constructed so the window's styles resolve from the merged
        /// dictionary.
        /// </summary>
        private void AddResourceDictionary()
        {
            var dic = new ResourceDictionary();
            dic.Source = new Uri("Style/Index.xaml", UriKind.RelativeOrAbsolute);
            Resources.MergedDictionaries.Add(dic);
        }

        /// <summary>
        /// Finds the target window by title and posts the code without waiting for it to be
        /// handled. A missing window or any other failure is only logged, so callers never get an
        /// exception.
        /// </summary>
        public static void SendMsgToMainForm(int code, string windowName = "AToWWindow47")
        {
            try
            {
                IntPtr mainHWND = WraperAPI.FindWindow(null, windowName);
                if (mainHWND == IntPtr.Zero)
                {
                    throw new Exception("Could not find Main window!");
                }

                WraperAPI.PostMessage(mainHWND, code, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// The first argument that contains any keyword decides. "showmenu" is tested before "show"
        /// because it contains "show": "--showmenu" gives 1260, "--Setting" gives 1258. With no
        /// match, or with no arguments, the result is AToW_SHOW_MESSAGE.
        /// </summary>
        private static int ConvertMsgCode(string[] args)
        {
            for (int index = 0; index < args.Length; index++)
            {
                var item = args[index].ToLower();
                if (item.Contains("showmenu"))
                {
                    return AToW_SHOW_MENU;
                }
                else if (item.Contains("show"))
                {
                    return AToW_SHOW_MESSAGE;
                }
                else if (item.Contains("setting"))
                {
                    return AToW_SHOW_SETTING;
                }
                else if (item.Contains("shutdown"))
                {
                    return AToW_SHUT_DOWN;
                }
                else if (item.Contains("tray"))
                {
                    return AToW_SHOW_TRAY;
                }

            }
            return AToW_SHOW_MESSAGE;
        }

        /// <summary>
        /// A single popup is created with the class and then shown and hidden rather than rebuilt.
        /// </summary>
        static TrayMenu trayMenu = new TrayMenu();
        private void MainViewModel_VMShowTrayMenu(System.Drawing.Point p)
        {
            // Centers the popup on the point and puts its bottom edge 10 px below it: p=(800,1000)
            // with a 200x150 menu gives Left 700, Top 860.
            trayMenu.Left = p.X - trayMenu.Width / 2;
            trayMenu.Top = p.Y - trayMenu.Height + 10;
            trayMenu.Topmost = true;
            // Handlers are removed before being added, so repeated shows do not stack duplicate
            // click handlers.
            trayMenu.btn_close.Click -= CloseWindow;
            trayMenu.btn_close.Click += CloseWindow;
            trayMenu.btn_breakList.Click -= BreakLinkClick;
            trayMenu.btn_breakList.Click += BreakLinkClick;
            trayMenu.Show();

        }
        /// <summary>
        /// Either asks the external tray executable to show the icon ("---starttray"), or creates
        /// one NotifyIcon owned by this process; the null check keeps it to one icon.
        /// </summary>
        private void AddTrayIcon()
        {
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {//由管家显示托盘
                var path = AppManager.Instance.MainViewModel.TestStatus.EvritraTrayPath;
                if (File.Exists(path))
                {
                    Process.Start(path, "---starttray");
                }
                else
                {
                    _logger.Info($"不存在路径 {path}");
                }
            }
            else//管家未安装,手机助手显示托盘
            {
                if (trayIcon == null)
                {
                    trayIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = new System.Drawing.Icon("AToWTool.ico"),
                        Text = "ZalreFen",
                    };

                    trayIcon.Visible = true;
                    trayIcon.MouseClick -= TrayIcon_MouseClick;
                    trayIcon.MouseClick += TrayIcon_MouseClick;
                    // BreakLinkMenu is built but not added here; MainViewModel_VMConnectWindow
                    // inserts it at the top on connect and removes it on disconnect.
                    System.Windows.Forms.ContextMenuStrip contextMenu = new System.Windows.Forms.ContextMenuStrip();
                    System.Windows.Forms.ToolStripMenuItem exitItem = new System.Windows.Forms.ToolStripMenuItem();
                    exitItem.Text = Multilanguage.GlobalClass.GetString("App.Exit");
                    exitItem.Click += CloseWindow;
                    contextMenu.Items.Add(exitItem);

                    BreakLinkMenu = new System.Windows.Forms.ToolStripMenuItem();
                    BreakLinkMenu.Text = Multilanguage.GlobalClass.GetString("App.Disconnect");
                    BreakLinkMenu.Click += BreakLinkClick;
                    trayIcon.ContextMenuStrip = contextMenu;
                }
            }
        }

        /// <summary>
        /// Left click brings up the main window through a posted message; right click only records
        /// events, since the ContextMenuStrip opens on its own.
        /// </summary>
        private void TrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (System.Windows.Forms.MouseButtons.Left == e.Button)
            {

                BigDataMethod.clickEvent("AW1001");
                SendMsgToMainForm(AToW_SHOW_MESSAGE);

            }
            //右键
            if (System.Windows.Forms.MouseButtons.Right == e.Button)
            {
                BigDataMethod.clickEvent("AW6001");
                BigDataMethod.clickEvent("AW6002");
            }
        }

        /// <summary>
        /// Shared by the popup button and the tray menu item: hides the popup, reports the control
        /// time, then breaks the link.
        /// </summary>
        private void BreakLinkClick(object sender, EventArgs e)
        {
            if (trayMenu != null)
            {
                trayMenu.Hide();
            }
            BigDataMethod.clickEvent("AW6003");
            BigDataMethod.reportEvent("AW7002", "time", ConnectTimeHelper.Instance.GetControlTime());
            AppManager.Instance.MainViewModel.BreakLink(false);
        }

        private void MainViewModel_VMConnectWindow(bool isConnect)
        {
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {
                // Posts the visibility change to the popup's dispatcher, so this part can be
                // raised from any thread.
                trayMenu.Dispatcher.BeginInvoke(new Action(() =>
                {
                    trayMenu.btn_breakList.Visibility = isConnect ? Visibility.Visible : Visibility.Collapsed;
                }));

            }
            else
            {
                if (trayIcon != null && BreakLinkMenu != null)
                {
                    if (isConnect)
                    {
                        // Both branches return early when the menu already matches the state, so
                        // repeated notifications neither duplicate nor fail on the item.
                        if (trayIcon.ContextMenuStrip.Items.Contains(BreakLinkMenu))
                        {
                            _logger.Info($"has BreakLinkMenu return————————1");
                            return;
                        }
                        else
                        {
                            trayIcon.ContextMenuStrip.Items.Insert(0, BreakLinkMenu);
                            _logger.Info($"has BreakLinkMenu return————————2");
                            return;
                        }
                    }
                    else
                    {

                        if (!trayIcon.ContextMenuStrip.Items.Contains(BreakLinkMenu))
                        {
                            _logger.Info($"no has BreakLinkMenu return————————3");
                            return;
                        }
                        else
                        {
                            trayIcon.ContextMenuStrip.Items.Remove(BreakLinkMenu);
                            _logger.Info($"remove BreakLinkMenu————————4");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hiding before Dispose takes the icon out of the notification area; nulling the field
        /// makes later calls no-ops.
        /// </summary>
        private void RemoveTrayIcon()
        {
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }
        /// <summary>
        /// Passes the current process handle and 0 to WndHelper.TerminateProcess.
        /// </summary>
        private void KillProcess()
        {
            WndHelper.TerminateProcess(
          Process.GetCurrentProcess().Handle, 0);

        }
        /// <summary>
        /// Order matters: the tray goes first, then a watchdog thread is started, then reporting,
        /// link teardown, view closing and mutex disposal run, and AppExit runs on its own thread.
        /// </summary>
        public void APPShuwdown()
        {
            try
            {

                RemoveTrayIcon();
                try
                {
                    if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
                    {
                        _logger.Info($"APPShuwdown->RemoveTrayIcon");
                        AppManager.Instance.MainView?.Close();
                        trayMenu?.Close();
                        Process.Start(AppManager.Instance.MainViewModel.TestStatus.EvritraTrayPath, "---stoptray");
                    }
                }
                catch (Exception ex) { _logger.Error(ex); }
                _logger.Info($"退出程序");
                // Watchdog: after 500 ms it terminates the process whether or not the remaining
                // cleanup has finished.
                var killAfterDelay = new ThreadStart(delegate
                {
                    Thread.Sleep(500);
                    _logger.Info($"start APPShuwdown->AppManager.Instance.AppExit");
                    KillProcess();
                    _logger.Info($"end APPShuwdown->AppManager.Instance.AppExit");
                });
                var killThread = new Thread(killAfterDelay);

                killThread.Start();
                BigDataMethod.reportEvent("AW7001", "time", Common.ConnectTimeHelper.Instance.GetConnectTime());
                BigDataMethod.clickEvent("AW6005");
                AppManager.Instance.MainView?.Hide();
                AppManager.Instance.MainViewModel.BreakLink(false);
                AppManager.Instance.OnApplicationClose();
                HotKeyManger.GetInstance().ShowDeviceTips -= App_ShowDeviceTips;
                HotKeyManger.GetInstance().RemoveShortCutKey();
                _logger.Info($"APPShuwdown->BreakLink");
                AppManager.Instance.messageWindow?.Close();
                _logger.Info($"APPShuwdown->close MessageWindow");
                AppManager.Instance.MainView?.Close();
                _logger.Info($"APPShuwdown->close MainView");
                // Disposes the instance mutex before the process ends.
                DisposeWindow();
                _logger.Info($"APPShuwdown->DisposeWindow");
                Thread exitThread = new Thread(new ThreadStart(delegate
                {
                    AppManager.Instance.AppExit();
                    _logger.Info($"APPShuwdown->AppManager.Instance.AppExit");
                }));
                exitThread.Start();
            }
            catch (Exception ex)
            {
                // If any cleanup step throws, the process is terminated at once instead of waiting
                // for the watchdog.
                KillProcess();
            }

        }
        private void CloseWindow(object sender, EventArgs e)
        {
            APPShuwdown();
        }
    }
}
