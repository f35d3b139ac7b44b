/*
 * Closes and removes connections that are marked WaitClose or Failed. Each OnRun takes this
 * thread's share of connections from the shared SocketInfoManager. For each one, Process decides
 * whether it can close now or must wait, and detaches the NetContext before removing it from the
 * manager. Connections in other states are left alone apart from clearing their occupied mark.
 */
using ClientServerCommon;

using NetMessageCommon;

using System;
using System.Collections.Generic;

namespace ServerCommon
{
    /// <summary>
    /// socket释放类
    /// 
    /// </summary>
    internal class SocketRelease : XService
    {
        private SocketInfoManager socketInfoManager;


        /// <summary>
        /// 取得服务类型
        /// </summary>
        /// <returns></returns>
        public override XServiceType GetServiceType()
        {
            return XServiceType.SocketRelease;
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

        /// <summary>
        ///  运行
        /// 
        /// </summary>
        public override void OnRun()
        {
            List<SocketInfo> socketInfoList = socketInfoManager.NewSelect(SocketInfoSelectorType.Release, CurrentThreadId);//1.1 取得本次工作的 socketinfo
            foreach (SocketInfo socketInfo in socketInfoList)
            {
                Process(socketInfo);
            }
        }

        public void Process(SocketInfo socketInfo)
        {
            try
            {

                if (socketInfo.SocketInfoStatus != SocketInfoStatus.WaitClose && socketInfo.SocketInfoStatus != SocketInfoStatus.Failed)
                {
                    return;
                }
                // A server connection that CloseClientSocket has failed (its token's socket is gone)
                // waits while the token still holds bytes, so the receiver's next pass reads what
                // the peer sent before it closed.
                IOCP.Server.AsyncUserToken userToken = socketInfo.AsyncUserTokenRef;
                if (socketInfo.SocketInfoStatus == SocketInfoStatus.Failed && socketInfo.socketInfoType == SocketInfoType.Server && userToken != null && userToken.ConnectSocket == null && userToken.ReceiveBuffer.GetDataCount() > 0)
                {
                    return;
                }
                // A failed connection closes at once. A WaitClose connection closes when both send
                // queues are empty, or when isOverCloseDelayTime reports its delay has passed even
                // with messages still queued. Otherwise the check repeats on a later pass.
                if (socketInfo.SocketInfoStatus == SocketInfoStatus.Failed || socketInfo.isOverCloseDelayTime() || (socketInfo.SendMessageQ.Count == 0 && (socketInfo.NetContext == null || (socketInfo.NetContext != null && socketInfo.NetContext.WaitSendMessage.Count == 0))))
                {
                    socketInfo.close();

                    if (socketInfo.NetContext != null)
                    {
                        LogUtilServer.All.Debug(socketInfo.flag + "set socketInfo.NetContext = null");
                        // The NetContext is unlinked from the closed socket before the SocketInfo
                        // leaves the manager.
                        socketInfo.NetContext.SetSocketInfo(null);
                    }

                    socketInfoManager.Remove(socketInfo);
                }
                else
                {
                    LogUtilServer.All.Info(socketInfo.flag + " can't close socket. have wait send message");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. If one happens before Remove, the connection stays in
                // the manager in its current state, and a later pass tries again.
                LogUtilServer.All.Error(socketInfo.flag + " close socket Exception : ", ex);
            }
            finally {
                // Cleared on every path, including the early returns.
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

        public override void OnNewWorkThread(int threadId)
        {
            // Registers the worker thread's id, which OnRun later passes to NewSelect.
            socketInfoManager.RegisterThread(threadId);
        }
    }

}
