using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// user32 window queries and z-order helpers used by the views. Calls that WraperAPI already
    /// declares (GetWindowRect, SetWindowPos) are forwarded to it.
    /// </summary>
    public class WindowsHelper
    {
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;

        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Screen rectangle of the window, through WraperAPI.GetWindowRect.
        /// </summary>
        public static bool GetWindowRect(IntPtr hWnd, out RECT rect)
        {
            WraperAPI.Rect rc;
            int ret = WraperAPI.GetWindowRect(hWnd, out rc);
            rect = new RECT { Left = (uint)rc.left, Top = (uint)rc.top, Right = (uint)rc.right, Bottom = (uint)rc.bottom };
            return ret != 0;
        }

        /// <summary>
        /// Puts the window above all non-topmost windows and keeps it there.
        /// </summary>
        public static bool TopMostWindow(IntPtr hWnd)
        {
            return WraperAPI.SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        }

        /// <summary>
        /// Takes the topmost flag off the window.
        /// </summary>
        public static bool NoTopmostWindow(IntPtr hWnd)
        {
            return WraperAPI.SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        }

        /// <summary>
        /// Brings the window to the front: topmost, then foreground.
        /// </summary>
        public static void SetWindowToFront_PCM(IntPtr hWnd)
        {
            TopMostWindow(hWnd);
            SetForegroundWindow(hWnd);
        }
    }
}
