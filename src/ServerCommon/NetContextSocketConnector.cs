/*
 * A client-side context that connects out to a server. It holds the target domain and port, the
 * message used for the first authentication, the message types that count as auth messages, and
 * the reconnect settings and failure counter. Its mark defaults to the shared single-instance
 * mark, so a manager holds only one such connector unless SetClientMark gives each connector its
 * own mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game7Util;

namespace ServerCommon
{
    public class NetContextSocketConnector : NetContext
    {
        /// <summary>
        /// Default number of seconds for ReconnectIntervalLimit.
        /// </summary>
        private static readonly double RECONNECT_INTERVAL_SECOND = 1;

        private string m_clientMark;
        public string Domain
        {
            get { return m_domain; }
        }
        public string ServerIP
        {
            get { return m_serverIP; }
        }
        private string m_domain;
        private string m_serverIP;
        private int m_serverPort;




        public int ServerPort
        {
            get { return m_serverPort; }
        }

        /// <summary>
        /// Stays at MinValue until a caller sets it, which means no connection time has been
        /// recorded.
        /// </summary>
        private DateTime m_lastConnectTime = DateTime.MinValue;
        private bool m_needAutoReconnect;
        private List<NetMessageCommon.MessageType> m_isAuthingMessageTypes = new List<NetMessageCommon.MessageType>();
        private object m_firstAuthMessage; //首次连接服务器后，需要做权限验证用的消息结构
        private int m_reconnectFailedCount;
        private double m_reconnectIntervalLimit = RECONNECT_INTERVAL_SECOND;

        public bool NeedAutoReconnect
        {
            get { return m_needAutoReconnect; }
        }

        public object FirstAuthMessage
        {
            get { return m_firstAuthMessage; }
        }



        public int ReconnectFailedCount
        {
            get { return m_reconnectFailedCount; }
        }

        public DateTime LastConnectTime
        {
            get { return m_lastConnectTime; }
            set { m_lastConnectTime = value; }
        }

        public double ReconnectIntervalLimit
        {
            get { return m_reconnectIntervalLimit; }
        }


        public override void OnInit()
        {
        }


        /// <summary>
        /// GetNetContextMark reads this once and caches it, so SetClientMark after that has no
        /// effect until ResetNetContextMark is called.
        /// </summary>
        public override string OnGetNetContextMark()
        {
            if (m_clientMark == null)
            {
                return NET_CONTEXT_MARK_ONLY_ONE;
            }

            return m_clientMark;
        }

        /// <summary>
        /// Only message types registered through AddAuthingMessageType count as auth messages.
        /// </summary>
        public override bool OnIsAuthNetMessage(ClientServerCommon.NetMessage msg)
        {
            if (m_isAuthingMessageTypes.Contains(msg.MessageId))
            {
                return true;
            }
            return false;
        }

        public override void OnBeforeCheckNetContextWaitSendMessage()
        {
        }



        public void SetClientMark(string clientMark)
        {
            m_clientMark = clientMark;
        }



        public void SetFirstAuthMessage(object firstNetMessage)
        {
            m_firstAuthMessage = firstNetMessage;
        }

        public void SetServerDomainAndPort(string domain, int port)
        {
            m_domain = domain;
            m_serverPort = port;
        }

        public void AddAuthingMessageType(NetMessageCommon.MessageType messageType)
        {
            m_isAuthingMessageTypes.Contains(messageType);
            m_isAuthingMessageTypes.Add(messageType);
        }


        public void SetNeedAutoReconnect(bool needAutoReconnect)
        {
            this.m_needAutoReconnect = needAutoReconnect;
            LogUtilServer.All.Info(this.Flag + " NeedAutoReconnect = " + this.NeedAutoReconnect);
        }



        /// <summary>
        /// The counter keeps growing until ResetReconnectFailedCount sets it back to 0.
        /// </summary>
        public void IncreaseReconnectFailedCount()
        {
            m_reconnectFailedCount++;
        }

        public void ResetReconnectFailedCount()
        {
            m_reconnectFailedCount = 0;
        }
    }
}
