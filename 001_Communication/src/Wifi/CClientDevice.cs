/*
 * Sends data to one connected peer over a DotNetty channel, either as raw bytes or as
 * length-prefixed frames. Each frame starts with an 8-byte big-endian length and a one-byte type,
 * followed by the payload. Type 1 carries a UTF-8 text or file title, and type 2 announces file
 * bytes. SendFile writes a title frame, then a type-2 header, then the file in chunks. It reports
 * progress and the outcome both through this object's events and through the CNettyFileServer
 * singleton, tagged with BlueAddr and the transfer's uuid.
 */
using DotNetty.Buffers;
using DotNetty.Common.Concurrency;
using DotNetty.Transport.Channels;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Communication.Common;
using Communication.Model;

namespace Communication.Wifi
{
    public class CClientDevice : ISendMessage
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        // In bytes
        private  const int BUFFER_SIZE = 128 * 1024;

        private IChannel clientChannel;

        /// <summary>
        /// Raised after each chunk with the file length and the bytes written so far.
        /// </summary>
        public event Action<long, long> OnProcessChange;
        /// <summary>
        /// Raised once per SendFile that reaches the body stage: 0 when every chunk is written, 2
        /// on an IOException, 1 on any other exception.
        /// </summary>
        public event Action<int> OnResult;

        public ulong BlueAddr { get; set; }
        private string BlueAddrStr { get { return this.BlueAddr.ToString("X12"); } }

        /// <summary>
        /// Set by SendFile and passed with every progress and result report, so it holds the uuid
        /// of the most recent transfer.
        /// </summary>
        private string transUuid = "---";
        public CClientDevice(IChannel channel)
        {
            this.clientChannel = channel;
        }

        public IChannel GetChannel()
        {
            return this.clientChannel;
        }

        public Task CloseAsync()
        {
            _logger.Info("CloseAsync");
            return this.clientChannel.CloseAsync();
        }

        /**
	     * @ 命令走简单的通道，可以直接写入，不需要包装
	     */
        public async void SendMessage(byte[] sendData)
        {
            try
            {
                // The bytes are written as given, with no length or type prefix. Write errors are
                // logged, not rethrown, and because the method is async void the caller cannot
                // await it.
                var buffer = Unpooled.WrappedBuffer(sendData);

                await this.clientChannel.WriteAndFlushAsync(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        [Obsolete]
        public async void SendText(String text)
        {
            if (clientChannel == null)
            {
                _logger.Info($"SendText clientChannel is null");
                return;
            }
            // Builds one type-1 frame. For "hi" the payload is 2 bytes, giving 00 00 00 00 00 00
            // 00 02, then 01, then the two UTF-8 bytes, 11 bytes in all.
            byte[] buf = Encoding.UTF8.GetBytes(text);
            byte[] type = new byte[1] {1};
            byte[] size = BitConverter.GetBytes((Int64)buf.Length);
            // BitConverter yields host byte order. Reversing on little-endian hosts makes the
            // length big-endian, matching the receiver, which decodes the most significant byte
            // first.
            if (BitConverter.IsLittleEndian) Array.Reverse(size);
            byte[] sendData = new byte[9 + buf.Length];
            size.CopyTo(sendData, 0);
            type.CopyTo(sendData, size.Length);
            buf.CopyTo(sendData, type.Length + size.Length);
            _logger.Info($"Unpooled.WrappedBuffe {BitConverter.ToString(sendData)}");
            var buffer = Unpooled.WrappedBuffer(sendData);
            try
            {
                await this.clientChannel.WriteAndFlushAsync(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns -1 if the channel is null or the file is missing, -2 when sendMode is 1 (title
        /// only), -3 if the body transfer throws, and 0 on success. sendMode 0 sends the title and
        /// the body; any value other than 0 or 1 skips the title and sends only the body.
        /// </summary>
        public async Task<int> SendFile(string uuid, String path, int index, int total, int sendMode = 0)
        {
            _logger.Info($"..send..file {path} [{index}/{total}]");

            if (clientChannel == null || !File.Exists(path))
            {
                _logger.Error($"文件不存在 ,退出{path}");
                return -1;
            }

            string fileName = Path.GetFileName(path);
            this.transUuid = uuid;

            string title = fileName;
            Int64 fileSize = EvritraBusiness.GetFileSize(path);
            // The title sent in the type-1 frame is the string EvritraBusiness builds from the
            // uuid, file name, size and index/total, not the bare file name.
            title = EvritraBusiness.GetPhoneSpaceName(uuid, title, fileSize, index, total);

            byte[] buf = Encoding.UTF8.GetBytes(title);
            
            byte[] lengthBytes = BitConverter.GetBytes((Int64)buf.Length);
         
            if (BitConverter.IsLittleEndian)
                Array.Reverse(lengthBytes);

            byte[] typeBytes = new byte[1] {1};
            
            byte[] dataAll = new byte[9 + buf.Length];
            lengthBytes.CopyTo(dataAll, 0);

            typeBytes.CopyTo(dataAll, lengthBytes.Length);

            buf.CopyTo(dataAll, typeBytes.Length + lengthBytes.Length);


            if (sendMode == 0 || sendMode == 1)
            {
                var buffer = Unpooled.WrappedBuffer(dataAll);

                if (TransManager.IsLogDetail)
                {
                    _logger.Debug($"发送文件头 ({clientChannel.Id}) {title}");
                }
               
                // This write is outside the try block below, so an exception here propagates to
                // the caller instead of being reported through OnResult.
                await this.clientChannel.WriteAndFlushAsync(buffer);

                _logger.Info("发送文件头Over");
            }

            if (sendMode == 1)
            {
                _logger.Info("不发送文件");
                return -2;
            }

            FileStream filestr = null;
            int result = 0;
            try
            {
                filestr = new FileStream(path, FileMode.Open, FileAccess.Read);

                Int64 remaining = 0;
                remaining = filestr.Length;

                byte[] fileContent = new byte[BUFFER_SIZE];
                int readsize = 0;

                // Reusing typeBytes switches the type marker to 2 for the body header.
                typeBytes[0] = 2;

                // The body header carries only the 9 prefix bytes, and its length field is the
                // whole file size. The content follows in separate writes.
                byte[] sendDataFileContent = new byte[9];
                byte[] size = BitConverter.GetBytes(filestr.Length);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(size);
                size.CopyTo(sendDataFileContent, 0);

                typeBytes.CopyTo(sendDataFileContent, size.Length);

                var bufferBody = Unpooled.WrappedBuffer(sendDataFileContent);
              
                await this.clientChannel.WriteAndFlushAsync(bufferBody);

                _logger.Info($"发送文件body:{BitConverter.ToString(sendDataFileContent)} ");

                long sentSize = 0;
                while (remaining > 0)                    
                {
                    // The same 128 KiB array is refilled on each pass, and each write is awaited
                    // before the next Read overwrites it.
                    readsize = filestr.Read(fileContent, 0, BUFFER_SIZE);
                    // A zero-byte read ends the loop even if remaining is still positive.
                    if (readsize <= 0)
                        break;

                    var buffer = Unpooled.WrappedBuffer(fileContent, 0, readsize);
                    
                    await this.clientChannel.WriteAndFlushAsync(buffer);
                  
                    // Example: a 307200-byte file goes out as writes of 131072, 131072 and 45056
                    // bytes, with sentSize reported as 131072, 262144 and 307200.
                    remaining -= readsize;
                    sentSize += readsize;

                    if (this.OnProcessChange != null)
                        this.OnProcessChange(filestr.Length, sentSize);
                    CNettyFileServer.GetInstance()._OnClientSendProcessChange(BlueAddr, this.transUuid, filestr.Length, sentSize, index, total);
                }                   
                if (this.OnResult != null)
                    this.OnResult(0);
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, this.transUuid, index, total, 0);
                _logger.Info("发送文件体 - 完成");
                                      
            }
            catch (IOException ex)//用户手动断开
            {
                // Both failure paths return -3. They differ only in the code they report: 2 here
                // and 1 in the general handler.
                result = -3;
                _logger.Error(ex, " 发送异常---" + path + ex.Message);
               
                if (this.OnResult != null)
                    this.OnResult(2);
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, this.transUuid, index, total, 2);

            }
            catch (Exception ex)//手机掉线
            {
                result = -3;
                _logger.Error(ex, " 发送异常---" + path + ex.Message);
               
                if (this.OnResult != null)
                    this.OnResult(1);
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, this.transUuid, index, total, 1);
            }
            finally
            {
                if(filestr!=null)
                {
                    _logger.Info($"finally filestr close");
                    // The stream is closed on every path that opened it, including both failure
                    // paths.
                    filestr.Close();
                }
            }

            return result;
        }
    }
}
