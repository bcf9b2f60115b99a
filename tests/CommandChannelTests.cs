using System.Collections.Generic;
using System.Linq;
using Communication.CmdChannel;
using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Communication.Tests
{
    [Collection("phone")]
    public class CommandChannelTests
    {
        [Fact]
        public void CommandChannelCarriesThePhoneCommandsAndThePhoneSettings()
        {
            var seen = new List<EmUserUIState>();
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged += (s, u, state) => { lock (seen) seen.Add(state); };
            using var phone = Phone.Connected(0x1001);
            Phone.WaitFor(() => { lock (seen) return seen.Contains(EmUserUIState.Connected); });

            CommunicationLayer.Instance.SendKeyChar(phone.User, 'x');
            Assert.Equal("{\"type\":7,\"key\":\"x\"}", phone.Read().ToString(Newtonsoft.Json.Formatting.None));
            CommunicationLayer.Instance.SendSettings(phone.User, new Dictionary<string, string> { ["lockscreen"] = "1", ["media"] = "0", ["office"] = null });
            Assert.Equal("{\"type\":6,\"lockscreen\":1,\"media\":\"0\"}", phone.Read().ToString(Newtonsoft.Json.Formatting.None));
            CommunicationLayer.Instance.PhoneOpenAsyncScreen(phone.User, true);
            Assert.Equal("{\"type\":9,\"status\":1}", phone.Read().ToString(Newtonsoft.Json.Formatting.None));
            CommunicationLayer.Instance.SetVideoStreamMode(phone.User, true, false);
            Assert.Equal("{\"type\":8,\"status\":2}", phone.Read().ToString(Newtonsoft.Json.Formatting.None));

            Dictionary<string, string> applied = null;
            CommunicationLayer.Instance.OnSettingConfigChanged += cfg => applied = cfg;
            phone.Send("{\"type\":6,\"lockscreen\":0}");
            Phone.WaitFor(() => applied != null);
            Assert.Equal("0", applied["lockscreen"]);
            Assert.False(applied.ContainsKey("type"));
        }

        [Fact]
        public void AnOlderChannelClosingLeavesTheNewLinkUp()
        {
            var seen = new List<EmUserUIState>();
            using var phone = Phone.Connected(0x1002);
            // The first connect's Connected event is posted to the dispatcher: let it pass first.
            System.Windows.Application.Current.Dispatcher.Invoke(() => { });
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged += (s, u, state) => { if (u == phone.User) lock (seen) seen.Add(state); };
            using var again = Phone.Listening();
            phone.User.Equipment.CommandPort = again.Port;
            WifiWraper.GetInstance().ConnectAdapter(phone.User);
            again.Cmd = again.Accept();
            Phone.WaitFor(() => { lock (seen) return seen.Contains(EmUserUIState.Connected); });

            // A reported drop waits 1.8 s in one of DelayWorker's five timers: let the earlier
            // tests' channels leave them, then close the older channel and wait past that delay.
            System.Threading.Thread.Sleep(2000);
            phone.Cmd.Close();
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(EmConnState.Wifi_Connected, phone.User.ConntionState);
            lock (seen) Assert.Equal(new[] { EmUserUIState.Connected }, seen);
        }

        [Fact]
        public async System.Threading.Tasks.Task ACommandChannelConnectsAgainAfterAStopOnTheSharedThreadsAndASendOnTheClosedChannelIsOnlyLogged()
        {
            using var phone = Phone.Listening();
            // A connected user: the stop below is then an unrequested drop, which is only logged.
            var user = new ShareEndUser { ConntionState = EmConnState.Wifi_Connected };
            var channel = new CmdChannelNetty(user);
            Assert.True(await channel.ConnectAsync("127.0.0.1", phone.Port));
            using (var first = phone.Accept())
            {
                channel.Stop();
                first.GetStream().ReadTimeout = 5000;
                Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
            }
            channel.SendMessage(new byte[] { 1 });
            new CClientDevice(channel.clientChannel).SendMessage(new byte[] { 1 });

            Assert.True(await channel.ConnectAsync("127.0.0.1", phone.Port));
            phone.Cmd = phone.Accept();
            var other = new CmdChannelNetty(user);
            Assert.True(await other.ConnectAsync("127.0.0.1", phone.Port));
            using var second = phone.Accept();
            Assert.Same(channel.clientChannel.EventLoop.Parent, other.clientChannel.EventLoop.Parent);
            channel.Stop();
            other.Stop();
        }

        [Fact]
        public async System.Threading.Tasks.Task ATempServerStartedAgainStillAcceptsAndClosesTheClientItReplaces()
        {
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new TempTargeServer();
            // Started off the test's context, which would otherwise wait for the accept loop to end.
            await System.Threading.Tasks.Task.Run(() => { server.StartListen(port); server.StartListen(port); });
            using var first = new System.Net.Sockets.TcpClient("127.0.0.1", port);
            using var second = new System.Net.Sockets.TcpClient("127.0.0.1", port);
            first.GetStream().ReadTimeout = 5000;
            Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
        }

        [Fact]
        public void HelloReplyGivesTheDeviceItsAddressPortsAndCodecThenItsCommandChannel()
        {
            using var phone = Phone.Connected(0x1003);
            using var next = Phone.Listening();

            phone.Send(new JObject
            {
                ["type"] = (int)HsProtoFileOp.sdl_hello_request,
                ["status"] = (int)EmBlueStateType.ACCEPTED,
                ["ip"] = "127.0.0.1",
                ["port"] = "5555",
                ["commandport"] = next.Port.ToString(),
                ["fileport"] = 7001,
                ["nettype"] = (int)EmWifiWay.LocalNetWork,
                ["codec"] = 28,
            }.ToString());

            next.Cmd = next.Accept();
            Assert.Equal("127.0.0.1", phone.User.Equipment.SDLHostIP);
            Assert.Equal("5555", phone.User.Equipment.SDLVideoPort);
            Assert.Equal(next.Port, phone.User.Equipment.CommandPort);
            Assert.Equal(7001, phone.User.Equipment.TransFilePort);
            Assert.Equal(28, phone.User.Equipment.VideoCodec);
            Assert.Equal(EmWifiWay.LocalNetWork, phone.User.WifiWay);
            Phone.WaitFor(() => phone.User.ConntionState == EmConnState.Wifi_Connected);
        }
        [Fact]
        public void DisconnectByTheUserTellsThePhoneAndByThePhoneIsShownAsRemote()
        {
            using var mine = Phone.Connected(0x1004);
            CommunicationLayer.Instance.DisConnect(mine.User);
            var bye = mine.Read();
            Assert.Equal((int)HsProtoFileOp.sdl_disconnect_request, (int)bye["type"]);
            Assert.Equal(EmConnState.DisConnecting, mine.User.ConntionState);
            Assert.Equal(0, mine.Cmd.GetStream().Read(new byte[1], 0, 1));

            var seen = new List<EmUserUIState>();
            using var theirs = Phone.Connected(0x1005);
            CommunicationLayer.Instance.OnDeviceConnectStatusChanged += (s, u, state) => { if (u == theirs.User) lock (seen) seen.Add(state); };
            theirs.Send(new JObject { ["type"] = (int)HsProtoFileOp.sdl_disconnect_request, ["status"] = 3 }.ToString());
            Phone.WaitFor(() => { lock (seen) return seen.Contains(EmUserUIState.DisConnectRemote); });
            Assert.Equal(0, theirs.Cmd.GetStream().Read(new byte[1], 0, 1));

            // Both disconnects stop the file server, as the program does; the next connect starts it.
            int port = WifiWraper.GetInstance().FileServerPort;
            WifiWraper.GetInstance().StartFileTransServer();
            Phone.WaitFor(() => WifiWraper.GetInstance().FileServerPort != port);
        }
    }
}
