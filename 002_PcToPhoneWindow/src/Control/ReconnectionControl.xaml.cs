/*
 * Runs a reconnect screen on a 61-second countdown while it is shown. Becoming visible resets
 * Seconds, starts a looping 200-frame image storyboard and a one-second DispatcherTimer. Each tick
 * lowers Seconds and, from 55 down, asks the main view model to reconnect. A success stores the
 * new session id and stops the timer. Reaching zero or pressing close stops the timer and calls
 * ReconnectionClick(false). Hiding stops both the timer and the animation and clears NewTryConnId.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/***********
 * 
 * 1.当显示时倒计时61秒；并且开始动画。
 * 2.剩余55秒起每秒尝试重新连接，倒计时结束则停止
 * 3.当消失时停止动画与计时器
 * 
 * ***/
namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// ReconnectionControl.xaml 的交互逻辑
    /// </summary>
    public partial class ReconnectionControl : UserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public ReconnectionControl()
        {
            InitializeComponent();
            // The timer only runs between the control becoming visible and either StopReconnection
            // or the control being hidden.
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            // Removing the handler before adding it keeps Timer_Tick subscribed at most once.
            timer.Tick -= new EventHandler(Timer_Tick);
            timer.Tick += new EventHandler(Timer_Tick);
            this.IsVisibleChanged -= new DependencyPropertyChangedEventHandler(ReconnectionControl_IsVisibleChanged);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ReconnectionControl_IsVisibleChanged);
            // Each new instance overwrites Instance, so with several controls it refers to the
            // last one constructed.
            Instance = this;

            // The storyboard is built once here, so it is ready before the first visibility
            // change. It animates the Fill of the named reconnection element.
            CreateLoadingAnimation(reconnection);
        }
        public static ReconnectionControl Instance { get; set; }
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Holds one single-key-frame animation per image frame, indexed by frame number.
        /// </summary>
        private ObjectAnimationUsingKeyFrames[] ReconnectionAnimationSource;
        private System.Windows.Media.Animation.Storyboard storyboard;
        private void GetAnimation()
        {
            if (ReconnectionAnimationSource == null)
            {
                ReconnectionAnimationSource = new ObjectAnimationUsingKeyFrames[200];
            }
            for (int i = 0; i < 200; i++)
            {
                // The "{0:000}" format pads the index to three digits: i = 7 gives
                // Reconnection_007.png and i = 199 gives Reconnection_199.png.
                string url = "pack://application:,,,/Images/Reconnection/Reconnection_" + string.Format("{0:000}", i) + ".png";
                ObjectAnimationUsingKeyFrames frameAnimation = new ObjectAnimationUsingKeyFrames();

                ImageBrush imageBrush = new ImageBrush();
                imageBrush.ImageSource = new BitmapImage(new Uri(url));
                DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame();
                // Frame i switches in at i × 40 ms, so frame 25 appears at 1000 ms and one pass
                // over the 200 frames lasts about 8 seconds before the storyboard repeats.
                keyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                keyFrame.Value = imageBrush;
                frameAnimation.KeyFrames.Add(keyFrame);

                ReconnectionAnimationSource[i] = frameAnimation;
            }
        }
        private void CreateLoadingAnimation(UIElement control)
        {
            // GetAnimation runs only if the frame array has not been filled yet.
            if (ReconnectionAnimationSource == null)
            {
                GetAnimation();
            }
            if (storyboard == null)
            {
                storyboard = new System.Windows.Media.Animation.Storyboard();
            }
            foreach (ObjectAnimationUsingKeyFrames frameAnimation in ReconnectionAnimationSource)
            {
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(frameAnimation, new PropertyPath("(Rectangle.Fill)"));
                System.Windows.Media.Animation.Storyboard.SetTarget(frameAnimation, control);
                storyboard.Children.Add(frameAnimation);
            }
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
        }

        public int Seconds
        {
            get { return (int)GetValue(SecondsProperty); }
            set { SetValue(SecondsProperty, value); }
        }
        /// <summary>
        /// Holds the communication layer's session id after a successful reconnect. It is reset to
        /// empty whenever the control is hidden.
        /// </summary>
        public string NewTryConnId = string.Empty;
        /// <summary>
        /// The default of 61 matches the value restored on showing and in StopReconnection.
        /// </summary>
        public static readonly DependencyProperty SecondsProperty =
            DependencyProperty.Register("Seconds", typeof(int), typeof(ReconnectionControl), new PropertyMetadata(61));

        /// <summary>
        /// （1）当显示时倒计时61秒；并且开始动画。
        /// （3）当消失时停止动画与计时器
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReconnectionControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)//可见
            {
                // Resetting to 61 means the first tick shows 60.
                Seconds = 61;
                storyboard?.Begin();
                timer.Start();
            }
            else//不可见
            {
                timer.Stop();
                storyboard?.Stop();
                NewTryConnId = string.Empty;
            }
        }

        /// <summary>
        /// （2）剩余55秒起每秒尝试重新连接，倒计时结束则停止
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Tick(object sender, EventArgs e)
        {
            Seconds--;
            // Both paths leave maxSecond at 55. Reconnect attempts therefore start on the sixth
            // tick, when Seconds goes 61 → 60 … → 55.
            int maxSecond = 55;
            if (AppManager.Instance.MainViewModel.SelectEndUser != null && AppManager.Instance.MainViewModel.SelectEndUser.WifiWay == Communication.Model.EmWifiWay.Default)
            {
                maxSecond = 55;
            }
            _logger.Info(string.Format("Seconds={0}",Seconds));
            // The ticks with Seconds from 60 down to 56 only count down and log.
            if (Seconds > maxSecond)
            {
                return;
            }
            // At most 55 attempts are made, at Seconds 55 through 1. The tick that reaches 0 gives
            // up through StopReconnection with isReconnected false.
            if (Seconds <= 0)
            {
                StopReconnection();
            }
            else if (AppManager.Instance.MainViewModel.ReconnectionClick(true))
            {
                // A true result from ReconnectionClick(true) counts as reconnected, and the
                // current session id is kept for callers to read.
                NewTryConnId = Communication.CommunicationLayer.Instance.SessionId;
                _logger.Info("to reconnection and end reconnection thread");
                StopReconnection(true);
            }
        }
        /// <summary>
        /// isReconnected is true only after a successful reconnect, which skips the
        /// ReconnectionClick(false) call. The timer stops, but the animation keeps running until
        /// the control is hidden.
        /// </summary>
        private void StopReconnection(bool isReconnected = false)
        {
            // Restoring 61 leaves the countdown ready for the next showing.
            Seconds = 61;
            timer.Stop();
            if (!isReconnected)
            {
                // Reached only when giving up, either because the countdown ran out or the close
                // button was pressed.
                AppManager.Instance.MainViewModel.ReconnectionClick(false);
            }
        }
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing ends the attempt the same way as the countdown running out.
            StopReconnection();
        }
    }
}
