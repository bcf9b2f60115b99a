/*
 * Describes one file in a transfer. Size and FileSize share one backing field, and setting
 * FileFullPath also sets Name to the file-name part of the path.
 */
using System;
using System.IO;

namespace Communication.Model
{
    [Serializable()]
    public class PacketFile: PackageBase
    {
        public string FileType { get; set; }
        private string stringSize;
        /// <summary>
        /// Maps the base Size onto fileSize, so Size and FileSize always read the same value.
        /// </summary>
        public override long Size
        {
            get { return fileSize; }
            set{ fileSize = value; }
        }

        public long FileSize
        {
            get
            {
                return fileSize;
            }

            set
            {
                fileSize = value;
            }
        }

        private string fileFullPath;

        public string FileFullPath
        {
            get
            {
                return fileFullPath;
            }

            set
            {
                fileFullPath = value;
                Name = Path.GetFileName(value);
            }
        }

        private long fileSize;
        private string name;

        /// <summary>
        /// Backed by its own field, so the base default name is not inherited and Name is null
        /// until it is set.
        /// </summary>
        public override string Name {
            get
            {
                return name;
            }
            set{
                name = value;
            }
        }

        public override string ICO { get; set; } = "/Images/file.png";
    }
}
