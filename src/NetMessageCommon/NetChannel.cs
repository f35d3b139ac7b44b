namespace NetMessageCommon
{
    /// <summary>
    /// The kind of peer a connection or router serves.
    /// </summary>
    public enum NetChannel
    {
        Client = 0,
        GameServer = 1,
        ProxyServer = 2,
    }
}
