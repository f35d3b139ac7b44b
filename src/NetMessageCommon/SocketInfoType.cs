namespace NetMessageCommon
{
    /// <summary>
    /// Server comes first: an accepted socket is never given a type and must read as Server.
    /// </summary>
    public enum SocketInfoType
    {
        Server = 0,
        Client = 1,
    }
}
