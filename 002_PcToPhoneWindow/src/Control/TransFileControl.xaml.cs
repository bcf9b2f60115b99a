/*
 * Code-behind for a transfer list that shows either received or sent items from
 * TransferListSource. It does this by filtering the list's default collection view according to
 * two radio buttons. Each time the control becomes visible, it restores the direction from
 * MainViewModel.ToPC, reapplies the filter and queues loading of the phone background. Row buttons
 * read their TransferInfo from the button's DataContext to cancel a transfer, drop it from the
 * list, or open its location. Received items open in Explorer; sent items open in the phone file
 * view, after which the transfer view closes. Most actions also report a click event through
 * BigDataMethod.clickEvent.
 */
using Communication;
using Communication.Model;
using PcToPhoneWindow.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// TransFileControl.xaml 的交互逻辑
    /// </summary>
    public partial class TransFileControl : UserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public TransFileControl()
        {
            InitializeComponent();
            // Removing the handler before adding it keeps TransFileControl_IsVisibleChanged
            // subscribed at most once.
            this.IsVisibleChanged -= new DependencyPropertyChangedEventHandler(TransFileControl_IsVisibleChanged);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(TransFileControl_IsVisibleChanged);
        }

        /// <summary>
        /// 显示时设置选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TransFileControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                SetCurrentSelect();
                // BeginInvoke queues the background assignment on the dispatcher instead of
                // running it inside the visibility change.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info("123 set background");
                    background.Source = AppManager.Instance.MainViewModel.PhoneBackground;
                }));
            }
        }
        public void SetCurrentSelect()
        {
            rbtn_ToPC.IsChecked = AppManager.Instance.MainViewModel.ToPC;
            rbtn_ToPhone.IsChecked = !AppManager.Instance.MainViewModel.ToPC;
            // The tab label sent is "tophone" when the to-PC button is checked and "topc"
            // otherwise.
            BigDataMethod.clickEvent("AW3002", "tab", rbtn_ToPC.IsChecked == true ? "tophone" : "topc");
            // The filter is reapplied because the default view, and its Filter, belong to the
            // collection rather than to this control.
            Filter();
        }
        public static readonly DependencyProperty TransferListSourceProperty =
            DependencyProperty.Register("TransferListSource", typeof(ObservableCollection<TransferInfo>), typeof(TransFileControl));
        public ObservableCollection<TransferInfo> TransferListSource
        {
            get { return (ObservableCollection<TransferInfo>)GetValue(TransferListSourceProperty); }
            set { SetValue(TransferListSourceProperty, value); }
        }

        public static readonly DependencyProperty PhoneTransferListSourceProperty =
           DependencyProperty.Register("PhoneTransferListSource", typeof(ObservableCollection<TransferInfo>), typeof(TransFileControl));
        public ObservableCollection<TransferInfo> PhoneTransferListSource
        {
            get { return (ObservableCollection<TransferInfo>)GetValue(PhoneTransferListSourceProperty); }
            set { SetValue(PhoneTransferListSourceProperty, value); }
        }

        /// <summary>
        /// 关闭传文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CloseTransFile();
        }
        /// <summary>
        /// Used by both the close button and the phone-file navigation. It hides the view and then
        /// calls TransFileClick(true).
        /// </summary>
        private void CloseTransFile()
        {
            AppManager.Instance.MainViewModel.ShowTransFile = false;
            AppManager.Instance.MainViewModel.TransFileClick(true);
        }
        private void suspend_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW3005");
            Button senderBtn = sender as Button;
            if (senderBtn != null)
            {
                TransferInfo item = senderBtn.DataContext as TransferInfo;
                if (item != null)
                {
                    // The timestamp uses "hh", a 12-hour clock, so morning and evening times share
                    // the same hour values.
                    _logger.Info($"Cancel TransFile = {item.Package.Name };{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")}");
                    // Cancellation is handed to the communication layer; the entry itself stays in
                    // the list.
                    CommunicationLayer.Instance.DoCancelTrans(item);
                }
            }
        }
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
        }
        private void Button_Click_Hide(object sender, RoutedEventArgs e)
        {
            Button senderBtn = sender as Button;
            if (senderBtn != null)
            {
                TransferInfo item = senderBtn.DataContext as TransferInfo;
                if (item != null)
                {
                    BigDataMethod.clickEvent("AW3006");
                    _logger.Info($"Delete TransFile = {item.Package.Name };{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")}");
                    // This only removes the entry from the bound collection, so it disappears
                    // under either filter; the transfer is not cancelled here.
                    TransferListSource.Remove(item);
                }
            }
        }

        private void Button_Click_OpenDir(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW3007");
            TransferInfo item = (sender as Button).DataContext as TransferInfo;
            // The branch follows the radio button, not item.TransDir. While the to-PC button is
            // checked, the filter shows only received items.
            if (rbtn_ToPC.IsChecked == true)
            {
                if (item.Package is PacketFile)
                {
                    PacketFile pf = item.Package as PacketFile;
                    _logger.Info($"OpenDir TransFile = {pf.Name };{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")}");
                    // Explorer's "/select ," argument opens the folder with the file highlighted.
                    // The quotes keep a path containing spaces as one argument.
                    string arg = @"/select ,""" + pf.FileFullPath + @"""";
                    Process.Start("explorer.exe", arg);
                }
                else if (item.Package is PacketMultiFile)
                {
                    PacketMultiFile pmf = item.Package as PacketMultiFile;
                    // With inner files, Explorer highlights SavePath. With none, SavePath is
                    // passed on its own and opened directly.
                    if (pmf.InnerFiles.Count > 0)
                    {
                        _logger.Info($"OpenDir TransFile = {pmf.InnerFiles[0].Name };{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")}");
                        string arg = @"/select ,""" + item.SavePath + @"""";
                        Process.Start("explorer.exe", arg);
                    }
                    else
                    {
                        string arg = item.SavePath;
                        Process.Start("explorer.exe", arg);
                    }
                }
            }
            else
            {
                //打开手机文件管理器，退出接收管理器。
                AppManager.Instance.NavPhoneFile(item);
                // The transfer view is closed after navigating, so the phone file view is left
                // showing.
                CloseTransFile();
            }
        }
        private void Rbtn_ToPC_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW3003");
            Filter();
        }

        private void Rbtn_ToPhone_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW3004");
            Filter();
        }
        private void Filter()
        {
            // If the source has no default view that is a CollectionView, for example before the
            // property is set, the current filter is left as it is.
            if (!(CollectionViewSource.GetDefaultView(TransferListSource) is CollectionView resultView))
            {
                return;
            }
            if (rbtn_ToPC.IsChecked == true)
            {
                // Received items carry EmTransDir.Revice, so only they pass while the to-PC button
                // is checked.
                resultView.Filter = FilterByReceive;
            }
            else
            {
                resultView.Filter = FilterBySend;
            }
        }
        /// <summary>
        /// Keeps only items sent from the PC, used while the to-phone button is checked.
        /// </summary>
        private bool FilterBySend(object item)
        {
            return (item as TransferInfo).TransDir == EmTransDir.Send;
        }
        private bool FilterByReceive(object item)
        {
            return (item as TransferInfo).TransDir == EmTransDir.Revice;
        }
    }
}
