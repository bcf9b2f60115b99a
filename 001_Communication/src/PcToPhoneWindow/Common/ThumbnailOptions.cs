/*
 * Combinable bit flags for thumbnail retrieval; None means no flag is set.
 */
using System;

namespace PcToPhoneWindow.Common
{
    [Flags]
    public enum ThumbnailOptions : uint
    {
        None = 0x00000000,
        ReturnOnlyIfCached = 0x00000001,
        ResizeThumbnail = 0x00000002,
        UseCurrentScale = 0x00000004
    }
}
