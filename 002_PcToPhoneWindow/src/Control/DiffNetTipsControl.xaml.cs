/*
 * Tip shown when the PC and phone are on different networks; each button hides the tip by clearing
 * the login view model's DiffNetTips flag.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// DiffNetTipsControl.xaml 的交互逻辑
    /// </summary>
    public partial class DiffNetTipsControl : UserControl
    {
        public DiffNetTipsControl()
        {
            InitializeComponent();
        }

        private void Btn_Connect_to_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        private void CloseWin()
        {
            // The flag is cleared through a queued dispatcher call, so it changes after the click
            // handler has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppManager.Instance.MainViewModel.LoginVM.DiffNetTips = false;
            }));
        }

        private void Btn_ChangeWiFi_Click(object sender, RoutedEventArgs e)
        {
           AppManager.Instance.OpenWifiPannel();
            // Opens the Wi-Fi panel first, then calls BreakLink(false) on the main view model
            // before hiding the tip.
            AppManager.Instance.MainViewModel.BreakLink(false);
            CloseWin();
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }
    }
}
