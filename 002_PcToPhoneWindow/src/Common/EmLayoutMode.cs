namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Normal is 0, so it is the default for an unset field.
    /// </summary>
    public enum EmLayoutMode
    {
        Normal = 0,
        EdgeHide ,
        Horizontal ,
        FullScreen ,
    }
}
