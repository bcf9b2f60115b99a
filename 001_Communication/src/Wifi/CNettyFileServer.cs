/*
 * Runs one shared DotNetty TCP server for file transfer and keeps one S_ChannelHandler for each
 * connected channel, keyed by channel id. StartFileServer binds the port, puts a
 * ServerInBoundHandler on each accepted channel and reports the bound port through OnPort.
 * AddChannelListObject, ChannelRead and DelFromChannelListObject take a channel context: they
 * register the channel, pass its incoming buffers to that channel's own handler, and remove it.
 * SetDeviceId ties a device id to a channel, and GetClientChannel later looks a client device up
 * by that id. The underscore-prefixed methods let other code raise the public events, and
 * StopServer closes every channel and shuts down both event loop groups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Common.Internal.Logging;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Embedded;
using DotNetty.Transport.Channels.Sockets;
using Communication.Common;
using NLog;
using Newtonsoft.Json;

namespace Communication.Wifi
{
    public class CNettyFileServer
    {
        /// <summary>
        /// Listening channel returned by BindAsync; StopServer closes it.
        /// </summary>
        IChannel boundChannel;
        private ServerBootstrap bootstrap;
        private List<CClientDevice> channelList = new List<CClientDevice>();

        /// <summary>
        /// bossGroup accepts connections on its single thread and workerGroup serves the accepted
        /// channels; StartFileServer creates both and StopServer shuts them down.
        /// </summary>
        private MultithreadEventLoopGroup bossGroup;
        private MultithreadEventLoopGroup workerGroup;
        /// <summary>
        /// Concurrent map because it is reached both from channel events on the worker threads and
        /// from outside callers such as SetDeviceId and StopServer.
        /// </summary>
        private readonly ConcurrentDictionary<IChannelId, S_ChannelHandler> serverChannelsHandler = new ConcurrentDictionary<IChannelId, S_ChannelHandler>();

        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private CClientDevice clientDevice;

        /// <summary>
        /// 发起传输请求事件
        /// </summary>
        public event Action<ulong, string, string> OnTransRequest;
        /// <summary>
        /// 传输确认事件
        /// </summary>
        public event Action<ulong, string, string> OnRevComfirmed;
        /// <summary>
        /// 用户发送进度事件
        /// </summary>
        public event Action<ulong, string, long, long, int, int> OnClientSendProcessChange;
        /// <summary>
        /// 服务器返回客户端发送结果事件
        /// </summary>
        public event Action<ulong, string, int, int, long> OnClientSendProcessResult;
        /// <summary>
        /// 进度事件
        /// </summary>
        public event Action<ulong, string, string, long, long, int, int> OnProcessChange;
        /// <summary>
        /// 结果事件
        /// </summary>
        public event Action<ulong, int,string,int, int> OnResult;
        /// <summary>
        /// 通道状态事件
        /// </summary>
        public event Action<ulong, int, string> OnChannelChange;
        /// <summary>
        /// 服务端开启的端口
        /// </summary>
        public event Action<int> OnPort;

        /* 外部 API */
        public void AddChannelListObject(IChannelHandlerContext context)
        {
            // TryAdd does nothing if the channel id is already present, so the handler created
            // first for a channel is kept.
            this.serverChannelsHandler.TryAdd(context.Channel.Id,new S_ChannelHandler(context.Channel));
            if (TransManager.IsLogDetail)
                _logger.Debug($"welcome {context.Channel.Id} LocalAddress={context.Channel.LocalAddress},RemoteAddress={context.Channel.RemoteAddress}");
        }

        /// <summary>
        /// If the channel has no entry, TryRemove leaves handler null and the null-conditional
        /// skips Disposed, so an unknown channel only gets logged.
        /// </summary>
        public void DelFromChannelListObject(IChannelHandlerContext context)
        {
            S_ChannelHandler handler;
            this.serverChannelsHandler.TryRemove(context.Channel.Id,out handler);
            
            handler?.Disposed();
            _logger.Info("welcome_un  LocalAddress={0},RemoteAddress={1}", context.Channel.LocalAddress.ToString(), context.Channel.RemoteAddress.ToString());
        }




        /// <summary>
        /// Buffers from a channel with no registered handler are dropped without any log; otherwise
        /// the channel and buffer go to that handler's ChannelContextHandler.
        /// </summary>
        public void ChannelRead(IChannelHandlerContext ctx, IByteBuffer msg)
        {
            S_ChannelHandler handler;
            if (this.serverChannelsHandler.TryGetValue(ctx.Channel.Id, out handler))
            {
                 handler.GetHandleryteBuffer().ChannelContextHandler(ctx.Channel, msg);
            }
            return;
        }

        /// <summary>
        /// Binds a device id to a channel: any other handler already carrying this id is removed
        /// first and its channel closed, so at most one entry maps to a given device and a
        /// reconnecting device replaces its old channel.
        /// </summary>
        public void SetDeviceId(IChannelId channelID, ulong deviceID)
        {
            // Matching ids are collected first and removed in a second pass; the list is created
            // only when some other channel already holds this device id.
            List<IChannelId> removeIds = null;
            foreach (var handlerItem in serverChannelsHandler)
            {
                if (handlerItem.Value.BlueAddr == deviceID && !handlerItem.Key.Equals(channelID))
                {
                    if (removeIds == null)
                        removeIds = new List<IChannelId>();
                    removeIds.Add(handlerItem.Key);
                }
            }

            if (removeIds != null)
            {
                foreach (var id in removeIds)
                {
                    S_ChannelHandler removed;
                    // The replaced handlers are taken out of the map, disposed and their channel
                    // closed, as StopServer does.
                    serverChannelsHandler.TryRemove(id, out removed);
                    removed?.GetChannel().CloseAsync();
                    removed?.Disposed();
                    _logger.Info($"替换移除nettyclient {removed}");
                }
            }

            // If channelID itself has no entry, the older channels for this device have still been
            // closed above, but no new binding is made.
            if (this.serverChannelsHandler.TryGetValue(channelID, out var channelHandler))
            {
                channelHandler.BlueAddr = deviceID;
                CClientDevice clientDevice = channelHandler.GetCClientDevicel();
                if (clientDevice != null)
                {
                    clientDevice.BlueAddr = deviceID;
                }
            }


        }

        /// <summary>
        /// Each of these methods raises the matching event with its arguments unchanged; with no
        /// subscriber the null-conditional invoke does nothing.
        /// </summary>
        public void _OnChannelChange(ulong blueID, int status, string szJson)
            => OnChannelChange?.Invoke(blueID, status, szJson);

        public void _OnProcessChange(ulong blueID, string guid, string filename, long fileTotalsize, long receviesize, int index, int total)
            => OnProcessChange?.Invoke(blueID, guid, filename, fileTotalsize, receviesize, index, total);
        public void _OnResult(ulong blueID, int result, string guid, int index, int total)
        => OnResult?.Invoke(blueID, result,guid,  index,  total);


        public void _OnTransRequest(ulong blueID, string guid, string filename) 
            => OnTransRequest?.Invoke(blueID,guid,filename);

        public void _OnClientSendProcessChange(ulong blueID, string guid, long fileTotalsize, long sendsize, int index, int total) 
            => OnClientSendProcessChange?.Invoke(blueID,guid, fileTotalsize,sendsize, index,total);

        public void _OnClientSendProcessResult(ulong blueID, string guid, int index, int total,int result)
            => OnClientSendProcessResult?.Invoke(blueID, guid, index, total, result);

        public void _OnRevComfirmed(ulong blueID, string guid, string filename)
            => OnRevComfirmed?.Invoke(blueID, guid, filename);

        /// <summary>
        /// Walks the handlers in dictionary order and returns the client device of the first one
        /// whose BlueAddr equals deviceId, or null when none matches.
        /// </summary>
        public CClientDevice GetClientChannel(ulong deviceId = 0)
        {
            CClientDevice clientDevice = null;
            foreach (var handler in serverChannelsHandler.Values)
            {
                CClientDevice device = handler.GetCClientDevicel();
                if (device.BlueAddr == deviceId)
                {
                    clientDevice = device;
                    break;
                }
            }
            return clientDevice;
        }

        public void SetProcessChange(Action<string, string, long> change, Action<int, string> result)
        {
        }
 


        /*  单例 */
        private static CNettyFileServer instance = new CNettyFileServer();
        /// <summary>
        /// The private constructor and the static field give a single instance, created when the
        /// type initializes; GetInstance always returns that same object.
        /// </summary>
        private CNettyFileServer() { }

        public static CNettyFileServer GetInstance() =>
            instance;


        // 停止服务器
        public void StopServer()
        {
            _logger.Info("wifi StopServer");
            try
            {
                // Each channel's close is started but not awaited, and its handler is disposed
                // before the whole map is cleared.
                foreach (var handlerItem in serverChannelsHandler)
                {
                    handlerItem.Value.GetChannel().CloseAsync();
                    handlerItem.Value.Disposed();
                }

                serverChannelsHandler.Clear();
                _logger.Info("clean all netty channel");
                boundChannel?.CloseAsync();

                // Each group gets a 100 ms quiet period and a 1 s timeout; the combined task is
                // not awaited, so StopServer can return before shutdown finishes.
                Task.WhenAll(
                    bossGroup?.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)),
                    workerGroup?.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)));
                _logger.Info("clean all netty channel 2");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "清理失败");
            }
        }

        //启动服务器
        public async Task StartFileServer(int port)
        {
            // Every call creates new groups: the boss group with one thread for accepting, and the
            // worker group with its default thread count.
            bossGroup = new MultithreadEventLoopGroup(1);
            workerGroup = new MultithreadEventLoopGroup();

            try
            {
                bootstrap = new ServerBootstrap();
                bootstrap.Group(bossGroup, workerGroup);
                bootstrap.Channel<TcpServerSocketChannel>();
                // Requests a backlog of 100 pending connections, TCP keepalive, address reuse so a
                // restart can bind the port again, and no Nagle delay, so small messages go out at
                // once.
                bootstrap.Option(ChannelOption.SoBacklog, 100)
                   .Option(ChannelOption.SoKeepalive, true)
                  .Option(ChannelOption.SoReuseaddr, true)
                  .Option(ChannelOption.TcpNodelay, true)
                    .ChildHandler(new ActionChannelInitializer<ISocketChannel>(channel =>
                    {
                         // Every accepted channel gets its own new ServerInBoundHandler at the end
                         // of its pipeline.
                         channel.Pipeline.AddLast(new ServerInBoundHandler());

                    }));


                // The port is read back from the bound address below, so when port is 0 and the
                // system picks a free one, OnPort still reports the real number.
                boundChannel = await bootstrap.BindAsync(port);
                var address = boundChannel.LocalAddress as IPEndPoint;
                // Invoked without a null check: if no OnPort subscriber exists this throws, and
                // the catch below logs it and fails the start.
                OnPort.Invoke(address.Port);
                _logger.Info($"server run IP={address.Address} ,PORT={address.Port}");

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Rethrows after logging, so the caller of StartFileServer sees the failure.
                throw;
            }
        }
    }
}
