/*
 * Declares native entry points in a plugin library that write configuration text for a model,
 * either whole or for one key, into a caller-supplied StringBuilder of a given length.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Communication.Common
{
    public class APIWraper
    {
        public APIWraper()
        {

        }
        /// <summary>
        /// The model and key strings are marshalled as ANSI LPStr, overriding CharSet, while the
        /// StringBuilder follows CharSet.Unicode and is passed as wide characters.
        /// </summary>
        [DllImport(@"../WrapPlugin.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int GetConfig([MarshalAs(UnmanagedType.LPStr)] string model, StringBuilder buff, int buff_len);

        [DllImport(@"../WrapPlugin.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int GetConfigByKey([MarshalAs(UnmanagedType.LPStr)] string model, [MarshalAs(UnmanagedType.LPStr)] string key, StringBuilder buff, int buff_len);
    }
}
