/*
 * Plays a looping 50-frame search animation while the control is visible. After 20 seconds of
 * being shown, it sets ShowSearchControl to false on the login view model. The frames are loaded
 * in the constructor. The storyboard is built on the first showing and reused afterwards. A new
 * 20-second timer is created whenever none exists. Hiding stops and drops the timer and pauses the
 * animation. A tick also stops and drops the timer, so each showing triggers the hide at most
 * once. Each showing also calls StopTimeout on the main view model.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// SearchPhoneControl.xaml 的交互逻辑
    /// </summary>
    public partial class SearchPhoneControl : UserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public SearchPhoneControl()
        {
            InitializeComponent();
            GetAnimation();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(SearchPhoneControl_IsVisibleChanged);
        }
        private ObjectAnimationUsingKeyFrames[] SearchAnimationSource;
        private void GetAnimation()
        {
            if (SearchAnimationSource == null)
            {
                SearchAnimationSource = new ObjectAnimationUsingKeyFrames[50];
            }
            for (int i = 0; i < 50; i++)
            {
                // The "{0:00}" format pads the index to two digits: i = 7 gives search_07.png and
                // i = 49 gives search_49.png.
                string url = "pack://application:,,,/Images/Search/search_" + string.Format("{0:00}", i) + ".png";
                ObjectAnimationUsingKeyFrames frameAnimation = new ObjectAnimationUsingKeyFrames();

                ImageBrush imageBrush = new ImageBrush();
                imageBrush.ImageSource = new BitmapImage(new Uri(url));
                DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame();
                // Frame i switches in at i × 40 ms, so one pass over the 50 frames lasts about 2
                // seconds before repeating.
                keyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                keyFrame.Value = imageBrush;
                frameAnimation.KeyFrames.Add(keyFrame);

                SearchAnimationSource[i] = frameAnimation;
            }
        }
        private System.Windows.Media.Animation.Storyboard storyboard;
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, System.Windows.Media.Animation.Storyboard storyboard)
        {
            // If any argument is null, nothing is added and the storyboard stays empty.
            if (storyboard == null || keyFramesArray == null || control == null)
                return;
            foreach (ObjectAnimationUsingKeyFrames frameAnimation in keyFramesArray)
            {
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(frameAnimation, new PropertyPath("(Rectangle.Fill)"));
                // The animations target the search element directly; the control argument is only
                // checked for null.
                System.Windows.Media.Animation.Storyboard.SetTarget(frameAnimation, search);
                storyboard.Children.Add(frameAnimation);
            }
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
        }
        //不可见时停掉动画
        private void SearchPhoneControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)//可见
            {
                // Building the storyboard only once keeps the frames from being added to it again
                // on later showings.
                if (storyboard == null)
                {
                    storyboard = new System.Windows.Media.Animation.Storyboard();
                    CreateLoadingAnimation(SearchAnimationSource, search, storyboard);
                }
                // The timer is null after a hide or after it has fired, so each such showing
                // starts a fresh 20-second wait.
                if (timer == null)
                {
                    timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Tick += new EventHandler(Timer_Tick);
                    timer.Interval = TimeSpan.FromSeconds(20);
                }
                storyboard.Begin();
                timer.Start();
                _logger.Info("start search phone to monitor 20 seconds; show search window, to stop timeout and visibaly the bluetooth list");
                //20秒后不管搜索到设备先会显示设备列表
                AppManager.Instance.MainViewModel.StopTimeout();
            }
            else
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                    // Pause keeps the current frame; the next showing calls Begin, which restarts
                    // from the first frame.
                    storyboard.Pause();
                    _logger.Info("stop search phone to monitor 20 seconds");
                }
            }
        }
        private System.Windows.Threading.DispatcherTimer timer;
        private void Timer_Tick(object sender, EventArgs e)
        {
            // The search view is hidden only when Visibility is Visible. The timer is then stopped
            // and discarded so it acts once.
            if (Visibility == System.Windows.Visibility.Visible)//可见
            {
                AppManager.Instance.MainViewModel.LoginVM.ShowSearchControl = false ;
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }
            }
        }
    }
}
