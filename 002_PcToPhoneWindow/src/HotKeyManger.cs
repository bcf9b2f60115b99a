/*
 * Process-wide holder for a global hotkey, registered through user32 RegisterHotKey on a window
 * handle the caller puts in handle. RegistShortCutKey registers under a caller-chosen id,
 * RemoveShortCutKey unregisters the id in MessageID, and ShortCutKeyPressed forwards a press to
 * ShowDeviceTips subscribers.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PcToPhoneWindow
{

    public class HotKeyManger
    {
        public delegate void shortcutEventHandler();

        private Logger _logger = LogManager.GetCurrentClassLogger();
        private static HotKeyManger _instance;

        /// <summary>
        /// The id that RemoveShortCutKey unregisters; a hotkey registered under a different id is
        /// not removed by it.
        /// </summary>
        private int messageID = 1005;
        public int MessageID
        {
            get { return messageID; }
        }
        public static HotKeyManger GetInstance()
        {
            if (_instance == null)
            {
                _instance = new HotKeyManger();
            }

            return _instance;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterHotKey(
            IntPtr hWnd,
            int id,
            KeyModifiers fsModifiers,
            Keys vk);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Must be set to a window handle before registering; while it is zero, both register and
        /// remove do nothing.
        /// </summary>
        public IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// 注册快捷键
        /// </summary>
        /// <param name="messageID">消息id</param>
        /// <param name="key">快捷键</param>
        /// <param name="modifiers">快捷键</param>
        public void RegistShortCutKey(int messageID, Keys key, KeyModifiers modifiers = KeyModifiers.None)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Windows delivers each press as a message to that window carrying this id.
            if (!RegisterHotKey(handle, messageID, modifiers, key))
            {
                // 注册快捷键失败，表示这个快捷键已经被别的程序占用，
                _logger.Debug("注册快捷键失败");
            }
        }

        #region 移除快捷键
        /// <summary>
        /// 移除快捷键
        /// </summary>

        public void RemoveShortCutKey()
        {
            if (handle != IntPtr.Zero)
            {
                bool isRemoved = UnregisterHotKey(handle, messageID);
                if (!isRemoved)
                {
                    _logger.Debug("快捷键移除失败。");
                }
                else
                {
                    _logger.Debug("快捷键移除成功。");
                }
            }
        }
        #endregion

        public event shortcutEventHandler ShowDeviceTips;
        /// <summary>
        /// Raises ShowDeviceTips; nothing happens when no handler is attached.
        /// </summary>
        public void ShortCutKeyPressed()
        {
            ShowDeviceTips?.Invoke();
        }
    }
}
