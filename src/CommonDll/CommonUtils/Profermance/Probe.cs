/*
 * Times a named stretch of code. Init creates the stopwatch, and each Start/Stop pair then adds
 * one Result, numbered 1, 2, 3 and so on, holding the whole milliseconds elapsed. TotalElapsed
 * adds these up. Start needs Init to have run first, because the stopwatch does not exist before
 * then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CommonDll.CommonUtils.Profermance
{
    /// <summary>
    /// 记录本次的性能信息
    /// </summary>
    public class Probe
    {
        /// <summary>
        /// 记录一次的性能分析结果
        /// </summary>
        public class Result
        {
            public int SerialNubmer { get; set; }

            public long ElapsedMilliseconds { get; set; }

            public override string ToString()
            {
                return "[ SerialNubmer = " + SerialNubmer + " ElapsedMilliseconds = " + ElapsedMilliseconds + " ]";
            }
        }

        private string m_probeName;
        private List<Result> m_probeResults = new List<Result>();
        private Stopwatch m_stopWatch;
        /// <summary>
        /// Next serial number. It starts at 1 and is never reset, not even by Init.
        /// </summary>
        private int m_counter = 1;

        public string ProbeName
        {
            get { return m_probeName; }
        }

        public List<Result> ProbeResults
        {
            get { return m_probeResults; }
        }

        public void Init(string probeName)
        {
            m_probeName = probeName;
            m_stopWatch = new Stopwatch();
        }

        public void Start()
        {
            // Starting twice without a Stop is an error, while a Stop without a Start (below) is
            // ignored.
            if (m_stopWatch.IsRunning)
            {
                throw new Exception("StopWatch has running, can't start again. "+this.ToString());
            }
            // Reset clears the previous pair's time, so each Result holds exactly one interval.
            m_stopWatch.Reset();
            m_stopWatch.Start();
        }

        public void Stop()
        {
            if (!m_stopWatch.IsRunning)
            {
                return;
            }
            m_stopWatch.Stop();
            Record();
        }

        private void Record()
        {
            Result result = new Result();
            result.SerialNubmer = m_counter++;
            // Whole milliseconds, so an interval shorter than 1 ms is recorded as 0.
            result.ElapsedMilliseconds = m_stopWatch.ElapsedMilliseconds;
            m_probeResults.Add(result);
        }

        /// <summary>
        /// The argument is not used. The sum covers every result of this probe, so results of 3, 0
        /// and 12 ms give 15.
        /// </summary>
        public long TotalElapsed(string probeName)
        {
            long sum = 0;
            foreach (Result result in m_probeResults)
            {
                sum += result.ElapsedMilliseconds;
            }
            return sum;
        }

        public override string ToString()
        {
            string s = "[ ProbeName = " + ProbeName;
            foreach (Result result in m_probeResults)
            {
                // Results are appended with no separator between them.
                s += result.ToString();
            }
            s += " ]";
            return s;
        }
    }
}
