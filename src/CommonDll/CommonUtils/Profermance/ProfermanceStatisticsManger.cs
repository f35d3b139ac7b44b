/*
 * Gathers timing statistics per name. ProfermanceStatistics keeps the count, total, minimum and
 * maximum of the times passed to AddRecord. The manager is a process-wide singleton built on
 * RegisterManager, and it creates a statistics object the first time Get, AddRecord or Reset uses
 * a name. Only that creation takes SyncLock; recording times does not.
 */
using System;

namespace CommonDll.CommonUtils.Profermance
{
    /// <summary>
    /// 设计说明
    /// ProfermanceStatisticsManger是管理多个Key下的ProfermanceStatistics
    /// 通过一个key(string)下获得一个方法的ProfermanceStatistics
    /// 提供统计计时的功能
    /// 可以获得统计该方法调用的总耗时
    /// 该方法总调用次例子
    /// </summary>
    public class ProfermanceStatistics
    {

        // 总共花了多少时间
        private double m_totalTime = 0.0f;

        // 总共被调用了多少次
        private int m_totalCount = 0;

        // 最短的时间
        private double m_minTime = Double.MaxValue;

        // 最长的时间
        private double m_maxTime = Double.MinValue;

        /// 总共花了多少时间
        public double TotalTime
        {
            get { return m_totalTime; }
        }

        /// 总共被调用了多少次
        public int TotalCount
        {
            get { return m_totalCount; }
        }

        /// 最短的时间
        public double MinTime
        {
            // Before any record this reads Double.MaxValue, and MaxTime reads Double.MinValue, the
            // most negative double.
            get { return m_minTime; }
        }

        /// 最长的时间
        public double MaxTime
        {
            get { return m_maxTime; }
        }

        /// 平均时间
        public double AverageTime
        {
            // Guards against dividing by zero. Records of 3 and 5 give 8 / 2 = 4.
            get { return m_totalCount == 0 ? 0 : (m_totalTime / m_totalCount); }
        }

        public void AddRecord(double time)
        {
            m_totalCount++;
            m_totalTime += time;
            // The first record replaces both starting sentinels, so after one record of 7 both
            // MinTime and MaxTime are 7.
            m_minTime = time < MinTime ? time : MinTime;
            m_maxTime = time > MaxTime ? time : MaxTime;
        }

        public void Reset()
        {
            // Restores the same starting values a new instance has.
            m_totalTime = 0.0f;
            m_totalCount = 0;
            m_minTime = Double.MaxValue;
            m_maxTime = Double.MinValue;
        }
    }

    /// <summary>
    /// 非线程安全，需要自己用静态互斥锁实现
    /// </summary>
    public class ProfermanceStatisticsManger : RegisterManager<string, ProfermanceStatistics>
    {
        /// <summary>
        /// Created when the class is first used, and all callers share this one instance.
        /// </summary>
        protected static ProfermanceStatisticsManger instance = new ProfermanceStatisticsManger();
        public static ProfermanceStatisticsManger Instance
        {
            get { return instance; }
        }

        public ProfermanceStatistics Get(string _name)
        {
            ProfermanceStatistics _ps = GetByKey(_name);
            if (_ps == null)
            {
                // Registration of a missing name happens under the shared lock.
                lock (SyncLock)
                {
                    if (_ps == null)
                    {
                        Register(_name, new ProfermanceStatistics());
                    }
                }
                // Reads the key again after registering, so the caller gets whatever is now
                // registered under the name.
                _ps = GetByKey(_name);
            }
            return _ps;
        }

        public void AddRecord(string _name, double time)
        {
            // Creates the statistics on first use, so recording never needs a Get beforehand.
            ProfermanceStatistics _ps = Get(_name);
            _ps.AddRecord(time);
        }

        public void Reset(string _name)
        {
            ProfermanceStatistics _ps = Get(_name);
            _ps.Reset();
        }

        /// <summary>
        /// Static, so every caller shares it. It is held only while a missing name is being
        /// registered.
        /// </summary>
        public static object SyncLock = new object();
    }
}
