/*
 * Wraps up to two Bluetooth RFCOMM links behind ISendMessage: ClientSelf, a client connection made
 * from this side, and ClientRemote, a connection accepted by a local server. Sends try
 * ClientRemote first and fall back to ClientSelf. The class never assigns either property itself,
 * except to clear ClientRemote after one specific write result.
 */
using NLog;
using System;
using System.Text;
using wclBluetooth;
using wclCommunication;

namespace Communication.BlueTooth
{
    class BlueSocket:ISendMessage
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        internal wclRfCommClient ClientSelf { get; set; }

        internal wclRfCommServerClientConnection ClientRemote { get; set; }

        public bool IsConnected
        {
            get
            {
                // && binds tighter than ||, so this is true when ClientSelf is connected, or when
                // ClientRemote exists and its owning server is active, whatever the state of the
                // other link.
                if (ClientSelf != null && ClientSelf.State == wclClientState.csConnected||
                    ClientRemote !=null && ClientRemote.Server.State == wclServerState.ssActive)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when neither link exists; otherwise it returns the result of the last
        /// Disconnect call, so ClientRemote's result replaces ClientSelf's when both exist.
        /// </summary>
        internal int DisConnect()
        {
            int res = -1;
            if (ClientSelf != null)
            {
                res = ClientSelf.Disconnect();
                _logger.Warn(string.Format("断开client {0}", res));
            }
            if(ClientRemote != null)
            {
                res = ClientRemote.Disconnect();
                _logger.Warn(string.Format("断开 remote {0}", res));
            }
            return res;
        }




        void ISendMessage.SendMessage(byte[] msg) => SendMessage(msg);

        public int SendMessage(byte[] msg)
        {
            // res stays -1 when ClientRemote is null, which makes the fallback below run; the code
            // treats only 0 as success.
            int res = -1;
            uint dwWritten;
            if (ClientRemote != null )
            {
                res=ClientRemote.Write(msg, out dwWritten);
                _logger.Debug(string.Format("SendMessage [远端连接] ..{0}  {1}", res.ToString("X"),ClientRemote.Server.State));
                // On result 0x00030001 the remote link is cleared so later sends skip it; this
                // send still falls through to ClientSelf because res is non-zero.
                if(res == 0x00030001)
                {
                    ClientRemote = null;
                    _logger.Debug(string.Format("SendMessage ClientRemote = null" ));
                }
            }

            if (res != 0 && ClientSelf != null)
            {
                res = ClientSelf.Write(msg, out dwWritten);
                _logger.Info(string.Format("SendMessage [本地连接] ..{0}  {1}", res.ToString("X"),ClientSelf.State));
                if(res !=0 )
                {
                    _logger.Error(string.Format("............send client ...............error {0}",res.ToString("X")));
                }
            }
            if(res !=0)
            _logger.Warn(string.Format("send failed : {0}", res.ToString("X")));
            return res;
        }

        public void SendText(string txt)
        {
        }

        internal string DetailInfo()
        {
            try
            {
                var sb = new StringBuilder();
                // Append followed by AppendLine puts each link's state on the same line as its
                // label; a null link adds no line break, so the next label follows it directly.
                sb.Append(string.Format("ClientSelf:{0}", ClientSelf));
                if (ClientSelf != null)
                {
                    sb.AppendLine(string.Format("{0}", ClientSelf.State));
                }
                sb.Append(string.Format("ClientRemote:{0}", ClientRemote));
                if (ClientRemote != null)
                {
                    sb.AppendLine(string.Format("{0}", ClientRemote.Server.State));
                }
                sb.AppendLine(string.Format("IsConnected:{0}", this.IsConnected));
                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }
    }
}
