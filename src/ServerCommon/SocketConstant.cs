/*
 * Holds global, mutable network tuning values (intervals and timeouts) and the message id ranges
 * that decide how NetContext numbers and caches messages.
 */
namespace ServerCommon
{
    public class SocketConstant
    {
        public static SocketModuleType SocketModuleType = SocketModuleType.AsyncEvent;
        public static double HeartBeatIntervalTime = 30;
        public static int OccupiedIntervalTime = 10;
        public static double HeartBeatLimitPeriod = 3;
        public static double DelayWarningTime = 2;
        public static double HeartBeatFeedbackTimeOut = 5;

        /// <summary>
        /// The number of seconds a socket may stay disconnected before CheckNeedRemoveNetContext
        /// schedules its context for removal. The next value is how many seconds the context then
        /// stays in the wait list.
        /// </summary>
        public static double NetContextSocketInfoDisconnectTimeOutLimit = 60;
        public static double NetContextRemoveTimeOutLimit = 1;

        public static int NetContextTempCachedSendMessageMaxSize = 100;


        // NetMessage相关
        public static bool IS_NET_BASE_MESSAGE_BASE(NetMessageCommon.MessageType messageType)
        {
            // An inclusive id range; messages in it get no serial number and are never cached.
            return (int)messageType >= 9000 && (int)messageType <= 9999;
        }

        public static bool IS_CG_MESSAGE_BASE_GAME(NetMessageCommon.MessageType messageType)
        {
            // An inclusive id range; only these messages enter CachedSendMessage while caching is
            // on.
            return (int)messageType >= 1 && (int)messageType <= 499;
        }
    }
}
