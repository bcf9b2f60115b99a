/*
 * Hosts a side-docked WPF window that frames a separate phone window, reached through
 * aToWVM.PhoneHandle, and keeps the two windows aligned. On load the window records its handle,
 * subscribes to display and preference changes, paints a cropped desktop snapshot as its
 * background and starts an 800 ms timer that reacts to full-screen foreground windows. Size
 * changes go through SetWPFAndSDLWindow, which rescales the phone area, resizes this window and
 * then calls PhoneSetParent and PhoneSetLocation. These changes arrive as JSON from the phone or
 * are raised locally. Dropped files become AppManager packages sent to the selected end user, and
 * a Left-property slide animation moves the window between shown and edge-hidden states while
 * IsLayoutChanging is set.
 */
using Communication.Common;  
using Communication.Model; 
using Microsoft.Win32;
using Multilanguage;
using Newtonsoft.Json.Linq;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq; 
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace PcToPhoneWindow.View
{   
    public partial class AToWView : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Drives CheckFullScreen every 800 ms once Loaded has run, and is stopped in
        /// AToWView_Closed.
        /// </summary>
        private DispatcherTimer timeScreen = new DispatcherTimer();

        /// <summary>
        /// False until Loaded. While it is false, CalculationHeightAndWidth always places the
        /// window and Window_LocationChanged returns early. SetWPFAndSDLWindow clears it during its
        /// own resize and sets it again before reparenting.
        /// </summary>
        private bool isloaded;
        /// <summary>
        /// The shared application view model, also the DataContext, so state set here is visible to
        /// AppManager and the other views.
        /// </summary>
        private AToWViewModel aToWVM;
        /// <summary>
        /// Gap kept above and below the window in DIPs, read once from TestStatus; the window
        /// height is the work area height minus twice this value.
        /// </summary>
        private double marginTop;
        /// <summary>
        /// Floating drag tips, one for each direction. Null means no tip is shown, and every close
        /// also resets the field to null, so at most one tip of each kind exists at a time.
        /// </summary>
        private TransFileIcon tfi_pc = null;
        private TransFileIcon tfi_phone = null;
        /// <summary>
        /// Set by Root_DragOver during a phone-bound drag and cleared on leave. tip_phone_close
        /// only closes the tip while this is false, so a DragOver arriving within the 100 ms delay
        /// keeps the tip alive.
        /// </summary>
        private bool mousedrag = false;
        /// <summary>
        /// Fillet overlay placed over the phone area; AddFilletWin reuses it, while Button_Click
        /// always replaces it.
        /// </summary>
        private FilletView filletWin;
        /// <summary>
        /// Starts false, so the first SwitchLanguage_Click switches to en-us.
        /// </summary>
        private bool isEnglish = false;
        /// <summary>
        /// Non-null only while the slide animation runs; DoAnimation ignores new requests until
        /// DoubleAnimation_Completed clears it.
        /// </summary>
        private DoubleAnimationUsingKeyFrames doubleAnimation = null;
        /// <summary>
        /// Control points of the easing curve applied to the 0.3 second slide keyframe.
        /// </summary>
        private KeySpline keyspineQ = new KeySpline(0.52, 0.95, 0.86, 1);

        public AToWView()
        {
            InitializeComponent();

            // Uses the application-wide view model rather than a new instance.
            aToWVM = AppManager.Instance.MainViewModel;
            this.DataContext = this.aToWVM;
            // The debug test panel exists only in the test mode (config bluelist).
            if (aToWVM.TestStatus.ShowTestBlueList)
            {
                // The test panel is placed in row 2 of grid_Win, aligned left.
                var testCase = new TestCase { HorizontalAlignment = HorizontalAlignment.Left };
                Grid.SetRow(testCase, 2);
                grid_Win.Children.Add(testCase);
            }

            // Removing before adding guarantees a single Loaded and Closed handler.
            this.Loaded -= AToWView_Loaded;
            this.Loaded += AToWView_Loaded;
        
            Closed -= AToWView_Closed;
            Closed += AToWView_Closed;

            // marginTop must be read before the first size calculation because that calculation
            // subtracts it. The 1168 by 536 reference size scales the width from the work area
            // height. For example, a 1040 DIP high work area with a HorizontalMargin of 20 gives a
            // width of 1040 / 1168 * 536 + 20, about 497.3.
            marginTop = aToWVM.TestStatus.MarginTop;
            CalculationHeightAndWidth(1168, 536);

            // This static event is unsubscribed in AToWView_Closed; UserPreferenceChanged is only
            // subscribed later, in Loaded.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        /// <summary>
        /// SourceInitialized fires once the HWND exists and before Loaded, so the popup style is
        /// applied to the native handle before the rest of the setup runs.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WndHelper.SetExPopupStyle(this);
        }

        /// <summary>
        /// SystemEvents are static events that hold references to their handlers, so they are
        /// detached here; otherwise the closed window would keep receiving display and preference
        /// callbacks.
        /// </summary>
        private void AToWView_Closed(object sender, EventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            SystemEvents.UserPreferenceChanged -= userPreferenceChanged;
            aToWVM.VMSizeChangeWindow -= AToWVM_VMSizeChangeWindow;
            timeScreen.Stop();
            if (aToWVM.TestStatus.CanDragWin)
            {
                // Only in the draggable mode is the main form told that this window is shutting
                // down.
                App.SendMsgToMainForm(App.AToW_SHUT_DOWN, "AToWWindow47");
            }
        }

        /// <summary>
        /// The work is handed to DelayWorker with 2000 ms. After that, the work area is re-read and
        /// the resize path runs with sizeChange true and no JSON, so the phone size comes from the
        /// view model.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            DelayWorker.DelayInvoke(2000, new Action(() => {
                InitSettings();
                _logger.Info($"sizechange;{DateTime.Now.ToString("yyyy - MM - dd hh: mm:ss fff")}");
                AToWVM_VMSizeChangeWindow();
            }));
        }

        /// <summary>
        /// The height threshold picks the settings layout: a 720 DIP work area gives 2 and a 1040
        /// DIP one gives 1. The new width and height are then passed on to ViewSettings.
        /// </summary>
        private void InitSettings()
        {
            Rect workRect = SystemParameters.WorkArea;
            double newHeight = workRect.Height;
            this.aToWVM.SettingVM.HowToShowSetting = newHeight <= 728 ? 2 : 1;
            _logger.Info($"setting view set {this.aToWVM.SettingVM.HowToShowSetting};");
            //The local setting parameter is recalculated for the current resolution change
            this.aToWVM.ViewSettings.SetNewScreen(workRect.Width, newHeight);
        }

        /// <summary>
        /// The handle is stored first so later AppManager calls can use it. isloaded is set before
        /// any resize so CalculationHeightAndWidth stops moving a draggable window after this
        /// point.
        /// </summary>
        private void AToWView_Loaded(object sender, RoutedEventArgs e)
        {
            //Initialize the main interface handle
            AppManager.Instance.MainViewHandle = (PresentationSource.FromVisual(this) as HwndSource).Handle;
            //Prevents secondary rebuild
            isloaded = true;

            //Monitor view width and height height automatic scaling filter
            aToWVM.VMSizeChangeWindow -= AToWVM_VMSizeChangeWindow;
            aToWVM.VMSizeChangeWindow += AToWVM_VMSizeChangeWindow;

            //Monitor changes in themes and resolutions
            SystemEvents.UserPreferenceChanged += userPreferenceChanged;

            //First set the screen size
            InitSettings();

            //Virtual desktop 
            var mHandle = (PresentationSource.FromVisual(this) as HwndSource).Handle;

            // SetBackground marshals all its work back to the UI thread with Dispatcher.Invoke.
            // Because this handler itself runs on the UI thread, the capture happens only after
            // Loaded returns and the window has been laid out.
            new Thread(SetBackground).Start();

            // A draggable window appears in the taskbar; otherwise the handle is passed to
            // WndHelper.InsertToDesktop instead.
            if (aToWVM.TestStatus.CanDragWin)
            {
                //Before the separation of the two interfaces, the main interface is displayed in the taskbar
                this.ShowInTaskbar = true;
            }
            else
            {
                //Stick to the desktop
                WndHelper.InsertToDesktop(mHandle);
            }

            //Every 800ms check whether a full-screen window is in front
            timeScreen.Interval = TimeSpan.FromMilliseconds(800);
            // The timer starts last, so the first full-screen check comes 800 ms after placement
            // is finished.
            timeScreen.Tick += TimeScreen_Tick;
            timeScreen.Start();


        }

       
        /// <summary>
        /// A preference change restores the default geometry, then re-runs the resize path with
        /// local phone sizes.
        /// </summary>
        private void userPreferenceChanged(object sender, EventArgs e)
        {
            //Windows has standard buttons, changes in spacing
            CalculationHeightAndWidth(1168, 536);
            AToWVM_VMSizeChangeWindow();
        }

        #region highly correlated function

        //CalculationHeightAndWidth: height height width = variable by resolution difference, where the width is changed according to the height
        private void CalculationHeightAndWidth(double targetH = 1168, double targetW = 536)
        {
            // The width follows the height: the work area height is scaled by targetW / targetH,
            // and HorizontalMargin is added on top.
            Rect workRect = SystemParameters.WorkArea;
            double newWidth = workRect.Height / targetH * targetW + aToWVM.ViewSettings.HorizontalMargin;

            //The height is the height of the current desktop minus the top and bottom margins
            this.Height = workRect.Height - marginTop * 2;
            // Before Loaded, or whenever the window is not draggable, the window is right-aligned
            // to the work area and inset by marginTop. Once loaded in draggable mode, the user's
            // position is kept and only the size changes. With a work area at Left 0 and 1920
            // wide, a width of 497.3 gives a Left of 1422.7.
            if (!isloaded || !aToWVM.TestStatus.CanDragWin)
            {

                //Default time setting width height
                this.Left = workRect.Width - newWidth + workRect.Left;
                this.Top = workRect.Top + marginTop;

            }

            this.Width = newWidth;
        }

     
        #endregion

        /// <summary>
        /// Captures the whole desktop, crops it to this window's rectangle and shows the crop as
        /// the background image. If the capture returns null, nothing changes.
        /// </summary>
        public void SetBackground()
        {
            _logger.Info("to set virtual background");
            AppManager.Instance.MainView.Dispatcher.Invoke(new Action(() => {

                Bitmap bmp = WndHelper.CaptureDesktop();
                if(bmp==null)
                {
                    return;
                }
               
                // The window Left and Top are truncated to int and used as crop coordinates.
                int x = (int)AppManager.Instance.MainView.Left;
                int y = (int)AppManager.Instance.MainView.Top;
                // RightFrame is subtracted so the crop stops short of the window's right frame
                // strip.
                int width = (int)(AppManager.Instance.MainView.Width - aToWVM.ViewSettings.RightFrame);
                int height = (int)AppManager.Instance.MainView.Height;
                // The crop may also return null, in which case the previous background stays.
                bmp = WndHelper.CaptureImage(bmp, x, y, width, height);
                if (bmp != null)
                {
                    background.Source = WndHelper.GetMapSource(bmp);
                }
            }));
        }

        #region drag file

        #region Drag

        //Drag and drop internal file temporary files
        private bool IsDragDropFile(string[] files)
        {
            // Returns true when any path ends with "_" followed by a 32-digit hex GUID and then
            // ".download", for example a_0123456789abcdef0123456789abcdef.download. It returns
            // false as soon as a path lacks a dot or an underscore, or has its last underscore
            // after its last dot, even if a later path would match.
            int fileCount = files.Length;
            for (int i = 0; i < fileCount; i++)
            {
                string path = files[i];

                Guid guid;
                // LastIndexOf finds the last dot, so ".download" must follow the final dot in the
                // path.
                var dotIndex = path.LastIndexOf(".");
                var underscoreIndex = path.LastIndexOf("_");
                if (dotIndex == -1 || underscoreIndex == -1 || underscoreIndex > dotIndex)
                {
                    return false;
                }
                // The GUID starts just after the underscore and ends just before the dot. The "N"
                // format accepts only 32 hex digits with no hyphens.
                underscoreIndex++;
                int guidLength = dotIndex - underscoreIndex;
                
                // The length check keeps Substring from throwing when fewer than 9 characters
                // follow the dot.
                if (Guid.TryParseExact(path.Substring(underscoreIndex,guidLength), "N", out guid) && path.Length - dotIndex >= 9 && path.Substring(dotIndex, 9) == ".download")
                {
                    _logger.Info("临时文件拖动到窗体，不发送");
                    return true;
                }
            }
            return false;
        }        

        /// <summary>
        /// Nothing happens without a selected end user. A drag with no mode yet is treated as
        /// coming from the PC toward the phone.
        /// </summary>
        private void Root_DragEnter(object sender, DragEventArgs e)
        {
            _logger.Debug($"Root_DragEnter {AppManager.Instance.DropMode}");
            if (AppManager.Instance.MainViewModel.SelectEndUser == null)
            {
                _logger.Info("no select enduser");
                return;
            }

            // DropToPc means the drag started from the phone side; entering this window again
            // removes the PC tip.
            if (AppManager.Instance.DropMode == EmDropMode.None)
            {
                AppManager.Instance.DropMode = EmDropMode.DropToPhone;
            }

            if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
            {
                // Cancelling the pending close keeps the existing phone tip when the drag
                // re-enters within 100 ms of leaving.
                DelayWorker.CancelInvoke(new Action(tip_phone_close));
                if (tfi_phone == null)
                {
                    tfi_phone = new TransFileIcon("手机");
                    tfi_phone.Topmost = true;
                    tfi_phone.Show();
                }
            }
            else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
            {
                if (tfi_pc != null)
                {
                    tfi_pc.Close();
                    tfi_pc = null;
                }
            }
        }

        /// <summary>
        /// DragLeave can fire while the cursor is still over the window, for example over child
        /// elements or the tip. The cursor position therefore decides whether to close now or to
        /// defer the close.
        /// </summary>
        private void Root_DragLeave(object sender, DragEventArgs e)
        {
            _logger.Debug("Root_DragLeave");

            if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
            {
                mousedrag = false;
                if (tfi_phone != null)
                {

                    // If the cursor is really outside, the phone tip closes at once and no
                    // deferred close is scheduled.
                    if (!this.MouseOnWindow())
                    {
                        _logger.Debug("tfi_phone.Close() |MouseOnWindow");
                        tfi_phone.Close();
                        tfi_phone = null;
                        return;
                    }
                    // The deferred close can be cancelled by a DragEnter, or skipped by
                    // tip_phone_close if DragOver sets mousedrag again.
                    DelayWorker.DelayInvoke(100, new Action(tip_phone_close));
                }
            }
            else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
            {
                // The PC tip is shown after 20 ms; tip_pc_show checks the cursor again before
                // creating it.
                DelayWorker.DelayInvoke(20, new Action(tip_pc_show));
            }
        }

        //Determine the end of the drag when the Drag leaves the island

        public bool MouseOnWindow()
        {
            // Three checks are made in order: the root element, the phone tip, and finally the raw
            // cursor position. Both the cursor position and PointToScreen use screen pixels, and
            // the bounds are inclusive.
            if (root.IsMouseOver)
                return true;
            if (tfi_phone != null && tfi_phone.IsMouseOver)
                return true;

            // The window's size in DIPs is converted through PointToScreen, so the rectangle stays
            // correct under display scaling.
            System.Drawing.Point pos;
            WndHelper.GetCursorPos(out pos);
            var topLeft = this.PointToScreen(new Point(0, 0));
            var bottomRight = this.PointToScreen(new Point(this.Width, this.Height));


            if (pos.X >= topLeft.X && pos.X <= bottomRight.X && pos.Y >= topLeft.Y && pos.Y <= bottomRight.Y)
                return true;
            _logger.Info($"窗体之外 {pos} p1: {topLeft} p2 {bottomRight}");
            return false;
        }

        /// <summary>
        /// Return upload file count and download file count
        /// </summary>
        /// <returns></returns>
        private int GetTransCount()
        {
            // Counts the transfers that are running or queued; finished or failed entries are not
            // counted.
            return AppManager.Instance.MainViewModel.TransferInfoList.Count(s => s.TranState == EmTransState.Transmitting || s.TranState == EmTransState.WillTransmit);
        }

        /// <summary>
        /// Non-file drops yield null here, and Do_Drop_Data then does nothing beyond closing the
        /// phone tip.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            _logger.Debug("Window_Drop");
            //When the mouse is lifted, gets the targeted file information, or if it is not a file, returns null
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            Do_Drop_Data(files);
        }

        #endregion

        #region User Drag Action

        //Move into the window
        public void Do_Drag_Enter(string[] files)
        {
            // Same flow as Root_DragEnter, except that entering in DropToPc mode also cancels a
            // pending tip_pc_show, so the PC tip does not reappear.
            _logger.Debug($"Do_Drag_Enter {AppManager.Instance.DropMode}");
            if (AppManager.Instance.MainViewModel.SelectEndUser == null)
            {
                _logger.Info("no select enduser");
                return;
            }

            if (AppManager.Instance.DropMode == EmDropMode.None)
            {
                AppManager.Instance.DropMode = EmDropMode.DropToPhone;
            }

            if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
            {
                DelayWorker.CancelInvoke(new Action(tip_phone_close));
                if (tfi_phone == null)
                {
                    tfi_phone = new TransFileIcon("手机");
                    tfi_phone.Topmost = true;
                    tfi_phone.Show();

                }

            }
            else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
            {
                DelayWorker.CancelInvoke(new Action(tip_pc_show));
                if (tfi_pc != null)
                {
                    tfi_pc.Close();
                    tfi_pc = null;
                }

            }
        }

     
        //Drag mode disabled
        private void tip_phone_close()
        {
            // Runs after the 100 ms delay. If DragOver has fired since the leave, the drag is
            // still active and the tip stays.
            if (!mousedrag)
            {
                _logger.Info("tip_phone_close");
                tfi_phone?.Close();
                tfi_phone = null;
            }

        }

        //Pull back to the display icon
        private void tip_pc_show()
        {
            // The cursor is checked again because the drag may have come back over the window
            // within the 20 ms delay.
            if (this.MouseOnWindow())
                return;
            // Checking for null prevents a second PC tip.
            if (tfi_pc == null)
            {
                tfi_pc = new TransFileIcon("电脑");
                tfi_pc.Topmost = true;
                tfi_pc.Show();
            }
        }

        //Drag out of window
        public void Do_Drag_Leave()
        {
            // Like Root_DragLeave, but in DropToPc mode the PC tip is scheduled only when none is
            // already shown.
            _logger.Debug($"Do_Drag_Leave {AppManager.Instance.DropMode}");
            if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
            {
                mousedrag = false;
                if (tfi_phone != null)
                {

                    if (!this.MouseOnWindow())
                    {
                        tfi_phone.Close();
                        tfi_phone = null;
                        return;
                    }
                    DelayWorker.DelayInvoke(100, new Action(tip_phone_close));
                }

            }
            else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
            {
                if (tfi_pc == null)
                {
                    DelayWorker.DelayInvoke(20, new Action(tip_pc_show));
                }

            }
        }

        /// <summary>
        /// Closes the phone tip, then, if there are files, drops them silently when they are this
        /// app's own temporary downloads. If no end user is selected it also returns. Otherwise it
        /// sends one package and brings up the message window.
        /// </summary>
        public void Do_Drop_Data(string[] files)
        {
            _logger.Debug($"Do_Drop_Data {AppManager.Instance.DropMode}");
            
            if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
            {
                _logger.Info("drag to itself");
            }

            //Close the virtual icon where the drag mouse is released
            if (tfi_phone != null)
            {
                // The tip is closed even when the drop is later rejected, so no tip stays behind
                // after any drop.
                tfi_phone.Close();
                tfi_phone = null;
            }

            //When the mouse is lifted, gets the targeted file information, or if it is not a file, returns null
            int itemCount = files == null ? 0 : files.Length;
            // files is null for non-file data, so both null and empty arrays skip sending.
            if (files != null && itemCount > 0)
            {
                // This keeps files that are still downloading from being sent straight back.
                if (this.IsDragDropFile(files))
                    return;
                
                //May be too fast or connect failed
                if (AppManager.Instance.MainViewModel.SelectEndUser == null)
                {
                    _logger.Warn("拖拽时没有连接");
                    return;
                }

                //Send
                ShareEndUser des = AppManager.Instance.MainViewModel.SelectEndUser;
                // A single path and a path array are packaged through different overloads. A null
                // result means the files could not be packaged, so nothing is sent or counted.
                PackageBase package = null;
                if (files.Length == 1)
                {
                    //Create a single file drag and drop message
                    package = AppManager.Instance.CreatePackageFrom(files[0]);
                }
                else
                {
                    //Create multi-file drag and drop message
                    package = AppManager.Instance.CreatePackageFrom(files);
                }
                if (package != null)
                {
                    // The package is sent before the count and the UI are updated.
                    AppManager.Instance.SendFile(des, package);
                    //Transfer a file
                    AppManager.Instance.MainViewModel.TransFileCount++;

                    // AppManager keeps a single message window. MessageWindow_Closed resets the
                    // reference, so the next drop after a close creates a new one.
                    if (AppManager.Instance.messageWindow == null)
                    {
                        AppManager.Instance.messageWindow = new MessageWindow("手机", false);
                        // Topmost is switched on for the first Show and off right after it, so the
                        // window opens in front but does not stay above others.
                        AppManager.Instance.messageWindow.Topmost = true;
                        AppManager.Instance.messageWindow.Closed -= MessageWindow_Closed;
                        AppManager.Instance.messageWindow.Closed += MessageWindow_Closed;
                        AppManager.Instance.messageWindow.Show();
                        AppManager.Instance.messageWindow.Topmost = false;
                    }
                    else
                    {
                        // An existing window is shown again with OpenFile reset to false.
                        AppManager.Instance.messageWindow.OpenFile = false;
                        AppManager.Instance.messageWindow.Show();
                    }

                    AppManager.Instance.messageWindow.SendBigData(false);
                    AppManager.Instance.MainViewModel.ToPC = false;
                }
                else
                {
                    _logger.Debug("拖拽的文件无法访问");
                }
            }
        }

        /// <summary>
        /// Clearing the shared reference lets Do_Drop_Data create a new window next time.
        /// </summary>
        private void MessageWindow_Closed(object sender, EventArgs e)
        {
            AppManager.Instance.messageWindow = null;
        }

        /// <summary>
        /// Only phone-bound drags are checked. The drag is marked active, and the drop is refused
        /// when no end user is selected or when any item is a directory.
        /// </summary>
        private void Root_DragOver(object sender, DragEventArgs e)
        {
            //Drag and drop tips
            if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
            {
                // This flag is what tip_phone_close checks to keep the tip open.
                mousedrag = true;
                if (this.aToWVM.SelectEndUser == null)
                {
                    // Handled must be true for the changed Effects to take effect instead of the
                    // default.
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (this.aToWVM.HasDirectory(files))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
        }

        #endregion

        #endregion

        #region transfer file

        /// <summary>
        /// Opens the transfer list through the view model.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppManager.Instance.MainViewModel.ShowTransFileControl();
        }

        #endregion

        #region fillet 

        /// <summary>
        /// Always creates a new overlay sized to the phone area. It is placed LeftMargin from the
        /// window's Left and at TopFrame from the top of the screen.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            filletWin = new FilletView();
            filletWin.Height = aToWVM.PhoneHeight;
            filletWin.Width = aToWVM.PhoneWidth;
            filletWin.Top = aToWVM.ViewSettings.TopFrame;
            filletWin.Left = this.Left + aToWVM.ViewSettings.LeftMargin;
            filletWin.Show();
        }

        #endregion

        /// <summary>
        /// Alternates between zh-cn and en-us on each click.
        /// </summary>
        private void SwitchLanguage_Click(object sender, RoutedEventArgs e)
        {
            if (isEnglish)
            {
                GlobalClass.ChangeLanguage("zh-cn");
            }
            else
            {
                GlobalClass.ChangeLanguage("en-us");
            }
            isEnglish = !isEnglish;
        }

        //Free mouse to drag the floating window to the top level (disabled)
        private void Grid_Win_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the draggable mode lets the user move the window.
            if (aToWVM.TestStatus.CanDragWin)
            {
                _logger.Info("drag win");
                // DragMove runs until the mouse button is released, so resizing stays disabled for
                // the whole drag and is restored afterwards.
                this.ResizeMode = System.Windows.ResizeMode.NoResize;
                this.DragMove();
                this.ResizeMode = ResizeMode.CanResize;
            }
        }

        //Trigger SDL re-compiled window after moving
        private void Root_LocationChanged(object sender, EventArgs e)
        {
            // Moves during the slide animation are ignored; the phone window is rebuilt once when
            // the animation completes.
            if (AppManager.Instance.IsLayoutChanging)
            {
                return;
            }
            // While connected, the phone window is sent the screen position of the phone area,
            // inset by LeftMargin and TopFrame.
            if (aToWVM.IsConnect)
            { 
                var pos = this.PointToScreen(new Point(aToWVM.ViewSettings.LeftMargin, aToWVM.ViewSettings.TopFrame));
                ReBuildSDL((int)pos.X, (int)pos.Y, aToWVM.PhoneWidth, aToWVM.PhoneHeight);
            }
        }
             
        //Set the mouse shape and hide the cursor
        public void SetCursor()
        {
            // Passes this window's handle and the "set" argument with the set-cursor action.
            WraperAPI.Scr_Do_Action((PresentationSource.FromVisual(this) as HwndSource).Handle, "set", ScrAcitonType.SCR_ACTION_SET_CURSOR);
        }
        //Turn off cursor hide, invalid and deprecated
        public void ReleaseCursor()
        {
            // Closes the PC tip, then gives focus to the phone window when its handle is set.
            if (tfi_pc != null)
            {
                tfi_pc.Close();
                tfi_pc = null;
            }

            if (aToWVM.PhoneHandle != IntPtr.Zero)
            {
                WndHelper.SetFocus(aToWVM.PhoneHandle);

            }
        }

        //Add a fillet skin to the phone window
        private void AddFilletWin()
        {
            // The overlay is created and sized only on first use; later calls show the existing
            // one with its original size and position.
            if (filletWin == null)
            {
                filletWin = new FilletView();
                filletWin.Height = aToWVM.PhoneHeight;
                filletWin.Width = aToWVM.PhoneWidth;
                //the width of the border 
                filletWin.Top = aToWVM.ViewSettings.TopFrame;
                filletWin.Left = this.Left + aToWVM.ViewSettings.LeftMargin;
            }
            filletWin.Show();
        }

        #region vm event

        /// <summary>
        /// The defaults cover local callers: with sizeChange true and no JSON, the phone size comes
        /// from the view model.
        /// </summary>
        private void AToWVM_VMSizeChangeWindow(bool sizeChange = true, string content = "")
        {    
             SetWPFAndSDLWindow(sizeChange, content);
        }

        /// <summary>
        /// 根据需求设置WPF窗口和sdL窗口的长宽
        /// </summary> 
        /// <param name="sizeChange">收到手机端消息需要设置sdl的大小</param>
        /// <param name="size"></param>
        private void SetWPFAndSDLWindow(bool sizeChange, string size = "")
        {
            // Resizes this window around the phone picture. When connected, the phone's aspect
            // ratio is taken from the JSON or the view model. The phone area is then fitted to the
            // work area in screen pixels, the window is sized back in DIPs, and the phone window
            // is reparented and moved.
            _logger.Debug($"SetWPFAndSDLWindow {sizeChange} {size}");
            // Without a connection only the default geometry is restored, on the UI thread.
            if (!aToWVM.IsConnect)
            {
                //Do not connect 
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    this.CalculationHeightAndWidth();
                }));
                return;
            }

            //Get PH and PW
            int pH = 0;
            // When the sizes are equal, including both 0, neither orientation branch runs. The
            // phone size and layout mode then stay unchanged and the screen is treated as
            // portrait.
            int pW = 0;
            // The JSON carries "height" and "width", for example {"height":2400,"width":1080}.
            if (!string.IsNullOrWhiteSpace(size))
            {
                _logger.Info($"receive size change=>{size}");
                // Malformed JSON makes Parse throw here, before anything is posted to the
                // dispatcher.
                JObject jobj = JObject.Parse(size);
                if (jobj != null)
                {
                    pH = (int)jobj["height"];
                    pW = (int)jobj["width"];
                }

            }
            else
            {
                //Called locally, such as SDL default size and handoff
                pH = aToWVM.PhoneHeight;
                // Local calls reuse the phone size already stored, so the ratio stays the same.
                pW = aToWVM.PhoneWidth;
            }


            // Posted to the dispatcher because this method can be raised from view-model events;
            // all geometry changes happen on the UI thread.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                //Prevents secondary rebuild
                this.isloaded = false;

                // Holds the available phone length in DIPs: its height in portrait and its width
                // in landscape.
                var screenPh = 0.0;

                //Need to set the Top and Left of the window based on the window height and width, because the LocationChanged event rebuilds the SDL window based on the current Top and Left
                var mainWindowpos = this.PointToScreen(new Point(0, 0));
                // The orientation follows from the ratio of pH to pW: taller than wide means
                // portrait.
                var isHorizontalScreen = false;
                if (pH > pW)
                {
                    //Vertical screen
                    isHorizontalScreen = false;
                    // In portrait the available height is the work area minus both margins,
                    // TopFrame and, when touch buttons show, BottomFrame. For example, 1040 - 20 -
                    // 40 = 980 DIPs.
                    screenPh = SystemParameters.WorkArea.Height - marginTop * 2 - (aToWVM.ViewSettings.TopFrame + (aToWVM.ShowTouchButton ? aToWVM.ViewSettings.BottomFrame : 0));

                    // Converting through PointToScreen turns DIPs into screen pixels. At 150%
                    // scaling, 980 DIPs become 1470 pixels.
                    var phoneBottomPoint = this.PointToScreen(new Point(0, screenPh));
                    var wpfPhoneH = phoneBottomPoint.Y - mainWindowpos.Y;

                    //Vertical screen at PW and PH are all based on the height
                    aToWVM.PhoneHeight = (int)wpfPhoneH;
                    // The width keeps the phone's ratio: 1080 / 2400 * 1470 = 661.5, truncated to
                    // 661.
                    aToWVM.PhoneWidth = (int)((double)pW / pH * wpfPhoneH);
                    AppManager.Instance.ViewSwitch(EmLayoutMode.Normal);
                }
                else if (pH < pW)
                {
                    //Horizontal screen
                    isHorizontalScreen = true;
                    // In landscape the same vertical length, minus HorizontalMargin instead of the
                    // frames, is used as the phone width.
                    screenPh = SystemParameters.WorkArea.Height - marginTop * 2 - aToWVM.ViewSettings.HorizontalMargin;

                    // Measured along X so the conversion to pixels uses the horizontal scale.
                    var phoneRightPoint = this.PointToScreen(new Point(screenPh, 0));
                    var wpfPhoneW = phoneRightPoint.X - mainWindowpos.X;

                    //The landscape screen is based on the width, PW and PH
                    aToWVM.PhoneHeight = (int)((double)pH / pW * wpfPhoneW);
                    // The landscape height follows the ratio from the pixel width, so the phone
                    // fills the available length sideways.
                    aToWVM.PhoneWidth = (int)wpfPhoneW;
                    AppManager.Instance.ViewSwitch(EmLayoutMode.Horizontal);

                }

                _logger.Info($"screenPH={screenPh};new phoneH={aToWVM.PhoneHeight}; phoneW={aToWVM.PhoneWidth}");

                //Set the window width and height
                //This reference is the DPI standard of the window application (DPI=96)
                var phoneSizePoint = this.PointFromScreen(new Point(aToWVM.PhoneWidth, aToWVM.PhoneHeight));
                // Subtracting the converted origin turns the phone size from screen pixels back
                // into DIPs relative to this window.
                var originPoint = this.PointFromScreen(new Point(0, 0));
                // The window is the phone width plus HorizontalMargin; RightFrame is added only in
                // portrait.
                var pWidth = phoneSizePoint.X - originPoint.X + aToWVM.ViewSettings.HorizontalMargin + (isHorizontalScreen ? 0 : aToWVM.ViewSettings.RightFrame);
                // A landscape window only wraps the phone plus its top and bottom frames, while a
                // portrait window keeps the full work area height minus margins.
                var pHeight = isHorizontalScreen ? phoneSizePoint.Y - originPoint.Y + aToWVM.ViewSettings.TopFrame + aToWVM.ViewSettings.BottomFrame : SystemParameters.WorkArea.Height - marginTop * 2;

                // Changing Width and Height can raise LocationChanged, which is why isloaded is
                // false at this point.
                this.Width = pWidth;
                this.Height = pHeight;
                // When hidden, Left equals the work area width, so the window sits just beyond the
                // right edge; otherwise it is right-aligned.
                if (!aToWVM.TestStatus.CanDragWin)
                {
                    this.Left = aToWVM.HideWindow ? SystemParameters.WorkArea.Width : SystemParameters.WorkArea.Width - pWidth;
                }

                _logger.Info($"wpf_width={pWidth}, wpf_height={pHeight}; aToWVM.HideWindow ={aToWVM.HideWindow}");
                // The orientation is published only after the window size is final.
                aToWVM.IsHorizontalScreen = isHorizontalScreen;
              
                //Restore LocationChanged
                this.isloaded = true;

                // Reparenting runs before repositioning, so the phone window is attached again
                // before any rebuild request.
                this.PhoneSetParent();
                this.PhoneSetLocation(sizeChange);
            }));

        }
       
        /// <summary>
        /// Detaches the phone window, optionally makes both windows topmost, then makes this window
        /// its parent again. The delay is 140 ms in the Normal layout and 50 ms otherwise.
        /// </summary>
        public void PhoneSetParent()
        {
            var delaytime = 50;
            if (AppManager.Instance.LayoutMode == EmLayoutMode.Normal)
            {
                delaytime = 140;
            }
            // The handle is read inside the delayed action, when the window's source is expected
            // to exist.
            DelayWorker.DelayInvoke(delaytime, new Action(() => {

                _logger.Info("set wnd parent");
                IntPtr mHandle = (PresentationSource.FromVisual(this) as HwndSource).Handle;
                //Cancel the SDL window parent window, SDL window set to top window to avoid shaking or exception display window
                WndHelper.SetParent_GWL(aToWVM.PhoneHandle, IntPtr.Zero);

                // Topmost is applied while the phone window has no parent, before it is attached
                // again.
                if (AppManager.Instance.MainViewModel.ViewTopMost)
                {
                    WndHelper.SetTopMost(mHandle);
                    WndHelper.SetTopMost(aToWVM.PhoneHandle);
                }
                //Set the mobile window to the parent window
                WndHelper.SetParent_GWL(aToWVM.PhoneHandle, mHandle);
                // The phone window is brought to the top only in the Normal connected layout.
                if (AppManager.Instance.MainViewModel.ConnedLayout == EmConnedLayout.Normal)
                {
                    WindowsHelper.BringWindowToTop(aToWVM.PhoneHandle);
                }
            }));
        }

        /// <summary>
        /// Moves the window back to its docked place when the size changed, re-applies the hidden
        /// state, and asks the phone window to rebuild at the phone-area position when a rebuild is
        /// pending.
        /// </summary>
        public void PhoneSetLocation(bool sizeChange = false)
        {
            // A zero height means no phone size is known yet, so there is nothing to place.
            if (aToWVM.PhoneHeight == 0)
            {
                return;
            }

            //WPF The window pulls the mobile window along with the position
            var pos = this.PointToScreen(new Point(aToWVM.ViewSettings.LeftMargin, aToWVM.ViewSettings.TopFrame));

            // Only a fixed window that had a size change is re-docked; draggable windows keep the
            // user's position.
            if (!aToWVM.TestStatus.CanDragWin & sizeChange)
            {
                this.Left = aToWVM.HideWindow ? SystemParameters.WorkArea.Width : SystemParameters.WorkArea.Width - this.Width;
                this.Top = 0 + marginTop;
            }

            //Hide the window or the title and recalculate its position
            if (aToWVM.HideWindow)
            {
                // The hidden state is re-applied to the phone window on the UI thread after this
                // call returns.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    aToWVM.HideOrShowSDLWin(true);
                }));
            }

            //Getting the global no fillet effect is that the mobile window will be rebuilt from the upper left corner and then moved to its original position because there is no standard interface for modifying the hwnd properties of the existing window
            //SDL rebuild window
            if (AppManager.Instance.NeedRebuildSDL)
            {
                //current movement distance
                ReBuildSDL((int)pos.X, (int)pos.Y, aToWVM.PhoneWidth, aToWVM.PhoneHeight);
                // The rebuild uses the position computed at the top of this method.
                _logger.Info(string.Format("send rebuildsdl window x:{0} y:{1} height={2}; width={3};sizeChange={4}", pos.X, pos.Y, aToWVM.PhoneHeight, aToWVM.PhoneWidth, sizeChange));
                // Clearing the flag limits the rebuild to one for each animation, because only
                // DoubleAnimation_Completed sets it.
                AppManager.Instance.NeedRebuildSDL = false;
            }
            
        }

        // Rebuild window
        private void ReBuildSDL(int x, int y, int width, int height)
        {
            // Packs the position and size into the JSON argument for the set-window-size action.
            // The response string is not read afterwards.
            var size = new JObject();
            size["x"] = x;
            size["y"] = y;
            size["width"] = width;
            size["height"] = height;


            string param = size.ToString(Newtonsoft.Json.Formatting.None);
            string rsp = "";
            // The set-window-size action takes a compact JSON object holding the x, y, width and
            // height values in screen pixels.
            WraperAPI.scr_do_action(this.aToWVM.PhoneHandle, (int)ScrAcitonType.SCR_ACTION_SET_WINDOW_SIZE, param, ref rsp);
        }

        #endregion

        #region windows event


        /// <summary>
        /// Window location change
        /// </summary>
        [Obsolete]
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Ignored until loaded and while SetWPFAndSDLWindow is resizing, so intermediate sizes
            // do not move the phone window.
            if (!isloaded)
                return;

            if (AppManager.Instance.IsLayoutChanging)
            {
                return;
            }

            // Moves the phone window to the phone-area corner in screen coordinates and keeps its
            // current size.
            if (aToWVM.IsConnect)
            {
                var pos = this.PointToScreen(new Point(aToWVM.ViewSettings.LeftMargin, aToWVM.ViewSettings.TopFrame));
                _logger.Info($"x={pos.X}; y={pos.Y}; -->movewindow");
                WraperAPI.MoveWindow(aToWVM.PhoneHandle, (int)pos.X, (int)pos.Y, aToWVM.PhoneWidth, aToWVM.PhoneHeight, true);

            }

        }

     
     
        #endregion   

        /// <summary>
        /// Reads the file's name and length; FileInfo.Length throws if the file does not exist.
        /// </summary>
        private static void GetFileInfo(string path, ref string name, ref long size)
        {
            FileInfo fileInfo = new FileInfo(path);
            name = fileInfo.Name;
            size = fileInfo.Length;
        }

        #region animation

        /// <summary>
        /// DoAnimation only starts the slide, so Topmost goes back to ViewTopMost right after the
        /// start, not when the slide ends.
        /// </summary>
        public void StartAnimation(bool ishide = false)
        {
            this.Topmost = true;
            DoAnimation(ishide);
            this.Topmost = aToWVM.ViewTopMost;
        }

        /// <summary>
        /// Slides the window's Left over 0.3 seconds, either to almost fully hidden past the right
        /// edge or back to right-aligned. A second request is ignored while one is running, and a
        /// show request is ignored when the window is already in place.
        /// </summary>
        private void DoAnimation(bool ishide)
        {
            if (this.doubleAnimation != null)
            {
                _logger.Info("Animation is start , break this click");
                return;
            }

            // The hide target leaves 2 DIPs visible: a window at 1423 that is 497 wide slides to
            // 1918.
            Double toValue = 0;
            if (ishide)
            {
                toValue = this.Left + this.Width - 2;
            }
            else
            {
                //Animation to display window

                var screenWidth = SystemParameters.WorkArea.Width;
                var windowWidth = this.Width;
                var windowLeft = this.Left;
                // The window counts as already shown when it lies within 0.5 DIP of right
                // alignment.
                if (Math.Abs(screenWidth - windowWidth - windowLeft) < 0.5)
                {
                    return;
                }

                _logger.Info($"Screen Width = {screenWidth}; WindowWidth = {windowWidth}; WindowLeft = {windowLeft}; doAnimation");

                // With a 1920 DIP work area and a 497 DIP window, the show target is 1423.
                toValue = SystemParameters.WorkArea.Width - this.Width;

            }
            
            // Any animation still held on Left is removed first, so the new one starts from the
            // current value.
            this.root.BeginAnimation(Window.LeftProperty, null);
            
            this.doubleAnimation = new DoubleAnimationUsingKeyFrames();
            SplineDoubleKeyFrame frame = new SplineDoubleKeyFrame();
            frame = new SplineDoubleKeyFrame();
            // A single spline keyframe goes straight to the target using the keyspineQ curve.
            frame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3));
            frame.Value = toValue;
            frame.KeySpline = this.keyspineQ;
            this.doubleAnimation.KeyFrames.Add(frame);

            this.doubleAnimation.Completed -= DoubleAnimation_Completed;
            this.doubleAnimation.Completed += DoubleAnimation_Completed;
            this.root.BeginAnimation(Window.LeftProperty, doubleAnimation);
            // Root_LocationChanged and CheckFullScreen return early while this is true, so the
            // moving window does not trigger rebuilds or full-screen switching.
            AppManager.Instance.IsLayoutChanging = true;
        }

        /// <summary>
        /// Clears the animation on Left, marks a rebuild as pending, updates the window state and
        /// switches the layout, then refreshes topmost.
        /// </summary>
        private void DoubleAnimation_Completed(object sender, EventArgs e)
        {
            _logger.Info("End doubleAnimation remove Window.LeftProperty, otherwise Left is invalid");
            // Without clearing it, the animation would keep holding Left at its final value and
            // later assignments to Left would not take effect.
            this.root.BeginAnimation(Window.LeftProperty, null);//Remove, otherwise there is a conflict with the Left and Top attributes
            this.doubleAnimation = null;

            // This flag must be set before ViewSwitch so that PhoneSetLocation performs the
            // rebuild.
            AppManager.Instance.NeedRebuildSDL = true;//Parameters passed after animation
            //Set the window state after the animation
            AppManager.Instance.MainViewModel.EndAnimationSetWinState();
            var newmode = (AppManager.Instance.MainViewModel.HideWindow ? EmLayoutMode.EdgeHide : EmLayoutMode.Normal);
            //Animation can be regarded as landscape screen rotation, also need to keep the interface
            AppManager.Instance.IsLayoutChanging = false;
            // IsLayoutChanging is cleared before the switch so that location and full-screen
            // handling resume for the new layout.
            AppManager.Instance.ViewSwitch(newmode);
            //Equivalent to topmost refresh (view set topmost)
            this.ResetTopMost();
        }

        //View topmost refresh at the end of animation, because the set Zorder when setting window Topmost cannot be changed after animation
        private void ResetTopMost()
        {
            // Posted to run after the current layout work; the refresh happens only when the main
            // view is topmost.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (AppManager.Instance.MainView.Topmost)
                {
                    _logger.Debug("TopMostRefresh after animation");
                    AppManager.Instance.TopMostRefresh();
                }
            }));
        }

        #endregion

        #region 定时器

        /// <summary>
        /// Timer ticks run on the UI thread, so the checks below may read window state directly.
        /// </summary>
        private void TimeScreen_Tick(object sender, EventArgs e)
        {
            this.CheckFullScreen();
        }


        /// <summary>
        ///   //Check if the full screen game is opened
        /// </summary>
        private void CheckFullScreen()
        {
            // In full-screen layout with topmost enabled, the phone window is brought to the front
            // on each tick whenever another window is in the foreground.
            if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen &&
               aToWVM.ViewTopMost &&
               AppManager.Instance.MainViewModel.PhoneHandle !=
               WindowsHelper.GetForegroundWindow())
            {
                WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);

            }
            // The hide and show logic below runs only when topmost is enabled in the Normal or
            // Horizontal layout, or when the layout is none of FullScreen, EdgeHide, Normal or
            // Horizontal. It also requires that no animation is running.
            if (AppManager.Instance.IsLayoutChanging ||
            AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen ||
              ((!aToWVM.ViewTopMost) && (AppManager.Instance.LayoutMode == EmLayoutMode.Normal || AppManager.Instance.LayoutMode == EmLayoutMode.Horizontal)) ||
               AppManager.Instance.LayoutMode == EmLayoutMode.EdgeHide)
//when full screen mode, iphone is always on top. Also restore after out of full screen without topmost
            {
                return;
            }

            try
            {

                // A foreground window counts as full screen when its rectangle covers the whole
                // desktop window rectangle, including windows larger than the desktop.
                RECT winrect = new RECT();
                RECT deskrect = new RECT();

                // Both rectangles are read through the same Win32 call, so they are compared in
                // the same screen coordinates.
                WindowsHelper.GetWindowRect(WindowsHelper.GetDesktopWindow(), out deskrect);	//Full-screen resolution

                IntPtr handle = WindowsHelper.GetForegroundWindow();//Get front window handle
                WindowsHelper.GetWindowRect(handle, out winrect);	//Full-size current front window

                // The desktop shell itself spans the full screen, so it also counts as full screen
                // here; isdesktop separates it from real full-screen apps.
                bool isFullScreen = ((winrect.Top <= deskrect.Top) && (winrect.Left <= deskrect.Left)
                     && (winrect.Right >= deskrect.Right) && (winrect.Bottom >= deskrect.Bottom));

                StringBuilder titlebuilder = new StringBuilder(1024);
                StringBuilder classbuilder = new StringBuilder(1024);

                WindowsHelper.GetWindowText(handle, titlebuilder, 1024);
                WindowsHelper.GetClassName(handle, classbuilder, 1024);

                string wndTitle = titlebuilder.ToString();
                string wndClass = classbuilder.ToString();
                bool isdesktop = false; 
                // The desktop shell is recognised by fixed title and class pairs, or by one title
                // on its own.
                if ((wndTitle == "" && wndClass == "WorkerW") ||
                    (wndTitle == "Program Manager" && wndClass == "Progman") ||
                    wndTitle == "LVA")
                {
                    isdesktop = true;
                }

                // The window is switched only when its visibility disagrees with the full-screen
                // state. A visible window with no full-screen foreground, or a hidden window with
                // a full-screen foreground other than the desktop shell, returns here without
                // further work.
                if (this.Visibility == Visibility.Visible)
                {
                    if (!isFullScreen)
                        return;
                }
                else
                {
                    if (isFullScreen && !isdesktop)
                        return;
                }

                // The check is repeated inside the posted action using the captured rectangles. It
                // equals isFullScreen && !isdesktop: for example, a visible window with a
                // full-screen video in front is hidden, and a hidden window with the desktop in
                // front is shown again.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
                {
                    if ((winrect.Top <= deskrect.Top) &&
                    (winrect.Left <= deskrect.Left) &&
                    (winrect.Right >= deskrect.Right) &&
                    (winrect.Bottom >= deskrect.Bottom) && !isdesktop)
                    {
                        AppManager.Instance.SwitchHideFromFullScreen(true);
                    }
                    else
                    {
                        AppManager.Instance.SwitchHideFromFullScreen(false);
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

        }

        #endregion
    }
}
