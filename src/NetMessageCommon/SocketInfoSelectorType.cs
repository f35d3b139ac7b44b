namespace NetMessageCommon
{
    /// <summary>
    /// SocketInfo sizes its arrays by the number of values and indexes them by the value, so the
    /// values must stay 0..N-1.
    /// </summary>
    public enum SocketInfoSelectorType
    {
        Receiver = 0,
        Sender = 1,
        LogicProcesser = 2,
        Release = 3,
    }
}
