/*
 * Relays a DotNetty connection's events to the CNettyFileServer singleton: each connection is
 * registered when it becomes active and removed when it goes inactive, and every inbound byte
 * buffer goes to the server's ChannelRead.
 */
using DotNetty.Buffers;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Groups;
using NLog;

namespace Communication.Wifi
{
    public class ServerInBoundHandler : SimpleChannelInboundHandler<IByteBuffer>
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public override void ChannelActive(IChannelHandlerContext context)
        {
            _logger.Info(string.Format("Netty File Channel Active 激活 ({0})", context.Channel.Id));
            CNettyFileServer.GetInstance().AddChannelListObject(context);
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            _logger.Info(string.Format("Netty File Channel Inactive 失去激活 ({0})", context.Channel.Id));
            CNettyFileServer.GetInstance().DelFromChannelListObject(context);
        }

        protected override void ChannelRead0(IChannelHandlerContext ctx, IByteBuffer msg)
        {
            // By default the base class releases msg once this method returns, so the server must
            // read or retain the buffer before returning.
            CNettyFileServer.GetInstance().ChannelRead(ctx, msg);
        }
    }
}
