/*
 * Thin strip at the right edge of the work area that brings out the main window when the mouse
 * touches it. A 3 s timer keeps re-applying Topmost. On mouse enter, it checks the layout state
 * and whether a full-screen app is in front before it sends the show message to the main form.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// WaitView.xaml 的交互逻辑
    /// </summary>
    public partial class WaitView : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private DispatcherTimer timer;
        /// <summary>
        /// Buffers reused on every full-screen check, sized to match the 1024 passed to the Win32
        /// calls.
        /// </summary>
        System.Text.StringBuilder windowTextBuffer = new System.Text.StringBuilder(1024);
        System.Text.StringBuilder classNameBuffer = new System.Text.StringBuilder(1024);
        public WaitView()
        {
            InitializeComponent();
            if (AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                // With ShowHotKey set, the strip covers the lower half minus 50: for example, a
                // work-area height of 1040 gives Top 520 and Height 470.
                var half = System.Windows.SystemParameters.WorkArea.Height / 2;
                this.Height = half;

                this.Height = half - 50;
                this.Top = half;
            }
            else
            {
                // Otherwise it spans the work area, leaving 100 at the top and bottom.
                this.Height = System.Windows.SystemParameters.WorkArea.Height - 200;
                this.Top = 100;
            }

            // A Left of the width minus 1 leaves only one column of the window inside the work
            // area.
            this.Left = System.Windows.SystemParameters.WorkArea.Width - 1;
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Start();
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clearing and then setting Topmost re-applies it, putting the window back in
                // front of windows that took the top since the last tick.
                this.Topmost = false;
                this.Topmost = true;
            }));
        }
        private bool IsFullScreen()
        {
            RECT rect, desktopRect;
            WindowsHelper.GetWindowRect(WindowsHelper.GetDesktopWindow(), out desktopRect);

            IntPtr hWnd = WindowsHelper.GetForegroundWindow();
            WindowsHelper.GetWindowRect(hWnd, out rect);


            // The foreground window counts as full screen when its rectangle covers the whole
            // desktop window's rectangle.
            if (rect.Top <= desktopRect.Top && rect.Left <= desktopRect.Left && rect.Right >= desktopRect.Right && rect.Bottom >= desktopRect.Bottom)
            {
                WindowsHelper.GetWindowText(hWnd, windowTextBuffer, 1024);
                WindowsHelper.GetClassName(hWnd, classNameBuffer, 1024);

                var windowText = windowTextBuffer.ToString();
                var windowClass = classNameBuffer.ToString();
                var isDesktop = false;
                // Desktop shell windows also cover the screen, so a match on these title and class
                // pairs is not treated as full screen.
                if ((windowText == "" && windowClass == "WorkerW")
                    || (windowText == "Program Manager" && windowClass == "Progman")
                     || (windowText == "LVA"))
                {
                    isDesktop = true;
                }
                if (isDesktop)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            if (AppManager.Instance.IsLayoutChanging)
                return;

            // The full-screen check only applies in the EdgeHide and Normal layouts.
            if (AppManager.Instance.LayoutMode == EmLayoutMode.EdgeHide || AppManager.Instance.LayoutMode == EmLayoutMode.Normal)
            {
                if (IsFullScreen())
                    return;
            }
            if (AppManager.Instance.IsFullScreenHidden)
                return;

            // Posts the show message to the main form to show the main window from the edge strip.
            App.SendMsgToMainForm(App.AToW_SHOW_MESSAGE, "AToWWindow47");
        }


    }
}
