using System;

namespace PcToPhoneWindow
{
    /// <summary>
    /// The numbers are passed to the window-composition API, so they must stay as they are. Note
    /// that ACCENT_DISABLED is 1 and ACCENT_ENABLE_GRADIENT is 0.
    /// </summary>
    internal enum AccentState
    {
        ACCENT_DISABLED = 1,
        ACCENT_ENABLE_GRADIENT = 0,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_INVALID_STATE = 4
    }
    internal enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19,
    }
    /// <summary>
    /// Field order and size must match the native structure, since it is passed by pointer.
    /// </summary>
    internal struct AccentPolicy
    {
        public AccentState AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    /// <summary>
    /// Data points to an AccentPolicy, and SizeOfData must be that struct's size.
    /// </summary>
    internal struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }
}
