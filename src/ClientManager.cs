/*
 * Connects one remote client to the system manager. ClientManager is a process-wide singleton that
 * owns a SessionCenter wrapping the network server. A service-start or service-connected event
 * registers an acceptor on TCP port 4509, and each accepted connection becomes a ClientSession.
 * Frames arriving on a session are checked against the 'R','E','M' header, decoded into request
 * objects and passed to ClientManager.Request, which forwards most of them to the system manager's
 * input. Responses and events coming back go through OnResponse and OnEvent to the session
 * returned by GetControlSession, and fail with a not-found code unless exactly one client session
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CommonLib.Remoting;
using CommonLib.Control;
using CommonLib.Units;
using CommonLib;
using CommonLib.IManager;

namespace DllClientManager
{
    public class ClientManager : BaseMan
    {
        /// <summary>
        /// Created once by the static constructor before the type is first used; GetInstance always
        /// hands out this same object, and sessions reach the manager only through it.
        /// </summary>
        private static readonly ClientManager m_ClientManager;

        /// <summary>
        /// Created in the constructor and kept for the manager's lifetime, so StartService can
        /// start the server before any start event has added an acceptor.
        /// </summary>
        private SessionCenter m_SessCenter = null;
        /// <summary>
        /// Replaced by Evt_ServiceStart on each start or connect event with the Copy of the event's
        /// first data item.
        /// </summary>
        private ArchiveServer m_ArchiveServer = null;

        static ClientManager()
        {
            NVRUtil.OutputDebugString("0-[Constructor] ClientManager");
            m_ClientManager = new ClientManager();
        }

        private ClientManager()
        {
            // Marks this manager as the system-client side; the same type is pushed onto every
            // request forwarded by Req_ArchiveConnect and Req_ByPassToSysMan.
            m_nManType = MAN_TYPE.SYSTEM_CLIENT;

            // Registers an ISystemInput bound to this manager; its OnResponse and OnEvent call
            // straight back into this class.
            IManInput newIMan = new ISystemInput(this);
            m_lstInput.Add(newIMan);

            m_SessCenter = new SessionCenter();
        }

        public static ClientManager GetInstance()
        {
            return m_ClientManager;
        }

        public override int StartService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;

            m_SessCenter.StartService();

            return NVConst.STATE_OK;
        }

        public override int PauseService()
        {
            // Pause and continue only change the status flag; the network server and its sessions
            // are not touched.
            m_nStatus = SERVICE_STATUS.PAUSED;
            return NVConst.STATE_OK;
        }

        public override int ContinueService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;
            return NVConst.STATE_OK;
        }

        public override int StopService()
        {
            NVRUtil.OutputDebugString(3, this, string.Format("[Stop Service (ClientManager) - Start]"));

            m_nStatus = SERVICE_STATUS.STOP;

            m_SessCenter.StopService();

            NVRUtil.OutputDebugString(3, this, string.Format("[Stop Service (ClientManager) - End]"));

            return NVConst.STATE_OK;
        }

        public override int AcceptInput(IManInput Input)
        {
            // Each call creates and keeps a new sink, so calling AcceptInput twice leaves two
            // sinks in m_lstInputSink; the sink's Request forwards to this manager's Request.
            IManInputSink newIManSink = new ISystemInputSink(this);
            m_lstInputSink.Add(newIManSink);

            newIManSink.AcceptInput(Input);

            return NVConst.STATE_OK;
        }

        public override int OnEvent(EventObj EvtObj)
        {

            switch (EvtObj.m_nCommand)
            {

                // Start and connect events both rebuild the listening acceptor; every other event
                // is relayed to the connected client.
                case EVENT_TYPE.SERVICE_STARTED:
                case EVENT_TYPE.SERVICE_CONNECTED:
                    {
                        return Evt_ServiceStart(EvtObj);
                    }

                default:
                    {
                        // Resolves to a session only when exactly one ClientSession exists, so
                        // with zero or several clients the event is not sent and
                        // STATE_ERROR_NOT_FOUND_SESSION is returned.
                        ClientSession client = m_SessCenter.GetControlSession() as ClientSession;
                        if (client == null)
                        {
                            return NVConst.STATE_ERROR_NOT_FOUND_SESSION;
                        }

                        return client.OnEvent(EvtObj);
                    }
            }
        }

        public override int OnResponse(RequestObj ResObj)
        {
            int ret = 0;
            switch (ResObj.m_nCommand)
            {
                // Storage-connect responses are relayed directly, without the login handling in
                // the default branch.
                case REQ_TYPE.ARCHMAN_SERVERCONNECT:
                    {
                        return Res_StorageConnect(ResObj);
                    }

                default:
                    {
                        // Client -> Control 로 Response 보내기
                        if ((ret = OnResponseEx(ResObj)) != NVConst.STATE_OK &&
                            ResObj.m_nCommand == REQ_TYPE.SYSMAN_LOGIN)
                        {
                            // When a login response cannot be delivered to the client, the client
                            // service is restarted: the server stops, the thread waits one second,
                            // and the server starts again. The failing code from OnResponseEx is
                            // still returned.
                            GetInstance().StopService();
                            Thread.Sleep(1000);
                            GetInstance().StartService();
                        }
                        return ret;
                    }
            }
        }

        public int Res_StorageConnect(RequestObj ResObj)
        {
            return OnResponseEx(ResObj);
        }

        /// <summary>
        /// Sends a response to the single control session. It returns NOT_FOUND_SESSION with zero
        /// or several clients, the session's own code after a normal send, and
        /// STATE_ERROR_EXCEPTION after an exception.
        /// </summary>
        public int OnResponseEx(RequestObj ResObj)
        {
            ClientSession client = null;

            try
            {
                client = m_SessCenter.GetControlSession() as ClientSession;
                if (client == null)
                {
                    return NVConst.STATE_ERROR_NOT_FOUND_SESSION;
                }
                return client.OnResponse(ResObj);
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this,
                    e.Message +
                    string.Format("  ->ClientManager::OnResponseEx(CMD:{0})에서 예외발생!", ResObj.m_nCommand));

                // After an exception the client connection is dropped and the session whose ID
                // equals the response's m_nStorageUID is removed from the server.
                if (client != null)
                {
                    client.DisConnect();
                }
                m_SessCenter.DeleteSession(ResObj.m_nStorageUID);

                return NVConst.STATE_ERROR_EXCEPTION;
            }
        }

        public override int Request(RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {

                // A server-connect request is forwarded only when its first data item is exactly
                // an ArchiveServer, so a subclass does not match. Empty data returns STATE_ERROR,
                // and any other first item falls through to STATE_OK without forwarding.
                case REQ_TYPE.ARCHMAN_SERVERCONNECT:
                    {
                        if (ReqObj.m_lstData.Count == 0)
                        {
                            return NVConst.STATE_ERROR;
                        }
                        // This cast throws InvalidCastException when the first item is not a Unit.
                        Unit unit = (Unit)ReqObj.m_lstData[0];
                        if (unit.GetType() == typeof(ArchiveServer))
                        {
                            return Req_ArchiveConnect(ReqObj);
                        }
                        break;
                    }

                // A storage-connect result arriving as a request is treated as a response and
                // relayed to the client through OnResponse.
                case REQ_TYPE.ARCHMAN_STORAGECONNECT_RES:
                    {
                        return OnResponse(ReqObj);
                    }
                default:
                    {
                        // Every other command, including login, logout and ping, goes to the
                        // system manager.
                        return Req_ByPassToSysMan(ReqObj);
                    }
            }

            return NVConst.STATE_OK;
        }

        /// <summary>
        /// System Management에게 Storage 정보를 조회.
        /// </summary>
        public int Req_ArchiveConnect(RequestObj ReqObj)
        {
            // Returns STATE_ERROR when no input for the system manager is registered. Otherwise it
            // stamps the request with this manager's type and the next sequence ID, then returns
            // the system input's result.
            IManInput input = null;
            if ((input = GetInput(MAN_TYPE.SYSTEM)) == null)
            {
                return NVConst.STATE_ERROR;
            }

            ReqObj.PushRequestor(m_nManType, GetNextSeqID());
            return input.Request(ReqObj);
        }

        /// <summary>
        /// Stamps the request with this manager's type and the next sequence ID, as
        /// Req_ArchiveConnect does, before passing it to the system manager's input.
        /// </summary>
        public int Req_ByPassToSysMan(RequestObj ReqObj)
        {
            IManInput input = null;
            input = GetInput(MAN_TYPE.SYSTEM);
            ReqObj.PushRequestor(m_nManType, GetNextSeqID());

            return input.Request(ReqObj);
        }

        public int Evt_ServiceStart(EventObj EvtObj)
        {


            // An event with no data returns STATE_ERROR and leaves the existing acceptors in
            // place.
            if (EvtObj.m_lstData.Count == 0)
            {
                return NVConst.STATE_ERROR;
            }

            if (EvtObj.m_lstData.Count > 0)
            {
                // All acceptors are removed first, so repeated start or connect events leave a
                // single listener instead of adding another one on the same port.
                m_SessCenter.DeleteAcceptorAll();
                // The first item must be an ArchiveServer; any other type makes this cast throw
                // before the new acceptor is added.
                m_ArchiveServer = ((ArchiveServer)EvtObj.m_lstData[0]).Copy();
                // Listens for TCP connections on port 4509; ClientAcceptor turns each accepted
                // connection into a ClientSession.
                m_SessCenter.AddAcceptor(new ClientAcceptor(typeof(ClientSession), NetServerLib.PROTOCOL_TYPE.TCP, 4509));
            }
            return NVConst.STATE_OK;
        }
    }

    /// <summary>
    /// Thin wrapper that passes each call to one NetServerMan and adds helpers that pick out
    /// ClientSession instances.
    /// </summary>
    class SessionCenter
    {
        protected NetServerLib.NetServerMan m_ServerMan;

        public SessionCenter()
        {
            m_ServerMan = new NetServerLib.NetServerMan();

        }

        ~SessionCenter()
        {
        }

        public int StartService()
        {
            return m_ServerMan.Start();
        }

        public int PauseService()
        {
            return m_ServerMan.Pause();
        }

        public int ContinueService()
        {
            return m_ServerMan.Continue();
        }

        public int StopService()
        {//Stop the running NetServer.

            return m_ServerMan.Stop();
        }

        public int StartListen()
        {//Start accepting in NetServer.

            return m_ServerMan.StartListen();
        }

        public int StopListen()
        {//Stop accepting in NetServer.
            return m_ServerMan.StopListen();
        }

        public void AddAcceptor(NetServerLib.BaseAcceptor newAcceptor)
        {//Add Acceptor to NetServer.

            m_ServerMan.AddAcceptor(newAcceptor);
        }

        public void DeleteAcceptorAll()
        {//Remove all instances in NetServer.	

            m_ServerMan.DeleteAcceptorAll();
        }

        public NetServerLib.BaseSession GetSession(UInt32 nSessID)
        {//Get instance of NetServer.

            return m_ServerMan.GetSession(nSessID);
        }

        public void DeleteSession(UInt32 nSessID)
        {//Remove instance from NetServer.

            m_ServerMan.DeleteSession(nSessID);
        }

        public void DeleteSessionAll()
        {//Remove all instances from NetService

            m_ServerMan.DeleteSessionAll();
        }

        public void DeleteSession(System.Type SessType)
        {//Remove instance from NetService
            // Removes every session whose type matches SessType, one ID at a time, from a list
            // taken before the loop.
            List<NetServerLib.BaseSession> sessionlist = m_ServerMan.GetSessionListWithType(SessType);

            foreach (NetServerLib.BaseSession session in sessionlist)
            {
                m_ServerMan.DeleteSession(session.nSessID);
            }

        }

        /// <summary>
        /// Removes every ClientSession except the one with nSessID; if no session has that ID, all
        /// client sessions are removed.
        /// </summary>
        public void DeleteSessionAllWithoutCertainSessionID(uint nSessID)
        {
            List<NetServerLib.BaseSession> sessionlist = m_ServerMan.GetSessionListWithType(typeof(ClientSession));

            foreach (NetServerLib.BaseSession session in sessionlist)
            {
                if (session.nSessID != nSessID)
                {
                    m_ServerMan.DeleteSession(session.nSessID);
                }
            }

        }

        /// <summary>
        /// The control session is the only client session. With exactly one ClientSession it is
        /// returned; with none or more than one the result is null, so while two clients are
        /// connected no response or event reaches either.
        /// </summary>
        public NetServerLib.BaseSession GetControlSession()
        {
            List<NetServerLib.BaseSession> sessionlist = m_ServerMan.GetSessionListWithType(typeof(ClientSession));

            if (sessionlist.Count == 1)
            {
                return sessionlist[0];
            }
            else
            {
                return null;
            }
        }

        public List<NetServerLib.BaseSession> GetSessionList()
        {
            return m_ServerMan.GetSessionListWithType(typeof(ClientSession));
        }

        public void Lock()
        {
            m_ServerMan.Lock();
        }

        public void Unlock()
        {
            m_ServerMan.Unlock();
        }

    }


    /// <summary>
    /// One accepted client connection. IsDoneRecvPacket finds frame boundaries, OnReceived decodes
    /// complete frames, and most requests are queued to a worker thread started in the constructor.
    /// Responses and events are marshalled with the session ID and sent back through BeginSend.
    /// </summary>
    public class ClientSession : NetServerLib.BaseSession
    {
        /// <summary>
        /// OnReceived fills this queue on the network side and ThreadRecvProc drains it; push and
        /// pop both take the queue's monitor.
        /// </summary>
        private Queue<BaseObj> m_RecvBaseObjQueue;
        private Thread m_thRecvPacketProc;

        private ThreadStart threadStart;
        /// <summary>
        /// Volatile, so the worker thread sees the flag set by OnDisConnected without taking a
        /// lock.
        /// </summary>
        private volatile bool m_bDisConnected = false;

        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes; a header that declares a larger payload makes
        /// IsDoneRecvPacket drop the connection.
        /// </summary>
        private const uint MAX_OBJ_SIZE = 16 * 1024 * 1024;   // Largest payload of one REM packet

        public ClientSession(System.Net.Sockets.Socket Sock, NetServerLib.PROTOCOL_TYPE nPtclType, System.Net.EndPoint RemoteEP)
            : base(Sock, nPtclType, RemoteEP)
        {//Save protocol type and EndPoint, input after start connection
            m_RecvBaseObjQueue = new Queue<BaseObj>();

            threadStart = new ThreadStart(ThreadRecvProc);
            m_thRecvPacketProc = new Thread(threadStart);
            // The worker thread runs from construction, before the session is accepted. It exits
            // once the session has disconnected and the queue is empty.
            m_thRecvPacketProc.Start();
        }

        /// <summary>
        /// Tells the server whether the buffer holds a full frame: false means read more or the
        /// connection was dropped, true sets PacketLength. With an H-byte header declaring nObjSize
        /// 100, RecvLength H+40 grows packet.Length to H+100 if it is smaller and returns false.
        /// RecvLength of H+100 or more sets PacketLength to H+100 and returns true.
        /// </summary>
        protected override bool IsDoneRecvPacket(NetServerLib.RecvPacket packet)
        {
            REMOTE_PACKET packet_header = null;
            int iRemoteHeaderSize = Marshal.SizeOf(typeof(REMOTE_PACKET));

            if (packet.RecvLength < iRemoteHeaderSize)
            {
                //Notify NetServer that reception is insufficient
                return false;
            }

            try
            {
                // A header that cannot be decoded, whether by a null result or an exception, is
                // treated as not yet complete and does not close the connection.
                if ((packet_header = REMOTE_PACKET.UnMarshal_BytesToHeader(packet.Buffer)) == null)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, string.Format("[EXCEPTION] RemoteSession::IsDoneRecvPacket() : {0}", e.Message));
                return false;
            }

            // A wrong marker or an oversized payload means the stream cannot be framed, so the
            // connection is closed instead of waiting for more data.
            if (packet_header.delimeter[0] != 'R'
                || packet_header.delimeter[1] != 'E'
                || packet_header.delimeter[2] != 'M'
                || packet_header.delimeter[3] != '\0'
                || packet_header.nObjSize > MAX_OBJ_SIZE)
            {
                DisConnect();
                return false;
            }
            //Check if you received the Payload following the header.

            if (packet.RecvLength < (iRemoteHeaderSize + packet_header.nObjSize))
            {
                // Enlarging packet.Length lets the receive buffer hold the whole frame; it is
                // never shrunk here.
                if (packet.Length < (iRemoteHeaderSize + packet_header.nObjSize))
                {
                    packet.Length = (int)(iRemoteHeaderSize + packet_header.nObjSize);
                }
                //Additional reception required
                return false;
            }

            packet.PacketLength = iRemoteHeaderSize + (int)packet_header.nObjSize;

            if (packet.PacketLength < 0)
            {
                return false;
            }

            return true;
        }

        public override void OnConnected(int nErrCode, Object state)
        {
            // 1024 * 64 = 65,536 bytes for each direction, set when the connection comes up.
            nSendSockBufferSize = 1024 * 64;	// Adjust the size of Send socket buffer
            nRecvSockBufferSize = 1024 * 64;	// Adjust the size of Recv socket buffer
        }

        public override void OnDisConnected()
        {
            // When there is a connection release
            m_bDisConnected = true;
        }

        public override void OnReceived(NetServerLib.RecvPacket packet)
        {
            if (!m_bConnected ||
                m_Sock == null)
            {//Check whether the connection was disconnected during processing
                NVRUtil.OutputDebugString(5, this, string.Format("!!!! RemoteSession::OnReceived() m_bConnected[{0}] || m_Sock[{1}] !!!!", m_bConnected, m_Sock));
                return;
            }

            // Decodes from the start of the buffer. Frames that do not decode, and any object
            // other than a RequestObj, are dropped without a reply.
            BaseObj baseObj = REMOTE_PACKET.UnMarshal_BytesToObject(packet.Buffer);

            if (baseObj == null)
            {
                return;
            }

            if (baseObj.GetType() == typeof(RequestObj))
            {
                RequestObj ReqObj = (RequestObj)baseObj;

                switch (ReqObj.m_nCommand)
                {
                    // These five commands are handed to ClientManager directly on the receiving
                    // call. Every other request is queued, so its handling runs on ThreadRecvProc
                    // instead.
                    case REQ_TYPE.SYSMAN_LOGIN:
                    case REQ_TYPE.SYSMAN_LOGOUT:
                    case REQ_TYPE.SYSMAN_PING:                                                     //Up to ping
                    case REQ_TYPE.ARCHMAN_SERVERCONNECT:
                    case REQ_TYPE.ARCHMAN_SERVERDISCONNECT:
                        {
                            ClientManager.GetInstance().Request(ReqObj);
                            break;
                        }

                    default:
                        {
                            PushRecvBaseObjQueue(baseObj);
                            break;
                        }
                }
            }

        }
		
		/// <summary>
		/// Returns STATE_ERROR_EXCEPTION when the session is not connected and STATE_OK otherwise;
		/// none of the listed commands sends anything.
		/// </summary>
		public int Request(RequestObj ReqObj)
        {

            if (!IsConnected)
            {
                return NVConst.STATE_ERROR_EXCEPTION;
            }

            try
            {
                switch (ReqObj.m_nCommand)
                {
                    case REQ_TYPE.SYSMAN_LOGIN:
                        {
                            break;
                        }
                    case REQ_TYPE.SYSMAN_LOGOUT:
                        {
                            break;
                        }
                    case REQ_TYPE.ARCHMAN_SERVERCONNECT:
                        {
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, string.Format("[ARC]CleintMan::ControlSession::Request() Exception [{0}] !!!!", e.Message));
            }

            return NVConst.STATE_OK;
        }

        /// <summary>
        /// Marshals the event with this session's ID and sends it. A send that is not started
        /// returns STATE_ERROR, and an exception returns STATE_ERROR_EXCEPTION.
        /// </summary>
        public int OnEvent(EventObj EvtObj)
        {
            try
            {
                if (!Send(REMOTE_PACKET.Marshal_ObjectToBytes(EvtObj, typeof(EventObj), m_nSessID)))
                {
                    return NVConst.STATE_ERROR;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, string.Format("[ARC]CleintMan::ControlSession::OnEvent() Exception [{0}] !!!!", e.Message));
                return NVConst.STATE_ERROR_EXCEPTION;
            }

            return NVConst.STATE_OK;
        }

        /// <summary>
        /// Wraps the bytes for this session's client socket and returns BeginSend's result.
        /// </summary>
        public bool Send(byte[] buffer)
        {
            NetServerLib.SendPacket sendPacket = new NetServerLib.SendPacket(Client, buffer);

            return BeginSend(sendPacket);
        }

        public override void OnSent(NetServerLib.SendPacket packet)
        {
            // When sending completed
        }

        /// <summary>
        /// Follows the same sending path as OnEvent, but a null marshal result returns STATE_ERROR
        /// before anything is sent.
        /// </summary>
        public int OnResponse(RequestObj ResObj)
        {
            byte[] lpBytes = null;
            NetServerLib.SendPacket sendPacket = null;

            try
            {
                if ((lpBytes = REMOTE_PACKET.Marshal_ObjectToBytes(ResObj, typeof(RequestObj), m_nSessID)) == null)
                {
                    return NVConst.STATE_ERROR;
                }

                sendPacket = new NetServerLib.SendPacket(Client, lpBytes);

                if (!BeginSend(sendPacket))
                {
                    return NVConst.STATE_ERROR;
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(2, this, string.Format("[EXCEPTION] RemoteSession::OnResponse() Exception [{0}] Cmd[{1}] SeqID[{2}] !!!!", e.Message, ResObj.m_nCommand, ResObj.m_nSeqID));
                return NVConst.STATE_ERROR_EXCEPTION;
            }

            return NVConst.STATE_OK;
        }

        public override void OnBlockSendBuffer()
        {//When tranfer data volume is heavy
        }

        public void PushRecvBaseObjQueue(BaseObj baseObj)
        {
            Monitor.Enter(m_RecvBaseObjQueue);
            m_RecvBaseObjQueue.Enqueue(baseObj);
            Monitor.Exit(m_RecvBaseObjQueue);
        }

        /// <summary>
        /// Returns null when the queue is empty, which ThreadRecvProc treats as idle.
        /// </summary>
        public BaseObj PopRecvBaseObjQueue()
        {
            BaseObj baseObj = null;

            Monitor.Enter(m_RecvBaseObjQueue);

            if (m_RecvBaseObjQueue.Count > 0)
            {
                baseObj = m_RecvBaseObjQueue.Dequeue();
            }

            Monitor.Exit(m_RecvBaseObjQueue);

            return baseObj;
        }

        public void ThreadRecvProc()
        {
            // Keeps running after a disconnect until the queue is drained, so requests received
            // before the drop are still handed to ClientManager.
            while (!m_bDisConnected || m_RecvBaseObjQueue.Count > 0)
            {
                BaseObj baseObj = PopRecvBaseObjQueue();

                if (baseObj == null)
                {
                    // Polls every 5 ms while idle, and pauses 1 ms after each handled object.
                    Thread.Sleep(5);
                    continue;
                }

                try
                {
                    if (baseObj.GetType() == typeof(RequestObj))
                    {
                        RequestObj ReqObj = (RequestObj)baseObj;

                        ClientManager.GetInstance().Request(ReqObj);
                    }
                }
                catch (Exception e)
                {
                    // An exception from one request is logged and the loop continues with the next
                    // object.
                    NVRUtil.OutputDebugString(2, this, string.Format("!!!! DllArchivingMan::ControlSession::ThreadRecvProc() Exception [{0}] !!!!", e.Message));
                }
                finally
                {
                    Thread.Sleep(1);
                }
            }

        }
    }

    /// <summary>
    /// Creates the session for each accepted connection; the two constructors differ only in
    /// whether a listen address is given.
    /// </summary>
    class ClientAcceptor : NetServerLib.BaseAcceptor
    {
        public ClientAcceptor(System.Type SessionType, NetServerLib.PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort)
            : base(SessionType, nPtclType, strListenAddress, nPort)
        { }

        public ClientAcceptor(System.Type SessionType, NetServerLib.PROTOCOL_TYPE nPtclType, int nPort)
            : base(SessionType, nPtclType, nPort)
        { }

        protected override void OnAccepted(NetServerLib.AcceptInfo Info)
        {
            // Any exception while creating or registering the session is caught and discarded.
            try
            {
                NetServerLib.BaseSession newSession = null;

                // Only the exact ClientSession type is built; for any other SessionType no session
                // is created.
                if (SessionType == typeof(ClientSession))
                {
                    newSession = new ClientSession(Info.m_Client, Info.m_nPtclType, Info.RemoteEndPoint);
                    // Each new session's queue limit is set to 2560, and the session is registered
                    // with the server before OnAccepted is called on it.
                    newSession.nMaxQueueCount = 2560;
                    AddSession(newSession);
                    newSession.OnAccepted();
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
