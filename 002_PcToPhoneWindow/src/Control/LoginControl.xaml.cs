/*
 * Code-behind for the device list used to connect to a phone, plus a looping loading animation.
 * The constructor loads 92 image frames into AToWAnimationSource. The first connect or reconnect
 * click builds the shared storyboard from those frames, plays it on atow and hands the chosen
 * ShareEndUser to MainViewModel.ConnectingClick. dtLastConn and dtLastDis are shared between the
 * connect, disconnect and reconnect handlers to reject clicks that come within 5 s of the opposite
 * action. The view model's events re-sort the list and pause or restart the same storyboard.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using Microsoft.Win32;
using PcToPhoneWindow.Common;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// LoginControl.xaml 的交互逻辑
    /// </summary>
    public partial class LoginControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One single-keyframe animation per image, 92 in all; index i sets the Fill brush at i *
        /// 40 ms.
        /// </summary>
        private ObjectAnimationUsingKeyFrames[] AToWAnimationSource;
        /// <summary>
        /// Created lazily by the first connect or reconnect click and reused after that; it stays
        /// null until then.
        /// </summary>
        private Storyboard storyboard;
        /// <summary>
        /// Throttle stamps start at DateTime.MinValue, so the first click of each kind passes the 5
        /// s checks.
        /// </summary>
        private DateTime dtLastConn = DateTime.MinValue;
        private DateTime dtLastDis = DateTime.MinValue;

        public LoginControl()
        {
            InitializeComponent();
            GetAnimation();
            //排序
            LBX_DeviceList.Items.SortDescriptions.Add(new SortDescription("UserState", ListSortDirection.Descending));
            // Removing the handler before adding it keeps at most one subscription of this
            // instance's handler per event.
            AppManager.Instance.MainViewModel.LoginVM.UpdateSourceEvent -= LoginVM_UpdateSourceEvent;
            AppManager.Instance.MainViewModel.LoginVM.UpdateSourceEvent += LoginVM_UpdateSourceEvent;
            AppManager.Instance.MainViewModel.LoginVM.DoAnimationAgainEvent -= LoginVM_DoAnimationAgainEvent;
            AppManager.Instance.MainViewModel.LoginVM.DoAnimationAgainEvent += LoginVM_DoAnimationAgainEvent;
        }

        /// <summary>
        /// 重新开或者关闭当前客户端应用程序，重新执行动画
        /// </summary>
        /// <param name="end">true:动画恢复执行；false:动画暂停执行</param>
        private void LoginVM_DoAnimationAgainEvent(bool end)
        {
            // Begin restarts from the first frame rather than resuming; while no connect click has
            // built the storyboard, both branches do nothing.
            if (end)
            {
                storyboard?.Begin();
            }
            else
            {
                storyboard?.Pause();
            }
        }

        private void GetAnimation()
        {
            if (AToWAnimationSource == null)
            {
                AToWAnimationSource = new ObjectAnimationUsingKeyFrames[92];
            }
            // Frame times run 0, 40, 80 ... 3640 ms for i = 0..91, which fits inside the 3.7 s
            // Duration set in CreateLoadingAnimation.
            for (int i = 0; i < 92; i++)
            {
                // "{0:00}" pads to two digits, so 7 becomes "AToW_07.png" and 91 stays
                // "AToW_91.png".
                string sourceString = "pack://application:,,,/Images/AToW/AToW_" + string.Format("{0:00}", i) + ".png";
                ObjectAnimationUsingKeyFrames objectAnimationAToW = new ObjectAnimationUsingKeyFrames();
                ImageBrush imageBrush = new ImageBrush();
                imageBrush.ImageSource = new BitmapImage(new Uri(sourceString));
                DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame();
                keyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                keyFrame.Value = imageBrush;
                objectAnimationAToW.KeyFrames.Add(keyFrame);
                AToWAnimationSource[i] = objectAnimationAToW;
            }
        }
        /// <summary>
        /// 创建动画
        /// </summary>
        /// <param name="keyFramesArray">关键帧集合</param>
        /// <param name="control">关键帧作用的控件</param>
        /// <param name="storyboard">StoryBoard故事版，播放动画的整个过程；意味着必须一组动画作为一个整体进行控制</param>
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, Storyboard storyboard)
        {
            // Any null argument returns silently, leaving the storyboard empty.
            if (storyboard == null || keyFramesArray == null || control == null)
            {
                return;
            }
            foreach (var obectAnimationKeyFrame in keyFramesArray)
            {
                //指定属性进行动画
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(obectAnimationKeyFrame, new PropertyPath("(Rectangle.Fill)"));
                //指定要进行动画的控件   
                System.Windows.Media.Animation.Storyboard.SetTarget(obectAnimationKeyFrame, control);
                storyboard.Children.Add(obectAnimationKeyFrame);
            }
            // Fixed at 3.7 s, just past the last key frame at 3.64 s.
            storyboard.Duration = TimeSpan.FromSeconds(3.7);
            // Unsubscribing first means calling this twice on the same storyboard still logs
            // completion once.
            storyboard.Completed -= Storyboard_Completed;
            storyboard.Completed += Storyboard_Completed;
        }
        /// <summary>
        /// 动画完成以后
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Storyboard_Completed(object sender, EventArgs e)
        {
            _logger.Info("动画结束以后");
        }

        /// <summary>
        /// 更改设备信息以后，重新排序
        /// </summary>
        private void LoginVM_UpdateSourceEvent()
        {
            // Clearing and re-adding the sort makes the view sort again after the data changes;
            // UserState descending is the same order the constructor sets.
            LBX_DeviceList.Items.SortDescriptions.Clear();
            LBX_DeviceList.Items.SortDescriptions.Add(new SortDescription("UserState", ListSortDirection.Descending));
        }

        /// <summary>
        /// 连接点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_connect_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.IsReconn = false;
            ShareEndUser enduser = (sender as Button).DataContext as ShareEndUser;
            if (enduser == null)
            {
                _logger.Info("未选中用户！");
                return;
            }
            // A connect is refused within 5 s of the last disconnect: for example, a disconnect at
            // 10:00:00 blocks a connect until 10:00:05. Repeated connects are not checked against
            // dtLastConn here.
            if (DateTime.Now < dtLastDis.AddSeconds(5))
            {
                _logger.Warn($"连接过于频繁 [{AppManager.Instance.SessionId}] lastdis:{dtLastDis} conn:{dtLastConn}  constate:{enduser.ConntionState} ustate:{enduser.UserState} ");

                return;
            }
            // The stamp is set before the animation starts, so a disconnect in the next 5 s is
            // refused even if the connect later fails.
            dtLastConn = DateTime.Now;

            if (storyboard == null)
            {
                storyboard = new Storyboard();
                CreateLoadingAnimation(AToWAnimationSource, atow, storyboard);
            }

            storyboard.Begin();
            BigDataMethod.clickEvent("AW1006");
            // Shows the animated atow element in place of the static image.
            atow.Visibility = Visibility.Visible;
            image.Visibility = Visibility.Hidden;
            AppManager.Instance.IsReconn = false;
            enduser.UserState = EmUserUIState.None;

            // ConnectingClick runs 300 ms later through DelayWorker with the reconnect flag false,
            // unlike the reconnect handler, which calls it at once with true.
            DelayWorker.DelayInvoke(300, new Action(() =>
            {
                AppManager.Instance.MainViewModel.ConnectingClick(enduser, false);
            }));
        }
        /// <summary>
        /// 断开点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_breaklink_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW1008");
            ShareEndUser enduser = (sender as Button).DataContext as ShareEndUser;
            // While a download is running, the disconnect click is ignored before the throttle
            // stamp is set.
            if (CodecHelper.Instance.IsDownloading)
            {
                return;
            }
            // With no ShareEndUser bound to the button, the throttle and dtLastDis are skipped,
            // but BreakLink still runs.
            if (enduser != null)
            {
                _logger.Info($"连接 {dtLastConn} 断开 ");

                // Mirrors the connect check: a disconnect within 5 s of the last connect is
                // refused.
                if (DateTime.Now < dtLastConn.AddSeconds(5))
                {
                    _logger.Warn($"断开过于频繁 [{AppManager.Instance.SessionId}] lastdis:{dtLastDis} conn:{dtLastConn}  constate:{enduser.ConntionState} ustate:{enduser.UserState} ");
                    return;
                }
                dtLastDis = DateTime.Now;
            }

            AppManager.Instance.MainViewModel.BreakLink(false);
        }
        private void LBX_DeviceList_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only showing the list reports; hiding it sends nothing.
            if ((bool)e.NewValue)
            {
                // If ShareEndUsers is null, the comparison is false, so nothing is reported.
                if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers?.Count > 0)
                {
                    BigDataMethod.clickEvent("AW1002", "status", "exist");
                }
            }
        }

        /// <summary>
        ///  重连点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_reconnect_to_Click(object sender, RoutedEventArgs e)
        {
            ShareEndUser enduser = (sender as Button).DataContext as ShareEndUser;
            if (enduser == null)
            {
                _logger.Info("未选中用户！");
                return;
            }

            // A reconnect must be more than 5 s past both the last connect and the last
            // disconnect; the reconnect also refreshes dtLastConn.
            if (DateTime.Now < dtLastConn.AddSeconds(5))
            {
                _logger.Warn($"重连过于频繁 [{AppManager.Instance.SessionId}] lastdis:{dtLastDis} conn:{dtLastConn}  constate:{enduser.ConntionState} ustate:{enduser.UserState} ");

                return;
            }

            if (DateTime.Now < dtLastDis.AddSeconds(5))
            {
                _logger.Warn($"重连过于快 [{AppManager.Instance.SessionId}] lastdis:{dtLastDis} conn:{dtLastConn}  constate:{enduser.ConntionState} ustate:{enduser.UserState} ");
                return;
            }

            dtLastConn = DateTime.Now;

            if (storyboard == null)
            {
                storyboard = new Storyboard();
                CreateLoadingAnimation(AToWAnimationSource, atow, storyboard);
            }

            storyboard.Begin();
            BigDataMethod.clickEvent("AW1009");
            atow.Visibility = Visibility.Visible;
            image.Visibility = Visibility.Hidden;
            // IsReconn is true only on this path; the connect handler sets it to false.
            AppManager.Instance.IsReconn = true;

            AppManager.Instance.MainViewModel.ConnectingClick(enduser, true);
        }
    }
}
