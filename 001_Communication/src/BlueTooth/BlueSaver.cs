/*
 * Writes blocks, in the order they arrive, to a file that is opened on the first write. It counts
 * the blocks and raises OnPercenChanged with nblock as a percentage of maxblock. Close releases
 * the file.
 */
using System;
using System.IO;

namespace Communication.BlueTooth
{
    public class BlueSaver
    {
        public event Action<double> OnPercenChanged;
        string file;
        byte[] buffer = new byte[512];
        public const int MAX = 512;
        int maxblock = 1;
        int nblock;

        FileStream fswriter;
        public BlueSaver(string file, int maxblock)
        {
            this.file = file;
            this.maxblock = maxblock;
        }
        public void WriteBlock(byte[] block)
        {
            if (fswriter == null)
            {
                // Create empties an existing file, so no tail of an older, longer one is left.
                fswriter = File.Open(file, FileMode.Create);
            }
            fswriter.Write(block, 0, block.Length);
            nblock += 1;
            // Example: block 3 of 4 reports 75.0. A maxblock of 0 gives positive infinity, because
            // the division is done in double.
            OnPercenChanged?.Invoke(100.0 * nblock / maxblock);
        }

        public void Close()
        {
            if (fswriter != null)
            {
                fswriter.Close();
            }
        }

        public int CurrentBlock
        {
            get { return nblock; }
        }

    }
}
