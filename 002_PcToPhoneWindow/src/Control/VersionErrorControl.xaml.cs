/*
 * Code-behind for the version-error view; its button clears LoginVM.VersionError.
 */
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// VersionErrorControl.xaml 的交互逻辑
    /// </summary>
    public partial class VersionErrorControl : System.Windows.Controls.UserControl
    {
        public VersionErrorControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.LoginVM.VersionError = false;
        }
    }
}
