namespace Communication.Helpers
{
    /// <summary>
    /// Holds the Communication.Helpers namespace that AToWViewModel imports; it has no members.
    /// </summary>
    internal static class HelpersNamespace
    {
    }
}
