// Stand-in for the third-party wcl Bluetooth/Wi-Fi library, namespace wclCommon: result codes and
// the Windows version helper. It drives no radio; only the members the project calls are here.
using System;

namespace wclCommon
{
    /// <summary>
    /// Result codes returned by the stand-in's methods. Success is 0; the others are used where the
    /// stand-in refuses a call. Two values are the ones the callers test for by number:
    /// 0x00030001 (BlueSocket drops a link whose write returns it) and 0x00050020 (BlueToothDevice
    /// reads it as a connect time-out).
    /// </summary>
    public static class wclErrors
    {
        public const int WCL_E_SUCCESS = 0;
        /// <summary>Open/Listen/Start on an object that is already open, listening or started.</summary>
        public const int WCL_E_ALREADY_ACTIVE = 0x00010001;
        /// <summary>Close/Stop (or a read of its data) on an object that is not open or started.</summary>
        public const int WCL_E_NOT_ACTIVE = 0x00010002;
        /// <summary>The radio or Wi-Fi interface asked for does not exist on this machine.</summary>
        public const int WCL_E_DEVICE_NOT_FOUND = 0x00010003;
        /// <summary>Write, read or disconnect on a link that is not connected.</summary>
        public const int WCL_E_CONNECTION_NOT_ACTIVE = 0x00030001;
        /// <summary>A connect to a remote device got no answer (no device is ever in range here).</summary>
        public const int WCL_E_CONNECTION_TIMEOUT = 0x00050020;
    }

    public enum wclWinVer
    {
        wvUnknown,
        wvWin10
    }

    public static class wclHelpers
    {
        /// <summary>
        /// Reports wvWin10 with the OS build number when running on Windows 10 or later, otherwise
        /// wvUnknown with 0.
        /// </summary>
        public static wclWinVer wclGetWinVer(out ushort Build)
        {
            if (OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                Build = (ushort)Environment.OSVersion.Version.Build;
                return wclWinVer.wvWin10;
            }
            Build = 0;
            return wclWinVer.wvUnknown;
        }
    }
}
