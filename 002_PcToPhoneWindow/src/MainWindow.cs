using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Windows;
using System.Windows.Interop;

namespace PcToPhoneWindow
{
    /// <summary>
    /// Invisible helper window titled "AToWWindow47". App.SendMsgToMainForm posts the start-up
    /// codes (1257-1261) to it, and the hotkeys are registered on its handle; its message hook
    /// turns each of them into the matching view-model or App call.
    /// </summary>
    public class MainWindow : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private const int WM_HOTKEY = 0x0312;
        private bool isShow;

        /// <summary>
        /// Raised on code 1259; App shuts the program down.
        /// </summary>
        public event Action APPShuwdownEvent;

        public MainWindow(bool isShow)
        {
            this.isShow = isShow;
            Title = "AToWWindow47";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Width = 0;
            Height = 0;
            Left = -10000;
            Top = -10000;
            SourceInitialized += MainWindow_SourceInitialized;
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
            if (isShow)
            {
                ShowMainView();
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case App.AToW_SHOW_MESSAGE:
                    ShowMainView();
                    handled = true;
                    break;
                case App.AToW_SHOW_SETTING:
                    AppManager.Instance.MainViewModel.ShowSettingControl();
                    handled = true;
                    break;
                case App.AToW_SHUT_DOWN:
                    APPShuwdownEvent?.Invoke();
                    handled = true;
                    break;
                case App.AToW_SHOW_MENU:
                    System.Drawing.Point p;
                    WndHelper.GetCursorPos(out p);
                    AppManager.Instance.MainViewModel.ToShowTrayMenu(p);
                    handled = true;
                    break;
                case App.AToW_SHOW_TRAY:
                    AppManager.Instance.MainView?.Hide();
                    handled = true;
                    break;
                case WM_HOTKEY:
                    HotKeyManger.GetInstance().ShortCutKeyPressed();
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens the main view, creating it as ShowSettingControl does when there is none yet,
        /// and slides it out of the edge or the taskbar.
        /// </summary>
        private void ShowMainView()
        {
            _logger.Info("show main view");
            if (AppManager.Instance.MainView == null)
            {
                AppManager.Instance.MainView = new AToWView();
            }
            AppManager.Instance.MainView.Show();
            AppManager.Instance.MainViewModel.ExpandAnimation();
        }
    }
}
