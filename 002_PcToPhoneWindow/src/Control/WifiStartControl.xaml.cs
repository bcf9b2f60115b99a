/*
 * Auto-dismisses the Wi-Fi start view. Becoming visible starts a one-shot 0.5 s DispatcherTimer,
 * and its first tick clears LoginVM.IsWiFiStart and drops the timer. Hiding the view before that
 * tick stops the timer, so IsWiFiStart is left unchanged.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// WifiStartControl.xaml 的交互逻辑
    /// </summary>
    public partial class WifiStartControl : System.Windows.Controls.UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public WifiStartControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += WifiStartControl_IsVisibleChanged;
        }
        /// <summary>
        /// Null while no countdown is pending; the null checks keep at most one timer running.
        /// </summary>
        DispatcherTimer timer = null;
        private void WifiStartControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Checks the control's own Visibility rather than e.NewValue.
            if (this.Visibility==Visibility.Visible)
            {
                if (timer==null)
                {
                    timer = new DispatcherTimer();
                    timer.Interval =TimeSpan.FromSeconds(0.5);
                    timer.Tick += Timer_Tick;
                    timer.Start();
                }

            }
            else
            {
                if (timer!=null)
                {
                    timer?.Stop();
                    timer = null;
                }
            }
               
        }

        /// <summary>
        /// Stops and discards the timer on the first tick, so each showing clears the flag at most
        /// once.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                _logger.Info("close wifi start control");
                AppManager.Instance.MainViewModel.LoginVM.IsWiFiStart = false;
                if (timer!=null)
                {
                    timer?.Stop();
                    timer = null;
                }
            }
            catch (Exception)
            {
                
            }
        }
    }
}
