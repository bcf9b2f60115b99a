/*
 * Shown when Bluetooth is off: it logs an analytics event each time it becomes visible in that
 * state, and its button opens the system Bluetooth settings.
 */
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// BlueToothNoStartControl.xaml 的交互逻辑
    /// </summary>
    public partial class BlueToothNoStartControl : UserControl
    {
        public BlueToothNoStartControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += BlueToothNoStartControl_IsVisibleChanged;
        }

        private void BlueToothNoStartControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is true only when the control turns visible, so hiding it logs nothing.
            if ((bool)e.NewValue && !AppManager.Instance.MainViewModel.LoginVM.BlueToothStart)
            {
                Common.BigDataMethod.clickEvent("AW1002", "status", "bluetooth");
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Common.BigDataMethod.clickEvent("AW1004");
            // UseShellExecute is needed to hand the ms-settings URI to the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:connecteddevices") { UseShellExecute = true });
        }
    }
}
