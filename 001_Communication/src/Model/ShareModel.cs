/*
 * Declares shared enums for the protocol version, the connection and transfer state shown to the
 * user, the Wi-Fi link type, and the foreground or background work mode.
 */
using System;
using System.Collections.Concurrent;

namespace Communication.Model
{
    public enum EmVersion
    {
        OldVersion_1_0,
        CurrentVersion_2_0
    }

    [Serializable]
    public enum EmUserUIState
    {
        /// <summary>
        /// Zero, so a field of this type that was never assigned reads as None.
        /// </summary>
        None = 0,

        TestBlue,

        LastBlueConnect,

        Connecting,
        Connected,
        Ready, //WiFi 已准备好
        TransError,

        TransCancel, //正在传输时，显示详细页面  or  传输完成时，点击返回
        TransReject,

        ConnectConfirmation, //发送方，等待对方确认
        ConnectCancel,
        DisConnectRemote,
        ConnectCancelByMySelf,
        ConnectRefuse,
        NoSignal,
        ConnectFailed,

        ConnectInUsed, //接收方，已经有连接中的，默认拒绝
        ConnectConfirmed, //接收方，同意后通知发送方
        ConnectAuthorizing, //接收方权限认证中
        ConnectAuthFailed, //接收方权限认证失败

        SyncData, //数据同步中，界面显示同连接中
        Recover, //恢复连接中，界面显示同连接中
        UsbConnect, //通过USB连接中
    }
    public enum EmWifiWay
    {
        Default = 0,
        WifiDirectPC = 1,
        /// <summary>
        /// Shares value 1 with WifiDirectPC, so the two compare equal and casting 1 back cannot
        /// tell them apart.
        /// </summary>
        WifiDirectPhone = 1,
        LocalNetWork = 2,
        HotSpotPC = 3,
        HotSpotPhone = 4
    }
    public enum WorkModel
    {
        /// <summary>
        /// 前台模式
        /// </summary>
        Normal = 0,

        /// <summary>
        /// 后台模式
        /// </summary>
        BackGround = 1,
    }
}
