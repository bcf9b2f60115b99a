using Communication.Wifi;
using Xunit;

namespace Communication.Tests
{
    public class WifiTests
    {
        [Fact]
        public void HotspotNameOrPasswordTooLongForItsFieldIsRefused()
        {
            Assert.False(WifiWraper.SetSSID_Pwd(new string('n', 33), "password"));
            Assert.False(WifiWraper.SetSSID_Pwd("name", new string('p', 64)));
        }
    }
}
