/*
 * Defines the enums for Bluetooth transfer errors and outcomes, task kinds, the action taken on a
 * received file, and the message type codes for the Bluetooth and Netty channels.
 */
using Communication.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Communication.Model
{
    /// <summary>
    /// 文件传输过程可产生的错误，传输过程中，端中的任何一端都可能退出，
    /// 因此，该错误类型应基于客户端应用，而不是基于服务端应用。
    ///表中的错误类型基于客户端应用
    /// </summary>
    public enum EmBlueErrorCode
    {
        /// <summary>
        /// 成功
        /// </summary>    
        None,

        TimeOut,
        /// <summary>
        /// 1、网络中断 : 文件传输流程或 Acquire 文件阶段中断   2、进度协议包因网络原因发送失败
        /// </summary>
        BrokenNeedRestart,
    }

    public enum EmBlueStateType
    {
        COMPLETED,
        ACCEPTED,
        REJECTED,
        CANCELED,
        FAILED,
        INUSED,
    }

    public enum EmTask
    {
        None,
        SendBaseInfoToSDL,
        SendFileInfoToPhone,
    }

    public enum EmTransAction
    {
        /// <summary>
        /// 保存
        /// </summary>
        Save,
        SaveAndOpen
    }

    /// <summary>
    /// Request and Response take 0 and 1 implicitly, so the explicit codes continue from 2 without
    /// a gap. A new member without a value takes the previous value plus one; one added after
    /// SDLSendKey would be 21.
    /// </summary>
    public enum EmBlueMsgType
    {
        Request,                        //普通文件请求P2P用这个
        Response,                       //文件回应
        SDLConnectReq = 2,              //发送方sdp连接请求
        SDLConnectResp = 3,             //应答方sdp连接应答
        SDLRequestPostFile = 4,         //发送方PostFile文件请求//带未知长度文件地址,头文件多个路径
        SDLRespPostFile = 5,            //接收方PostFile文件应答//通过端点的Ip地址和端口
        SDLSendConfig = 6,              //发送方的配置信息//蓝牙中数据
        SDLRequestDisconnect = 7,       //发送方端口断开请求
        SDLPCSessionState = 8,          //PC通用的设置结构体
        SDLPhoneAsyncScreen = 9,        //设置和切换全屏异步协议
        SDLNavPhoneFile = 10,           //sdl点击文件时先通知应用是什么文件
        SDLSendKey = 20,        //发送按键操作
        getinfo=100,            //电话xo1a报文地址    
        s_getinfo = 101,        //电脑xo1a报文地址
        trans_file_data=102,    //传输文件
        trans_file_data_reqn=103,//重传文件通知
        hello=104,              //hello最小的命令

        HeartBeat = 999,                //心跳包
    }


    /// <summary>
    /// Numbering starts at 1, so default(EmNettyMsgType), which is 0, names no member.
    /// </summary>
    public enum EmNettyMsgType
    {
        Text=1,
        File=2,
        Command=3,
    }
}
