namespace NetMessageCommon
{
    /// <summary>
    /// New comes first: a new context is never set to New, and the connector dials only contexts
    /// in New.
    /// </summary>
    public enum NetContextStatus
    {
        New = 0,
        WaitAuthing = 1,
        Authed = 2,
        WaitRemove = 3,
    }
}
