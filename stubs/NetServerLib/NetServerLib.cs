// Stand-in for the maker's NetServerLib, which no registry serves: a TCP server on
// System.Net.Sockets with only the members that DllClientManager calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetServerLib
{
    /// <summary>
    /// Implements a TCP server. NetServerMan keeps acceptors and sessions, and each listening
    /// acceptor runs an accept loop that hands every new socket to its subclass's OnAccepted; added
    /// sessions are numbered 1, 2 and so on. A session's receive loop grows its buffer to
    /// RecvPacket.Length and asks the subclass's IsDoneRecvPacket whether a whole packet has
    /// arrived. It passes a copy of each whole packet to OnReceived and moves the leftover bytes to
    /// the front. BeginSend queues packets, and the caller that finds the queue empty sends them in
    /// order. DisConnect proceeds only for its first caller, then closes the socket, calls
    /// OnDisConnected and removes the session.
    /// </summary>
    public enum PROTOCOL_TYPE { TCP }

    public class AcceptInfo
    {
        public Socket m_Client;
        public PROTOCOL_TYPE m_nPtclType;
        public EndPoint RemoteEndPoint;
    }

    public class RecvPacket
    {
        public byte[] Buffer;
        public int Length;          // bytes wanted: the buffer grows to it
        public int RecvLength;      // bytes received so far
        public int PacketLength;    // set by IsDoneRecvPacket when a whole packet is there
    }

    public class SendPacket
    {
        public Socket Sock;
        public byte[] Buffer;

        public SendPacket(Socket Sock, byte[] Buffer)
        {
            this.Sock = Sock;
            this.Buffer = Buffer;
        }
    }

    public class NetServerMan
    {
        private readonly List<BaseAcceptor> m_lstAcceptor = new List<BaseAcceptor>();
        private readonly List<BaseSession> m_lstSession = new List<BaseSession>();
        private bool m_bRunning = false;
        private bool m_bListening = false;
        private uint m_nLastSessID = 0;

        public int Start()
        {
            if (!m_bRunning)
            {
                m_bRunning = true;
                StartListen();
            }
            return 0;
        }

        public int Stop()
        {
            StopListen();
            DeleteSessionAll();
            m_bRunning = false;
            return 0;
        }

        public int Pause()
        {
            return StopListen();
        }

        public int Continue()
        {
            return StartListen();
        }

        public int StartListen()
        {
            lock (m_lstAcceptor)
            {
                m_bListening = true;
                m_lstAcceptor.ForEach(acceptor => acceptor.Listen());
            }
            return 0;
        }

        public int StopListen()
        {
            lock (m_lstAcceptor)
            {
                m_bListening = false;
                m_lstAcceptor.ForEach(acceptor => acceptor.Close());
            }
            return 0;
        }

        public void AddAcceptor(BaseAcceptor newAcceptor)
        {
            lock (m_lstAcceptor)
            {
                newAcceptor.m_Server = this;
                m_lstAcceptor.Add(newAcceptor);
                if (m_bListening)
                {
                    newAcceptor.Listen();
                }
            }
        }

        public void DeleteAcceptorAll()
        {
            lock (m_lstAcceptor)
            {
                m_lstAcceptor.ForEach(acceptor => acceptor.Close());
                m_lstAcceptor.Clear();
            }
        }

        internal void AddSession(BaseSession newSession)
        {
            lock (m_lstSession)
            {
                newSession.m_nSessID = ++m_nLastSessID;
                newSession.m_Server = this;
                m_lstSession.Add(newSession);
            }
        }

        internal void RemoveSession(BaseSession session)
        {
            lock (m_lstSession)
            {
                m_lstSession.Remove(session);
            }
        }

        public BaseSession GetSession(uint nSessID)
        {
            lock (m_lstSession)
            {
                return m_lstSession.Find(session => session.nSessID == nSessID);
            }
        }

        public void DeleteSession(uint nSessID)
        {
            GetSession(nSessID)?.DisConnect();
        }

        public void DeleteSessionAll()
        {
            List<BaseSession> sessionlist;
            lock (m_lstSession)
            {
                sessionlist = new List<BaseSession>(m_lstSession);
            }
            sessionlist.ForEach(session => session.DisConnect());
        }

        public List<BaseSession> GetSessionListWithType(Type SessType)
        {
            lock (m_lstSession)
            {
                return m_lstSession.FindAll(session => session.GetType() == SessType);
            }
        }

        public void Lock()
        {
            System.Threading.Monitor.Enter(m_lstSession);
        }

        public void Unlock()
        {
            System.Threading.Monitor.Exit(m_lstSession);
        }
    }

    public abstract class BaseAcceptor
    {
        public readonly Type SessionType;
        private readonly PROTOCOL_TYPE m_nPtclType;
        private readonly IPEndPoint m_ListenEP;
        private Socket m_Listener = null;
        internal NetServerMan m_Server;

        public BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort)
            : this(SessionType, nPtclType, IPAddress.Parse(strListenAddress), nPort)
        { }

        public BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
            : this(SessionType, nPtclType, IPAddress.Any, nPort)
        { }

        private BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, IPAddress Address, int nPort)
        {
            this.SessionType = SessionType;
            m_nPtclType = nPtclType;
            m_ListenEP = new IPEndPoint(Address, nPort);
        }

        protected abstract void OnAccepted(AcceptInfo Info);

        protected void AddSession(BaseSession newSession)
        {
            m_Server.AddSession(newSession);
        }

        internal void Listen()
        {
            if (m_Listener != null)
            {
                return;
            }
            m_Listener = new Socket(m_ListenEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Bind(m_ListenEP);
            m_Listener.Listen(16);
            _ = AcceptLoop(m_Listener);
        }

        internal void Close()
        {
            m_Listener?.Close();
            m_Listener = null;
        }

        private async Task AcceptLoop(Socket Listener)
        {
            try
            {
                while (true)
                {
                    Socket client = await Listener.AcceptAsync();
                    OnAccepted(new AcceptInfo { m_Client = client, m_nPtclType = m_nPtclType, RemoteEndPoint = client.RemoteEndPoint });
                }
            }
            catch (Exception)
            {//The listener was closed.
            }
        }
    }

    public abstract class BaseSession
    {
        protected internal uint m_nSessID;
        protected volatile bool m_bConnected = false;
        protected Socket m_Sock;
        internal NetServerMan m_Server;
        private readonly Queue<SendPacket> m_SendQueue = new Queue<SendPacket>();

        public int nMaxQueueCount = 256;

        public BaseSession(Socket Sock, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP)
        {
            m_Sock = Sock;
        }

        public uint nSessID { get { return m_nSessID; } }
        public bool IsConnected { get { return m_bConnected; } }
        public Socket Client { get { return m_Sock; } }
        public int nSendSockBufferSize { set { m_Sock.SendBufferSize = value; } }
        public int nRecvSockBufferSize { set { m_Sock.ReceiveBufferSize = value; } }

        protected abstract bool IsDoneRecvPacket(RecvPacket packet);
        public abstract void OnConnected(int nErrCode, Object state);
        public abstract void OnDisConnected();
        public abstract void OnReceived(RecvPacket packet);
        public abstract void OnSent(SendPacket packet);
        public abstract void OnBlockSendBuffer();

        public void OnAccepted()
        {
            m_bConnected = true;
            OnConnected(0, null);
            _ = ReceiveLoop();
        }

        private async Task ReceiveLoop()
        {
            RecvPacket packet = new RecvPacket { Buffer = new byte[4096], Length = 4096 };
            try
            {
                while (m_bConnected)
                {
                    if (packet.Buffer.Length < packet.Length)
                    {
                        Array.Resize(ref packet.Buffer, packet.Length);
                    }
                    int nRecv = await m_Sock.ReceiveAsync(packet.Buffer.AsMemory(packet.RecvLength), SocketFlags.None);
                    if (nRecv == 0)
                    {
                        break;
                    }
                    packet.RecvLength += nRecv;

                    while (packet.RecvLength > 0 && IsDoneRecvPacket(packet))
                    {//Pass on each whole packet; the bytes after it begin the next one.
                        byte[] bytes = packet.Buffer[..packet.PacketLength];
                        OnReceived(new RecvPacket { Buffer = bytes, Length = bytes.Length, RecvLength = bytes.Length, PacketLength = bytes.Length });
                        packet.RecvLength -= packet.PacketLength;
                        Array.Copy(packet.Buffer, packet.PacketLength, packet.Buffer, 0, packet.RecvLength);
                    }
                }
            }
            catch (Exception)
            {//Socket error or closed socket
            }
            DisConnect();
        }

        public bool BeginSend(SendPacket packet)
        {
            lock (m_SendQueue)
            {
                if (m_SendQueue.Count > nMaxQueueCount)
                {
                    OnBlockSendBuffer();
                    return false;
                }
                m_SendQueue.Enqueue(packet);
                if (m_SendQueue.Count > 1)
                {//The caller that sends the head of the queue sends this one after it.
                    return true;
                }
            }

            try
            {
                while (packet != null)
                {
                    packet.Sock.Send(packet.Buffer);
                    OnSent(packet);
                    lock (m_SendQueue)
                    {
                        m_SendQueue.Dequeue();
                        packet = m_SendQueue.Count > 0 ? m_SendQueue.Peek() : null;
                    }
                }
            }
            catch (Exception)
            {
                lock (m_SendQueue)
                {
                    m_SendQueue.Clear();
                }
                DisConnect();
                return false;
            }
            return true;
        }

        public void DisConnect()
        {
            Socket sock = System.Threading.Interlocked.Exchange(ref m_Sock, null);
            if (sock == null)
            {
                return;
            }
            m_bConnected = false;
            try
            {//Close gracefully, also while a receive is pending.
                sock.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {//Not connected
            }
            sock.Close();
            OnDisConnected();
            m_Server?.RemoveSession(this);
        }
    }
}
