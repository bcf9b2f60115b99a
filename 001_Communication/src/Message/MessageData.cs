/*
 * Frames messages for a byte stream as an 8-byte big-endian payload length, a one-byte type, then
 * the payload. MessageEncoder builds such frames from text or a file's bytes. MessageDecoder
 * rebuilds frames from chunks of any size, keeping a partial header or payload in a MemoryStream
 * between calls and queuing finished MessageData items for PopData. GetInstance keeps one decoder
 * per client object, and a decoder drops its partial state when more than five seconds pass
 * between chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Communication.Model;
using NLog;

namespace Communication.Message
{
    /// <summary>
    /// One frame's type and payload; GetText reads the payload as UTF-8.
    /// </summary>
    public class MessageData
    {
        public EmNettyMsgType Type = EmNettyMsgType.Text;
        public byte[] Data;
        public string GetText()
        {
            return Encoding.UTF8.GetString(Data);
        }
    }

    public class MessageDecoder
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by client object, so each connection keeps its own partial-frame state across
        /// calls.
        /// </summary>
        private static Dictionary<object, MessageDecoder> mapDecoder = new Dictionary<object, MessageDecoder>();
        public EmNettyMsgType CurrType = EmNettyMsgType.Text;
        /// <summary>
        /// 0 means a header is expected next; 1 means a payload is in progress with LeftLength
        /// bytes still missing.
        /// </summary>
        public int LastState { get; set; }
        /// <summary>
        /// In state 0 holds a header fragment shorter than 9 bytes; in state 1 holds the payload
        /// received so far.
        /// </summary>
        private MemoryStream ms = new MemoryStream();
        public int LeftLength;
        public int totalSize = 0;
        DateTime lastUpdate = DateTime.MinValue;
        List<MessageData> lsData = new List<MessageData>();


        public void Reset()
        {
            ms.SetLength(0);
            LastState = 0;
            LeftLength = 0;
            CurrType = EmNettyMsgType.Text;
        }

        public bool DecodeData(byte[] bs)
        {
            return DecodeData(bs, 0, bs.Length);
        }

        /// <summary>
        /// Returns true when at least one frame was completed and queued by this call, false when
        /// the data was only buffered or rejected.
        /// </summary>
        public bool DecodeData(byte[] bs, int start,int count)
        {
            // A gap of over five seconds discards any partial frame, so a stalled transfer does
            // not merge into the next message.
            if ((DateTime.Now - lastUpdate).TotalSeconds > 5)
            {
                Reset();
            }
            lastUpdate = DateTime.Now;
            if (LastState == 0)
            {
                // Header bytes kept from a read shorter than the header are put in front of this
                // chunk.
                if (ms.Length > 0)
                {
                    byte[] joined = new byte[ms.Length + count];
                    ms.ToArray().CopyTo(joined, 0);
                    Array.Copy(bs, start, joined, ms.Length, count);
                    bs = joined;
                    start = 0;
                    count = joined.Length;
                }
                ms.SetLength(0);
                // Fewer than 9 bytes cannot hold the header, so they are kept and joined with the
                // next chunk. Example: 4 bytes now and 20 later are parsed as one 24-byte block.
                if (count < 9)
                {
                    ms.Write(bs, start, count);
                    _logger.Warn("异常消息 ..");
                    return false;
                }
                // Reads the 64-bit length in network byte order; eight bytes ending in 05 give 5.
                var len = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bs, start));
                // Rejects lengths that would overflow int arithmetic once the 9-byte header is
                // added; ms was already cleared, so this chunk is discarded and the state stays 0.
                if (len < 0 || len > int.MaxValue - 9)
                {
                    _logger.Warn(string.Format("invalid message length {0}", len));
                    return false;
                }
                totalSize = (int)len;
                this.CurrType = (EmNettyMsgType)bs[start + 8];
                // The whole frame is present, so it is emitted. Example: count 30 and len 10 leave
                // 11 trailing bytes, which are decoded recursively as the start of the next frame.
                if (9 + len <= count)
                {
                    ms.Write(bs, start + 9, (int)len);
                    var msdata = new MessageData
                    {
                        Type = this.CurrType,
                        Data = ms.ToArray()
                    };
                    ms.SetLength(0);
                    lsData.Add(msdata);
                    if (len + 9 < count)
                    {
                        int remainCount = (int)(count - (len + 9));
                        byte[] remain = new byte[remainCount];
                        Array.Copy(bs, start + len + 9, remain, 0, remainCount);
                        DecodeData(remain);
                    }
                    return true;
                }
                else
                {
                    // Only part of the payload arrived. Example: len 100 and count 40 store 31
                    // bytes and leave LeftLength 69.
                    LastState = 1;
                    this.LeftLength = (int)len - (count - 9);

                    if (this.LeftLength < 0) return false;
                    ms.Write(bs, start + 9, count - 9);
                }
            }
            else if (LastState == 1)
            {
                if (LeftLength < 0)
                {
                    _logger.Error(string.Format("length <0 {0}", LeftLength));
                    return false;
                }
                // The final piece completes the frame; LastState returns to 0 before any extra
                // bytes are decoded recursively as a new header.
                if (LeftLength <= count)//结束
                {
                    ms.Write(bs, start, LeftLength);
                    LastState = 0;
                    var msdata = new MessageData
                    {
                        Type = this.CurrType,
                        Data = ms.ToArray()
                    };
                    ms.SetLength(0);

                    lsData.Add(msdata);
                    if (count > LeftLength)
                    {
                        byte[] remain = new byte[count - LeftLength];
                        Array.Copy(bs, start + LeftLength, remain, 0, remain.Length);
                        DecodeData(remain);
                    }
                    return true;
                }
                else
                {
                    // Still incomplete: the chunk is appended and false is returned, since no
                    // frame finished.
                    LeftLength = LeftLength - count;
                    if(LeftLength<0)
                    {
                        return false;
                    }
                    ms.Write(bs, start, count);
                    return false;
                }
            }
            return false;
        }

        public int DataCount
        {
            get { return lsData.Count; }
        }

        public bool CanPop
        {
            get
            {
                return lsData.Count > 0;
            }
        }

        /// <summary>
        /// Oldest frame first; null when the queue is empty.
        /// </summary>
        public MessageData PopData()
        {
            if (lsData.Count > 0)
            {
                var res = lsData[0];
                lsData.RemoveAt(0);
                return res;
            }
            return null;
        }

        /// <summary>
        /// Creates a decoder on the first call for a client and returns that same decoder
        /// afterwards.
        /// </summary>
        internal static MessageDecoder GetInstance(object client)
        {
            if (mapDecoder.ContainsKey(client))
            {
                return mapDecoder[client];
            }
            var decoder = new MessageDecoder();
            mapDecoder.Add(client, decoder);
            return decoder;
        }
    }

    public static class MessageEncoder
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public static byte[] SerializeText(string textInfo)
        {
            // The header counts UTF-8 bytes, not characters; "é" gives 2.
            long len = Encoding.UTF8.GetByteCount(textInfo);
            using (MemoryStream ms = new MemoryStream((int)(9 + len)))
            {
                var writer = new BinaryWriter(ms, Encoding.UTF8);
                // HostToNetworkOrder on a long yields the 8 big-endian bytes that DecodeData reads
                // back.
                writer.Write(IPAddress.HostToNetworkOrder(len));
                writer.Write((byte)EmNettyMsgType.Text);
                writer.Write(Encoding.UTF8.GetBytes(textInfo));
                writer.Close();
                return ms.ToArray();
            }
        }

        internal static byte[] SerializeFileMessage(string filename)
        {
            _logger.Info(string.Format("读取文件所有字节 {0}", filename));
            // The whole file is loaded and then copied into the frame, so file size is limited by
            // memory and by the int capacity of the MemoryStream.
            var filebytes = System.IO.File.ReadAllBytes(filename);
            using (MemoryStream ms = new MemoryStream(9 + filebytes.Length))
            {
                var writer = new BinaryWriter(ms, Encoding.UTF8);
                writer.Write(IPAddress.HostToNetworkOrder((long)filebytes.Length));
                writer.Write((byte)EmNettyMsgType.File);
                writer.Write(filebytes);
                writer.Close();
                return ms.ToArray();
            }
        }
    }
}
