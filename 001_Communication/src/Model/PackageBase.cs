/*
 * Base description of a transferable package: display name, icon path, size and an identifying
 * Guid.
 */
using System;

namespace Communication.Model
{
    public class PackageBase
    {
        public virtual string Name { get; set; } = "文件";
        
        public virtual string ICO { get; set; }
        public virtual long Size { get; set; }
        public Guid PackageId { get; set; }

    }
}
