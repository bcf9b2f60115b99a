/*
 * Shows a small tip window near the bottom-right corner of the work area and checks every 2
 * seconds whether it should stay open. Each click handler reports a click event, calls
 * SetRegeditValue on the main view model and closes the window. The border click also sends
 * AToW_SHOW_MESSAGE to the main form first.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// AToWTips.xaml 的交互逻辑
    /// </summary>
    public partial class AToWTips : Window
    {
        private DispatcherTimer timer;

        public AToWTips()
        {
            InitializeComponent();
            this.Loaded += AToWTips_Loaded;
            this.Closed += AToWTips_Closed;
            //设置窗口属性
            Rect rect = SystemParameters.WorkArea;
            // The window is pinned 30 pixels from the right and 60 from the bottom of the work
            // area; e.g. a 1920x1040 work area and a 300x150 window give Left 1590 and Top 830.
            Left = rect.Width - this.Width - 30;
            Top = rect.Height - this.Height - 60;

            //2秒循环是否窗口界面不是对方的界面
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.Tick -= Timer_Tick;
            timer.Tick +=Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Once ShowHotKey is true, polling ends for good without closing the window.
            if(AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                timer.Stop();
                
                return;
            }
            if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count <= 0 || AppManager.Instance.MainView != null)
            {
                this.Close();
                timer.Stop();
            }
        }

        private void AToWTips_Loaded(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1012");
        }

        private void AToWTips_Closed(object sender, EventArgs e)
        {
            // Stopping here also covers closes started by the click handlers, so no tick runs
            // after the window has closed.
            timer.Stop();
        }

        private void SetRegeditData()
        {
            AppManager.Instance.MainViewModel.SetRegeditValue();
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1014");
            AppManager.Instance.MainViewModel.ShowSettingControl();
            SetRegeditData();
            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1013");
            SetRegeditData();
            this.Close();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AW1015");
            App.SendMsgToMainForm(App.AToW_SHOW_MESSAGE, "AToWWindow47");
            SetRegeditData();
            this.Close();
        }
    }
}
