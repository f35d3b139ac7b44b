namespace NetMessageCommon
{
    /// <summary>
    /// Message ids. 9000-9999 are framework messages (SocketConstant.IS_NET_BASE_MESSAGE_BASE) and
    /// 1-499 game messages (IS_CG_MESSAGE_BASE_GAME). Ids go on the wire as a short.
    /// </summary>
    public enum MessageType
    {
        CG_ASK_REPLY = 1,

        REGISTER_PROXY_SERVER_CLIENT = 1001,
        REGISTER_PROXY_SERVER_CLIENT_CALL_BACK = 1002,
        TEST_ROUTER = 1003,

        NET_HEART_BEAT = 9001,
        NET_HEART_BEAT_FEEDBACK = 9002,
        SERVER_AUTH_COMPLETED = 9003,
        SYNC_LAST_SEND_SERIAL_NUMBER = 9004,
        VALIDATE_LAST_SEND_SERIAL_NUMBER = 9005,
        REQUEST_REPAIR_SEND_MESSAGE = 9006,
    }
}
