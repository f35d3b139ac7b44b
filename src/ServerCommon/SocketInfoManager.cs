/*
 * Keeps the shared list of SocketInfo connections and hands them to worker threads, with every
 * list change made under ClientSocketListLock. A worker first registers its thread id, then calls
 * select, which walks the list round-robin from that thread's last stop. select returns the first
 * connection that is past its cooldown, not occupied and accepted by CanSelected for the selector
 * type, after marking it Selected and Occupied. A connection handed out stays occupied, and both
 * select methods skip it until its UnOccupied is called. NewSelect instead takes every free,
 * cooled-down connection at once. CloseAll closes and clears everything, and OnStop waits for the
 * list to become empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using LogUtil;
using NetMessageCommon;

namespace ServerCommon
{
    public class SocketInfoManager
    {
        /// <summary>
        /// socket列表锁定对象
        /// </summary>
        public object ClientSocketListLock = new object();

        /// <summary>
        /// ClientSocketList returns this live list, not a copy.
        /// </summary>
        private List<SocketInfo> m_clientSocketList = new List<SocketInfo>();
        public List<SocketInfo> ClientSocketList
        {
            get { return m_clientSocketList; }
        }

        /// <summary>
        /// Maps each registered thread id to the list index where that thread's last select
        /// stopped.
        /// </summary>
        private Dictionary<int, int> m_selectLastIndexs = new Dictionary<int, int>();

        private NetContextManager m_netContextManagerRef;
        public NetContextManager NetContextManagerRef
        {
            get { return m_netContextManagerRef; }
            set { m_netContextManagerRef = value; }
        }

        /// <summary>
        /// Only NewSelect uses this value. select uses each SocketInfo's own OccupiedIntervalTime
        /// instead.
        /// </summary>
        private int m_occupiedIntervalTime = SocketConstant.OccupiedIntervalTime;

        public int OccupiedIntervalTime
        {
            get { return m_occupiedIntervalTime; }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same thread id is registered twice.
        /// select returns null for a thread id that was never registered.
        /// </summary>
        public void RegisterThread(int threadId)
        {
            lock (this.ClientSocketListLock)
            {
                LogUtilServer.All.Info("RegisterThread. threadId = " + threadId.ToString());
                m_selectLastIndexs.Add(threadId, 0);
                foreach (var item in m_selectLastIndexs)
                {
                    LogUtilServer.All.Info("  key = " + item.Key.ToString() + " value = " + item.Value.ToString());
                }
            }
        }

        private int GetSelectLastIndex(int threadId)
        {
            // Throws KeyNotFoundException for an unregistered id. select checks ContainsKey before
            // calling this.
            return m_selectLastIndexs[threadId];
        }

        private void SetSelectLastIndex(int threadId, int index)
        {
            m_selectLastIndexs[threadId] = index;
        }

        public void SetOccupiedIntervalTime(int occupiedIntervalTime)
        {
            this.m_occupiedIntervalTime = occupiedIntervalTime;
        }

        /// <summary>
        /// 停止Recevier
        /// 等待所有链接移除
        /// </summary>
        public void OnStop()
        {
            //等待剩余的sender和logicProcesser都执行完毕
            while (m_clientSocketList.Count > 0)
            {
                // Polls about once per millisecond with no timeout, reading Count without the
                // lock, until other code has removed every connection.
                System.Threading.Thread.Sleep(1);
            }
            LogUtilServer.All.Info(">>> SocketServer stop all client socket");
        }

        /// <summary>
        /// 关闭所有的socket，并释放资源
        /// </summary>
        public void CloseAll()
        {
            // Under the lock, each connection is first marked WaitClose and then closed at once,
            // and the list is then emptied. A connection whose socket is already null has the
            // error caught and logged inside close().
            lock (ClientSocketListLock)
            {
                foreach (SocketInfo socketInfo in m_clientSocketList)
                {
                    socketInfo.WantToClose("SocketInfoManager.CloseAll()");
                    socketInfo.close();

                    LogUtilServer.All.Info("SocketInfoManager.CloseAll(). shutdown socket ...   " + socketInfo.flag);
                }
                m_clientSocketList.Clear();
            }
        }

        public void Add(SocketInfo info)
        {
            lock (ClientSocketListLock)
            {
                m_clientSocketList.Add(info);
            }
        }
        public void Remove(SocketInfo info)
        {
            lock (ClientSocketListLock)
            {
                // Removing a connection that is not in the list leaves the list unchanged.
                m_clientSocketList.Remove(info);
            }
        }

        /// <summary>
        /// Rules for each selector type. Receiver filters only Server connections in AsyncEvent
        /// mode: they need an AsyncUserToken, and a Failed one stays selectable only while its
        /// receive buffer still holds data. Sender never takes a Failed connection. LogicProcesser
        /// accepts every connection. Release takes only WaitClose or Failed connections.
        /// </summary>
        private bool CanSelected(SocketInfoSelectorType type, SocketInfo socketInfo)
        {
            if (type == SocketInfoSelectorType.Receiver)
            {
                if (socketInfo.socketInfoType == SocketInfoType.Server && SocketConstant.SocketModuleType == SocketModuleType.AsyncEvent)
                {
                    if (socketInfo.AsyncUserTokenRef == null)
                    {
                        return false;
                    }
                    if (socketInfo.SocketInfoStatus == SocketInfoStatus.Failed && (socketInfo.AsyncUserTokenRef == null || socketInfo.AsyncUserTokenRef.ReceiveBuffer.GetDataCount() == 0))
                    {
                        return false;
                    }
                }
            }
            else if (type == SocketInfoSelectorType.Sender)
            {
                if (socketInfo.SocketInfoStatus == SocketInfoStatus.Failed)
                { return false; }
                // With an empty send queue, a connection is still selected when a repair send is
                // pending. A Client connection is also selected once its heartbeat interval has
                // passed, so the sender can issue a heartbeat; a Server connection is not.
                if (socketInfo.SendMessageQ.Count == 0)
                {//发送队列没有需要发送的的情况下
                    if (socketInfo.NetContext != null)
                    {
                        if (socketInfo.NetContext.RequestRepairSendMessage != null
                            || socketInfo.NetContext.ResponseRequestRepairSendMessage != null)
                        {//有需要补发的
                            return true;
                        }
                    }

                    if (socketInfo.socketInfoType == SocketInfoType.Client)
                    {
                        //心跳间隔时间内
                        if (TimeUtil.TimeSpanInSecond(socketInfo.lastHeartBeatTime, TimeUtil.NowDateTime()) <= socketInfo.HeartBeatIntervalTime)
                        { return false; }
                    }
                    else
                    { return false; }
                }
            }
            else if (type == SocketInfoSelectorType.LogicProcesser)
            {
            }
            else if (type == SocketInfoSelectorType.Release)
            {
                if (socketInfo.SocketInfoStatus != SocketInfoStatus.WaitClose && socketInfo.SocketInfoStatus != SocketInfoStatus.Failed)
                { return false; }
            }
            return true;
        }

        /// <summary>
        /// 轮流的方式选中一个CanbeRecevie为true的socketInfo
        /// </summary>
        /// <returns></returns>
        public SocketInfo select(SocketInfoSelectorType type, int threadId)
        {
            // The scan starts just after this thread's last index, or at 0 when that index is at
            // or past the end. For example, with 5 connections a last index of 4 starts at 0, and
            // 1 starts at 2. One call scans only to the end of the list and does not wrap around.
            // On a miss it stores Count, so the next call starts at 0.
            lock (this.ClientSocketListLock)
            {
                int i = -1;
                try
                {
                    int lastIndex;
                    int curIndex;
                    if (!m_selectLastIndexs.ContainsKey(threadId))
                    {
                        return null;
                    }
                    lastIndex = GetSelectLastIndex(threadId);
                    if (lastIndex + 1 >= m_clientSocketList.Count)
                    {
                        curIndex = 0;
                    }
                    else
                    {
                        curIndex = lastIndex + 1;
                    }
                    i = curIndex;
                    for (; i < m_clientSocketList.Count; i++)
                    {
                        SocketInfo socket = m_clientSocketList[i];
                        // Cooldown in milliseconds: the connection is skipped for this type until
                        // OccupiedIntervalTime has passed since its last UnOccupied for the same
                        // type.
                        if (TimeUtil.NowMilliSecondsFast - socket.LastUnoccupiedTimeTicks[(int)type] < socket.OccupiedIntervalTime)
                        {//还不用进行这个类型的操作，还在冷却
                            continue;
                        }
                        if (socket.IsOccupied)
                        {//已经被占用
                            if (socket.LastOccupiedSocketInfoSelectorType == type && socket.LastOccupiedThreadId == threadId)
                            {
                                LogUtilServer.All.Debug("[ERROR] Owner occupy the occupied socketInfo. owner = " + socket.LastOccupiedSocketInfoSelectorType + " owner threadId = " + socket.LastOccupiedThreadId);
                            }
                            continue;
                        }
                        if (!CanSelected(type, socket))
                        {
                            continue;
                        }
                        // Selected runs before Occupied, so the counters and check time are
                        // updated for the thread that now holds the connection.
                        socket.Selected(type);
                        socket.Occupied(type, threadId);
                        curIndex = i;
                        SetSelectLastIndex(threadId, curIndex);
                        return socket;
                    }
                    SetSelectLastIndex(threadId, i);
                    return null;
                }
                catch (Exception ex)
                {
                    LogUtilServer.All.Info("type = " + type + " threadId = " + threadId + " i = " + i);
                    LogUtilServer.All.Info("m_selectLastIndexs.Count = " + m_selectLastIndexs.Count);
                    foreach (var item in m_selectLastIndexs)
                    {
                        LogUtilServer.All.Info("  key = " + item.Key.ToString() + " value = " + item.Value.ToString());
                    }
                    LogUtilServer.All.Error(ex.Message, ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes every connection that is not occupied and past the cooldown, without CanSelected
        /// or Selected. It only resets that type's counter and occupies each one. The time is read
        /// once, before the lock. For example, with curTime 10000 and an interval of 50 the cutoff
        /// is 9950: a stamp of 9960 is skipped and 9950 is taken.
        /// </summary>
        public List<SocketInfo> NewSelect(SocketInfoSelectorType type, int threadId)
        {
            List<SocketInfo> list = new List<SocketInfo>();
            long curTime = TimeUtil.NowMilliSecondsFast;
            long curTimeBeforeIntervalTime = curTime - this.OccupiedIntervalTime;
            lock (this.ClientSocketListLock)
            {
                foreach (SocketInfo socket in m_clientSocketList)
                {
                    if (socket.IsOccupiedFastOnlyRead == 1)
                    {
                        continue;
                    }
                    int t = (int)type;
                    if (socket.LastUnoccupiedTimeTicks[t] > curTimeBeforeIntervalTime)
                    {
                        continue;
                    }
                    socket.SocketSelectorTypeCounter[t] = 0;
                    socket.Occupied(type, threadId);
                    list.Add(socket);
                }
            }
            return list;
        }
    }
}
