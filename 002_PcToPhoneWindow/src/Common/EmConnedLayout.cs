namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Normal is 0, so it is the default layout.
    /// </summary>
    public enum EmConnedLayout
    {
        Normal =0,
        FileTrans,
        Setting,
    }
}
