using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.Message;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// The program as it starts (CommunicationLayer.Initilize with the app's screen-copy mode, the
    /// file server of a connect) and the phone's end on 127.0.0.1: a command server that the PC's
    /// command channel connects to, and the phone's side of the file channel.
    /// </summary>
    public class PhoneFixture
    {
        public PhoneFixture()
        {
            new System.Windows.Application();
            CommunicationLayer.Instance.Initilize((int)EMApplicationMode.ScreenCopy);
            WifiWraper.GetInstance().StartFileTransServer();
            Phone.WaitFor(() => WifiWraper.GetInstance().FileServerPort > 0);
        }
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture> { }

    public sealed class Phone : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public TcpClient Cmd;
        public ShareEndUser User = new ShareEndUser();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// The phone listens; the PC opens its command channel to it as a connect does.
        /// </summary>
        public static Phone Listening()
        {
            var phone = new Phone();
            phone.listener.Start();
            return phone;
        }

        public static Phone Connected(ulong address)
        {
            var phone = Listening();
            phone.User.ReadIPAddr = address;
            phone.User.Equipment.SDLHostIP = "127.0.0.1";
            phone.User.Equipment.CommandPort = phone.Port;
            WifiWraper.GetInstance().ConnectAdapter(phone.User);
            phone.Cmd = phone.Accept();
            phone.Cmd.GetStream().ReadTimeout = 5000;
            WaitFor(() => phone.User.ConntionState == EmConnState.Wifi_Connected);
            return phone;
        }

        public TcpClient Accept()
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "the PC did not connect");
            return accept.Result;
        }

        public static void WaitFor(Func<bool> done, int ms = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Send(string json)
        {
            var bs = MessageEncoder.SerializeText(json);
            Cmd.GetStream().Write(bs, 0, bs.Length);
        }

        public JObject Read()
        {
            return JObject.Parse(Encoding.UTF8.GetString(ReadFrame(Cmd.GetStream(), out _)));
        }

        /// <summary>
        /// One frame: 8-byte big-endian length, 1 type byte, the body.
        /// </summary>
        public static byte[] ReadFrame(Stream s, out int type)
        {
            var head = ReadExactly(s, 9);
            type = head[8];
            return ReadExactly(s, (int)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(head, 0)));
        }

        public static byte[] ReadExactly(Stream s, int n)
        {
            s.ReadTimeout = 5000;
            var bs = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = s.Read(bs, got, n - got);
                Assert.True(r > 0, "the channel closed");
                got += r;
            }
            return bs;
        }

        public static void WriteFrame(Stream s, int type, byte[] body)
        {
            var head = new byte[9];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)body.Length)).CopyTo(head, 0);
            head[8] = (byte)type;
            s.Write(head, 0, 9);
            s.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The phone opens the file channel to the PC's file server and names itself.
        /// </summary>
        public NetworkStream OpenFileChannel()
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, WifiWraper.GetInstance().FileServerPort);
            var s = client.GetStream();
            WriteFrame(s, 3, Encoding.UTF8.GetBytes(new JObject { ["name"] = "phone", ["uid"] = (long)User.ReadIPAddr }.ToString()));
            return s;
        }

        public void Dispose()
        {
            Cmd?.Close();
            listener.Stop();
        }
    }
}
