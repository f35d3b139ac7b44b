/*
 * Holds one shared list of XService objects, reached through the lazily created Instance.
 * AddService and RemoveService change the list under a lock on it. StopAll stops the services
 * group by group, according to each one's StopPrior.
 */
using NetMessageCommon;
using System.Collections.Generic;
namespace ClientServerCommon
{
    public class XServiceManager
    {
        private List<XService> xserviceList = new List<XService>();
        protected static XServiceManager instance;
        public static XServiceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new XServiceManager();
                }
                return instance;
            }
        }
        public void StopAll()
        {
            // Groups follow the order in which Enum.GetValues returns the XPrior values, so a
            // service with an earlier value stops before any service with a later one.
            System.Array priors = System.Enum.GetValues(typeof(XPrior));
            foreach (XPrior e in priors)
            {
                LogUtilServer.All.InfoFormat("Stop All Service : <{0}> ", e);
                foreach (XService process in xserviceList)
                {
                    if (process.StopPrior == e)
                    {
                        process.Stop();
                    }
                }
            }
        }

        // 添加服务
        public void AddService(XService service)
        {
            lock (xserviceList)
            {
                xserviceList.Add(service);
            }
        }

        // 删除服务
        public void RemoveService(XService service)
        {
            lock (xserviceList)
            {
                xserviceList.Remove(service);
            }
        }

        // 获取服务
        public XService GetService(XService service)
        {
            // Returns the matching entry, or null when no entry matches.
            return xserviceList.Find(p => p == service);
        }
    }
}
