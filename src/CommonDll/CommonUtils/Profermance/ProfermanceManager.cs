/*
 * Keeps named Probe objects in a list and forwards timing calls to them by name. StartProbe
 * creates a probe the first time a name is used. StopProbe and TotalElapsed need the name to exist
 * already and throw otherwise. Lookups are a linear, case-sensitive match on ProbeName, and
 * nothing here locks the list.
 */
using System;
using System.Collections.Generic;

namespace CommonDll.CommonUtils.Profermance
{
    /// <summary>
    /// 性能分析管理器
    /// 主要用来统计，系统内部某个函数或者某段代码的执行时间
    /// </summary>
    public class ProfermanceManager
    {
        private List<Probe> m_probes = new List<Probe>();

        public void StartProbe(string probeName)
        {
            // Starting a probe that is already running throws from Probe.Start.
            Probe probe = GetProbe(probeName, true);
            probe.Start();
        }

        public void StopProbe(string probeName)
        {
            // Stopping a name that was never started throws from GetProbe. Stopping a started
            // probe twice records it only once.
            Probe probe = GetProbe(probeName);
            probe.Stop();
        }

        public long TotalElapsed(string probeName)
        {
            return GetProbe(probeName).TotalElapsed(probeName);
        }

        public bool HasProbe(string probeName)
        {
            // The same match as GetProbe, but it returns false instead of throwing.
            Probe p = m_probes.Find((Probe _p) => { return _p.ProbeName.Equals(probeName); });
            if (p == null)
            {
                return false;
            }
            return true;
        }

        private Probe GetProbe(string probeName,bool autoNew = false)
        {
            Probe p = m_probes.Find((Probe _p) => { return _p.ProbeName.Equals(probeName); });
            // Because an existing match is searched for first, each name gets at most one probe.
            if (p == null && autoNew)
            {
                p = new Probe();
                p.Init(probeName);
                m_probes.Add(p);
            }
            else if(p == null)
            {
                throw new Exception("GetProbe() error. probeName didn't exist. probeName = " + probeName);
            }

            return p;
        }

        public override string ToString()
        {
            string s = "[ ProbeCount = " + m_probes.Count + "\n";
            foreach (Probe p in m_probes)
            {
                // Each probe's ToString lists its results on one tab-indented line.
                s += "\t" + p + "\n";
            }
            s += " ]";
            return s;
        }
    }
}
