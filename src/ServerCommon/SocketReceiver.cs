/*
 * Reads bytes from each connection, decodes them into NetMessage objects and queues them for the
 * application, while also enforcing heartbeat timeouts and handling connection-level control
 * messages. Each OnRun asks the shared SocketInfoManager for this thread's receiver work and calls
 * Process on every SocketInfo. Process first checks heartbeat age, then gets bytes from
 * ReadReceiveBuff, either from the socket or from the IOCP token's buffer, and decodes them.
 * Sequence and repair control messages update the NetContext and are not queued, while ordinary
 * messages must pass authentication and serial-number checks before entering ReceiveMessageQ.
 * Repair requests stored here are sent later by SocketSender.
 */
using ClientServerCommon;

using NetMessageCommon;

using System;
using System.Collections.Generic;

namespace ServerCommon
{
    /// <summary>
    /// socket接收类
    /// 
    /// </summary>
    public class SocketReceiver : XService
    {
        /// <summary>
        /// OnRun, OnDynamicCalculateStepCount and OnNewWorkThread all dereference this field, so
        /// Set has to run before them.
        /// </summary>
        private SocketInfoManager socketInfoManager;
        private MessageRegister messageRegister;

        //heartbeat
        private double m_heartBeatIntervalTime = SocketConstant.HeartBeatIntervalTime;



        /// <summary>
        /// 取得服务类型
        /// </summary>
        /// <returns></returns>
        public override XServiceType GetServiceType()
        {
            return XServiceType.SocketReceiver;
        }

        /// <summary>
        ///  启动
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool OnStart()
        {
            return true;
        }

        /// <summary>
        ///  停止
        /// 
        /// </summary>
        public override void OnStop()
        {

        }

        protected override int OnDynamicCalculateStepCount()
        {
            // With 0 connections the count is 1, and with 250 it is 250, so it follows the
            // connection list but never drops below 1.
            int objectCount = socketInfoManager.ClientSocketList.Count;
            int countOfStepping = Math.Max(1, objectCount);

            return countOfStepping;
        }

        /// <summary>
        ///  运行
        /// 
        /// </summary>
        public override void OnRun()
        {
            //1.1 取得本次工作的 socketinfo
            List<SocketInfo> socketInfoList = socketInfoManager.NewSelect(SocketInfoSelectorType.Receiver, CurrentThreadId);
            // NewSelect is given the id this thread registered through OnNewWorkThread, so the
            // selection can depend on which worker asks.
            foreach (SocketInfo socketInfo in socketInfoList)
            {
                Process(socketInfo);
            }
        }

        public void Process(SocketInfo socketInfo)
        {
                try
                {
                    // Check huge heart beat time out
                    if (socketInfo.socketInfoType == SocketInfoType.Server)
                    {
                        // On the server side the connection fails when the last heartbeat time is
                        // older than HeartBeatLimitPeriod intervals. For example, with an interval
                        // of 10 seconds and a limit of 3, a gap of 31 seconds fails it. The pass
                        // still goes on to read whatever is pending.
                        if (TimeUtil.TimeSpanInSecond(socketInfo.lastHeartBeatTime, TimeUtil.NowDateTime()) > SocketConstant.HeartBeatLimitPeriod * m_heartBeatIntervalTime)
                        {
                            socketInfo.SetFailed();
                            LogUtilServer.All.Error("HeartBeat TimeOut. server close this socket. " + socketInfo.flag);
                        }
                    }
                    if (socketInfo.socketInfoType == SocketInfoType.Client)
                    {
                        // The sender sets waitLastHeartBeatReturn and resets lastHeartBeatTime
                        // when it sends a client heartbeat. This check therefore measures how long
                        // the reply has been outstanding, against HeartBeatFeedbackTimeOut
                        // seconds.
                        if (socketInfo.waitLastHeartBeatReturn)
                        {
                            if (TimeUtil.TimeSpanInSecond(socketInfo.lastHeartBeatTime, TimeUtil.NowDateTime()) > SocketConstant.HeartBeatFeedbackTimeOut)
                            {
                                socketInfo.SetFailed();
                                LogUtilServer.All.Error("HeartBeatFeedback TimeOut. client close this socket. " + socketInfo.flag);
                            }
                        }
                    }


                    //读取receive缓冲区
                    DateTime timeOfStart = TimeUtil.NowDateTime();
                    int receiveNumber;
                    // A null result means there was nothing to read, or the connection was closed
                    // and already marked failed. Otherwise receiveNumber is always above zero.
                    byte[] receiveByteBuffer = ReadReceiveBuff(socketInfo, out receiveNumber);
                    if (receiveByteBuffer == null)
                    {
                        return;
                    }

                    if (receiveNumber > 0)
                    {

                        // Only the first receiveNumber bytes of the buffer are valid, so the count
                        // is passed along with the buffer and the receive register.
                        List<NetMessage> receiveNetMessageList = SocketInfo.OnReceiveBuffToNetMessages(socketInfo, receiveByteBuffer, receiveNumber, this.messageRegister);


                        DateTime timeOfEnd = TimeUtil.NowDateTime();
                        // The time is recorded in milliseconds (seconds times 1000) and covers
                        // both the read and the decode.
                        CommonDll.CommonUtils.Profermance.ProfermanceStatisticsManger.Instance.AddRecord("Receive Start -> End", TimeUtil.TimeSpanInSecond(timeOfStart, timeOfEnd) * 1000D);

                        //1.5 把接受到的消息（解码后的消息） ==> xsession的消息接收队列
                        //每执行一次，存到netsession的消息接受对象中。
                        foreach (NetMessage netMessage in receiveNetMessageList)
                        {
                            // Without a NetContext, every decoded message, control messages
                            // included, goes straight to ReceiveMessageQ.
                            if (socketInfo.NetContext != null)
                            {
                                //网络连接认证消息需要优先处理
                                if (netMessage.MessageId == MessageType.SERVER_AUTH_COMPLETED)
                                {
                                    //只有客户端函数认证成功才可接收到
                                    if (socketInfo.socketInfoType == SocketInfoType.Client)
                                    {
                                        // Only client connections act on this message. Since this
                                        // branch has no continue, the auth-completed message is
                                        // still queued below on both sides.
                                        ServerAuthCompleted msg = netMessage.ProbuffObject as ServerAuthCompleted;

                                        socketInfo.SocketConnectorServiceRef.RebindThenConnectCompleted(socketInfo.NetContext as NetContextSocketConnector, msg.isReconnect);
                                    }
                                }
                                //网络连接消息序列号同步消息
                                else if (netMessage.MessageId == MessageType.VALIDATE_LAST_SEND_SERIAL_NUMBER)
                                {
                                    ValidateLastSendSerialNumber msg = netMessage.ProbuffObject as ValidateLastSendSerialNumber;

                                    //do验证

                                    if (string.IsNullOrEmpty(socketInfo.NetContext.NetContextGuidOfLastReceiveSerailNumber) || (!socketInfo.NetContext.NetContextGuidOfLastReceiveSerailNumber.Equals(msg.sendNetContextGuid)))
                                    {
                                        LogUtilServer.All.Info("ValidateLastSendSerialNumber failed.");
                                        socketInfo.WantToClose("ValidateLastSendSerialNumber failed.");
                                        return;
                                    }

                                    LogUtilServer.All.Info("ValidateLastSendSerialNumber success.");


                                    // Same context but a different serial number: a repair request
                                    // is stored on the NetContext for SocketSender to send. For
                                    // example, if this side last received 7 and the peer reports
                                    // 9, the request carries 7, and the peer resends its cached
                                    // messages from index 7.
                                    if (socketInfo.NetContext.LastReceiveSerialNumber != msg.lastSendSerialNumber)
                                    {
                                        LogUtilServer.All.Warning("ValidateLastSendSerialNumber  index failed. " + socketInfo.flag + " " + socketInfo.NetContext.OnGetNetContextMark() + " LastReceivedSerialNumber = " + socketInfo.NetContext.LastReceiveSerialNumber + " LastReceiveMessageType = " + socketInfo.NetContext.LastReceiveMessageType + " NowRecvMsg = " + netMessage.ToString());

                                        RequestRepairSendMessage requestRepairSendMessage = new RequestRepairSendMessage();
                                        requestRepairSendMessage.sendNetContextGuid = socketInfo.NetContext.NetContextGuidOfLastReceiveSerailNumber;
                                        requestRepairSendMessage.lastReceiveSerialNumber = socketInfo.NetContext.LastReceiveSerialNumber;
                                        requestRepairSendMessage.lastReceiveMessageType = socketInfo.NetContext.LastReceiveMessageType;

                                        socketInfo.NetContext.SetNeedRequestRepairSendMessage(requestRepairSendMessage);
                    
                                    }
                                    // Sequence-control messages are handled here and never reach
                                    // the application queue.
                                    continue;
                                }
                                else if (netMessage.MessageId == MessageType.SYNC_LAST_SEND_SERIAL_NUMBER)
                                {
                                    SyncLastSendSerialNumber msg = netMessage.ProbuffObject as SyncLastSendSerialNumber;
                                    socketInfo.NetContext.SetLastReceivedSerialNumber(msg.lastSendSerialNumber, msg.lastSendMessageType, msg.sendNetContextGuid);
                                    continue;
                                }

                                //网络连接消息请求重发
                                else if (netMessage.MessageId == MessageType.REQUEST_REPAIR_SEND_MESSAGE)
                                {
                                    // The peer's repair request is stored for SocketSender, which
                                    // resends cached messages from the requested index and then
                                    // clears it.
                                    socketInfo.NetContext.SetNeedResponseRequestRepairSendMessage(netMessage.ProbuffObject as RequestRepairSendMessage);
                                    continue;
                                }
                                else
                                {
                                    // Before authentication, only messages the NetContext accepts
                                    // as auth messages get through; any others are logged and
                                    // dropped.
                                    if (socketInfo.NetContext.NetContextStatus != NetContextStatus.Authed)//未认证
                                    {
                                        if (!socketInfo.NetContext.OnIsAuthNetMessage(netMessage))
                                        {
                                            LogUtilServer.All.Warning("OnIsAuthNetMessage false. " + socketInfo.flag + " " + socketInfo.NetContext.OnGetNetContextMark() + netMessage.ToString());

                                            continue;
                                        }
                                    }

                                    // A message whose serial number the NetContext rejects is
                                    // dropped, and a repair request is stored in its place so the
                                    // peer is asked to resend.
                                    if (!socketInfo.NetContext.SetLastReceivedSerialNumber(netMessage))
                                    {
                                        LogUtilServer.All.Warning("SetLastReceivedSerialNumber failed. " + socketInfo.flag + " " + socketInfo.NetContext.OnGetNetContextMark() + " LastReceivedSerialNumber = " + socketInfo.NetContext.LastReceiveSerialNumber + " LastReceiveMessageType = " + socketInfo.NetContext.LastReceiveMessageType + " NowRecvMsg = " + netMessage.ToString());

                                        RequestRepairSendMessage requestRepairSendMessage = new RequestRepairSendMessage();
                                        requestRepairSendMessage.sendNetContextGuid = socketInfo.NetContext.NetContextGuidOfLastReceiveSerailNumber;
                                        requestRepairSendMessage.lastReceiveSerialNumber = socketInfo.NetContext.LastReceiveSerialNumber;
                                        requestRepairSendMessage.lastReceiveMessageType = socketInfo.NetContext.LastReceiveMessageType;

                                        socketInfo.NetContext.SetNeedRequestRepairSendMessage(requestRepairSendMessage);
                                        
                                        continue;
                                    }
                                }
                            }


                            //最终#将消息放入队列
                            socketInfo.ReceiveMessageQ.Enqueue(netMessage);
                        }
                        // The statistics count every decoded message, including control messages
                        // and the ones dropped above.
                        foreach (NetMessage nm in receiveNetMessageList)
                        {
                            socketInfo.NetMessageStatisticsRecord(SocketInfoSelectorType.Receiver,nm.MessageId);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any exception, such as Receive on a reset connection, marks the connection
                    // failed so that SocketRelease closes and removes it.
                    LogUtilServer.All.Error(e.Message, e);
                    LogUtilServer.All.Info(socketInfo.flag + " shutdown socket ... SocketReceiver");
                    socketInfo.SetFailed();
                }
                finally
                {
                    // Runs on every exit, including the return inside the loop, so the occupied
                    // mark is cleared after each pass.
                    socketInfo.UnOccupied();
                }
        }



        /// <summary>
        /// 参数设置
        /// </summary>
        /// <param name="socketInfoManager"></param>
        public void Set(SocketInfoManager socketInfoManager)
        {
            this.socketInfoManager = socketInfoManager;
        }

        /// <summary>
        /// 消息反射注册器
        /// </summary>
		/// <param name="messageRegister"></param>
		public void Set(MessageRegister messageRegister)
        {
            this.messageRegister = messageRegister;
        }

        
        /// <summary>
        /// 
        /// 设置HeartBeat间隔时间
        /// 
        /// </summary>
        /// <param name="heartBeatIntervalTime"></param>
        public void SetHeartBeatIntervalTime(double heartBeatIntervalTime)
        {
            m_heartBeatIntervalTime = heartBeatIntervalTime;
        }

        public override void OnNewWorkThread(int threadId)
        {
            // Registers the new worker thread's id with the manager; this is the same id OnRun
            // later passes to NewSelect.
            socketInfoManager.RegisterThread(threadId);
        }

        //读取接收的数据
        private byte[] ReadReceiveBuff(SocketInfo socketInfo, out int receiveNumber)
        {
            // Stays -1 when nothing is read, for example for a server connection in IOCP mode
            // whose token is not yet attached.
            receiveNumber = -1;

            // Client connections, and every connection in the direct mode, are read from the
            // socket itself. Server connections in IOCP mode read what the controller has already
            // collected in the token's buffer.
            if (socketInfo.socketInfoType == SocketInfoType.Client || SocketConstant.SocketModuleType == SocketModuleType.AsyncSocket)
            {
                // A closed peer also gives Available == 0, but it polls readable, and its Receive
                // returns zero bytes below.
                if (socketInfo.socket.Available == 0 && !socketInfo.socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead))
                {
                    return null;
                }

                DateTime timeOfStart = TimeUtil.NowDateTime();

                // The array is sized from the socket's ReceiveBufferSize, so one pass reads at
                // most that many bytes and any remainder waits for the next pass.
                byte[] receiveByteBuffer = new Byte[socketInfo.socket.ReceiveBufferSize];
			    // On a non-blocking socket this returns what is available now; a reset connection
			    // throws instead, and Process catches it.
			    receiveNumber = socketInfo.socket.Receive(receiveByteBuffer);

                if (receiveNumber > 0)
                    return receiveByteBuffer;//返回数据正常值

                // detect the connection was broked while receive zero bytes data
                //连接失败，log
                LogUtilServer.All.Info("socket receive complete, and client shutdown socket.");
                LogUtilServer.All.Info(socketInfo.flag + " shutdown socket ... SocketReceiver.");
                // Zero bytes after a readable poll means the peer closed the connection; marking
                // it failed hands it to SocketRelease.
                socketInfo.SetFailed();
                return null;
            }
            // A server connection that the accept has not yet handed its token has nothing to read.
            else if (SocketConstant.SocketModuleType == SocketModuleType.AsyncEvent && socketInfo.AsyncUserTokenRef != null)
            {
                // The lock is held across count, copy and clear. Bytes added by other code that
                // locks the same buffer are therefore either copied in full on this pass or left
                // for the next one.
                lock (socketInfo.AsyncUserTokenRef.ReceiveBuffer)
                {
                    receiveNumber = socketInfo.AsyncUserTokenRef.ReceiveBuffer.GetDataCount();

                    if (receiveNumber > 0)
                    {
                        byte[] receiveByteBuffer = new byte[receiveNumber];

                        // Copies from index 0 of the token's buffer; Clear then empties it so the
                        // same bytes are not decoded twice.
                        Array.Copy(socketInfo.AsyncUserTokenRef.ReceiveBuffer.Buffer, receiveByteBuffer, receiveNumber);

                        socketInfo.AsyncUserTokenRef.ReceiveBuffer.Clear();

                        return receiveByteBuffer;
                    }
                }
            }

            return null;


        }
    }
}
