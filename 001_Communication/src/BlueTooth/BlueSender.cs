/*
 * Reads a file as a sequence of blocks of up to 512 bytes. Blocks must be requested in order,
 * starting from 0. Progress goes through OnPercenChanged, measured against the block count worked
 * out when the sender is created.
 */
using System;
using System.IO;

namespace Communication.BlueTooth
{
    public class BlueSender
    {
        public event Action<double> OnPercenChanged;
        string file;
        byte[] buffer = new byte[512];
        public const int MAX = 512;

        FileStream fsreader;
        public static int GetFileBlocks(string filename)
        {
            var info = new FileInfo(filename);
            // The cast happens before the division. Example: 1024 bytes gives 1023/512 + 1 = 2
            // blocks, and 1025 gives 3. An empty file gives -1/512 = 0, so it reports 1 block.
            return ((int)(info.Length - 1) / MAX) + 1;
        }
        int maxblock = 1;
        int nblock;

        public BlueSender(string file)
        {
            this.file = file;
            maxblock = GetFileBlocks(file);
        }


        public byte[] ReadBlock(int fileindex)
        {
            // Any index other than the next expected one returns null without reading, so the same
            // block cannot be fetched twice.
            if (fileindex != nblock)
                return null;

            if (fsreader == null)
            {
                fsreader = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            var readlength = fsreader.Read(buffer, 0, MAX);
            nblock += 1;
            OnPercenChanged?.Invoke(100.0 * nblock / maxblock);
            if (readlength == MAX)
            {
                // A full block is the shared buffer itself, so the next ReadBlock overwrites its
                // contents. Only a short final block is a fresh copy.
                return buffer;
            }
            else
            {
                var lastBlock = new byte[readlength];
                Array.Copy(buffer, lastBlock, readlength);
                return lastBlock;
            }
        }
        public void Close()
        {
            if (fsreader != null)
            {
                fsreader.Close();
            }
        }

        public int CurrentBlock
        {
            get { return nblock; }
        }
        public int MaxBlockCount
        {
            get { return maxblock; }
        }
        public string FileName
        {
            get
            {
                return Path.GetFileName(file);
            }
        }
    }
}
