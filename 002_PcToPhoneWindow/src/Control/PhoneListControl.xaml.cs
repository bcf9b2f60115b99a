/*
 * Exposes PhoneList as a dependency property so XAML can bind to it, and fills it from
 * AppManager.GetPhoneList when the control is built. List<string> raises no change events, so
 * bindings only see a new list when the whole property is set again.
 */
using PcToPhoneWindow.Common;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// PhoneListControl.xaml 的交互逻辑
    /// </summary>
    public partial class PhoneListControl : UserControl
    {
        public PhoneListControl()
        {
            InitializeComponent();
            // Sets a local value that replaces the registered default list.
            PhoneList = AppManager.Instance.GetPhoneList();
        }

        // 定义依赖属性
        public static readonly DependencyProperty PhoneListProperty = DependencyProperty.Register(
          name: "PhoneList", // 属性名称
          propertyType: typeof(List<string>), // 属性类型
          ownerType: typeof(PhoneListControl), // 所属类类型
          typeMetadata: new PropertyMetadata(new List<string>()) // 元数据，可为null
      );

        // 通过依赖属性简化属性定义 
        public List<string> PhoneList
        {
            get { return (List<string>)GetValue(PhoneListProperty); }
            set { SetValue(PhoneListProperty, value); }
        }

    }
}
