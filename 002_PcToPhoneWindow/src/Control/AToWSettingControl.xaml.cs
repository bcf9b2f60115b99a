/*
 * Code-behind for a settings user control that only loads its XAML layout; it adds no behaviour of
 * its own here.
 */
using NLog;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// AToWSettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class AToWSettingControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public AToWSettingControl()
        {
            InitializeComponent();
        }
    }
}
