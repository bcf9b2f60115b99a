namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// None is 0, so an unset field means no drop in progress.
    /// </summary>
    public enum EmDropMode
    {
        None = 0,
        DropToPhone,
        DropToPc
    }
}
