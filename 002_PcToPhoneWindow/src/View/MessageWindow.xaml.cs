/*
 * Shows a transfer progress popup. The constructor sets a first message and a position, and Loaded
 * starts a 1-second timer. Each tick repositions the popup, counts queued or running transfers in
 * TransferInfoList, updates the text, FileNum, TransFileCount and ShowRedDot, and closes after ten
 * idle ticks in a row. SetCurrentTransferInfo ties the window to one TransferInfo, whose state
 * changes report a result and may close the window. The close and detail buttons only hide it, so
 * the timer keeps running.
 */
using Communication;
using Communication.Model;
using Multilanguage;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : Window
    {
        public static readonly DependencyProperty OpenFileProperty = 
            DependencyProperty.Register("OpenFile", typeof(bool), typeof(MessageWindow), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to 1, but each tick overwrites it with the live count, which can be 0.
        /// </summary>
        public static readonly DependencyProperty FileNumProperty = 
            DependencyProperty.Register("FileNum", typeof(int), typeof(MessageWindow), new PropertyMetadata(1));

        public bool OpenFile
        {
            get { return (bool)GetValue(OpenFileProperty); }
            set { SetValue(OpenFileProperty, value); }
        }

        public int FileNum
        {
            get { return (int)GetValue(FileNumProperty); }
            set { SetValue(FileNumProperty, value); }
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private DispatcherTimer timer;
        private string computerText = GlobalClass.GetString("电脑");
        private string phoneText = GlobalClass.GetString("手机");
        private string sendingText = GlobalClass.GetString("MessageWindow.Sending");
        private string fileToText = GlobalClass.GetString("MessageWindow.FileTo");
        private TransferInfo _CurrentTransferInfo;

        public MessageWindow(string target = "电脑", bool openFile = false)
        {
            InitializeComponent();
            this.Loaded -= MessageWindow_Loaded;
            this.Loaded += MessageWindow_Loaded;
            this.Closing += MessageWindow_Closing;
            this.OpenFile = openFile;
            // Keeps FileNum at 1 or more. Past the default of 1, this only changes a lower value
            // set during InitializeComponent.
            FileNum = FileNum < 1 ? 1 : FileNum;
            // The first message always counts one file; the timer replaces it with the live count
            // a second after loading.
            tbx_message.Text = string.Format("{0} 1 {1}{2}...", sendingText, fileToText, GlobalClass.GetString(target));
            // SetLocation reads AppManager.Instance.MainView, so the main view must exist when
            // this window is built.
            SetLocation();
        }

        private void SetLocation()
        {
            Rect rect = SystemParameters.WorkArea;

            //获取主界面左边距
            double top = AppManager.Instance.MainView.Top + AppManager.Instance.MainView.Height - this.Height - 30;//之前设置到右下角上下都会有间隔，这儿故意多加了点
            // Bottom-aligns the popup 30 px above the main view's bottom edge and places it 25 px
            // left of a strip as wide as the main view at the right of the work area; e.g. main
            // view Top 100, Height 800, Width 400, popup 300x120, work area width 1920 give Top
            // 750 and Left 1195.
            double left = rect.Width - AppManager.Instance.MainView.Width - this.Width - 25;

            // In landscape mode the main view is ignored and the popup sits in the work area's
            // bottom-right corner.
            if (AppManager.Instance.MainViewModel.IsHorizontalScreen)//横屏情况
            {
                _logger.Info("横屏的时候，位置显示在右下角！");
                top = rect.Height - this.Height - 30;// 给贴边好些
                left = rect.Width - this.Width - 25;
            }

            Top = top;
            Left = left;
        }

        public void SetCurrentTransferInfo(TransferInfo transferInfo)
        {
            // Only one TransferInfo drives the window; the old one is unsubscribed. Removing
            // before adding keeps a repeat call with the same object from subscribing twice.
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
            _CurrentTransferInfo = transferInfo;
            _CurrentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
            _CurrentTransferInfo.PropertyChanged += _CurrentTransferInfo_PropertyChanged;
        }

        private void ReleaseEvent(TransferInfo currentTransferInfo)
        {
            currentTransferInfo.PropertyChanged -= _CurrentTransferInfo_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribing on close keeps later state changes from reaching a closed window.
        /// </summary>
        private void MessageWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_CurrentTransferInfo != null)
            {
                ReleaseEvent(_CurrentTransferInfo);
            }
        }

        private void _CurrentTransferInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // PropertyChanged can fire off the UI thread; the handler re-posts itself with the
            // same arguments to the application dispatcher and handles the event there.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                  new Action<object, System.ComponentModel.PropertyChangedEventArgs>(_CurrentTransferInfo_PropertyChanged),
                  sender, e);
                return;
            }
            if (e.PropertyName == "TranState")
            {
                if (_CurrentTransferInfo.TranState == EmTransState.Finish)
                {
                    _logger.Info("_CurrentTransferInfo_PropertyChanged -->传输完成取消显示");
                    // Only a completed Paiyipai transfer closes the popup at once; other completed
                    // transfers leave closing to the timer.
                    if (_CurrentTransferInfo.TransGesture == EmGesture.Paiyipai)
                    {
                        AppManager.Instance.MainViewModel.TransFileCount = 0;
                        AppManager.Instance.MainViewModel.ShowRedDot = false;
                        timer?.Stop();
                        Close();
                        _logger.Info($"拍一拍之后，直接停止timer关闭窗体 {_CurrentTransferInfo.TranState}");
                    }
                    // Success is reported for every finished transfer, not only Paiyipai ones.
                    BigDataMethod.reportEvent("AW3008", "result", "success");
                }
                else if (_CurrentTransferInfo.TranState == EmTransState.Cancel)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        tbx_message.Text = "文件传输已取消。";
                    }));
                    timer?.Stop();
                    Close();
                    _logger.Info($"_CurrentTransferInfo_PropertyChanged -->取消传输文件/取消打开文件，直接停止timer关闭窗体");
                }

                //网络断开链接
                else if (_CurrentTransferInfo.TranState == EmTransState.NetError)
                {
                    BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", "no WiFi");
                }
                //没有足够的存储空间
                else if (_CurrentTransferInfo.TranState == EmTransState.DiskFullError)
                {
                    BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", "no space");
                }
                else
                {
                    BigDataMethod.reportEvent("AW3008", "result", "fail", "fail", _CurrentTransferInfo.TranState.ToString());
                }

                // Every TranState change, including states not matched above, clears the counters.
                // If the window is still open, the next tick recomputes them from
                // TransferInfoList.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.MainViewModel.TransFileCount = 0;
                    AppManager.Instance.MainViewModel.ShowRedDot = false;
                }));

            }
        }

        private void MessageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer exists only after Loaded, which is why other handlers use timer?.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        public void SendBigData(bool topc = true)
        {
            //电脑
            string target = topc ? "toPC" : "toPhone";
            BigDataMethod.clickEvent("AW4001", "Receiver", target);
        }

        /// <summary>
        /// 计算指定发送方向的传输文件数
        /// </summary>
        /// <returns></returns>
        private int GetTransCountSingleDirection()
        {
            int phoneCount = 0;
            int pcCount = 0;

            // Revice transfers count toward the PC and Send transfers toward the phone. Only
            // WillTransmit and Transmitting states count.
            pcCount = AppManager.Instance.MainViewModel.TransferInfoList.Count(s => s.TransDir == EmTransDir.Revice && (s.TranState == EmTransState.WillTransmit || s.TranState == EmTransState.Transmitting));
            phoneCount = AppManager.Instance.MainViewModel.TransferInfoList.Count(s => s.TransDir == EmTransDir.Send && (s.TranState == EmTransState.WillTransmit || s.TranState == EmTransState.Transmitting));

            string message = "";
            int sum = phoneCount + pcCount;
            // With 2 files to the phone and 3 to the PC, the text shows 5 with no target. If only
            // the PC has files, or neither has, the computer text is used, so an idle tick shows 0
            // files to the computer.
            if (phoneCount != 0 && pcCount != 0)
            {
                message = string.Format("{0} {1} {2}...", sendingText, sum, fileToText);
            }
            else if (phoneCount != 0)
            {
                message = string.Format("{0} {1} {2}{3}...", sendingText, phoneCount, fileToText, phoneText);
            }
            else
            {
                message = string.Format("{0} {1} {2}{3}...", sendingText, pcCount, fileToText, computerText);
            }

            tbx_message.Text = message;

            return sum;
        }

        /// <summary>
        /// Counts consecutive ticks that find no queued or running transfer.
        /// </summary>
        private int idleTicks = 0;

        private void Timer_Tick(object sender, EventArgs e)
        {
            SetLocation();

            var fileCount = GetTransCountSingleDirection();
            AppManager.Instance.MainViewModel.TransFileCount = fileCount;

            FileNum = fileCount;

            if (fileCount > 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = true;
                idleTicks = 0;
            }
            else if (fileCount == 0)
            {
                AppManager.Instance.MainViewModel.ShowRedDot = false;
                // Any tick with pending files resets the count. The tenth idle tick in a row
                // raises it to 10, which passes the > 9 check and closes the window, about 10 s at
                // the 1-second interval.
                idleTicks += 1;//再等10次（即10s）**左右就关闭。
                if (idleTicks > 9)
                {
                    _logger.Info($"弹窗搜索不到文件发送中和未发送的文件，直接关闭窗口和timer");
                    timer?.Stop();
                    Close();
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW4003");
            // Hiding leaves the timer running, so the hidden window still updates the counters and
            // closes itself once idle.
            this.Hide();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AW4002");
            AppManager.Instance.MainViewModel.ShowTransFileControl();
            this.Hide();
        }

        /// <summary>
        /// 当打开文件，出现"取消"按钮，点击取消时，取消当前窗口任务.
        /// 这样可以避免对上一次文件的取消事件，导致误取消了当前任务.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels only the transfer bound to this window. The resulting Cancel state change
            // then stops the timer and closes the window through the PropertyChanged handler.
            _logger.Info($"Cancel open file");
            if (_CurrentTransferInfo != null)
            {
                _logger.Info($"Cancel open file = {_CurrentTransferInfo.SaveAsFileName}");
                Communication.CommunicationLayer.Instance.DoCancelTrans(_CurrentTransferInfo);
                this.Hide();
            }
        }
    }
}
