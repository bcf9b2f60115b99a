using System.Threading;
using Communication.BlueTooth;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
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

            Thread.Sleep(1100);
            trans._SocketSendClient_OnProcessChange(1000, 500, 1, 2);
            Assert.Equal(75, trans.Progress);
            Assert.InRange(trans.Speed, 300, 500);
            Assert.Equal(75, trans.EndUser.TotalProcess);
        }

        [Fact]
        public void FiveWeakSignalsInARowMeanTooFarAndAStrongOneStartsAgain()
        {
            var detect = new DistanceDetect();
            for (int i = 0; i < 4; i++)
            {
                Assert.False(detect.Watch(-90));
            }
            Assert.False(detect.Watch(-60));
            for (int i = 0; i < 4; i++)
            {
                Assert.False(detect.Watch(-85));
            }
            Assert.True(detect.Watch(-100));
        }
    }
}
