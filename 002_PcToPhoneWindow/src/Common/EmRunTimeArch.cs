namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Picks which bridge DLL WraperAPI calls: PipLineExe uses AtoWBridge.dll, any other value uses
    /// libatow.dll.
    /// </summary>
    public enum EmRunTimeArch
    {
        PipLineExe,
        PInvokeDll
    }
}
