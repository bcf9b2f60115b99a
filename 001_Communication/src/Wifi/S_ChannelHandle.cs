/*
 * Receives framed data from one peer and pairs each channel with a sender. ChannelHandler is a
 * three-state parser fed by ChannelContextHandler with whatever bytes the channel delivers. It
 * reads a 9-byte header (an 8-byte big-endian size and a 1-byte type), then the body, then starts
 * over, so headers and bodies may be split across buffers or share one. A type-1 body is a JSON
 * title that picks a temp file and registers the transfer, a following type-2 body streams into
 * that file, and a type-3 body is JSON identifying the device. Progress and results go to the
 * CNettyFileServer singleton, keyed by the device id learned from type 3.
 */
using DotNetty.Buffers;
using DotNetty.Common.Concurrency;
using DotNetty.Transport.Channels;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Communication.Common;
using Communication.Model;

namespace Communication.Wifi
{
    /// <summary>
    /// Bundles a channel with its own receive parser and a CClientDevice sender built on the same
    /// channel. The parameterless constructor leaves all three null.
    /// </summary>
    public class S_ChannelHandler
    {
        private CClientDevice channelDevice;
        private IChannelHandlerByteBuffer handler;

        private IChannel channel;
        public IChannel GetChannel()
        {
            return this.channel;
        }
        public CClientDevice GetCClientDevicel()
        {
            return this.channelDevice;
        }

        public IChannelHandlerByteBuffer GetHandleryteBuffer()
        {
            return this.handler;
        }

        /// <summary>
        /// Public field, separate from the parser's own device id; nothing in this class assigns
        /// it.
        /// </summary>
        public ulong BlueAddr;

        /// <summary>
        /// Forwards disposal to the parser, which deletes any partly received file.
        /// </summary>
        public void Disposed()
        {
            if (this.handler != null)
            {
                ((ChannelHandler)this.handler).Disposed();
            }
        }
        public S_ChannelHandler(IChannel ch)
        {
            this.channel = ch;
            this.handler = new ChannelHandler();
            this.channelDevice = new CClientDevice(ch);
            
        }

        public S_ChannelHandler()
        { }

        public override String ToString()
        {
            return string.Format("chanll {0} ({1})", BlueAddr.ToString("X12"), this.channel.Id);
        }
    }



    public class ChannelHandler : IChannelHandlerByteBuffer
    {
        private int size;
        /// <summary>
        /// Identity and position of the current transfer, taken from the last type-1 title and
        /// passed with every progress and result report.
        /// </summary>
        private string szGUID = "---";

        private string _szFileName = "---";

        /// <summary>
        /// Original body size of the current frame. head.size counts down during file data, so
        /// progress is filesize - head.size.
        /// </summary>
        private long filesize;

        private string szFilePath;
        private int nIndex;
        private int nTotal;

        private FileStream fileStream;
        /// <summary>
        /// Device id learned from a type-3 frame. It stays 0 until one arrives and tags every
        /// progress and result report.
        /// </summary>
        private ulong blueID = 0;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 8 size bytes plus 1 type byte.
        /// </summary>
        private static int HEADER_LENGTH = 1 + 8;
        private enum DataType
        {
            T_TEXT = 1,
            T_FILE_DATA,
            T_DEVICE_INFOR,
        }

        private struct HeadInfor
        {
            public int type;
            public Int64 size;
        }
        private enum StatusByteStream
        {
            S_BEGIN,
            S_HEAD,
            S_BODY,
        }

        /// <summary>
        /// S_BEGIN means a header is being read, and S_HEAD means the header is done and the body
        /// is being read. S_BODY means the body is done; it is reset to S_BEGIN at the end of the
        /// same loop pass.
        /// </summary>
        private StatusByteStream _status = StatusByteStream.S_BEGIN;
        HeadInfor head;
        byte[] headerContent = new byte[HEADER_LENGTH];
        byte[] textContent;
        /// <summary>
        /// Count of bytes already stored for the part in progress, in either headerContent or
        /// textContent. It is reset to 0 whenever a header or body completes or fails.
        /// </summary>
        long pos = 0;

        /// <summary>
        /// Only a file still being written has an open stream, so only an unfinished transfer is
        /// closed and its partial file deleted. A completed transfer has already set fileStream to
        /// null.
        /// </summary>
        public void Disposed()
        {
            if (fileStream != null)
            {
                _logger.Info($"释放传输文件 {fileStream.ToString()} {_szFileName} {szFilePath}");
                try
                {
                    fileStream.Close();
                    fileStream = null;
                    _logger.Debug($"delete untrans file {szFilePath}");
                    File.Delete(szFilePath);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        private void ChangeStatus(StatusByteStream status)
        {
            this._status = status;
        }

        /// <summary>
        /// Consumes the whole buffer, which may hold several frames. Example: a buffer holding a
        /// type-3 header of size 20 plus those 20 bytes runs S_BEGIN, S_HEAD and S_BODY in one pass
        /// and exits with nothing left. A false from either parser returns at once, leaving any
        /// remaining bytes in the buffer.
        /// </summary>
        public void ChannelContextHandler(IChannel ch, IByteBuffer bufferIn)
        {
            if (bufferIn.ReadableBytes <= 0)
            {
                _logger.Info("===Nothing to read, return it===");
                return;
            }

            while (bufferIn.ReadableBytes > 0)
            {
                if (_status == StatusByteStream.S_BEGIN)
                {
                    if (!parseHeader(ch, bufferIn))
                    {
                        _logger.Info("===Parsing header failed.====");
                        return;
                    }
                }

                if (_status == StatusByteStream.S_HEAD)
                {
                    // An empty body (size 0) is parsed at once, without waiting for more bytes.
                    if (bufferIn.ReadableBytes <= 0 && head.size != 0)
                    {
                        _logger.Info("===Nothing to read for body parsing, return it===");
                        return;
                    }
                    else
                    {
                        if (!parseBody(ch, bufferIn))
                        {
                            _logger.Info($"===Parsing body failed, type:{head.type}====");
                            return;
                        }
                    }
                }

                if (_status == StatusByteStream.S_BODY)
                {
                    _status = StatusByteStream.S_BEGIN;
                }
            }
          
        }


        /// <summary>
        /// Decodes the first 8 bytes as a big-endian signed value. The guard accepts only arrays
        /// longer than 8, which the 9-byte header always is. Example: 00 00 00 00 00 00 01 00 gives
        /// 256.
        /// </summary>
        private Int64 bytesToLong(byte[] bytes)
        {
            if (bytes.Length <= 8)
            {
                throw new FormatException("length must greater than 8");
            }

            Int64 value = 0;

            for (int i = 0; i < 8; i++)
            {
                value <<= 8;
                value |= (bytes[i] & 0xFF);
            }

            return value;
        }

        private bool parseHeader(IChannel ch, IByteBuffer bufferIn)
        {
            // need counts the header bytes still missing, so a header split across buffers is
            // rebuilt in place. Example: if 4 bytes arrive, pos becomes 4, and the next buffer
            // supplies the remaining 5.
            long canRead = bufferIn.ReadableBytes;
            long need = (HEADER_LENGTH - pos);

            if ((canRead <= 0) || (need <= 0))
            {
                _logger.Info($"Parsing header failed, type is {head.type} size is {head.size}, pos is {pos}, need is {need}, canRead is {canRead}");
                return false;
            }

            if (canRead >= need)
            {
                bufferIn.ReadBytes(headerContent, (int) pos, (int) need);

                // filesize keeps the announced size for progress reports, while head.size is
                // counted down later for file data.
                filesize = head.size = bytesToLong(headerContent);
                head.type = headerContent[HEADER_LENGTH - 1];
                pos = 0;
                _logger.Info($"Parsing header size:{head.size}, type:{head.type}");
                // An unknown type returns false with the status still S_BEGIN and pos already 0.
                if ((head.type != (int) DataType.T_TEXT) && (head.type != (int) DataType.T_DEVICE_INFOR) &&
                    (head.type != (int) DataType.T_FILE_DATA))
                {
                    _logger.Info("header type error " + head.type + ", Not support.");
                    return false;
                }

                if (head.type == (int) DataType.T_TEXT || head.type == (int) DataType.T_DEVICE_INFOR)
                {
                    // Text and device-info bodies are held in memory in an int-indexed array, so
                    // their size must fit in int. File data goes straight to disk and has no such
                    // check.
                    if (head.size < 0 || head.size > int.MaxValue)
                    {
                        _logger.Info("header size error " + head.size + ", Not support.");
                        return false;
                    }
                    // An empty array that EnsureTextCapacity grows as body bytes arrive.
                    textContent = new byte[0];
                }

                ChangeStatus(StatusByteStream.S_HEAD);
            }
            else
            {
                _logger.Info($"Not enough for header, need bytes is {need}, but canRead is {canRead}");
                bufferIn.ReadBytes(headerContent, (int) pos, (int) canRead);
                pos += canRead;
            }
            return true;
        }

        /// <summary>
        /// Grows the array by at least doubling, but never past head.size. Example with head.size
        /// 1000: requests of 300, 700 and 1000 resize to 300, 700 and then min(1400, 1000) = 1000.
        /// A finished body therefore fills the array exactly and decodes with no trailing zero
        /// bytes.
        /// </summary>
        private void EnsureTextCapacity(long required)
        {
            if (textContent.Length < required)
            {
                long grown = Math.Max(required, (long) textContent.Length * 2);
                Array.Resize(ref textContent, (int) Math.Min(grown, head.size));
            }
        }

        /// <summary>
        /// Reads the five title fields from JSON. The outputs start as empty strings, index 0 and
        /// total 1. If parsing or a lookup throws, the error is logged and any outputs not yet
        /// assigned keep those defaults.
        /// </summary>
        internal static void TryParserPhoneName(String title, out String uuid, out String filename,
            out String mechinename, out int index, out int total)
        {
            uuid = string.Empty;
            filename = string.Empty;
            mechinename = string.Empty;
            index = 0;
            total = 1;

            try
            {
                var obj = JObject.Parse(title);
                uuid = obj["uuid"].Value<string>();
                filename = obj["filename"].Value<string>();
                mechinename = obj["name"].Value<string>();
                index = obj["index"].Value<int>();
                total = obj["total"].Value<int>();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, title);
            }
        }


        /// <summary>
        /// Consumes what the buffer holds for the current body and stays in S_HEAD until the body
        /// is complete. It returns false when a body still needing bytes gets none, and also for a
        /// device-info body of size 0.
        /// </summary>
        private bool parseBody(IChannel ch, IByteBuffer bufferIn)
        {
            long canRead = bufferIn.ReadableBytes;
            if (head.type == (int) DataType.T_TEXT)
            {
                long need = (head.size - pos);
                // A text body of size 0 skips this check and completes at once with an empty
                // title. JObject.Parse cannot parse that, so TryParserPhoneName's defaults are
                // used.
                if (head.size != 0 && ((canRead <= 0) || (need <= 0)))
                {
                    _logger.Info($"Parse body failed, type is {head.type} size is {head.size}, pos is {pos}, need is {need}, canRead is {canRead}");
                    pos = 0;
                    return false;
                }
                if (canRead >= need)
                {
                    EnsureTextCapacity(pos + need);
                    bufferIn.ReadBytes(textContent, (int) pos, (int) need);


                    byte[] buf = textContent.ToList().ToArray();
                    String title = Encoding.UTF8.GetString(buf);
                 
                    string uuid, filename,mechinename;
                    int index, total;

                    TryParserPhoneName(title, out uuid, out filename,                      
                        out mechinename,out index,out total);
                    _szFileName = filename;
                    szGUID = uuid;
                    nIndex = index;
                    nTotal= total;
                    if (TransManager.IsLogDetail)
                    {
                        _logger.Info($"({ch.Id}) 收文件头 netty json: {title} {filename} {uuid}");
                    }

                    // The temp path must be set here, before any type-2 frame, because file data
                    // is written to szFilePath.
                    szFilePath = GetStorageDirTempFile(uuid, index, filename);

                    this.ChangeStatus(StatusByteStream.S_BODY);

                    // Reported after the temp path is chosen, so listeners receive the path the
                    // file body will be written to.
                    CNettyFileServer.GetInstance()._OnTransRequest(blueID, uuid, szFilePath);
                    pos = 0;
                }
                else
                {
                    _logger.Info($"Not enough need bytes is {need}, but canRead is {canRead}");
                    EnsureTextCapacity(pos + canRead);
                    bufferIn.ReadBytes(textContent, (int) pos, (int) canRead);
                    pos += canRead;
                }
            }
            else if (head.type == (int) DataType.T_FILE_DATA)
            {
                // The stream is opened on the first chunk and kept open across buffers until the
                // announced size is reached.
                if (fileStream == null)
                {
                    try
                    {
                        fileStream = File.Open(szFilePath, FileMode.OpenOrCreate, FileAccess.Write);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        pos = 0;
                        _logger.Error(ex, "权限错误,传输被取消");
                        // pos is reset and the exception is rethrown out of ChannelContextHandler,
                        // leaving the parser in S_HEAD.
                        throw;
                    }
                }

                // Reads no more than the rest of the body, so the bytes of a following frame in
                // the same buffer stay for the next header. Example: with 1000 bytes left and 1500
                // readable, 1000 are copied and 500 remain.
                long need = Math.Min(head.size, canRead);
                if (head.size != 0 && ((need <= 0) || (canRead <= 0)))
                {
                    _logger.Info($"Parse body failed, type is {head.type}, need is {need}, canRead is {canRead}");
                    pos = 0;
                    return false;
                }

                bufferIn.ReadBytes(fileStream, (int) need);
                // head.size now holds the bytes still to come.
                head.size -= need;
                

                CNettyFileServer.GetInstance()._OnProcessChange(blueID, szGUID, _szFileName, filesize, filesize - head.size,
                    nIndex, nTotal);

                // On completion the file is flushed and closed before the success result is sent.
                // fileStream is cleared so that Disposed will not delete the finished file.
                if (head.size == 0)
                {
                    fileStream.Flush();
                    fileStream.Close();
                    fileStream = null;

                    this.ChangeStatus(StatusByteStream.S_BODY);
                    CNettyFileServer.GetInstance()._OnResult(blueID, 0, szGUID, nIndex, nTotal);
                    pos = 0;
                }

            } // T_DEVICE_INFOR
            else if (head.type == (int) DataType.T_DEVICE_INFOR)
            {
                long need = (head.size - pos);
                // Unlike a text body, a device-info body of size 0 fails here.
                if ((canRead <= 0) || (need <= 0))
                {
                    _logger.Info($"Parse body failed, type is {head.type}, need is {need}, canRead is {canRead}");
                    pos = 0;
                    return false;
                }
                if (canRead >= need)
                {
                    EnsureTextCapacity(pos + need);
                    bufferIn.ReadBytes(textContent, (int) pos, (int) need);
                   
                    byte[] buf = textContent.ToList().ToArray();
                    String szData = Encoding.UTF8.GetString(buf);
                    
                    var json = JObject.Parse(szData);
                    String uname = json.Value<string>("name");
                    String uMac;
                    // The id is taken from addr as hex with the colons removed, so
                    // "01:02:03:04:05:06" gives 0x010203040506. A uid key, when present, overrides
                    // it.
                    if (json["addr"] != null)
                    {
                        uMac = json.Value<string>("addr");
                        blueID = ulong.Parse(uMac.Replace(":", ""), System.Globalization.NumberStyles.HexNumber);
                    }

                    if (json["uid"] != null)
                    {
                        Int64 luid = json.Value<Int64>("uid");
                        blueID = (ulong) luid;
                    }

                    if (TransManager.IsLogDetail)
                    {
                        _logger.Debug(
                            $"==自报家门 {ch.Id} {blueID.ToString("X12")} parser 3 data {szData}");
                    }

                    this.ChangeStatus(StatusByteStream.S_BODY);
                    // The channel is bound to the id before the channel-change notice with state 1
                    // is sent.
                    CNettyFileServer.GetInstance().SetDeviceId(ch.Id, blueID);
                    CNettyFileServer.GetInstance()._OnChannelChange(blueID, 1, szData);
                    pos = 0;
                }
                else
                {
                    EnsureTextCapacity(pos + canRead);
                    bufferIn.ReadBytes(textContent, (int) pos, (int) canRead);
                    pos += canRead;
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses where the incoming body is written and updates the queued TransferInfo for uuid.
        /// It marks the entry Transmitting and records the final name for file slot 0 (single file)
        /// or slot index (multi-file). The returned path always ends in .temp and, for a queued
        /// uuid, is stored as info.TempSaveFile.
        /// </summary>
        private String GetStorageDirTempFile(string uuid, int index, string szFileName)
        {
            TransferInfo info = TransManager.Queue.Find(uuid);
            if (info == null)
            {
                _logger.Error($"传输的文件不在队列中 {uuid}");
                // For an unknown uuid, returns a name in the system temp folder with a random
                // number below 100000; this path is not recorded in any TransferInfo.
                return Path.GetTempPath() + "trans_" + (new Random().Next(100000)) + ".temp"; ;
            }
            _logger.Error($"接收文件头");
            info.TranState = EmTransState.Transmitting;

            string dstFilename = string.Empty;
            if (info != null)
            {
                var basePackage = info.Package;
                if (basePackage is PacketFile)
                {
                    // An explicit save-as name takes priority over SavePath combined with the
                    // received file name.
                    if (!string.IsNullOrEmpty(info.SaveAsFileName))
                    {
                        _logger.Info($"文件接收路径Filename  {info.SaveAsFileName} ");
                        info.SetCurFile(0, info.SaveAsFileName);
                        dstFilename = info.SaveAsFileName;
                    }
                    else
                    {
                        dstFilename = EvritraBusiness.GetLocalStorePath(info.SavePath, szFileName);
                        info.SetCurFile(0, dstFilename);
                    }
                }
                else if (basePackage is PacketMultiFile)
                {
                    dstFilename = EvritraBusiness.GetLocalStorePath(info.SavePath, szFileName);
                    info.SetCurFile(index, dstFilename);
                }
            }

            // Example: C:\in\a.txt becomes C:\in\a.txt.temp. For a package that is neither
            // PacketFile nor PacketMultiFile, dstFilename is still empty and becomes just .temp.
            if (!dstFilename.EndsWith(".temp"))
            {
                dstFilename += ".temp";
            }

            // A leftover temp file is deleted first. If the deletion fails, a randomized name is
            // used instead.
            if (File.Exists(dstFilename))
            {
                bool isDel = false;
                try
                {
                    File.Delete(dstFilename);
                    isDel = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"删除temp文件失败 {dstFilename}");
                }

                if (!isDel)
                {
                    dstFilename = GetRandName(dstFilename);
                }
            }
            info.TempSaveFile = dstFilename;
            return dstFilename;
        }

        /// <summary>
        /// Inserts _N (N below 100) before the inner extension and keeps both extensions, so
        /// C:\in\photo.jpg.temp becomes C:\in\photo_42.jpg.temp. On any exception the input is
        /// returned unchanged.
        /// </summary>
        public string GetRandName(String fullfilename)
        {
            try
            {
                string dir = Path.GetDirectoryName(fullfilename);
                string filename = Path.GetFileNameWithoutExtension(fullfilename);
                string ext = Path.GetExtension(fullfilename);

                string baseName = Path.GetFileNameWithoutExtension(filename);
                string innerExt = Path.GetExtension(filename);

                int randi = new Random().Next(100);
                string newfilename = baseName + "_" + randi + innerExt + ext;
                return Path.Combine(dir, newfilename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return fullfilename;
            }
        }
    }
}
