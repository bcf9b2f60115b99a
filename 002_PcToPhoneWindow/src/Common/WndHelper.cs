using NLog;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Win32 helpers for window parenting, desktop placement, mouse input, ini lookup and window
    /// capture.
    /// </summary>
    class WndHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        #region globall const
        public const int GWL_HWNDPARENT = (-8);
        private const int MOUSEEVENTF_MOVE       = 0x0001;
        private const int MOUSEEVENTF_LEFTDOWN   = 0x0002;
        private const int MOUSEEVENTF_LEFTUP     = 0x0004;
        private const int MOUSEEVENTF_RIGHTDOWN  = 0x0008;
        private const int MOUSEEVENTF_RIGHTUP    = 0x0010;
        private const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        private const int MOUSEEVENTF_MIDDLEUP   = 0x0040;
        private const int MOUSEEVENTF_ABSOLUTE   = 0x8000;
        #endregion
        #region Native Methods
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;//最左坐标
            public int top;//最上坐标
            public int right;//最右坐标
            public int bottom;//最下坐标
        }
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpWindowClass, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);
        [DllImport("user32.dll", EntryPoint = "SetParent")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);
        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
        [DllImport("user32")]
        private static extern int mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        public static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        public static extern IntPtr GetWindowRect(IntPtr hWnd, ref RECT rect);
        [DllImport("gdi32.dll", EntryPoint = "CreateDC")]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);
        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        public static extern int BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);
        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern int DeleteDC(IntPtr hdc);
        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
        [DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        public static extern IntPtr GetWindowDC(IntPtr hwnd);
        /// <summary>
        /// Reads Key from the given section of an ini file into value. Returns true only when
        /// the file exists and the value is non-empty. Otherwise value is left unchanged.
        /// </summary>
        internal static bool LocalConfigTryGet(string Key, ref string value, string iniPath = @"C:\config.ini", string iniNode = "config")
        {
            try
            {
                if (File.Exists(iniPath))
                {
                    StringBuilder buffer = new StringBuilder(255);
                    // The buffer holds 255 characters, so a longer value comes back truncated.
                    int length = GetPrivateProfileString(iniNode, Key, "", buffer, 255, iniPath);
                    if (length > 0)
                    {
                        value = buffer.ToString();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false rather than thrown.
                _logger.Error(ex);
            }
            return false;
        }
        #endregion
        #region Methord
        /// <summary>
        /// Sends only the button-down event; the matching up event is left to the caller.
        /// </summary>
        public static void MouseLeftDown()
        {
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);

        }
        /// <summary>
        /// parent child relation
        /// </summary>
        /// <param name="hWndChild"></param>
        /// <param name="hWndNewParent"></param>
        /// <returns></returns>
        public static int SetParent_GWL(IntPtr hWndChild, IntPtr hWndNewParent)
        {
            // GWL_HWNDPARENT sets the owner window, not a true parent, so the child keeps its own
            // top-level position.
            return SetWindowLong(hWndChild, GWL_HWNDPARENT, hWndNewParent);

        }

        /// <summary>
        /// Set window to top
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms633545%28v=vs.85%29.aspx#HWND_TOPMOST
        /// </summary>
        /// <param name="hWnd"></param>
        public static bool SetTopMost(IntPtr hWnd)
        {
            return WindowsHelper.TopMostWindow(hWnd);
        }
        /// <summary>
        /// 窗口显示到桌面上
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms633545(v=vs.85).aspx
        /// </summary>
        /// <returns></returns>
        public static void InsertToDesktop(Window wnd)
        {
            InsertToDesktop((new WindowInteropHelper(wnd)).Handle);
        }
        /// <summary>
        /// Makes the desktop icon list view the owner of the window, so the window follows the
        /// desktop in z-order.
        /// </summary>
        public static void InsertToDesktop(IntPtr handle)
        {
            SetWindowLong(handle, WndHelper.GWL_HWNDPARENT, GetDesktopWindow());
        }
        /// <summary>
        /// 窗口显示到桌面上
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms633545(v=vs.85).aspx
        /// </summary>
        /// <returns></returns>
        public static void UnInsertToDesktop(Window wnd)
        {
            UnInsertToDesktop((new WindowInteropHelper(wnd)).Handle);
        }
        public static void UnInsertToDesktop(IntPtr handle)
        {
            // Clearing the owner undoes InsertToDesktop.
            SetWindowLong(handle, WndHelper.GWL_HWNDPARENT, IntPtr.Zero);
        }
        /// <summary>
        /// PictureBox.Image初始化
        /// </summary>
        public static BitmapSource GetMapSource(System.Drawing.Bitmap pic)
        {
            // GetHbitmap creates a GDI bitmap that the caller must free; DeleteObject below
            // releases it once WPF has made its own BitmapSource.
            IntPtr bmpPt = pic.GetHbitmap();

            BitmapSource bitmapSource =
       System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
       bmpPt,
       IntPtr.Zero,
       Int32Rect.Empty,
       BitmapSizeOptions.FromEmptyOptions());

            DeleteObject(bmpPt);

            return bitmapSource;
        }

        /// <summary>
        /// Turns the window into a popup tool window: no system menu and no taskbar button.
        /// </summary>
        internal static void SetExPopupStyle(Window mainWindow)
        {
            WindowInteropHelper interHelper = new WindowInteropHelper(mainWindow);
            int styleValue = WindowsStyleAPI.GetWindowLong(interHelper.Handle, WindowsStyleAPI.GWL_STYLE);
            // Clearing the WS_SYSMENU bit removes the caption's system menu.
            styleValue = styleValue & ~0x00080000; // WS_SYSMENU
            styleValue = styleValue | WindowsStyles.WS_POPUP;
            WindowsStyleAPI.SetWindowLong(interHelper.Handle, WindowsStyleAPI.GWL_STYLE, (IntPtr)styleValue);

            int exstyleValue = WindowsStyleAPI.GetWindowLong(interHelper.Handle, WindowsStyleAPI.GWL_EXSTYLE);
            // Clearing WS_EX_APPWINDOW and setting WS_EX_TOOLWINDOW keeps the window off the
            // taskbar and out of Alt+Tab.
            exstyleValue = exstyleValue & ~0x00040000; // WS_EX_APPWINDOW
            exstyleValue = exstyleValue | WindowExStyles.WS_EX_TOOLWINDOW;
            WindowsStyleAPI.SetWindowLong(interHelper.Handle, WindowsStyleAPI.GWL_EXSTYLE, (IntPtr)exstyleValue);
        }

        /// <summary>
        /// 获取桌面窗口的句柄
        /// </summary>
        /// <returns></returns>
        static IntPtr GetDesktopWindow()
        {
            // The handle starts at zero, so the Progman lookup always runs first.
            IntPtr handle = IntPtr.Zero;
            if (handle == IntPtr.Zero)
            {
                IntPtr progman = WndHelper.FindWindow("Progman", "Program Manager");
                IntPtr shellView = WndHelper.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", "");
                handle = WndHelper.FindWindowEx(shellView, IntPtr.Zero, "SysListView32", "FolderView");
            }
            if (handle == IntPtr.Zero)
            {
                IntPtr workerW = WndHelper.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "WorkerW", string.Empty);
                var shellView = WndHelper.FindWindowEx(workerW, IntPtr.Zero, "SHELLDLL_DefView", string.Empty);
                int result = 0;
                // Steps through sibling WorkerW windows until one holds SHELLDLL_DefView, or until
                // there are no more. In that last case the result is zero.
                while (shellView == IntPtr.Zero && workerW != IntPtr.Zero)
                {
                    workerW = WndHelper.FindWindowEx(IntPtr.Zero, workerW, "WorkerW", string.Empty);
                    Console.WriteLine("handle is {0}", workerW);
                    shellView = WndHelper.FindWindowEx(workerW, IntPtr.Zero, "SHELLDLL_DefView", string.Empty);
                    if (shellView != IntPtr.Zero)
                    {
                        result++;
                    }

                }
                handle = WndHelper.FindWindowEx(shellView, IntPtr.Zero, "SysListView32", null);
            }
            return handle;
        }
        /// <summary>
        /// 截取整个桌面
        /// </summary>
        /// <returns></returns>
        public static Bitmap CaptureDesktop()
        {
            return GetWindowCapture(GetDesktopWindow());
        }
        /// <summary>
        /// Copies a width-by-height region starting at (offsetX, offsetY) into a new bitmap. The
        /// source is saved to a temp file and reloaded. The temp file is not deleted here.
        /// </summary>
        public static Bitmap CaptureImage(Bitmap source, int offsetX, int offsetY, int width, int height)
        {
            string filename = Path.GetTempFileName();
            source.Save(filename);

            System.Drawing.Image initImg = System.Drawing.Image.FromFile(filename);
            Bitmap target = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(target);
            g.DrawImage(initImg, 0, 0,
                   new System.Drawing.Rectangle(offsetX, offsetY, width, height),
                   GraphicsUnit.Pixel);
            initImg.Dispose();
            g.Dispose();
            return target;
        }
        /// <summary>
        /// 截取窗口
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        public static Bitmap GetWindowCapture(IntPtr hWnd)
        {
            IntPtr hscrdc = IntPtr.Zero, hbitmap = IntPtr.Zero, hmemdc = IntPtr.Zero;
            try
            {
                _logger.Info("WndHelper.GetWindowCapture");
                // 得到源设备的句柄
                hscrdc = WndHelper.GetWindowDC(hWnd);
                RECT windowRect; windowRect = new RECT();
                WndHelper.GetWindowRect(hWnd, ref windowRect);
                // Size comes from the outer rectangle. For example, left 100 and right 500 give a
                // width of 400.
                int width = windowRect.right - windowRect.left;
                int height = windowRect.bottom - windowRect.top;
                hbitmap = WndHelper.CreateCompatibleBitmap(hscrdc, width, height);
                hmemdc = WndHelper.CreateCompatibleDC(hscrdc);
                WndHelper.SelectObject(hmemdc, hbitmap);
                WndHelper.PrintWindow(hWnd, hmemdc, 0);
                // FromHbitmap copies the pixels, so the GDI bitmap can be freed in finally.
                return Image.FromHbitmap(hbitmap);
            }
            catch (Exception x)
            {
                _logger.Error(x, " in GetWindowCapture");
                return null;
            }
            finally
            {
                _logger.Info("delete IntPtr obj");
                // The finally block frees the handles on both the success and the failure path.
                DeleteDC(hscrdc);//删除用过的对象
                DeleteDC(hmemdc);//删除用过的对象
                DeleteObject(hbitmap);//删除用过的对象
            }
        }
        #endregion Methord
    }
}
