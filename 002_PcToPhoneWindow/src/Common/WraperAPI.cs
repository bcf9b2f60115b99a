using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// 窗口操作的API
    /// </summary>
    public class WraperAPI
    {
        #region 窗口设置
        //设置子窗体
        [DllImport("user32.dll", EntryPoint = "SetParent")]
        public static extern int SetParent(int hWndChild, IntPtr hWndNewParent);

        //获取窗口
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpWindowClass, string lpWindowName);

        /// <summary>
        /// SendMessage waits for the target window to handle the message; PostMessage below only
        /// queues it.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, IntPtr wParam, IntPtr lParam);

        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern IntPtr PostMessage(IntPtr hWnd, Int32 msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// 调整窗体的位置和大小
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="nWidth"></param>
        /// <param name="nHeight"></param>
        /// <param name="bRepaint"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        ///  调整窗体的位置和大小
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="hWndInsertAfter"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <param name="uFlags"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hWndInsertAfter,
                                                int X, int Y, int cx, int cy, uint uFlags);

        //显示隐藏窗体
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);

        /// <summary>
        /// Lets the window receive files dropped from Explorer.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "DragAcceptFiles")]
        public static extern int DragAcceptFiles(IntPtr hwnd, bool drag);

        /// <summary>
        /// Matches the Win32 RECT layout field for field, so the order must stay left, top, right,
        /// bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// 获得窗口位置大小
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect",  SetLastError = true)]
            public static extern int GetWindowRect(IntPtr handle, out Rect rc);
        #endregion
        #region sdk

            // Declaration
        [DllImport("Kernel32.dll", SetLastError=true, CharSet = CharSet.Unicode,CallingConvention = CallingConvention.StdCall )]
        public static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// SDK的回调函数，C#要调用先注册。
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate int fp_scr_callback(IntPtr handle,
        int category,

        [MarshalAs(UnmanagedType.LPTStr)]
        string content,

        [MarshalAs(UnmanagedType.BStr)]
        string response);

        /// <summary>
        /// This binds the same bridge entry points from AtoWBridge.dll. These bindings are used
        /// when the run-time arch is PipLineExe.
        /// </summary>
        [DllImport("AtoWBridge.dll", EntryPoint = "scr_initalize",
        CharSet = CharSet.Ansi,SetLastError=true,
        CallingConvention = CallingConvention.Cdecl)]

        public  static extern uint scr_initalize_old_child(fp_scr_callback callBack);


        [DllImport("AtoWBridge.dll", EntryPoint = "scr_do_action",
       CharSet = CharSet.Ansi, SetLastError = true,
       CallingConvention = CallingConvention.Cdecl)]
        private static extern int scr_do_action_old_child(IntPtr handle,int action,

        [MarshalAs(UnmanagedType.LPTStr)]
        string parmaters,

        [MarshalAs(UnmanagedType.BStr)]
        ref string device);


        /// <summary>
        /// This binds the bridge entry points from libatow.dll. These bindings are used for every
        /// other run-time arch.
        /// </summary>
        [DllImport("libatow.dll", EntryPoint = "scr_initalize",
        CharSet = CharSet.Ansi, SetLastError = true,
        CallingConvention = CallingConvention.Cdecl)]

        public static extern uint scr_initalize_old(fp_scr_callback callBack);


        [DllImport("libatow.dll", EntryPoint = "scr_do_action",
       CharSet = CharSet.Ansi, SetLastError = true,
       CallingConvention = CallingConvention.Cdecl)]
        private static extern int scr_do_action_old(IntPtr handle, int action,

        [MarshalAs(UnmanagedType.LPTStr)]
        string parmaters,

        [MarshalAs(UnmanagedType.BStr)]
        ref string device);


       //old

        public static string Scr_Do_Action(IntPtr hwpd,string json ,ScrAcitonType command)
        {
            if (!CodecHelper.Instance.IsReady)
            {
                return string.Empty;
            }
            string deviceNames = "";
            int ret = 0;
            if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
            {
                ret = scr_do_action_old_child(hwpd, (int)command, json, ref deviceNames);
            }
            else
            {
                ret = scr_do_action_old(hwpd, (int)command, json, ref deviceNames);
            }
            return string.Format("ret {0}; device={1}", ret,deviceNames);
        }

        /// <summary>
        /// Forwards an action to whichever bridge DLL matches the run-time arch. Returns -1 when
        /// the codec is not ready. Otherwise it returns 0 whatever the native call returned, and
        /// the reply comes back through device.
        /// </summary>
        public static int scr_do_action(IntPtr hwpd, int command, string json, ref string device)
        {
            if (!CodecHelper.Instance.IsReady)
            {
                return -1;
            }
            if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
            {
                scr_do_action_old_child(hwpd, command, json, ref device);
                return 0;
            }
            
            scr_do_action_old(hwpd, command, json, ref device);
            return 0;
        }

        /// <summary>
        /// Registers the bridge callback. Returns 0 without calling the bridge when the codec is
        /// not ready. The caller has to keep the delegate alive, or it can be collected while
        /// native code still holds it.
        /// </summary>
        public static uint scr_initalize(fp_scr_callback callBack)
        {
            if (!CodecHelper.Instance.IsReady)
            {
                return 0;
            }
            if (AppManager.Instance.RunTimeArch == EmRunTimeArch.PipLineExe)
            {
                return scr_initalize_old_child(callBack);
            }
            return scr_initalize_old(callBack);
        }
        #endregion
    }
}
