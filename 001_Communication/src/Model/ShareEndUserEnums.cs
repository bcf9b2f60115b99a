/*
 * Defines the enums that describe an endpoint: connection progress, endpoint type, adapter
 * availability, gestures, PC session mode, application mode and Bluetooth discovery state.
 */
using Communication.Common;
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using wclCommunication;

namespace Communication.Model
{
    /// <summary>
    /// 连接状态
    /// 注意：连接过程和连接结果
    /// </summary>
    public enum EmConnState
    {
        /// <summary>
        /// 无连接
        /// </summary>
        None,
        /// <summary>
        /// DealWithSearchedEndPoint leaves a user in this state untouched when Bluetooth drops.
        /// </summary>
        DisConnecting,

        //蓝牙连接阶段
        BlueTooth_Connecting,
        BlueTooth_Connected,
        //蓝牙连接失败，蓝牙连接要么成功，要么失败，失败后可现实再次点击
        BlueTooth_ConnectFailed,
        Wifi_PreConnect,    //预连接
        Wifi_Connecting,
        Wifi_Connected,
        /// <summary>
        /// 蓝牙已经断开，但是wifi也已经连接成功
        /// </summary>
        Wifi_Connedted_With_BlueErr,
        /// <summary>
        /// wifi连接发生异常
        /// </summary>
        Wifi_ConnectError,
        /// <summary>
        /// 不可用
        /// </summary>
        Disable,
    }

    public enum EmEndType
    {
        Phone,
        Pc,
    }

    [Flags]
    public enum EmDeviceState
    {
        Error= 0,
        BlueAvailable = 1,
        WifiAvailable = 2,
    }

    public enum EmGesture { Drag, Paiyipai,TripleFinger, PullOut}

    /// <summary>
    /// Its members take the default values 0 to 3. UnLockAndUnTie is therefore 0, and LockAndTie
    /// equals UnLockAndTie | LockAndUnTie as bits.
    /// </summary>
    [Flags]
    public enum EmPCSessionMode { UnLockAndUnTie, UnLockAndTie, LockAndUnTie, LockAndTie }

    public enum EMApplicationMode { QuickTrans, ScreenCopy}

    /// <summary>
    /// CheckExistBeacon returns only Connecting or None.
    /// </summary>
    public enum EmBlueState
    {
        None,
        PartName,       //已经发现目标
        Connecting,     //已经发现目标,并且正在连接
        Connected,      //连接成功
        ConnectFailed,  //连接失败
    }
}
