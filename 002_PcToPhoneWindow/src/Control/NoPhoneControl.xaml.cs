/*
 * Code-behind for the view shown when no phone is found. When it becomes visible while the search
 * view is not shown, it reports status "none" through BigDataMethod. The learn-more button opens a
 * link that can be replaced by a registry value.
 */
using PcToPhoneWindow.Common;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// NoPhoneControl.xaml 的交互逻辑
    /// </summary>
    public partial class NoPhoneControl : UserControl
    {
        public NoPhoneControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += NoPhoneControl_IsVisibleChanged;
        }

        private void NoPhoneControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && !AppManager.Instance.MainViewModel.LoginVM.ShowSearchControl)
            {
                BigDataMethod.clickEvent("AW1002", "status", "none");
            }
        }

        //learn more
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1005");
            string url = "https://www.product.example/learnmore";
            // Reads "AToWLearnMoreURL" under MainViewModel.KeyPath, with the built-in link as the
            // default value.
            string localConfigUrl = Convert.ToString(RegeditReadHelper.GetCurrentUserRegValue(AppManager.Instance.MainViewModel.KeyPath, "AToWLearnMoreURL", url, Microsoft.Win32.RegistryValueKind.String));
            // A missing or blank registry value falls back to the built-in link; Convert.ToString
            // turns null into an empty string.
            url = string.IsNullOrWhiteSpace(localConfigUrl) ? url : localConfigUrl;
            // UseShellExecute lets the shell open the link with the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
