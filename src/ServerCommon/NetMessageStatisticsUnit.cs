/*
 * Counts Record calls within a rolling window of about one second; CountInSecond includes the
 * latest call.
 */
using System;
using Game7Util;

namespace ServerCommon
{
    public class NetMessageStatisticsUnit
    {
        private int m_countInSecond;
        public int CountInSecond
        {
            get { return m_countInSecond; }
        }

        private DateTime m_lastCounterStartTime = DateTime.MinValue;

        public void Record()
        {
            DateTime now = TimeUtil.NowDateTime();
            if (m_lastCounterStartTime == DateTime.MinValue)
            {
                m_lastCounterStartTime = now;
            }
            else
            {
                // The window resets only when more than 1 second has passed since it began, and
                // the count then restarts at 1 for this call. For example, records at 0s, 1s and
                // 2s give counts of 1, 2 and then 1.
                if (TimeUtil.TimeSpanInSecond(m_lastCounterStartTime,now)>1)
                {
                    m_countInSecond = 0;
                    m_lastCounterStartTime = now;
                }
            }

            m_countInSecond++;
        }

    }
}
