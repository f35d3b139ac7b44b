/*
 * Runs a service's repeated work on one or more background threads. Start calls the subclass's
 * OnStart, registers the service with XServiceManager, sets the running flag and then starts
 * WorkThreadCount threads, each running LoopRun. Stop only clears that flag and calls OnStop, so
 * each thread leaves its loop once its current OnRun and sleep are done. Each pass of LoopRun
 * calls TimeUtil.RefreshNowDateTimeFast, recomputes the step count, calls OnRun and then sleeps so
 * that a pass takes about SleepTime milliseconds. Adding threads, removing them and taking the id
 * snapshot all lock the worker list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

/**
 * 定长服务的父类
 * @version 3.0
 */
namespace ClientServerCommon
{
    public abstract class XService
    {
        /// <summary>
        /// Start overwrites this for each new thread, so afterwards it holds the managed id of the
        /// last thread started. LoopRun logs this same value whichever thread is exiting.
        /// </summary>
        private int m_currentThreadId;
        private bool m_isRunning = false;
        private XPrior m_stopPrior = XPrior.Normal;
        /// <summary>
        /// Target length of one loop pass in milliseconds. Values of 10 or less are slept as they
        /// are and are not reduced by the time the pass took (see LoopRun).
        /// </summary>
        private int m_sleepTime = 0;
        private List<Thread> m_threadList = new List<Thread>();
        /// <summary>
        /// Number of threads Start creates. At 0 or less no thread is created, yet the service is
        /// still registered and marked running.
        /// </summary>
        private int m_workThreadCount = 1;
        /// <summary>
        /// Every pass of LoopRun overwrites this with the result of OnDynamicCalculateStepCount, so
        /// a value from SetSteppingCount lasts only while that method returns SteppingCount.
        /// </summary>
        private int m_steppingCount = 100;
        private object m_customData = null;
        
        public abstract bool OnStart();
        public abstract void OnStop();
        public abstract void OnRun();
        public abstract void OnNewWorkThread(int threadId);
        public abstract XServiceType GetServiceType();

        public int CurrentThreadId
        {
            get { return m_currentThreadId; }
        }

        public bool IsRunning()
        {
            return m_isRunning;
        }

        public XPrior StopPrior
        {
            set { m_stopPrior = value; }
            get { return m_stopPrior; }
        }

        public int WorkThreadCount
        {
            get { return m_workThreadCount; }
        }

        public int SleepTime
        {
            get { return m_sleepTime; }
        }

        public int SteppingCount
        {
            get { return m_steppingCount; }
        }

        public object CustomData
        {
            get { return m_customData; }
        }

        public void SetCustomData(object customData)
        {
            m_customData = customData;
        }

        /// <summary>
        /// 子类需要实现动态计算仿真步长的方法
        /// </summary>
        protected virtual int OnDynamicCalculateStepCount()
        {
            // The default keeps the current value, so the count stays at its initial 100 or at
            // whatever SetSteppingCount last stored.
            return SteppingCount;
        }

 

        /// <summary>
        /// 初始工作线程数量，如果不调用，即采用默认值为1， 在OnStart任何时候均可调用
        /// 这个函数不允许在线程执行过程中调用
        /// </summary>
        public void InitWorkThreadCount(int workThreadCount)
        {
            // Only the thread loop in Start reads this, so a change after Start does not affect
            // threads already created.
            this.m_workThreadCount = workThreadCount;
        }

        /**
         * 开启
         * 开启线程只能在主线程开的时候开启
         */
        public bool Start()
        {
            LogUtilServer.All.InfoFormat("<Service : {0}> start begin", GetServiceType());
            try
            {
                // A false result or an exception from OnStart stops here, before the service is
                // registered or any thread is created.
                if(!OnStart())
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                LogUtilServer.All.Error("[ XService Exception ] " + ex.Message, ex);
                return false;
            }

            // Registration and the running flag come before any thread starts, because LoopRun
            // exits at once while IsRunning is false.
            XServiceManager.Instance.AddService(this);
            m_isRunning = true;
            for (int i = 0; i < WorkThreadCount; i++)
            {
                // The thread gets null as LoopRun's parameter because Start is called without an
                // argument.
                Thread t = new Thread(LoopRun);
                t.Start();
                m_currentThreadId = t.ManagedThreadId;
                // This runs on the starting thread, and the new thread may already be inside
                // LoopRun.
                OnNewWorkThread(CurrentThreadId);
                LogUtilServer.All.InfoFormat("<Service : {0}> new ThreadId = [{1}]", GetServiceType(), CurrentThreadId);
                lock (m_threadList) { m_threadList.Add(t); }
            }
            LogUtilServer.All.InfoFormat("<Service : {0}> start end. new thread total count = {1}", GetServiceType(), m_threadList.Count);
            return true;
        }

        /**
         * 停止
         * 所有帧的任务完成后停止
         */
        public void Stop()
        {
            // Clearing the flag first lets the loops wind down during or after OnStop. Stop does
            // not wait for them.
            m_isRunning = false;
            LogUtilServer.All.InfoFormat("<Service : {0}> stop begin", GetServiceType());
            try
            {
                // Exceptions from OnStop are logged and swallowed, so the stop-end log line is
                // still written.
                OnStop();
            }
            catch (System.Exception ex)
            {
                LogUtilServer.All.Error("[ XService Exception ] " + ex.Message, ex);
            }
            LogUtilServer.All.InfoFormat("<Service : {0}> stop end", GetServiceType());
        }

        /**
         * 会话线程执行函数
         * 用独立的线程执行帧循环，执行参数的会话
         */
        public void LoopRun(object o)
        {
            //定长服务启动后，一直循环运行
            while (IsRunning())
            {
                DateTime begin = TimeUtil.NowDateTime();
            
                try
                {
                    TimeUtil.RefreshNowDateTimeFast();
                    // The step count is recomputed before each OnRun, so OnRun always sees this
                    // pass's value.
                    m_steppingCount = OnDynamicCalculateStepCount();
                    OnRun();
                }
                catch (System.Exception ex)
                {
                    // An exception ends only the current pass, and the loop goes on with the next
                    // one.
                    LogUtilServer.All.Error("[ XService Exception ] " + ex.Message, ex);
                }

                DateTime end = TimeUtil.NowDateTime();
                double time = TimeUtil.TimeSpanInSecond(begin, end) * 1000d;
                // Example: with SleepTime 50, a pass of 30 ms sleeps 20 ms, and a pass of 49 ms or
                // longer leaves 1 ms or less, so the thread sleeps 1 ms. SleepTime 5 sleeps 5 ms
                // however long the pass took, and SleepTime 0 passes 0, which only yields the
                // thread.
                double msTime = SleepTime <= 10 ? SleepTime : ( (SleepTime - time) > 1 ? (SleepTime - time) : 1 );
                Thread.Sleep((int)msTime);
            }
            // Each thread removes itself from m_threadList as it exits, under the list's lock, since
            // the threads of one service exit together.
            bool removed;
            // Remove returns false when this thread is not in the list, and that case is logged as
            // an error.
            lock (m_threadList) { removed = m_threadList.Remove(Thread.CurrentThread); }
            if (removed)
            {
                LogUtilServer.All.InfoFormat("<Service : {0}> remove ThreadId = [{1}] ", GetServiceType(), CurrentThreadId);
            }
            else
            {
                LogUtilServer.All.ErrorFormat("<Service : {0}> remove ThreadId = [{1}] failed.", GetServiceType(), CurrentThreadId);
            }
            LogUtilServer.All.InfoFormat("<Service : {0}> Thread Loop exit", GetServiceType());
        }

        public void SetSleepTime(int sleepTime)
        {
            this.m_sleepTime = sleepTime;
        }

        public void SetSteppingCount(int steppingCount)
        {
            this.m_steppingCount = steppingCount;
        }

        /// <summary>
        /// 获得Thread构成的ID列表
        /// </summary>
        public List<int> GetThreadIds()
        {
            // The copy is built under the lock, so callers can use the ids while threads are added
            // or removed. Threads that have exited are already gone from the list.
            List<int> tids = new List<int>();
            lock (m_threadList)
            {
                foreach (Thread t in m_threadList)
                {
                    tids.Add(t.ManagedThreadId);
                }
            }
            return tids;
        }
    }
}
