/*
 * Code-behind for a network-error prompt with close and retry buttons. Both buttons clear
 * LoginVM.NetErrorTips through Dispatcher.BeginInvoke, so the flag changes after the click handler
 * returns. Retry first reconnects to MainViewModel.SelectEndUser if one is set, then closes the
 * prompt either way.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// NetErrorControl.xaml 的交互逻辑
    /// </summary>
    public partial class NetErrorControl : UserControl
    {
        public NetErrorControl()
        {
            InitializeComponent();
        }

        private void CloseWin()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
            }));
        }

        //关闭
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }
        //连接尝试
        private void Btn_Connect_to_Click(object sender, RoutedEventArgs e)
        {
            if (AppManager.Instance.MainViewModel.SelectEndUser != null)
            {
                // The false flag matches a normal connect, not a reconnect.
                AppManager.Instance.MainViewModel.ConnectingClick(AppManager.Instance.MainViewModel.SelectEndUser, false);
            }
            CloseWin();
        }
    }
}
