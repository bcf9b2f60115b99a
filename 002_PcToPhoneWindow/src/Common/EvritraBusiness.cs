/*
 * Static helpers: opening a file or showing it selected in Explorer through the shell, reading the
 * assembly version, decoding zero-terminated UTF-8 buffers, detecting designer mode, creating
 * folder chains, single-instance detection with a named mutex, and checking folder access and
 * administrator membership. The shell launches log failures instead of throwing them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using NLog;
using PcToPhoneWindow.Control;
using PcToPhoneWindow.View;
using PcToPhoneWindow.ViewModel;
using Newtonsoft.Json;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace PcToPhoneWindow.Common
{
    public class EvritraBusiness
    {
        static private Logger  _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept in a static field so the named mutex, and any ownership it holds, lives as long as
        /// the process.
        /// </summary>
        static Mutex mutex;
        public static void Initialize()
        {
        }
        internal static void OpenFile(string savePath)
        {
            try
            {
                _logger.Info(string.Format("打开文件 {0}", savePath));
                // UseShellExecute opens the file with the application associated with its type.
                Process.Start(new ProcessStartInfo(savePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        internal static void OpenFolder(string savePath)
        {
            try
            {
                _logger.Debug(string.Format("Open folder {0}", savePath));
                // /select opens the containing folder with the item highlighted; the path is
                // quoted so spaces survive.
                Process.Start("explorer.exe", string.Format("/select, \"{0}\"", savePath));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public static Version GetAppVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static string GetUtf8String(byte[] buff)
        {
            // Decodes only up to the first zero byte: { 0x41, 0x42, 0, 0x43 } gives "AB", and a
            // buffer without a zero byte is decoded whole.
            int nelem = Array.IndexOf (buff, (byte)0);
            if (nelem != -1)
                return Encoding.UTF8.GetString(buff, 0, nelem);
            else
                return Encoding.UTF8.GetString(buff);
        }

        public static bool IsDesignMode(DependencyObject obj)
        {
            return DesignerProperties.GetIsInDesignMode(obj);
        }

        #region preprocess path exist
        /// <summary>
        /// 确定存储文件的文件夹是否存在
        /// 如果不存在则递归创建
        /// 默认都会保证存在
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool MakeSurePath(string dir)
        {
            try
            {
                // Parents are created first by recursion; returns true only when this folder was
                // missing and got created, false when empty, already present or on a logged error.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    MakeSurePath(System.IO.Path.GetDirectoryName(dir));
                    System.IO.Directory.CreateDirectory(dir);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, dir);

            }
            return false;
        }

        #region first running
        /// <summary>
        /// 第一次窗口执行
        /// </summary>
        /// <returns></returns>
        internal static bool IsFirstWindow(string name= "QuickPostApp")
        {

            // Returns true only when this process created the named mutex on the first call; a
            // second instance gets false, and any later call in the same process returns false
            // too.
            bool  createdNew = false;
            if (mutex == null)
            {
               mutex = new Mutex(true, name, out createdNew);
            }
            return createdNew;
        }
        #endregion
        /// <summary>
        /// 判断目录是否受限
        /// </summary>
        /// <param name="dir"></param>
        internal static bool IsDirectoryAccessed(string dir)
        {
            // Returns false for a missing folder or one whose access rules are protected from
            // inheritance, and true for any other existing folder.
            if (!Directory.Exists(dir))
            {
                return false;
            }
            DirectoryInfo dif = new DirectoryInfo(dir);
            DirectorySecurity directorySecurity =
                new DirectorySecurity(dir, AccessControlSections.Access);
            if (directorySecurity.AreAccessRulesProtected)
                return false;

            return true;

        }

        internal static bool IsAdministrator()
        {
            var current  =  WindowsIdentity.GetCurrent();//获取当前登录的Windows用户标识,返回的是一个WindowsIdentity类实例
            var principal  = new WindowsPrincipal(current);//这个类不仅仅使你能发送当前Windows用户标识并且使用它你能检测到用户是否属于某个Windows组或者拥有那个windows组的标识,返回的是一个IPrincipal实例
            // Checks the current token's membership in the built-in Administrators group; under
            // UAC a non-elevated process reports false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        
        #endregion

    }
}
