/*
 * Turns queued and connection-level messages into bytes and writes them to each connection. OnRun
 * takes this thread's share of connections from the shared SocketInfoManager. For each one,
 * Process builds a single list: queued messages, a client heartbeat when due, any repair request
 * the receiver stored, and cached messages resent in answer to a peer's repair request.
 * SendNetMessageList encodes the list with the send register and writes it in a bounded loop,
 * failing the connection if some bytes do not go out. Every exit from Process clears the
 * connection's occupied mark.
 */
using ClientServerCommon;

using NetMessageCommon;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace ServerCommon
{
    /// <summary>
    /// socket发送类
    /// 
    /// </summary>
    public class SocketSender : XService
    {
        private SocketInfoManager socketInfoManager;
        private MessageRegister messageRegister;

        public override bool OnStart()
        {
            return true;
        }

        public override void OnStop()
        {

        }

        protected override int OnDynamicCalculateStepCount()
        {
            // Same sizing as SocketReceiver: one per connection, and never below 1.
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
            List<SocketInfo> socketInfoList = socketInfoManager.NewSelect(SocketInfoSelectorType.Sender, CurrentThreadId);  //1.1 取得本次工作的 socketinfo
            foreach (SocketInfo socketInfo in socketInfoList)
            {
                Process(socketInfo);
            }
        }

        int m_hitCount = 0;

        public void Process( SocketInfo socketInfo)
        {
                NetContext netContext = socketInfo.NetContext;

                //1.2 把应用层的消息对象，转换为系统消息对象
                List<NetMessage> sendingNetMessageList = new List<NetMessage>();

                try
                {
                    //session close shut down socket until send all queue message then set needShutdown
                    if (socketInfo.socketInfoType == SocketInfoType.Server && socketInfo.SocketInfoStatus == SocketInfoStatus.WaitClose)
                    {
                        // A closing server connection drains its queue regardless of context or
                        // auth state. SocketRelease waits for this queue to empty before closing
                        // it, unless the close delay runs out first.
                        sendingNetMessageList.AddRange(socketInfo.SendMessageQ.DequeueList());
                    }
                    else if (netContext != null)
                    {
                        //client heart beat timeout
                        if (socketInfo.socketInfoType == SocketInfoType.Client && TimeUtil.TimeSpanInSecond(socketInfo.lastHeartBeatTime, TimeUtil.NowDateTime()) > socketInfo.HeartBeatIntervalTime)
                        {
                            // Once more seconds than HeartBeatIntervalTime have passed, the timer
                            // is reset and waitLastHeartBeatReturn is set, which starts the
                            // receiver's feedback timeout.
                            socketInfo.lastHeartBeatTime = TimeUtil.NowDateTime();
                            socketInfo.waitLastHeartBeatReturn = true;


                            NetHeartBeat sendHB = new NetHeartBeat();

                            sendHB.timeStamp = TimeUtil.DateTimeToString(TimeUtil.NowDateTime());


                            NetMessage hbSendMsg = socketInfo.NetContext.ConvertProtobuffMsgToNetMessage(sendHB);

                            // The timestamp lets the "Send Logic -> Socket" statistic cover the
                            // heartbeat as well.
                            hbSendMsg.SetLoadTestLogicSendTime(TimeUtil.NowDateTime());
                            sendingNetMessageList.Add(hbSendMsg);
                        }
                        if (netContext.RequestRepairSendMessage != null)
                        {
                            // A repair request that SocketReceiver stored after a serial mismatch
                            // goes out once on this pass.
                            NetMessage requestRepairSendMessage = socketInfo.NetContext.ConvertProtobuffMsgToNetMessage(netContext.RequestRepairSendMessage);

                            requestRepairSendMessage.SetLoadTestLogicSendTime(TimeUtil.NowDateTime());
                            sendingNetMessageList.Add(requestRepairSendMessage);

                            netContext.ClearRequestRepairSendMessage();//不管发不发送都清理掉，等到下次需要发送的时候再作为一个消息发送
                        }
                        if (netContext.ResponseRequestRepairSendMessage != null)
                        {
                            RequestRepairSendMessage requestRepairSendMessage = netContext.ResponseRequestRepairSendMessage;

                            // Resending starts at the index equal to the peer's
                            // lastReceiveSerialNumber, never below 0, and runs to the end of
                            // TempCachedSendMessage. For example, with 5 reported and 8 cached
                            // messages, indexes 5, 6 and 7 are resent. Null slots are skipped.
                            for (int i = Math.Max(0, requestRepairSendMessage.lastReceiveSerialNumber + 1 - 1); i < socketInfo.NetContext.TempCachedSendMessage.Count; i++)
                            {
                                if (socketInfo.NetContext.TempCachedSendMessage[i] == null)
                                {
                                    LogUtilServer.All.Info("socketInfo.NetContext.TempCachedSendMessage[i] == null. " + socketInfo.NetContext.TempCachedSendMessage.ToString());
                                    continue;
                                }

                                sendingNetMessageList.Add(socketInfo.NetContext.TempCachedSendMessage[i]);
                                LogUtilServer.All.Info("ResponseRequestRepairSendMessage Resend. " + socketInfo.NetContext.TempCachedSendMessage[i].ToStringDetail());
                            }

                            netContext.ClearResponseRequestRepairSendMessage();//不管发不发送都清理掉，等到下次需要发送的时候再作为一个消息发送

                            LogUtilServer.All.Info("ResponseRequestRepairSendMessage. lastReceiveSerialNumber = " + requestRepairSendMessage.lastReceiveSerialNumber);
                    
                        }
                        // While the context waits for authentication, a client holds back any
                        // message that is neither an auth nor a base network message, moving it to
                        // SendInAuthingNetMessageList. A server sends the whole queue.
                        if (netContext.NetContextStatus == NetContextStatus.WaitAuthing)
                        {
                            //等待认证
                            sendingNetMessageList.AddRange(socketInfo.SendMessageQ.DequeueList());

                            if (netContext.SocketInfo.socketInfoType == SocketInfoType.Client)
                            {
                                List<NetMessage> cachedList = null;

                                foreach (NetMessage netMessage in sendingNetMessageList)
                                {
                                    if (!netContext.OnIsAuthNetMessage(netMessage) && !SocketConstant.IS_NET_BASE_MESSAGE_BASE(netMessage.MessageId))
                                    {
                                        netContext.SendInAuthingNetMessageList.Add(netMessage);

                                        if (cachedList == null)
                                        {
                                            cachedList = new List<NetMessage>();
                                        }

                                        cachedList.Add(netMessage);
                                        LogUtilServer.All.Info("Cache NetMessage In Authing. " + netMessage.ToStringDetail());
                                    }
                                }


                                // Removal happens after the loop because changing a List while a
                                // foreach enumerates it throws InvalidOperationException.
                                if (cachedList != null)
                                {
                                    foreach (NetMessage netMessage in cachedList)
                                    {
                                        sendingNetMessageList.Remove(netMessage);
                                    }
                                }
                            }

                            
                        }
                        else
                        {
                            sendingNetMessageList.AddRange(socketInfo.SendMessageQ.DequeueList());
                        }
                    }
                    else
                    {
                        // Without a NetContext, and unless this is a closing server connection,
                        // nothing is sent on this pass.
                        socketInfo.UnOccupied();
                        return;
                    }


                    if (sendingNetMessageList.Count == 0)
                    {
                        socketInfo.UnOccupied();
                        return;
                    }

                    //2.0 直接发送消息
                    SendNetMessageList(socketInfo, sendingNetMessageList);

                }
                catch (Exception e)
                {
                    LogUtilServer.All.Error(socketInfo.flag + "Throw in sending : " + e.Message, e);
                    // A failed encode or send marks the connection failed, leaving it to
                    // SocketRelease.
                    socketInfo.SetFailed();
                }


                socketInfo.UnOccupied();
        }

        private void SendNetMessageList(SocketInfo socketInfo,List<NetMessage> netMessageList)
        {

            //2.1 把发送消息编码为字节流
            DateTime timeOfStart = TimeUtil.NowDateTime();

            Socket socket = socketInfo.socket;

            // The whole list is encoded into one stream before any byte is written.
            MemoryStream buffToWrite = NetTools.encodeNetMessage2StreamSendPackage(netMessageList, messageRegister.ProbuffRegister);


            buffToWrite.Position = 0;//写入流之前，设置记录指针到0

            if (buffToWrite.Length > 0)
            {
                LogUtilServer.All.Debug("Hint count. Send threadId = " + CurrentThreadId + " hitCount = " + m_hitCount);
                m_hitCount = 0;
            }

            // Caps the write loop at one attempt per SEND_SAFE_VALUE (10) bytes, plus one. For
            // 2048 bytes that gives 204 + 1 = 205 attempts.
            int sendTimesLeft = (int)((float)(buffToWrite.Length) / (float)SocketParam.SEND_SAFE_VALUE) + 1;
            int pointer = 0;

            while (pointer < buffToWrite.Length && sendTimesLeft > 0)
            {
                // Each attempt copies the unsent tail, from pointer to the end, into a new array,
                // so a partial send resumes where the previous one stopped.
                int length = (int)(buffToWrite.Length - pointer);
                byte[] temp = new byte[length];
                buffToWrite.Position = pointer;
                buffToWrite.Read(temp, 0, length);

                // A non-blocking socket throws WouldBlock while its send buffer is full, so wait
                // until it can take more, for at most SOCKET_TIME_OUT.
                socket.Poll(SocketParam.SOCKET_TIME_OUT * 1000, SelectMode.SelectWrite);
                // On a non-blocking socket Send may write fewer bytes than it was given; the count
                // it returns advances pointer.
                int sendLen = socket.Send(temp);//必须发送没所有的，不然无法断开socket
                socket.Send(temp, 0, 0, SocketFlags.None);
                LogUtilServer.All.Debug("send partical. len = " + sendLen + " of " + buffToWrite.Length);
                pointer += sendLen;


                socketInfo.sendTotalLength += sendLen;

                sendTimesLeft--;
            }

            if (sendTimesLeft == 0 && pointer < buffToWrite.Length)
            {
                LogUtilServer.All.Error("Socket Can't send all data");
            }
            

            // The loop stops short only when the attempts run out. In that case the connection
            // fails and the method returns before the statistics, so those messages are not
            // counted as sent.
            if (pointer < buffToWrite.Length)
            {
                LogUtilServer.All.Error(socketInfo.flag + " didn't send all msg data.");
                socketInfo.SetFailed();
                return;
            }

            DateTime timeOfEnd = TimeUtil.NowDateTime();

            CommonDll.CommonUtils.Profermance.ProfermanceStatisticsManger.Instance.AddRecord("Send Start -> End", TimeUtil.TimeSpanInSecond(timeOfStart, timeOfEnd) * 1000D);


            foreach (NetMessage netMessage in netMessageList)
            {
                // Measured in milliseconds, from each message's LoadTestLogicSendTime to the end
                // of this send.
                CommonDll.CommonUtils.Profermance.ProfermanceStatisticsManger.Instance.AddRecord("Send Logic -> Socket", TimeUtil.TimeSpanInSecond(netMessage.LoadTestLogicSendTime, timeOfEnd) * 1000D);

                if (LogUtilServer.LogLevelSetting == LogLevel.DeepDebug)
                {
                    LogUtilServer.All.DeepDebug("SEND MSG. " + socketInfo.DetailFlag + netMessage.ToStringDetail());
                }
                else if (LogUtilServer.LogLevelSetting == LogLevel.Debug)
                {
                    LogUtilServer.All.Debug("SEND MSG. " + socketInfo.DetailFlag + netMessage.ToString());//不打印serialNumber, 因为每发送一个消息，包括心跳，都会自动增加
                }
                socketInfo.NetMessageStatisticsRecord(SocketInfoSelectorType.Sender, netMessage.MessageId);
            }
          
            // This also empties the caller's list, since the same List object was passed in.
            netMessageList.Clear();

            LogUtilServer.All.Debug(socketInfo.flag + " send ... size " + pointer);
        }


        /// <summary>
        /// Drains the send queue and writes it on the calling thread. It skips the heartbeat,
        /// repair and authing handling in Process and leaves the occupied mark untouched.
        /// </summary>
        public void ForceSendRemainMessage(SocketInfo socketInfo)
        {
            try
            {
                List<NetMessage> sendingNetMessageList = socketInfo.SendMessageQ.DequeueList();

                if (sendingNetMessageList.Count == 0)
                {
                    return;
                }

                SendNetMessageList(socketInfo, sendingNetMessageList);
            }
            catch (Exception e)
            {
                LogUtilServer.All.Error(e.Message, e);
                socketInfo.SetFailed();
            }
        }
        /// <summary>
        /// 取得服务类型
        /// </summary>
        /// <returns></returns>
        public override XServiceType GetServiceType()
        {
            return XServiceType.SocketSender;
        }

        /// <summary>
        /// 参数设置
        /// </summary>
        /// <param name="socketInfoManager"></param>
        public void Set(SocketInfoManager socketInfoManager)
        {
            this.socketInfoManager = socketInfoManager;
        }

        public override void OnNewWorkThread(int threadId)
        {
            // Registers the worker thread's id, which OnRun later passes to NewSelect.
            socketInfoManager.RegisterThread(threadId);
        }

        /// <summary>
        /// 消息反射注册器
        /// </summary>
        /// <param name="messageRegister"></param>
        public void Set(MessageRegister messageRegister)
        {
            this.messageRegister = messageRegister;
        }
    }
}
