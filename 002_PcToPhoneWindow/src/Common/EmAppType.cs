using Communication.Model;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Application type passed to CommunicationLayer.Initilize(int), which reads it as an
    /// EMApplicationMode.
    /// </summary>
    public static class EmAppType
    {
        /// <summary>
        /// This program: screen copy (mirroring and file transfer with the phone).
        /// </summary>
        public const int Ato = (int)EMApplicationMode.ScreenCopy;
    }
}
