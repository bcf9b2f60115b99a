using System;
using System.Threading;

namespace Communication.BlueTooth
{
    /// <summary>
    /// Watches the beacon signal of the connected phone (BlueToothQueue.CheckDistinct, one call
    /// per beacon). Rule: a sample at or below WeakRssi (-85 dBm) is weak; WeakCount (5) weak
    /// samples in a row mean the phone is too far, Watch returns true once and the count starts
    /// again; any stronger sample resets the count. "Long time no signal after going far": while
    /// the last sample was weak (but not yet reported as too far), NoSignalSeconds (15, just over
    /// BlueToothQueue.NoSignleSecond) with no further beacon raise LongTimeNoLowSingle once, from a
    /// timer thread.
    /// </summary>
    public class DistanceDetect
    {
        private const sbyte WeakRssi = -85;
        private const int WeakCount = 5;
        private const int NoSignalSeconds = 15;

        private int weakSamples;
        private Timer noSignalTimer;

        public event Action LongTimeNoLowSingle;

        public bool Watch(sbyte rssi)
        {
            if (rssi > WeakRssi)
            {
                weakSamples = 0;
                if (noSignalTimer != null)
                {
                    noSignalTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                return false;
            }

            if (noSignalTimer == null)
            {
                noSignalTimer = new Timer(NoSignalTimer_Tick);
            }
            noSignalTimer.Change(NoSignalSeconds * 1000, Timeout.Infinite);

            weakSamples++;
            if (weakSamples >= WeakCount)
            {
                weakSamples = 0;
                noSignalTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return true;
            }
            return false;
        }

        private void NoSignalTimer_Tick(object state)
        {
            weakSamples = 0;
            LongTimeNoLowSingle?.Invoke();
        }
    }
}
