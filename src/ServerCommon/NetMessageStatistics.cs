/*
 * Keeps one NetMessageStatisticsUnit per message type, created on the first Record for that type,
 * and reports per-second counts so callers can detect a type that is received too often.
 */
using System.Collections.Generic;

namespace ServerCommon
{
    public class NetMessageStatistics
    {
        public void Record(NetMessageCommon.MessageType messageType)
        {
            // Units are created lazily, so a type that was never recorded has no entry, and
            // CountInSecond reports 0 for it.
            if (m_netMessageStatisticsUnits.ContainsKey(messageType) == false)
            {
                NetMessageStatisticsUnit unit = new NetMessageStatisticsUnit();
                m_netMessageStatisticsUnits.Add(messageType, unit);
            }
            m_netMessageStatisticsUnits[messageType].Record();

        }

        public int CountInSecond(NetMessageCommon.MessageType messageType)
        {
            if (m_netMessageStatisticsUnits.ContainsKey(messageType))
            {
                return m_netMessageStatisticsUnits[messageType].CountInSecond;
            }

            return 0;
        }

        public bool HasOverReceiveFrequencyLimit(int limit, out NetMessageCommon.MessageType messageType)
        {
            foreach (KeyValuePair<NetMessageCommon.MessageType, NetMessageStatisticsUnit> temp in m_netMessageStatisticsUnits)
            {
                // Returns the first type found with a count strictly greater than the limit, in
                // dictionary order; the types after it are not checked.
                if (temp.Value.CountInSecond > limit)
                {
                    messageType = temp.Key;
                    return true;
                }
            }
            // A filler value; messageType is meaningful only when the method returns true.
            messageType = NetMessageCommon.MessageType.CG_ASK_REPLY;
            return false;
        }


        private Dictionary<NetMessageCommon.MessageType, NetMessageStatisticsUnit> m_netMessageStatisticsUnits = new Dictionary<NetMessageCommon.MessageType, NetMessageStatisticsUnit>();

    }
}
