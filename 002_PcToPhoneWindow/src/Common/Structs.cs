using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// 参数对
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ParamPair
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Key;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Value;
    };


    public struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Unsigned fields, unlike WndHelper.RECT, so negative screen coordinates cannot be held.
    /// </summary>
    public struct RECT
    {
 
        public uint Left;
        public uint Top;
        public uint Right;
        public uint Bottom;    
    }
}
