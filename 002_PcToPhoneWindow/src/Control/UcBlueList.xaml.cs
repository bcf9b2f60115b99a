/*
 * Fills a list box with the communication layer's device list when the control loads, and exposes
 * the selected entry as a ShareEndUser.
 */
using Communication;
using Communication.Model;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// UcBlueList.xaml 的交互逻辑
    /// </summary>
    public partial class UcBlueList : UserControl
    {
        public UcBlueList()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // In design mode the list is left unfilled, so the designer never calls into the
            // communication layer.
            if (EvritraBusiness.IsDesignMode(this))
                return;
            lbBlue.ItemsSource = CommunicationLayer.Instance.GetDeviceList();

        }

        #region Public props

        /// <summary>
        /// Returns null both when nothing is selected and when the selected item is not a
        /// ShareEndUser.
        /// </summary>
        public ShareEndUser SelectEndUser
        {
            get
            {
                if (lbBlue.SelectedItem != null)
                {
                    return lbBlue.SelectedItem as ShareEndUser;
                }
                return null;
            }
        }

        #endregion Public props




        /// <summary>
        /// 扫描协议单播广播到达事件处理
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="addOrremove"></param>
        private void BlueConns_OnSearchedEndPoint(Communication.Model.ShareEndUser endpoint, bool addOrremove)
        {
        }
    }
}
