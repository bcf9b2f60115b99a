using System.IO;
using System.Text;
using System.Threading;
using Communication.BlueTooth;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
    [Collection("phone")]
    public class ProgressTests
    {
        [Fact]
        public void ProgressCoversThePackageAndSpeedComesFromTimedSamples()
        {
            var package = new PacketMultiFile(2) { Size = 2000 };
            var trans = new TransferInfo { Package = package, EndUser = new ShareEndUser() };
            trans.EndUser.AddTrans(trans);

            trans._SocketSendClient_OnProcessChange(1000, 500, 0, 2);
            Assert.Equal(25, trans.Progress);
            trans._SocketSendClient_OnProcessChange(1000, 600, 0, 2);
            Assert.Equal(25, trans.Progress);
            trans._SocketSendClient_OnProcessChange(1000, 1000, 0, 2);
            Assert.Equal(50, trans.Progress);
            Assert.Equal(0, trans.Speed);

            // A timed sample comes a second or more after the last one: at most the 500 bytes
            // moved since then per second.
            Thread.Sleep(1100);
            trans._SocketSendClient_OnProcessChange(1000, 500, 1, 2);
            Assert.Equal(75, trans.Progress);
            Assert.InRange(trans.Speed, 1, 500);
            Assert.Equal(75, trans.EndUser.TotalProcess);
        }

        [Fact]
        public void FiveWeakBeaconsInARowOfTheConnectedPhoneMeanTooFarAndAStrongOneStartsAgain()
        {
            var queue = BlueToothQueue.GetInstance();
            queue.RegisterLocateClient(null, 0x3001, 0, 0x3002, "phone", "", EmEndType.Phone);
            queue.Find(0x3001).ConntionState = EmConnState.Wifi_Connected;
            ShareEndUser far = null;
            queue.OnLongDistanced += u => far = u;

            foreach (sbyte rssi in new sbyte[] { -90, -90, -90, -90, -60, -85, -85, -85, -85 })
            {
                queue.CheckExistBeacon(0x3001, 0, 0x3002, rssi);
            }
            Assert.Null(far);
            queue.CheckExistBeacon(0x3001, 0, 0x3002, -100);
            Assert.Same(queue.Find(0x3001), far);
        }

        [Fact]
        public void ADeviceWithoutBluetoothAddressIsFoundAgainByItsName()
        {
            var queue = BlueToothQueue.GetInstance();
            queue.RegisterLocateClient(null, 0, 0x3101, 0x3102, "remote", "ssid", EmEndType.Phone);
            queue.RegisterLocateClient(null, 0, 0x3101, 0x3102, "remote", "ssid", EmEndType.Phone);
            Assert.Single(queue.UIDeviceList, u => u.WifiAddrUInt == 0x3102);
        }

        [Fact]
        public void ReceivedBlocksReplaceAnOlderLongerFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "an older and longer file");
            var saver = new BlueSaver(file, 2);
            double percent = 0;
            saver.OnPercenChanged += p => percent = p;
            saver.WriteBlock(Encoding.ASCII.GetBytes("new"));
            saver.WriteBlock(Encoding.ASCII.GetBytes(" one"));
            saver.Close();
            Assert.Equal(100, percent);
            Assert.Equal("new one", File.ReadAllText(file));
            File.Delete(file);
        }
    }
}
