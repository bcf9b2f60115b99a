using System;
using System.Diagnostics;

namespace Communication.Common
{
    /// <summary>
    /// Turns the per-chunk progress reports of one transfer (fed by
    /// TransferInfo._SocketSendClient_OnProcessChange, one call per 128 KB block) into samples for
    /// the UI. A sample is due on the first report, when SampleInterval has passed since the last
    /// sample, and when the current file is complete. Speed is the bytes moved since the last
    /// sample per second, refreshed only by the timed samples (a file-end sample can come moments
    /// after another and would give a false peak); Progress is 0-100 of the whole package (files
    /// before the current index count as done); LeftTime is the rest of the package at that
    /// speed, TimeSpan.MinValue while the speed is unknown.
    /// </summary>
    public class ProcessReader
    {
        private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(1000);

        private readonly Stopwatch watch = new Stopwatch();
        private TimeSpan lastSampleTime;
        private long lastSampleBytes;
        private int lastIndex = -1;
        private long lastFileTotal;
        private long doneFilesBytes;

        public long Speed { get; private set; }
        public double Progress { get; private set; }
        public TimeSpan LeftTime { get; private set; } = TimeSpan.MinValue;

        /// <summary>
        /// packageSize: bytes of the whole package; fileTotalBytes and fileBytesDone: the current
        /// file; fileIndex: its index in the package. Returns true when the properties were
        /// refreshed.
        /// </summary>
        public bool Update(long packageSize, long fileTotalBytes, int fileIndex, long fileBytesDone)
        {
            if (fileIndex != lastIndex)
            {
                if (lastIndex >= 0 && fileIndex > lastIndex)
                {
                    doneFilesBytes += lastFileTotal;
                }
                lastIndex = fileIndex;
            }
            lastFileTotal = fileTotalBytes;

            long packageDone = doneFilesBytes + fileBytesDone;
            long total = packageSize > 0 ? packageSize : fileTotalBytes;

            bool first = !watch.IsRunning;
            if (first)
            {
                watch.Start();
            }
            TimeSpan now = watch.Elapsed;
            bool due = !first && now - lastSampleTime >= SampleInterval;
            bool fileDone = fileBytesDone >= fileTotalBytes;
            if (!first && !due && !fileDone)
            {
                return false;
            }

            if (due)
            {
                Speed = (long)((packageDone - lastSampleBytes) / (now - lastSampleTime).TotalSeconds);
            }
            Progress = total > 0 ? Math.Min(100.0, packageDone * 100.0 / total) : 0;
            if (Speed > 0)
            {
                LeftTime = TimeSpan.FromSeconds(Math.Max(0, total - packageDone) / (double)Speed);
            }
            lastSampleTime = now;
            lastSampleBytes = packageDone;
            return true;
        }
    }
}
