/*
 * Plays a 41-frame flash animation on showAnimation once per MainViewModel hotkey event.
 * isAnimating blocks new runs until Storyboard_Completed clears it. Completion also calls
 * HideOrShowSDLWin(false), resets ClickHotKey and puts frame 0 back as a plain brush. The
 * storyboard is built on the first hotkey and reused after that.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// ShowAnimationControl.xaml 的交互逻辑
    /// </summary>
    public partial class ShowAnimationControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public ShowAnimationControl()
        {
            InitializeComponent();
            this.Loaded += ShowAnimationControl_Loaded;
        }

        private void ShowAnimationControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, for example after re-parenting; removing the handler
            // first keeps one subscription.
            AppManager.Instance.MainViewModel.VMHotKeyClick -= MainViewModel_VMHotKeyClick;
            AppManager.Instance.MainViewModel.VMHotKeyClick += MainViewModel_VMHotKeyClick;
        }

        Storyboard storyboard;
        //do animation once
        private bool isAnimating = false;
        private ObjectAnimationUsingKeyFrames[] FlashAnimationSource;
        public void MainViewModel_VMHotKeyClick()
        {
            if (isAnimating)
            {
                return;
            }
            isAnimating = true;
            // Rebuilds the frame array on every hotkey; the storyboard keeps the animations it was
            // given when it was first created.
            GetAnimation();
            SetFirstFrame();
            if (storyboard == null)
            {
                storyboard = new Storyboard();
                CreateLoadingAnimation(FlashAnimationSource, showAnimation, storyboard);
            }
            storyboard.Begin();
        }

        private void GetAnimation()
        {
            if (FlashAnimationSource == null)
            {
                FlashAnimationSource = new ObjectAnimationUsingKeyFrames[41];
            }
            // Timing: frame 0 at 0 ms; frames 1..39 at 500 + i*33 ms (frame 1 at 533 ms, frame 39
            // at 1787 ms); frame 40 gets an extra 1000 ms, landing at 2820 ms.
            for (int i = 0; i < 41; i++)
            {
                // Three-digit padding, e.g. 5 becomes "minovex One_005.png".
                string sourceString = "pack://application:,,,/Images/FlashScreen/minovex One_" + string.Format("{0:000}", i) + ".png";
                ObjectAnimationUsingKeyFrames frameAnimation = new ObjectAnimationUsingKeyFrames();
                ImageBrush imageBrush = new ImageBrush();
                imageBrush.ImageSource = new BitmapImage(new Uri(sourceString));
                DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame();

                var startms = 0;
                if (i == 0)
                {
                    startms = 0;
                }
                else
                {
                    startms = 500;
                }
                var endms = 0;
                if (i == 40)
                {
                    endms = 1000;
                }
                keyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startms + i * 33 + endms));
                keyFrame.Value = imageBrush;
                frameAnimation.KeyFrames.Add(keyFrame);
                FlashAnimationSource[i] = frameAnimation;
            }
        }
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, Storyboard storyboard)
        {
            if (storyboard == null || keyFramesArray == null || control == null)
            {
                return;
            }
            foreach (var obectAnimationKeyFrame in keyFramesArray)
            {
                //指定属性进行动画
                Storyboard.SetTargetProperty(obectAnimationKeyFrame, new PropertyPath("(Rectangle.Fill)"));
                //指定要进行动画的控件   
                Storyboard.SetTarget(obectAnimationKeyFrame, control);
                storyboard.Children.Add(obectAnimationKeyFrame);
            }

            // No Duration is set, so the storyboard lasts until its latest key frame, about 2.82
            // s, and Completed fires then.
            storyboard.Completed -= Storyboard_Completed;
            storyboard.Completed += Storyboard_Completed;
        }
        private void Storyboard_Completed(object sender, EventArgs e)
        {
            _logger.Info("动画结束以后");
            isAnimating = false;
            AppManager.Instance.MainViewModel.HideOrShowSDLWin(false);
            AppManager.Instance.MainViewModel.ClickHotKey = false;
            // Without this, the storyboard's default HoldEnd behaviour would keep the last frame
            // on the Fill.
            SetFirstFrame();
        }
        private void SetFirstFrame()
        {
            // Passing null removes the animations holding Fill, so the brush assigned below is the
            // one shown.
            showAnimation.BeginAnimation(Shape.FillProperty, null);
            string sourceString = "pack://application:,,,/Images/FlashScreen/minovex One_" + string.Format("{0:000}", 0) + ".png";
            ImageBrush imageBrush = new ImageBrush();
            imageBrush.ImageSource = new BitmapImage(new Uri(sourceString));
            showAnimation.Fill = imageBrush;
        }
    }
}
