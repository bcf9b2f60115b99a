using System.Xml.Serialization;
using Communication.Common;
using System.Runtime.CompilerServices;

namespace Communication.Model
{
    /// <summary>
    /// Direction of a transfer: sending or receiving.
    /// </summary>
    public enum EmTransDir { Send, Revice}
    /// <summary>
    /// 文件传输状态
    /// </summary>
    public enum EmTransState
    {
        /// <summary>
        /// 准备状态
        /// </summary>
        WillTransmit,
        /// <summary>
        /// Every state after Transmitting marks a transfer that has ended, whether finished,
        /// cancelled, refused or failed.
        /// </summary>
        Transmitting,
        Finish,
        Cancel,
        NetError,
        FileError,
        /// <summary>
        /// 磁盘空间不足错误
        /// </summary>
        DiskFullError,
        /// <summary>
        /// 磁盘访问错误
        /// </summary>
        DiskAccessError,
        Refuse,
        /// <summary>
        /// 未知错误
        /// </summary>
        Other,
    }

    public enum EmTransIconState
    {
        /// <summary>
        /// 普通状态
        /// </summary>
        None,
        /// <summary>
        /// 就绪状态
        /// </summary>
        Ready,
        Error,
    }
}
