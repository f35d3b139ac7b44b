/*
 * States of a socket connection, numbered 0 to 5 from New to Failed.
 */
namespace NetMessageCommon
{
    public enum SocketInfoStatus
    {
        New = 0,
        NotConnect = 1,
        Working = 2,
        WaitClose = 3,
        Closed = 4,
        Failed = 5,
    }
}
