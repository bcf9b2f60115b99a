using DotNetty.Buffers;
using DotNetty.Transport.Channels;

namespace Communication.Wifi
{
    /// <summary>
    /// Implementations receive each incoming buffer together with the channel it arrived on, so
    /// replies can be written back to that channel.
    /// </summary>
    public interface IChannelHandlerByteBuffer
    {
        /// <summary>
        ///  处理数据
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="bufferIn"></param>
        void ChannelContextHandler(IChannel ch, IByteBuffer bufferIn);
    }
}
