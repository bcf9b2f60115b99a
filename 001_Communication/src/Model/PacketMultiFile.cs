/*
 * Describes a multi-file transfer as a list of PacketFile entries. Name builds a summary from the
 * first entry's name, shortened when it is too wide, plus a culture-dependent suffix.
 * SetFullPathName creates placeholder entries on first use so paths can be assigned by index.
 */
using System.Collections.Generic;
using System.Linq;

namespace Communication.Model
{
    public class PacketMultiFile : PackageBase
    {
        private int _count;
        public override string ICO { get; set; } = "/Images/multifile.png";

        public List<PacketFile> InnerFiles { get; set; } = new List<PacketFile>();

        /// <summary>
        /// The count is kept so SetFullPathName can add placeholders later; the list starts empty
        /// with that capacity.
        /// </summary>
        public PacketMultiFile(int count)
        {
            _count = count;
            InnerFiles = new List<PacketFile>(count);
        }

        public override string Name
        {
            get
            {
                string innerName = "";
                if (InnerFiles.Count == 0)
                {
                    return base.Name;
                }
                // A first name wider than 15 width units is cut to its first six characters plus
                // an ellipsis.
                if (GetStringLength(InnerFiles.First().Name) > 15)
                {
                    innerName = InnerFiles.First().Name.Substring(0, 6) + @"...";
                }
                else
                {
                    innerName = InnerFiles.First().Name;
                }
                string innerValue = "";
                // en-us gets a fixed suffix; any other culture gets a suffix that includes the
                // file count.
                if (Multilanguage.GlobalClass.GetCultureName().ToLower() == "en-us")
                {
                    innerValue = innerName + "and etc";

                }
                else
                {
                    innerValue = innerName + " 等" + InnerFiles.Count.ToString() + "个文件";
                }

                return innerValue;
            }
        }

        public string CurrentFileFullPath { get; set; }

        /// <summary>
        /// Estimates display width: ASCII characters count 1, CJK ideographs from U+4E00 to U+9FA5
        /// count 2, and any other character counts 0. Example: "ab中" gives 4.
        /// </summary>
        public static int GetStringLength(string str)
        {
            var index = str.Length;
            int count = 0;
            var chars = str.ToCharArray();

            foreach (var ch in chars)
            {
                if (ch >= 0 && ch <= 127)
                    count++;
                else if (ch >= 0X4e00 && ch <= 0X9fa5)
                    count += 2;

            }
            return count;
        }

        /// <summary>
        /// On the first call it fills the list with _count empty entries so any index below _count
        /// is valid; an out-of-range index is ignored.
        /// </summary>
        internal void SetFullPathName(int index, string filename)
        {
            if (InnerFiles.Count == 0 && _count > 0)
            {
                for(int i =0;i<_count;i++)
                {
                    InnerFiles.Add(new PacketFile { Name = string.Empty });
                }
            }
            if (index < InnerFiles.Count)
            {
                InnerFiles[index].FileFullPath = filename;
            }
        }
    }
}
