namespace Communication.Common
{
    /// <summary>
    /// Message "type" numbers read and written by TransManager (compared as (int)). Numbers follow
    /// the literals the code already sends and EmBlueMsgType: 2 hello (SDLConnectReq, the phone
    /// answers with the same type and a status), 4 file offer (sent by
    /// TransMngScreenCopy), 5 file answer (SDLRespPostFile, status 1/2/3), 6 settings, 999 ping;
    /// quick-post PC to PC uses EmBlueMsgType's numbers: 0 request, 1 response, 100 getinfo, 101
    /// getinfo answer (sent as sdl_getinfo_respone, read as s_get_info_response), 102 file data,
    /// 103 next block, and 7 disconnect (SDLRequestDisconnect). The PC also sends 7 as the key
    /// message (CommunicationLayer.SendKeyChar); that one only goes to the phone.
    /// </summary>
    public enum HsProtoFileOp
    {
        s_trans_request = 0,
        s_trans_accept = 1,
        sdl_hello_request = 2,
        sdl_fileop_request = 4,
        sdl_fileop_response = 5,
        sdl_setting = 6,
        sdl_disconnect_request = 7,
        sdl_getinfo_request = 100,
        sdl_getinfo_respone = 101,
        s_get_info_response = 101,
        s_trans_data_response = 102,
        trans_file_data_reqn = 103,
        sdl_ping_request = 999,
    }

    /// <summary>
    /// Type of the messages the PC sends on its own initiative: HELLO matches
    /// HsProtoFileOp.sdl_hello_request, FILE (accept/reject/cancel of an offer) matches
    /// HsProtoFileOp.sdl_fileop_response.
    /// </summary>
    public enum EmNetMsgType
    {
        HELLO = 2,
        FILE = 5,
    }

    /// <summary>
    /// Status of a FILE message; the receiver (ParseMessage_Response) reads 1 accept, 2 reject,
    /// 3 cancel.
    /// </summary>
    public enum EmNetMsgState
    {
        OK = 1,
        REJECT = 2,
        CANCEL = 3,
    }

    /// <summary>
    /// Third argument of BlueToothDevice.SendMessage.
    /// </summary>
    public enum EmRetryType
    {
        None = 0,
        NeedRetry = 1,
    }
}
