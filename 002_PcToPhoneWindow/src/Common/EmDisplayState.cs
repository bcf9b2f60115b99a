namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// DisplayOn is 0, so it is the default state.
    /// </summary>
    public enum EmDisplayState
    {
        DisplayOn = 0,
        DisplayDimm,
        DisplayOff,
    }
}
