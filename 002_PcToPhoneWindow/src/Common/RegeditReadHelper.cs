/*
 * Helpers over Microsoft.Win32.Registry. They read a named value from HKLM or HKCU with an
 * optional default, and write a value under HKCU, creating the key path if needed. Keys are opened
 * read-only for reads and disposed after each call.
 */
using Microsoft.Win32;
using NLog;
using System;

namespace PcToPhoneWindow.Common
{
    public class RegeditReadHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 从注册表读取指定的字段数据
        /// </summary>
        /// <param name="regPath">注册表路径</param>
        /// <param name="keyProperty">字段名称</param>
        /// <returns>字段数据</returns>
        public static object GetLocalMachineRegValue(string regPath, string keyProperty, object defValue = null)
        {
            object value = null;
            using (var subkey = Registry.LocalMachine.OpenSubKey(regPath, false))
            {
                // A missing key gives null even when a default is passed. A missing value gives
                // defValue, or null when none is given.
                if (subkey != null) value = defValue == null ? subkey.GetValue(keyProperty) : subkey.GetValue(keyProperty, defValue);
            }
            return value;
        }

        public static object GetCurrentUserRegValue(string regPath, string keyProperty, object defValue = null)
        {
            object value = null;
            using (var subkey = Registry.CurrentUser.OpenSubKey(regPath, false))
            {
                if (subkey != null)
                {
                    value = defValue == null ? subkey.GetValue(keyProperty) : subkey.GetValue(keyProperty, defValue);
                }
                else
                {
                    // Unlike the HKLM reader, a missing key under HKCU returns defValue when one
                    // is given.
                    if (defValue != null)
                        return defValue;
                }
            }

            return value;
        }

        public static object GetCurrentUserRegValue(string regPath, string keyProperty, object defValue = null,
            RegistryValueKind kind = RegistryValueKind.DWord)
        {
            object value = null;
            using (var subkey = Registry.CurrentUser.OpenSubKey(regPath, false))
            {
                if (subkey != null)
                {
                    value = defValue == null ? subkey.GetValue(keyProperty) : subkey.GetValue(keyProperty, defValue);
                }
                else
                {
                    if (defValue != null)
                        return defValue;
                }
            }

            return value;
        }
        /// <summary>
        /// CreateSubKey opens the key or creates the whole path. SetValue converts the string to
        /// kind, so with the default DWord, "1" is stored as the number 1 and a non-numeric string
        /// throws. Any exception is logged and reported as false.
        /// </summary>
        public static bool SetOrCreateCurrentUser(string regPath, string keyProperty, string value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            try
            {
                using (var subkey = Registry.CurrentUser.CreateSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    subkey?.SetValue(keyProperty, value, kind);
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"SetOrCreateCurrentUser error:{e.Message}");
                return false;
            }
        }
    }
}
