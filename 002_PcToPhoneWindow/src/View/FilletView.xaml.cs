/*
 * Window sized to the phone dimensions held by the main view model and placed relative to the main
 * view; SetWindowPos copies the current values, so it has to be called again to follow later
 * changes.
 */
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// FilletView.xaml 的交互逻辑
    /// </summary>
    public partial class FilletView : Window
    {
        public FilletView()
        {
            InitializeComponent();
        }

        public void SetWindowPos()
        {
            Height = AppManager.Instance.MainViewModel.PhoneHeight;
            Width = AppManager.Instance.MainViewModel.PhoneWidth;
            this.Top = AppManager.Instance.MainViewModel.ViewSettings.TopFrame;
            // Left is offset from the main view's Left, while Top comes straight from the view
            // settings.
            this.Left = AppManager.Instance.MainView.Left + AppManager.Instance.MainViewModel.ViewSettings.LeftMargin;
        }
    }
}
