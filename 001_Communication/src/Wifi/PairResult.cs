/*
 * Holds whether a device pairing succeeded, together with the platform's pairing status.
 */
using Windows.Devices.Enumeration;

namespace Communication.Wifi
{
    public class PairResult
    {
        public bool Paired { get; set; }
        public DevicePairingResultStatus Status { get; set; }
    }

}
