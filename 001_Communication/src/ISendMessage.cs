/*
 * Declares sending a message either as raw bytes or as text.
 */
namespace Communication
{
    internal interface ISendMessage
    {
        void SendMessage(byte[] bs);
        void SendText(string txt);
    }
}
