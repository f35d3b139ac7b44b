/*
 * Keeps the live contexts in a map keyed by each context's mark, with one context per mark, plus a
 * list of contexts waiting to be dropped. Bind decides whether an incoming context becomes the
 * live one for its mark, whether an authed old context is reused on reconnect, or whether the
 * incoming one is rejected. It then binds the socket and queues the handshake messages. The three
 * Check methods work as stages: CheckSocketInfoDisconnect stamps disconnect times,
 * CheckNeedRemoveNetContext moves contexts that stayed disconnected too long out of the map, and
 * CheckRemoveNetContext lets them leave the wait list after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetMessageCommon;

namespace ServerCommon
{
    public class NetContextManager
    {
        private Dictionary<string, NetContext> m_netContextMap = new Dictionary<string, NetContext>();
        public List<NetContext> m_waitRemoveNetContextList = new List<NetContext>();
        public Dictionary<string, NetContext> NetContextMap
        {
            get { return m_netContextMap; }
        }
        public List<NetContext> WaitRemoveNetContextList
        {
            get { return m_waitRemoveNetContextList; }
        }


        /// <summary>
        /// Dictionary.Add throws ArgumentException if the mark is already present, so the old
        /// holder must leave the map first, as Bind arranges through WantToRemoveNetContext. A
        /// forced mark is only logged and is still added.
        /// </summary>
        public void AddNetContext(NetContext netContext)
        {
            if (netContext.GetNetContextMark().Contains(NetContext.FORCE_MARK_PREFIX))
            {
                LogUtilServer.All.Error("Very serious error. Want to Add an NetContext with a invalid Mark. " + netContext.Flag);
            }

            this.m_netContextMap.Add(netContext.GetNetContextMark(), netContext);
            LogUtilServer.All.Info("NetContextManager.AddNetContext " + netContext.GetNetContextMark());
        }

        /// <summary>
        /// Returns null when no context holds the mark.
        /// </summary>
        public NetContext GetNetContext(string netContextMark)
        {
            if (!m_netContextMap.ContainsKey(netContextMark))
            {
                return null;
            }
            return m_netContextMap[netContextMark];
        }

        /// <summary>
        /// Only the map is cleared; contexts already in the wait-remove list stay there.
        /// </summary>
        public void Clear()
        {
            this.NetContextMap.Clear();
        }





        /// <summary>
        /// Returns false when the incoming context is rejected, and that context is then scheduled
        /// for removal. Otherwise bindNetContext is the context the socket ends up bound to: either
        /// the incoming one or, on reconnect, the existing authed one.
        /// </summary>
        public bool Bind(NetContext netContext, SocketInfo socketInfo, bool isServer, bool isReconnect, out NetContext bindNetContext)
        {
            bindNetContext = null;
            NetContext oldNetContext = null;
            // When no context holds the mark, a reconnect has nothing to resume and fails, while a
            // fresh connection registers the incoming context.
            if (!m_netContextMap.TryGetValue(netContext.GetNetContextMark(), out oldNetContext))
            {
                if (isReconnect)
                {
                    WantToRemoveNetContext(netContext, "isReconnect = true, but without old NetContext. " + netContext.Flag);
                    return false;
                }
                else
	            {
		            AddNetContext(netContext);
                    bindNetContext = netContext;
	            }
            }
            else
            {
                // Binding the same context again returns early: the socket is not rebound and no
                // handshake messages are queued.
                if (oldNetContext == netContext)
                {
                    bindNetContext = netContext;
                    LogUtilServer.All.Info("NetContextManager. Want to Bind, but netContext has bind yet. Didn't bind again." + netContext.Flag);
                    return true;
                }

                if (isReconnect)
                {
                    // A reconnect can resume only an Authed old context. Otherwise the incoming
                    // context is dropped and the old one is left as it is.
                    switch (oldNetContext.NetContextStatus)
                    {
                        case NetContextStatus.New:
                        case NetContextStatus.WaitAuthing:
                        case NetContextStatus.WaitRemove:
                            LogUtilServer.All.Error("NetContextManager. Old NetContext not in Authed. isReconnect = true Old = [" + oldNetContext.Flag + "] New = [" + netContext.Flag + "]"); 
                            WantToRemoveNetContext(netContext, "isReconnect = true, and has old NetContext. but NetContextStatus != Authed");
                            return false;
                        case NetContextStatus.Authed:
                            break;
                    }


                    // Detaches the old socket; the old context keeps its place in the map, and
                    // WantToRemoveNetContext on the new context leaves that entry alone.
                    oldNetContext.SocketInfo.UnBindNetContext(true);

                    WantToRemoveNetContext(netContext, "NetContextManager. isReconnect = true. use old NetContext. Old = [" + oldNetContext.Flag + "] New = [" + netContext.Flag + "]");

                    bindNetContext = oldNetContext;
                }
                else
                {
                    // Without reconnect, an Authed old context is replaced. It is scheduled for
                    // removal first, which frees its map entry for AddNetContext.
                    switch (oldNetContext.NetContextStatus)
                    {
                        case NetContextStatus.New:
                        case NetContextStatus.WaitAuthing:
                        case NetContextStatus.WaitRemove:
                            LogUtilServer.All.Error("NetContextManager. Old NetContext not in Authed. isReconnect = false Old = [" + oldNetContext.Flag + "] New = [" + netContext.Flag + "]");
                            WantToRemoveNetContext(netContext, "isReconnect = false, and has old NetContext. but NetContextStatus != Authed");
                            return false;

                        case NetContextStatus.Authed:
                            WantToRemoveNetContext(oldNetContext, "Replace with new NetContext " + netContext.Flag);
                            AddNetContext(netContext);
                            bindNetContext = netContext;
                            break;
                    }

                }
	        }


            // The old context's socket is detached here, with false, only when that context is
            // being replaced. On reconnect its socket was already detached above with true.
            if (oldNetContext != null && bindNetContext != oldNetContext)
            {
                SocketInfo oldSocketInfo = oldNetContext.SocketInfo;
                oldSocketInfo.UnBindNetContext(false);
            }

            // 绑定关系已经修改，立刻执行，
            socketInfo.BindNetContext(bindNetContext, isServer, "NetContextManager.Bind()");

            // Servers announce the result. The guid sent is that of the incoming context even when
            // the old one is reused; the old guid is added only in that reuse case.
            if (isServer)
            {
                NetMessageCommon.ServerAuthCompleted msg = new NetMessageCommon.ServerAuthCompleted();
                msg.serverNetContextGuid = netContext.Guid.ToString();
                msg.result = true;
                msg.isReconnect = isReconnect;

                if (oldNetContext != null && bindNetContext == oldNetContext)
                {
                    msg.oldClientNetContextGuid = oldNetContext.Guid.ToString();
                }

                bindNetContext.sendMessage(msg, false);
            }


            // Reconnects ask the peer to validate the last send serial number and type, while
            // fresh binds tell the peer to sync to them. Both messages go through sendMessage, so
            // they are queued like any other message.
            if (isReconnect)
            {
                NetMessageCommon.ValidateLastSendSerialNumber msg = new NetMessageCommon.ValidateLastSendSerialNumber();
                msg.sendNetContextGuid = bindNetContext.Guid.ToString();
                msg.lastSendSerialNumber = bindNetContext.LastSendSerialNumber;
                msg.lastSendMessageType = bindNetContext.LastSendMessageType;

                bindNetContext.sendMessage(msg, false);
            }
            else
            {
                NetMessageCommon.SyncLastSendSerialNumber msg = new NetMessageCommon.SyncLastSendSerialNumber();
                msg.sendNetContextGuid = bindNetContext.Guid.ToString();
                msg.lastSendSerialNumber = bindNetContext.LastSendSerialNumber;
                msg.lastSendMessageType = bindNetContext.LastSendMessageType;

                bindNetContext.sendMessage(msg, false);
            }

            return true;
        }

        /// <summary>
        /// The wait list filled here is what CheckRemoveNetContext later trims once the removal
        /// timeout passes.
        /// </summary>
        public void WantToRemoveNetContext(NetContext netContext, string reason)
        {
            this.WaitRemoveNetContextList.Add(netContext);
            // Only this context leaves the map; another context that holds the same mark stays.
            if (GetNetContext(netContext.GetNetContextMark()) == netContext)
            {
                this.NetContextMap.Remove(netContext.GetNetContextMark());
            }

            netContext.WantToRemove(reason);
        }

        /// <summary>
        /// Must run before CheckNeedRemoveNetContext, so that disconnected contexts have a start
        /// time to measure the timeout from.
        /// </summary>
        public void CheckSocketInfoDisconnect()
        {
            foreach (var kvPair in NetContextMap)
            {
                kvPair.Value.CheckSocketInfoDisconnect();
            }
        }

        /// <summary>
        /// Candidates are collected first and removed from the map in a second loop, because
        /// removing from a Dictionary while enumerating it throws InvalidOperationException.
        /// Contexts already in WaitRemove are skipped. Returns the contexts removed in this call.
        /// </summary>
        public List<NetContext> CheckNeedRemoveNetContext(DateTime now)
        {
            List<NetContext> ncList = new List<NetContext>();
            ///正常的NetContext中，如果发现SocketInfo断线超过时间限制，那么就设置为Remove
            ///后面的自动移除机制就会启动
            foreach (var kvPair in NetContextMap)
            {
                NetContext nc = kvPair.Value;
                if (nc.NetContextStatus != NetContextStatus.WaitRemove)
                {
                    if (nc.IsSocketInfoDisconnected() && nc.IsSocketInfoDisconnectTimeOut(now, SocketConstant.NetContextSocketInfoDisconnectTimeOutLimit))
                    {
                        nc.WantToRemove("NetContextManager. IsSocketInfoDisconnectTimeOut. " + nc.Flag);
                        ncList.Add(nc);
                    }
                }
            }

            foreach (var nc in ncList)
            {
                WantToRemoveNetContext(nc, "NetContextManager. IsSocketInfoDisconnectTimeOut" + nc.Flag);
            }

            return ncList;
        }

        /// <summary>
        /// A context leaves the wait list once NetContextRemoveTimeOutLimit seconds have passed
        /// since its WantToRemove. Entries not in WaitRemove are logged and kept. Removal happens
        /// after the loop for the same enumeration reason as above.
        /// </summary>
        public void CheckRemoveNetContext(DateTime now)
        {
            List<NetContext> removeList = new List<NetContext>();
            foreach (var nc in WaitRemoveNetContextList)
            {
                if (nc.NetContextStatus == NetContextStatus.WaitRemove)
                {
                    if (nc.IsWantToRemoveTimeOut(now, SocketConstant.NetContextRemoveTimeOutLimit))
                    {
                        removeList.Add(nc);
                    }
                }
                else
                {
                    LogUtilServer.All.Error("Very serious error. CheckRemoveNetContext " + nc.Flag);
                }
            }

            foreach (var nc in removeList)
            {
                WaitRemoveNetContextList.Remove(nc);
                LogUtilServer.All.Info("NetContextManager. RemoveNetContext. " + nc.Flag);
            }
        }
    }
}
