/*
 * Builds compact JSON control messages for a file transfer and sends them to the peer over its
 * Bluetooth connection, as one implementation of ITransContext. Each send finds the peer's
 * connection by looking up the end user's ReadIPAddr in BlueToothDevice.BlueConns. Accept, cancel
 * and reject also update the transfer: accept sets its TranState, cancel sets TranState and
 * removes it from TransManager.Queue, and reject removes it from the queue. A file offer is sent
 * with retry and followed by the package icon. When the peer accepts, the transfer goes either to
 * Wi-Fi sending or, when IsBlueToothDemo is set, to a single Bluetooth data message.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using NLog;
using System.IO;
using Windows.Storage;

namespace Communication.Common
{
    public class TransMngQuickPost : ITransContext
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Produces a Response with REJECTED status; only a single-file package adds its filename.
        /// Any package that is neither PacketFile nor PacketMultiFile leaves the JObject empty, so
        /// the result is "{}".
        /// </summary>
        public static string Build_Cancel_File_MSG(TransferInfo trInfo)
        {
            EmBlueMsgType type = EmBlueMsgType.Response;
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile pf = trInfo.Package as PacketFile;
                job["type"] = (int)type;
                job["status"] = (int)EmBlueStateType.REJECTED;
                job["uuid"] = trInfo.TransId;
                job["filename"] = pf.Name;
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                job["type"] = (int)type;
                job["status"] = (int)EmBlueStateType.REJECTED;
                job["uuid"] = trInfo.TransId;
            }

            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The two branches differ only in where size and count come from: a single file reports
        /// its FileSize and a count of 1, while a multi-file package reports its Size and the
        /// number of its InnerFiles. Any other package type yields "{}".
        /// </summary>
        public static string Build_Trans_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile pf = trInfo.Package as PacketFile;

                job["type"] = (int)EmBlueMsgType.Request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["addr"] = EvritraBusiness.LocalWifiAddr;
                job["ip"] = EvritraBusiness.LocalWifiIP;
                job["uuid"] = trInfo.TransId;
                job["filename"] = pf.Name;
                job["filesize"] = pf.FileSize;

                // GetSSID takes a ref argument. Only its return value goes into the message, and
                // whatever it writes back to password is discarded.
                string password = string.Empty;
                job["ssid"] = EvritraBusiness.GetSSID(ref password);

                job["count"] = 1;
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile mpf = trInfo.Package as PacketMultiFile;
                job["type"] = (int)EmBlueMsgType.Request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["addr"] = EvritraBusiness.LocalWifiAddr;
                job["ip"] = EvritraBusiness.LocalWifiIP;
                job["uuid"] = trInfo.TransId;
                string password = string.Empty;
                job["ssid"] = EvritraBusiness.GetSSID(ref password);
                job["filename"] = mpf.Name;
                job["filesize"] = mpf.Size;
                job["count"] = mpf.InnerFiles.Count;
            }

            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        public void SendAcceptPackage(TransferInfo trans)
        {
            var package = trans.Package;

            // ReadIPAddr is the key for the BlueConns lookup and is logged as 12 zero-padded hex
            // digits, so 0x1A2B prints as 000000001A2B.
            ulong peerAddr = trans.EndUser.ReadIPAddr;

            JObject job = new JObject();
            job["type"] = (int)EmBlueMsgType.Response;
            job["status"] = (int)EmBlueStateType.ACCEPTED;
            job["uuid"] = trans.TransId;

            job["filename"] = package.Name;
            string password = string.Empty;
            job["ssid"] = EvritraBusiness.GetSSID(ref password);
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;

            string msgjson = job.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Debug($"{peerAddr.ToString("X12")} {msgjson}");
            // The state becomes WillTransmit before the reply goes out, and the reply is sent
            // once, without retry.
            trans.TranState = EmTransState.WillTransmit;

            var target = BlueToothDevice.BlueConns.Find(peerAddr);
            BlueToothDevice.GetInstance().SendMessage(target, msgjson, (int)EmRetryType.None);
        }
        public void SendRejectPackage(TransferInfo trans)
        {
            var package = trans.Package;

            ulong peerAddr = trans.EndUser.ReadIPAddr;

            JObject job = new JObject();
            job["type"] = (int)EmBlueMsgType.Response;
            job["status"] = (int)EmBlueStateType.REJECTED;
            job["uuid"] = trans.TransId;

            job["filename"] = package.Name;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            string msgjson = job.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Debug($"{peerAddr.ToString("X12")} {msgjson}");

            var target = BlueToothDevice.BlueConns.Find(peerAddr);
            BlueToothDevice.GetInstance().SendMessage(target, msgjson, (int)EmRetryType.None);

            // The transfer leaves the queue only after the reject has been handed to SendMessage.
            TransManager.Queue.UnRegister(trans.TransId);
        }

        public void SendCancelPackage(TransferInfo trans)
        {
            string jsonmsg = Build_Cancel_File_MSG(trans);
            ulong peerAddr = trans.EndUser.ReadIPAddr;
            _logger.Debug($"{peerAddr.ToString("X12")} {jsonmsg}");
            // State and queue are cleared before anything is sent, so the Bluetooth message and
            // the Wi-Fi cancel both act on a transfer already marked Cancel and unregistered.
            trans.TranState = EmTransState.Cancel;
            TransManager.Queue.UnRegister(trans.TransId);

            var target = BlueToothDevice.BlueConns.Find(peerAddr);
            BlueToothDevice.GetInstance().SendMessage(target, jsonmsg, (int)EmRetryType.None);
            WifiWraper.GetInstance().SendFileNettyCanel(trans);
        }

        public void StartPackageTrans(TransferInfo trInfo)
        {
            var msg = Build_Trans_File_MSG(trInfo);
            string name = trInfo.Package.Name;
            ulong peerAddr = trInfo.EndUser.ReadIPAddr;

            var target = BlueToothDevice.BlueConns.Find(peerAddr);

            if (TransManager.IsLogDetail)
                _logger.Debug($"[{trInfo.TransDir}]StartTrans to ip:{peerAddr.ToString("X12")} {trInfo.TransDir} with {msg}");

            string ico = trInfo.Package.ICO;
            // SendMessage returning 0 counts as success. Only then is the icon sent and
            // HasAskTransQuest set; a failed icon send is logged but does not stop
            // HasAskTransQuest being set.
            if (BlueToothDevice.GetInstance().SendMessage(
                target, msg, (int)EmRetryType.NeedRetry) == 0)
            {
                if (BlueToothDevice.GetInstance().SendMessageFile(target, ico) != 0)
                {
                    _logger.Info("发送缩率图失败");
                }

                trInfo.HasAskTransQuest = true;
            }
        }

        public void CancelSendTrans(TransferInfo trInfo)
        {
            string jsonmsg = Build_Cancel_File_MSG(trInfo);

            string name = trInfo.Package.Name;

            // With no end user the method returns before any state change, so the transfer keeps
            // its state and stays in the queue.
            if (trInfo.EndUser == null)
            {
                _logger.Error("找不到对应的发送/接受者" + trInfo.Package.Name);
                return;
            }
            ulong peerAddr = trInfo.EndUser.ReadIPAddr;

            _logger.Info($"[{trInfo.TransDir}]StopTrans to ip:{peerAddr.ToString("X12")} " +
                $"{trInfo.TransDir}");
            // The order here is state, then the Wi-Fi cancel, then the Bluetooth message, and
            // unregistering last.
            trInfo.TranState = EmTransState.Cancel;
            WifiWraper.GetInstance().SendFileNettyCanel(trInfo);

            var target = BlueToothDevice.BlueConns.Find(peerAddr);

            BlueToothDevice.GetInstance().SendMessage(target, jsonmsg, (int)EmRetryType.None);
            TransManager.Queue.UnRegister(trInfo.TransId);
        }

        /// <summary>
        /// Once the Bluetooth link is up, asks the peer for its name and Wi-Fi (getinfo); the peer
        /// answers with its own, and that answer lets a waiting transfer go on
        /// (TransManager.OnMessageGetInfoResponse).
        /// </summary>
        public void SendHelloWhenConntected(ShareEndUser user, bool isretry)
        {
            // The hello always names the icon as "1.jpg" and carries this device's Wi-Fi address
            // as wifiserver.
            JObject job = new JObject();
            job["type"] = (int)HsProtoFileOp.sdl_getinfo_request;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            job["ico"] = "1.jpg";
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;
            BlueToothDevice.GetInstance().SendMessage(user, job.ToString(Newtonsoft.Json.Formatting.None), (int)EmRetryType.None);
        }

        public void OnMsgFileAccepted(TransferInfo trinfo)
        {
            // The Wi-Fi path sends the file through WifiWraper; the Bluetooth path sends file data
            // as JSON messages.
            if (!EvritraBusiness.IsBlueToothDemo)
            {
                _logger.Info("方案1 ap wifi 传输");
                _logger.Info($"[发送端 ]收到接受端同意的消息 {trinfo.ToString()}");
                WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
            }
            else
            {
                _logger.Info($"方案2 : 蓝牙传输");
                OnMessageBDataRequest(trinfo, trinfo.EndUser);
            }
        }

        private void OnMessageBDataRequest(TransferInfo trinfo, ShareEndUser client)
        {
            // The file is read through a block sender created for its full path; only block 0 is
            // encoded as Base64 and sent, with filecount giving the total number of blocks.
            PacketFile pf = trinfo.Package as PacketFile;
            var snd = trinfo.TempCreateBlueSender(pf.FileFullPath);
            JObject job = new JObject();
            int bdatacurrentIndex = 0;
            job["type"] = (int)EmBlueMsgType.trans_file_data;
            job["uuid"] = trinfo.TransId;
            job["filename"] = Path.GetFileName(pf.FileFullPath);
            job["fileindex"] = bdatacurrentIndex;
            job["filecount"] = snd.MaxBlockCount;
            job["filedata"] = EvritraBusiness.GetBase64FromBS(snd.ReadBlock(bdatacurrentIndex));
            string json = job.ToString(Newtonsoft.Json.Formatting.None);
            BlueToothDevice.GetInstance().SendMessage(client, json, (int)EmRetryType.None);
            // The sender is reported finished only when the file fits in one block: MaxBlockCount
            // 1 gives 0 + 1 == 1, while MaxBlockCount 5 does not.
            if (bdatacurrentIndex + 1 == snd.MaxBlockCount)
            {
                TransManager.Instance.DoSenderFinished(trinfo.TransId);
            }
        }
    }
}
