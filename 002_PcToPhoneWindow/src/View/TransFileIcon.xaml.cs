/*
 * Small window that keeps itself centred on the mouse cursor and shows a localized direction
 * label. A 50 ms timer repositions it, and closing the window stops the timer.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// TransFileIcon.xaml 的交互逻辑
    /// </summary>
    public partial class TransFileIcon : Window
    {
        public string Direction
        {
            get { return (string)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Direction.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DirectionProperty =
            DependencyProperty.Register("Direction", typeof(string), typeof(TransFileIcon), new PropertyMetadata("手机"));


        /// <summary>
        /// Ticks every 50 ms to move the window to the cursor; set to null once the window closes.
        /// </summary>
        DispatcherTimer _timer;
        AToWView mainView;

        public TransFileIcon(string directionKey)
        {
            InitializeComponent();
            // InitializeComponent 之后调用，不然加载的时候会获取到窗体的LEFT设置

            Closed -= TransFileIcon_Closed; // 为了便于理解，只要调用InitializeComponent后就将事件绑定
            Closed += TransFileIcon_Closed;

            // mainView is still null here, so this first call returns at once; the later call
            // places the window.
            SetCurrentWindow();

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(50.0);
            _timer.Tick += _timer_Tick;
            _timer.Start();

            mainView = AppManager.Instance.MainView;

            SetCurrentWindow();

            if (!string.IsNullOrEmpty(directionKey))
            {
                // directionKey is a resource key; a null or empty key keeps the default label.
                Direction = Multilanguage.GlobalClass.GetString(directionKey);
            }
        }


        private void _timer_Tick(object sender, EventArgs e)
        {
            SetCurrentWindow();
        }

        private void SetCurrentWindow()
        {
            if (mainView == null) return;

            System.Drawing.Point point;
            WndHelper.GetCursorPos(out point);

          // PointFromScreen turns the physical cursor position into main-view coordinates; adding
          // the view's Left and Top gives a position in the same units as this window's Left and
          // Top.
          Point pos = mainView.PointFromScreen(new Point(point.X, point.Y));
 
            var px = pos.X + mainView.Left;
            var py = pos.Y + mainView.Top;

            if (this.Left == px && this.Top == py)
                return;

            // Centres the window on the cursor: for example, a cursor at 300 with Width 40 gives
            // Left 280.
            this.Left = px - this.Width / 2;
            this.Top = py - this.Height / 2;
        }

        private void TransFileIcon_Closed(object sender, EventArgs e)
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

    }
}
