namespace ClientServerCommon
{
    /// <summary>
    /// Stop priority: XServiceManager.StopAll stops the services of each value in declaration
    /// order.
    /// </summary>
    public enum XPrior
    {
        Normal,
    }
}
