/*
 * Runs a TCP command channel on DotNetty that carries framed text messages for one ShareEndUser.
 * ConnectAsync stores the server address and builds a bootstrap whose pipeline holds only this
 * instance. ChannelActive then captures the session id from TransManager and starts a five-minute
 * heartbeat timer. ChannelInactive stops the timer and reports the close to TransManager only when
 * the user's state shows a deliberate disconnect. Incoming bytes pass through a MessageDecoder
 * kept on the instance, and each complete message is raised through OnReviceTextData; SendText and
 * SendMessage write over clientChannel, which a connect must set first.
 */
using Communication.Common;
using Communication.Message;
using Communication.Model;
using DotNetty.Buffers;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using NLog;
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DotNetty.Common.Utilities;
namespace Communication.CmdChannel
{
    public class CmdChannelNetty : SimpleChannelInboundHandler<IByteBuffer>, ISendMessage
    {
        private ShareEndUser _enduser;

        /// <summary>
        /// The finalizer only logs, which shows when the instance is collected; it releases
        /// nothing.
        /// </summary>
        ~CmdChannelNetty()
        {
            _logger.Info("协商通道已经释放");
        }
        /// <summary>
        /// 存放连接对象方便关闭
        /// </summary>
        public IChannel clientChannel;
        private string cmdip = string.Empty;
        private int cmdport;
        /// <summary>
        /// 关闭是否执行
        /// </summary>
        private ManualResetEvent ClosingArrivedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Scratch array reused by every ChannelRead0 call; it caps each copy into the decoder at
        /// 4096 bytes.
        /// </summary>
        private byte[] buffer = new byte[4096];
        private MessageDecoder messageDecoder;
        private string sessionId;
        private Timer keeptimer;
        /// <summary>
        /// One event loop group serves every command channel and every connect, so connects do not
        /// leave threads behind.
        /// </summary>
        private static MultithreadEventLoopGroup cmd_group = new MultithreadEventLoopGroup();

        public event Action<ShareEndUser, string> OnReviceTextData;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        // A connect on this instance adds it to the new channel's pipeline again.
        public override bool IsSharable => true;

        public CmdChannelNetty(ShareEndUser enduser)
        {
            _enduser = enduser;
            messageDecoder = new MessageDecoder();
        }

        /// <summary>
        /// Task.Run with an async delegate returns the inner Task&lt;bool&gt;, so callers await the
        /// connect result and not just its start, and the connect begins off the caller's thread.
        /// </summary>
        public Task<bool> ConnectAsync(string serverIp, int serverPort)
        {
            return Task.Run(() =>
            {
                return ConnectFileServer(serverIp, serverPort);
            });
        }
        /// <summary>
        /// async void: the caller cannot wait for the close, and a failure is only logged. Closing
        /// ends in ChannelInactive, which decides whether TransManager is told.
        /// </summary>
        public async void Stop()
        {
            try
            {
                if (clientChannel != null)
                    await clientChannel.CloseAsync();
            }
            catch (Exception ex)
            {
                _logger.Debug("Bootstrap excpetion " + ex.ToString());
            }
        }

        internal async Task<Boolean> ConnectFileServer(string ServerIP, int ServerPort)
        {
            // The address is kept for the reconnect paths in ReConnectServer and
            // UserEventTriggered.
            cmdip = ServerIP;
            cmdport = ServerPort;
            try
            {
                Bootstrap bootstrap = new Bootstrap();
                bootstrap
                    .Group(cmd_group)
                    .Channel<TcpSocketChannel>()
                    .Option(ChannelOption.SoBacklog, 100)
                    .Option(ChannelOption.SoKeepalive, true)
                    .Option(ChannelOption.SoReuseaddr, true)
                    .Option(ChannelOption.TcpNodelay, true) 
                    .Handler(new ActionChannelInitializer<ISocketChannel>(channel => {
                        // This handler instance is added to each new pipeline (it is sharable), so
                        // reconnects reuse the same decoder state and session fields.
                        channel.Pipeline.AddLast("NettyClient", this);
                    }));
                // IPAddress.Parse throws for a host name or malformed text, and a refused connect
                // throws from the await; both end in the catch below and return false.
                clientChannel = await bootstrap.ConnectAsync(new IPEndPoint(IPAddress.Parse(cmdip), cmdport));
                _logger.Debug(string.Format("cmd channel connected state {0}",clientChannel.Active));
                if (clientChannel.Active)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                _logger.Debug("Bootstrap excpetion " + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Blocks the calling thread for five seconds, then starts a connect to the stored address
        /// without waiting for it; only exceptions thrown before the task is returned reach the
        /// catch.
        /// </summary>
        void ReConnectServer()
        {
            try
            {
                Thread.Sleep(5000);
                ConnectAsync(cmdip, cmdport);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        #region 继承方法

        public override void ChannelActive(IChannelHandlerContext context)
        {
            base.ChannelActive(context);
            _logger.Debug("cmd Channel Active -- 命令协议通道已接通 ");
            // If a later connect produced a new channel, clientChannel is pointed at it so that
            // sends and the heartbeat use the live channel.
            if (clientChannel!=null && clientChannel!=context.Channel)
            {
                _logger.Warn("激活管道不一致");
                clientChannel = context.Channel;
            }
            // The session id is read now and kept, so ChannelInactive reports the id that was
            // current when this channel opened.
            sessionId = TransManager.Instance.SessionId;
            StartTimer();
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            StopTimer();
            base.ChannelInactive(context);
            _logger.Info(string.Format("cmd Channel Inactive connstate:{0}", _enduser.ConntionState));
            
            // None or DisConnecting means the user ended the session; any other state is treated
            // as a network drop, which is only logged and starts no reconnect here.
            if (_enduser.ConntionState == EmConnState.None|| _enduser.ConntionState == EmConnState.DisConnecting)
            {
                _logger.Info(string.Format("主动退出不再重连 {0}", _enduser.ConntionState));
                TransManager.Instance.OnWifiCmdChannelError(sessionId, _enduser);
                return;
            }
            _logger.Info(string.Format("网络异常断开( 是否需要尝试重连?? {0}) Ignored!!!", _enduser.ConntionState));
        }


        /// <summary>
        /// 定时检查线程状态
        /// </summary>
        private void StartTimer()
        {           
            if (keeptimer == null)
            {
                keeptimer = new Timer(Keeptimer_Tick);
                // The first tick comes after 300000 ms (5 * 60 * 1000) and then every 300000 ms;
                // the callback runs on a thread-pool thread.
                keeptimer.Change(5 * 60 * 1000, 5 * 60 * 1000);
            }
        }
        void Keeptimer_Tick(Object sender)
        {
            try
            {
                if(clientChannel != null && clientChannel.Active)
                {
                    // The heartbeat goes through SendText, so it is framed like every other text
                    // message.
                    SendText("{\"type\":999}");
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        void StopTimer()
        {
            // The field is cleared, so StartTimer starts a new heartbeat after a reconnect.
            if (keeptimer != null)
                keeptimer.Dispose();
            keeptimer = null;
        }

        void RetryConnect()
        {
            DelayWorker.DelayInvoke(1000, new Action(() => {
            }));
        }

        protected override void ChannelRead0(IChannelHandlerContext ctx, IByteBuffer bufferIn)
        {
            while (bufferIn.ReadableBytes > 0)
            {
                // Copies at most 4096 bytes per pass; for 10000 readable bytes the passes are
                // 4096, 4096 and 1808. The decoder's state lives on the instance, so it is fed
                // pass by pass and across calls.
                int byteRead = Math.Min(bufferIn.ReadableBytes, buffer.Length);
                bufferIn.ReadBytes(buffer, 0, byteRead);

                if (messageDecoder.DecodeData(buffer, 0, byteRead))
                {
                    // Every complete message is drained before the next chunk is read, and a
                    // subscriber exception is logged per message so the remaining messages are
                    // still raised.
                    while (messageDecoder.CanPop)
                    {
                        String data = messageDecoder.PopData().GetText();
                        try
                        {
                            if (OnReviceTextData != null)
                            {
                                OnReviceTextData(_enduser, data);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }

                    }
                }             

            }
            ctx.Flush();
        }

        public override void ChannelReadComplete(IChannelHandlerContext context)
        {
            context.Flush();
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            base.UserEventTriggered(context, evt);
            if (evt is IdleStateEvent)
            {
                IdleState state = (evt as IdleStateEvent).State;
                switch (state)
                {
                    case IdleState.ReaderIdle:
                        // On reader idle, a reconnect to the stored address is tried only when the
                        // channel is no longer active.
                        _logger.Info("cmd channl long time no read"); if (context.Channel.Active == false)
                        {
                            context.ConnectAsync(new IPEndPoint(IPAddress.Parse(cmdip), cmdport));
                        } 
                        break;
                    case IdleState.WriterIdle:
                        _logger.Info("cmd channl long time no write");
                        // On writer idle, the same heartbeat text as Keeptimer_Tick is written as
                        // UTF-8 bytes straight to the context.
                        byte[] byteData = Encoding.UTF8.GetBytes("{\"type\":999}"); 
                        context.WriteAndFlushAsync(byteData);
                        break;
                    case IdleState.AllIdle:
                        break;
                }
            }

        }
        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            _logger.Error("cmd Client Exception: " + exception);
            // Closing after logging leads on to ChannelInactive, which stops the heartbeat.
            context.CloseAsync();
        }
        #endregion

        /// <summary>
        /// async void: a write failure cannot be awaited by the caller, so it is logged here as in
        /// SendText.
        /// </summary>
        public async void SendMessage(byte[] bs)
        {
            try
            {
                _logger.Debug(string.Format("cmd channel send bs {0}",bs.Length));
                // WrappedBuffer wraps the array without copying, so bs must not be changed until
                // the write completes.
                var buffer = Unpooled.WrappedBuffer(bs);

                await clientChannel.WriteAndFlushAsync(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public async void  SendText(string txt)
        {
            try
            {
                if (TransManager.IsLogDetail)
                {
                    _logger.Debug(string.Format("cmd channel send txt {0}", txt));
                }
                var frame = Communication.Message.MessageEncoder.SerializeText(txt);
                var buffer = Unpooled.WrappedBuffer(frame);
                // A null clientChannel, before any connect, throws here and is caught and logged
                // like any write failure.
                await clientChannel.WriteAndFlushAsync(buffer);
                _logger.Debug("cmd channel send txt  over");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

    }
}
