/*
 * Code-behind for a user control that only loads its XAML content and adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// SwitchButton.xaml 的交互逻辑
    /// </summary>
    public partial class SwitchButton : UserControl
    {
        public SwitchButton()
        {
            InitializeComponent();
        }
    }
}
