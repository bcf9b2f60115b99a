using System;
using System.IO;
using System.Linq;
using System.Text;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Communication.Tests
{
    [Collection("phone")]
    public class FileTransferTests
    {
        /// <summary>
        /// The phone offers a file on the command channel; the PC's offer handler (as the app's
        /// AppManager does) answers through DoAcceptTrans, DoRejectTrans or DoCancelTrans.
        /// </summary>
        private static TransferInfo Offer(Phone phone, string uuid, string name, long size, string md5 = null)
        {
            TransferInfo offered = null;
            Action<TransferInfo> take = t => offered = t;
            CommunicationLayer.Instance.OnReceiveTransInfo += take;
            phone.Send(new JObject { ["type"] = 4, ["uuid"] = uuid, ["filename"] = name, ["filesize"] = size, ["count"] = 1, ["md5"] = md5 }.ToString());
            Phone.WaitFor(() => offered != null);
            CommunicationLayer.Instance.OnReceiveTransInfo -= take;
            Assert.Equal(EmTransDir.Revice, offered.TransDir);
            return offered;
        }

        [Fact]
        public void AcceptedFileFromThePhoneLandsAsTempIsRenamedWhenCompleteAndIsNotFetchedTwice()
        {
            using var phone = Phone.Connected(0x2001);
            string uuid = Guid.NewGuid().ToString("N"), name = uuid + ".txt";
            var body = Encoding.UTF8.GetBytes("hello from the phone, in two parts " + uuid);
            string md5 = BitConverter.ToString(System.Security.Cryptography.MD5.HashData(body)).Replace("-", "").ToLower();
            var trans = Offer(phone, uuid, name, body.Length, md5);

            CommunicationLayer.Instance.DoAcceptTrans(trans);
            var answer = phone.Read();
            Assert.Equal((int)EmNetMsgType.FILE, (int)answer["type"]);
            Assert.Equal(1, (int)answer["status"]);
            Assert.Equal(uuid, (string)answer["uuid"]);

            var file = phone.OpenFileChannel();
            Phone.WriteFrame(file, 1, Encoding.UTF8.GetBytes(EvritraBusiness.GetPhoneSpaceName(uuid, name, body.Length, 0, 1)));
            var head = new byte[9];
            BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder((long)body.Length)).CopyTo(head, 0);
            head[8] = 2;
            file.Write(head, 0, 9);
            file.Write(body, 0, 10);
            Phone.WaitFor(() => trans.TempSaveFile != null && File.Exists(trans.TempSaveFile));
            Assert.EndsWith(".temp", trans.TempSaveFile);
            Assert.Equal(EmTransState.Transmitting, trans.TranState);

            file.Write(body, 10, body.Length - 10);
            string saved = Path.Combine(trans.SavePath, name);
            Phone.WaitFor(() => File.Exists(saved) && trans.TranState == EmTransState.Finish);
            Assert.Equal(body, File.ReadAllBytes(saved));
            Assert.False(File.Exists(trans.TempSaveFile));

            var again = Offer(phone, Guid.NewGuid().ToString("N"), "copy-" + name, body.Length, md5);
            CommunicationLayer.Instance.DoAcceptTrans(again);
            Assert.Equal(3, (int)phone.Read()["status"]);
            Assert.Equal(EmTransState.Finish, again.TranState);
            Assert.Equal(saved, ((PacketFile)again.Package).FileFullPath);
            File.Delete(saved);
        }

        [Fact]
        public void AnEmptyFileFromThePhoneCompletesOnAChannelThatNamedItselfTwice()
        {
            using var phone = Phone.Connected(0x2004);
            string uuid = Guid.NewGuid().ToString("N"), name = uuid + ".txt";
            var trans = Offer(phone, uuid, name, 0);
            CommunicationLayer.Instance.DoAcceptTrans(trans);
            Assert.Equal(1, (int)phone.Read()["status"]);

            var file = phone.OpenFileChannel();
            Phone.WriteFrame(file, 3, Encoding.UTF8.GetBytes(new JObject { ["name"] = "phone", ["uid"] = 0x2004L }.ToString()));
            Phone.WriteFrame(file, 1, Encoding.UTF8.GetBytes(EvritraBusiness.GetPhoneSpaceName(uuid, name, 0, 0, 1)));
            Phone.WriteFrame(file, 2, new byte[0]);
            string saved = Path.Combine(trans.SavePath, name);
            Phone.WaitFor(() => File.Exists(saved) && trans.TranState == EmTransState.Finish);
            Assert.Empty(File.ReadAllBytes(saved));
            Assert.NotNull(CNettyFileServer.GetInstance().GetClientChannel(0x2004));
            File.Delete(saved);
        }

        [Fact]
        public void AcceptedFileToThePhoneGoesWholeOverTheChannelThePhoneOpened()
        {
            using var phone = Phone.Connected(0x2002);
            var file = phone.OpenFileChannel();
            Phone.WaitFor(() => CNettyFileServer.GetInstance().GetClientChannel(0x2002) != null);
            string source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "to-phone.bin");
            var body = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(source, body);

            CommunicationLayer.Instance.SendFile(phone.User, CommunicationLayer.Instance.CreatePackageFrom(source));
            var offer = phone.Read();
            Assert.Equal(4, (int)offer["type"]);
            Assert.Equal("to-phone.bin", (string)offer["filename"]);
            Assert.Equal(body.Length, (long)offer["filesize"]);
            Assert.Equal(EvritraBusiness.GetMd5FromFile(source), (string)offer["md5"]);
            var trans = phone.User.TransmissionList.Single();
            Assert.Equal(EmTransDir.Send, trans.TransDir);

            phone.Send(new JObject { ["type"] = (int)EmNetMsgType.FILE, ["status"] = 1, ["uuid"] = (string)offer["uuid"] }.ToString());
            var header = JObject.Parse(Encoding.UTF8.GetString(Phone.ReadFrame(file, out int type)));
            Assert.Equal(1, type);
            Assert.Equal((string)offer["uuid"], (string)header["uuid"]);
            Assert.Equal("to-phone.bin", (string)header["filename"]);
            Assert.Equal(0, (int)header["index"]);
            Assert.Equal(1, (int)header["total"]);
            Assert.Equal(body, Phone.ReadFrame(file, out type));
            Assert.Equal(2, type);
            Phone.WaitFor(() => trans.TranState == EmTransState.Finish);
            Directory.Delete(Path.GetDirectoryName(source), true);
        }

        [Fact]
        public void RejectAndCancelAnswerThePhoneAndCancellingASendKeepsTheSource()
        {
            using var phone = Phone.Connected(0x2003);
            var rejected = Offer(phone, "r" + Guid.NewGuid().ToString("N"), "r.txt", 3);
            Assert.Same(rejected, TransManager.Queue.Find(rejected.EndUser.UserName, "r.txt"));
            CommunicationLayer.Instance.DoRejectTrans(rejected);
            CommunicationLayer.Instance.GetTransferList().Remove(rejected);
            var answer = phone.Read();
            Assert.Equal(2, (int)answer["status"]);
            Assert.Equal(rejected.TransId, (string)answer["uuid"]);
            Assert.Null(TransManager.Queue.Find(rejected.TransId));

            var cancelled = Offer(phone, "c" + Guid.NewGuid().ToString("N"), "c.txt", 3);
            CommunicationLayer.Instance.DoCancelTrans(cancelled);
            answer = phone.Read();
            Assert.Equal(3, (int)answer["status"]);
            Assert.Equal(cancelled.TransId, (string)answer["uuid"]);

            string source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mine.txt");
            File.WriteAllText(source, "keep me");
            CommunicationLayer.Instance.SendFile(phone.User, CommunicationLayer.Instance.CreatePackageFrom(source));
            Assert.Equal(4, (int)phone.Read()["type"]);
            var outgoing = phone.User.TransmissionList.Single();
            CommunicationLayer.Instance.DoCancelTrans(outgoing);
            answer = phone.Read();
            Assert.Equal(3, (int)answer["status"]);
            Phone.WaitFor(() => outgoing.TranState == EmTransState.Cancel);
            Assert.Equal("keep me", File.ReadAllText(source));
            Directory.Delete(Path.GetDirectoryName(source), true);
        }
    }
}
