using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// SDK接口
    ///  静态链接库： 
    /// DataPlugin.h 库包含文件
    /// DataPlugin.lib 静态链接库
    /// DataPlugin.dll 动态链接库
    /// UTF-8不支持C#UTF-8字符串传输报错，改用Unicode
    /// </summary>
    public static class Sdk
    {
        /// <summary>
        /// This path is relative to the process working directory, not the exe folder, so loading
        /// depends on where the app is started.
        /// </summary>
        public const string Bigdata = @"..\DataPlugin.dll";

        #region DLL接口
        /// <summary>
        /// The C# name LM_Init binds to the export named LM_Initd.
        /// </summary>
        [DllImport(Bigdata, EntryPoint = "LM_Initd", CallingConvention = CallingConvention.Cdecl,CharSet =CharSet.Unicode)]
        public static extern int LM_Init();

        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int LM_SetAppKey([MarshalAs(UnmanagedType.LPTStr)]string appkey);

        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int LM_Finish();

        /// <summary>
        /// 数据上传
        /// </summary>
        /// <param name="category">事件</param>
        /// <param name="action">事件类型 ( 电量、旋转、移动 。 。）</param>
        /// <param name="label">描述</param>
        /// <param name="labelValue">描述的值</param>
        /// <param name="pairCount">参数对的个数</param>
        /// <param name="pairs">参数对</param>
        /// <returns>返回值，小于0 失败；返回0 成功</returns>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern UInt32 LM_TrackEvent(string category,string action,string label,int labelValue,int pairCount,ref ParamPair pairs);

        /// <summary>
        /// The array overload sends pairCount entries; the count must not exceed the array length.
        /// </summary>
        [DllImport(Bigdata, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern UInt32 LM_TrackEvent(string category,string action,string label,int labelValue,int pairCount,ParamPair[] pairs);
        #endregion


    }
}
