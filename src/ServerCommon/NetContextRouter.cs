/*
 * Base for routers that decide where a network message goes and pass it on. A router is bound to
 * its own NetChannel and a numeric context mark. BelongsLocalRouter tells whether a message
 * targets this router, Transmit forwards a message that already carries a source and a target, and
 * Post builds a new message. Post takes the target mark from a fixed RouterList when one is set,
 * and otherwise from OnGetTargetNetContextMark. Both paths then ask OnGetNextTransferInfo for the
 * next hop, which by default is the target itself, and hand delivery to the subclass through
 * OnDeliverForTransmit or OnDeliverForPost.
 */
using System;

using ClientServerCommon;
using NetMessageCommon;

namespace ServerCommon
{
    /// <summary>
    /// 为了现在Peer概念一个peer对应多个通讯单位，所以把路由功能独立出来。
    /// NetContextRouter的作用：（一个Peer可以创建多个Router，每个Router负责一种路由（fix、round, hash等））
    /// 1、确认netMessage需要送往的本地目标。主要是Client/GameServer
    /// 2、如果不是自己的网络消息，则进行转发。
    /// 3、主动post消息。
    /// </summary>
    public abstract class NetContextRouter
    {
        public System.Guid Guid { get { return m_guid; } }
        /// <summary>
        /// A new Guid per instance, shown in Flag to tell router instances apart in the logs.
        /// </summary>
        private System.Guid m_guid = System.Guid.NewGuid();

        public string Flag
        {
            get
            {
                // Built on first use and then cached, so it keeps the channel seen at that moment;
                // the mark is not part of it, so ForceResetLocalRouterNetContextMark leaves it
                // unchanged.
                if (m_flag == null)
                {
                    m_flag = "[NetContextRouter][" + Guid + "][" + LocalRouterNetChannel + "]";
                }
                return m_flag;
            }
        }
        private string m_flag;

        public NetContextRouter(NetMessageCommon.NetChannel netChannel, long localRouterNetContextMark)
        {
            m_localRouterNetChannel = netChannel;
            // Both fields are set before the log line reads Flag; otherwise the cached Flag would
            // keep an unset channel.
            m_localRouterNetContextMark = localRouterNetContextMark;
            LogUtilServer.All.Info(Flag + "NetContextRouter(). LocalRouterNetChannel = " + LocalRouterNetChannel + " LocalRouterNetContextMark = " + LocalRouterNetContextMark + " ");
        }

        public NetChannel LocalRouterNetChannel { get { return m_localRouterNetChannel; } }// 本身路由对应的NetChannel
        private NetChannel m_localRouterNetChannel;

        /// <summary>
        /// localRouterNetContextMark基于routermanager的构造算法来确认。
        /// </summary>
        public long LocalRouterNetContextMark { get { return m_localRouterNetContextMark; } }// 本身路由对应的具体ConnectionId, 用255以内的值即可
        private long m_localRouterNetContextMark;
        public void ForceResetLocalRouterNetContextMark(long newLocalRouterNetContextMark)
        {
            LogUtilServer.All.Info(Flag + "ForceResetLocalRouterNetContextMark.  " + LocalRouterNetContextMark + " -> " + newLocalRouterNetContextMark);
            // Changes which messages BelongsLocalRouter accepts, because that method compares
            // against this mark.
            m_localRouterNetContextMark = newLocalRouterNetContextMark;
        }


        /// <summary>
        /// 确认是否是属于本地路由的
        /// </summary>
        public bool BelongsLocalRouter(ClientServerCommon.NetMessage netMessage)
        {
            if (netMessage.HasAppointTarget == false)
            {
                // A message with no appointed target is treated as local.
                return true;
            }
            // Both the channel and the context mark must match this router.
            return ((netMessage.TargetNetChannel == LocalRouterNetChannel) && (netMessage.TargetNetContextMark == LocalRouterNetContextMark));
        }

        protected virtual void OnSetRoute(NetMessage netMessage)
        {

        }

        /// <summary>
        /// 对消息应用路由规则,决定是不是自己的消息的逻辑
        /// </summary>
        public void SetRoute(NetMessage netMessage)
        {
            // The routing rules come from the subclass alone, because the base OnSetRoute does
            // nothing.
            OnSetRoute(netMessage);
        }

        /// <summary>
        /// 转发一个msg
        /// </summary>
        public void Transmit(NetMessage netMessage)
        {
            // Forwarding needs both ends set; a message without them throws instead of being
            // dropped.
            if ((netMessage.HasAppointSource == false) || (netMessage.HasAppointTarget == false))
            {
                throw new Exception(Flag + "Route info broken.  " + netMessage.ToStringDetail());
            }

            NetChannel nextTransferNetChannel;
            long nextTransferNetContextMark;
            // The next hop is worked out from the message's final target; with the default
            // OnGetNextTransferInfo it is the target itself.
            if (GetNextTransferInfo(netMessage.TargetNetChannel, netMessage.TargetNetContextMark, out nextTransferNetChannel, out nextTransferNetContextMark) == false)
            {
                throw new Exception(Flag + "Route next transfer invalid. broken.  targetNetChannel = " + netMessage.TargetNetChannel  + " targetNetContextMark = " + netMessage.TargetNetContextMark);
            }

            OnDeliverForTransmit(netMessage, nextTransferNetChannel, nextTransferNetContextMark);

            // The message text is built only at the Debug log level.
            if (LogUtilServer.LogLevelSetting == NetMessageCommon.LogLevel.Debug)
            {
                LogUtilServer.All.DeepDebug(Flag + "NetContextRouter Transmit.  " + netMessage.ToString());
            }
        }

        protected abstract void OnDeliverForTransmit(NetMessage netMessage, NetChannel nextTransferNetChannel, long nextTransferNetContextMark);


        /// <summary>
        /// 主动路由，构建一个netmessage，送给目标.会根据配置的路由规则，自动确定targetNetContextMark。目标NetChannel是指具体对应的Router
        /// </summary>
        public NetMessage Post(NetChannel targetNetChannel, long param, object msg)
        {
            long targetNetContextMark;
            // A fixed RouterList, when one is set, overrides the computed marks and param goes
            // unused; a channel missing from the list throws.
            if (SelfFixedPostRouterList != null)
            {
                // Find returns the first unit with that channel, so any later duplicates are
                // ignored.
                RouterUnit postUnit = SelfFixedPostRouterList.units.Find(p => p.netChannel == targetNetChannel);
                if (postUnit == null)
                {
                    throw new Exception(Flag + "SelfFixedPostRouterList don't have.  targetNetChannel = " + targetNetChannel);
                }
                targetNetContextMark = postUnit.netContextMark;
            }
            else
            {
                // Without a fixed list, the subclass maps param to a mark; a return of IntInvalid
                // means there is no route, and it throws below.
                targetNetContextMark = GetTargetNetContextMark(LocalRouterNetChannel, targetNetChannel, param);
            }

            if (targetNetContextMark == ConstantUtil.IntInvalid)
            {
                throw new Exception(Flag + "Route target finiallyMark invalid. broken.  targetNetChannel = " + targetNetChannel + " param = " + param);
            }

            return PostDirectly(targetNetChannel, targetNetContextMark, msg);
        }

        public NetMessage PostDirectly(NetChannel targetNetChannel, long targetNetContextMark, object msg)
        {
            long finiallyMark = targetNetContextMark;
            // IntInvalid, -1, means there is no target, and it is rejected before any routing
            // takes place.
            if (finiallyMark == ConstantUtil.IntInvalid)
            {
                throw new Exception(Flag + "Route target finiallyMark invalid. broken.  targetNetChannel = " + targetNetChannel + " targetNetContextMark = " + targetNetContextMark);
            }

            NetChannel nextTransferNetChannel;
            long nextTransferNetContextMark;
            if (GetNextTransferInfo(targetNetChannel, finiallyMark, out nextTransferNetChannel, out nextTransferNetContextMark) == false)
            {
                LogUtilServer.All.Error(Flag + "Route next transfer invalid. broken.  targetNetChannel = " + targetNetChannel + " finiallyMark = " + finiallyMark + " " + CommonUtil.GetObjectPropertyValueToString(msg));
                // Unlike Transmit, a missing next hop is logged and null is returned, so callers
                // must check the result.
                return null;
            }
           
            // The subclass builds and sends the message, and its return value is passed on to the
            // caller.
            NetMessage newMsg = OnDeliverForPost(targetNetChannel, finiallyMark, msg, nextTransferNetChannel, nextTransferNetContextMark);

            if (LogUtilServer.LogLevelSetting == NetMessageCommon.LogLevel.Debug)
            {
                LogUtilServer.All.DeepDebug(Flag + "NetContextRouter Post msg. ");
            }
            return newMsg;
        }

        protected abstract NetMessage OnDeliverForPost(NetChannel targetNetChannel, long targetNetContextMark, object msg, NetChannel nextTransferNetChannel, long nextTransferNetContextMark);

        protected long GetTargetNetContextMarkByFixedPostRouterList(NetChannel targetNetChannel)
        {
            // Throws both when no fixed list is set and when the channel is not in the list, so it
            // never returns IntInvalid.
            if (SelfFixedPostRouterList != null)
            {
                RouterUnit postUnit = SelfFixedPostRouterList.units.Find(p => p.netChannel == targetNetChannel);
                if (postUnit == null)
                {
                    throw new Exception(Flag + "SelfFixedPostRouterList don't have. targetNetChannel = " + targetNetChannel);
                }
                return postUnit.netContextMark;
            }
            else
            {
                throw new Exception(Flag + "SelfFixedPostRouterList uninit. targetNetChannel = " + targetNetChannel);
            }
        }

        protected long GetTargetNetContextMark(NetChannel self, NetChannel target, long param)
        {
            return OnGetTargetNetContextMark(self, target, param);
        }

        /// <summary>
        /// 获得下次转发信息
        /// </summary>
        /// <param name="targetNetChannel"></param>
        /// <param name="targetNetContextMark"></param>
        /// <param name="nextTransferNetChannel"></param>
        /// <param name="nextTransferNetContextMark"></param>
        protected bool GetNextTransferInfo(NetChannel targetNetChannel, long targetNetContextMark, out NetChannel nextTransferNetChannel, out long nextTransferNetContextMark)
        {
            return OnGetNextTransferInfo(targetNetChannel, targetNetContextMark, out nextTransferNetChannel, out nextTransferNetContextMark);
        }

        protected abstract long OnGetTargetNetContextMark(NetChannel self, NetChannel target, long userId);
        protected virtual bool OnGetNextTransferInfo(NetChannel targetNetChannel, long targetNetContextMark, out NetChannel nextTransferNetChannel, out long nextTransferNetContextMark)
        {
            // By default the message goes straight to the target with no intermediate hop.
            nextTransferNetChannel = targetNetChannel;
            nextTransferNetContextMark = targetNetContextMark;
            return true;
        }



        public RouterList GenerateRouterListForNetChannel(NetChannel netChannel, long param)
        {
            RouterList resultRouterList = new RouterList();

            // Asks the subclass for a mark from netChannel to every NetChannel value; channels
            // that yield IntInvalid are left out, so the list holds only reachable channels, in
            // enum order.
            foreach (NetChannel temp in Enum.GetValues(typeof(NetChannel)))
            {
                long netContextMark = OnGetTargetNetContextMark(netChannel, temp, param);
                if (netContextMark != ConstantUtil.IntInvalid)
                {
                    RouterUnit unit = new RouterUnit();
                    unit.netChannel = temp;
                    unit.netContextMark = netContextMark;
                    resultRouterList.units.Add(unit);
                }
            }

            return resultRouterList;
        }

        public void SetSelfFixedPostRouterList(RouterList routerList)
        {
            // Once a list is set, Post uses it for every target; passing null brings back the
            // computed marks.
            m_selfFixedPostRouterList = routerList;
        }

        public RouterList SelfFixedPostRouterList { get { return m_selfFixedPostRouterList; } }
        private RouterList m_selfFixedPostRouterList;
    }
}
