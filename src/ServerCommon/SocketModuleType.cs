namespace ServerCommon
{
    /// <summary>
    /// AsyncSocket: blocking accept on the listen service's own thread. AsyncEvent: accept and
    /// receive through SocketAsyncEventArgs (AsyncIOCPController).
    /// </summary>
    public enum SocketModuleType
    {
        AsyncSocket,
        AsyncEvent,
    }
}
