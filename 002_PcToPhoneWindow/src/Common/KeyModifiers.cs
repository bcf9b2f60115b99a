namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// These bit values can be combined with |. For example, Ctrl|Shift is 0x0006.
    /// </summary>
    public enum KeyModifiers
    {
        None = 0,
        Alt = 0x0001,
        Ctrl = 0x0002,
        Shift = 0x0004,
        WindowsKey = 0x0008
    }
}
