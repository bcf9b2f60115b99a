/*
 * Tray menu window that hides itself, rather than closing, as soon as the mouse leaves its panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// TrayMenu.xaml 的交互逻辑
    /// </summary>
    public partial class TrayMenu : Window
    {
        public TrayMenu()
        {
            InitializeComponent();
        }

        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Hide();
        }
    }
}
