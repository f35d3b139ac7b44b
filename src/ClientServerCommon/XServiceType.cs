namespace ClientServerCommon
{
    /// <summary>
    /// One value per XService.GetServiceType override.
    /// </summary>
    public enum XServiceType
    {
        SocketListenService,
        SocketConnector,
        SocketReceiver,
        SocketSender,
        SocketRelease,
    }
}
