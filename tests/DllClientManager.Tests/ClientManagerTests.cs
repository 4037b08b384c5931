using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Remoting;
using CommonLib.Units;
using DllClientManager;
using SystemHost;
using Xunit;

namespace DllClientManager.Tests
{
    // ClientManager is one instance per process on port 4509: every test is in this one class, which
    // plays the system service as SystemHost does, and each test leaves no client connected.
    public class ClientManagerTests : IDisposable
    {
        private static readonly ClientManager m_Manager = ClientManager.GetInstance();
        /// <summary>
        /// Static initializers run in declaration order, so m_Manager already exists when Wire uses
        /// it.
        /// </summary>
        private static readonly SystemMan m_System = Wire();
        private TcpClient m_Client = null;

        /// <summary>
        /// Hands the manager's SYSTEM input to SystemMan.AcceptInput, which creates m_Sink. It then
        /// starts the service and sends SERVICE_STARTED carrying an ArchiveServer.
        /// </summary>
        private static SystemMan Wire()
        {
            SystemMan system = new SystemMan();
            system.AcceptInput(m_Manager.GetInput(MAN_TYPE.SYSTEM));
            m_Manager.StartService();
            system.m_Sink.OnEvent(Started());
            return system;
        }

        [Fact]
        public void ServiceCallsSetStatus()
        {
            NetworkStream stream = Connect();
            // A PING round trip proves the session is up before the status changes.
            stream.Write(Packet(REQ_TYPE.SYSMAN_PING));
            Receive(stream);
            Assert.Equal(NVConst.STATE_OK, m_Manager.PauseService());
            Assert.Equal(SERVICE_STATUS.PAUSED, m_Manager.m_nStatus);
            Assert.Equal(NVConst.STATE_OK, m_Manager.ContinueService());
            Assert.Equal(SERVICE_STATUS.RUNNING, m_Manager.m_nStatus);
            Assert.Equal(NVConst.STATE_OK, m_Manager.StopService());
            Assert.Equal(SERVICE_STATUS.STOP, m_Manager.m_nStatus);
            // A Read of 0 bytes means the server closed the connection on StopService; a hang
            // would instead throw after the 5000 ms ReceiveTimeout.
            Assert.Equal(0, stream.Read(new byte[16]));
            Assert.Equal(NVConst.STATE_OK, m_Manager.StartService());
            Assert.Equal(SERVICE_STATUS.RUNNING, m_Manager.m_nStatus);
            // Connecting again proves the restarted service listens, and it leaves m_Client set
            // for Dispose to close.
            Connect();
        }

        [Fact]
        public void ServerConnectFromAnotherManagerReachesSystem()
        {
            IManInput input = new ISystemInput(m_System);
            m_Manager.AcceptInput(input);
            RequestObj req = Request(REQ_TYPE.ARCHMAN_SERVERCONNECT, new ArchiveServer());

            // SYSTEM answers at once, and with no client connected the answer finds no session.
            Assert.Equal(NVConst.STATE_ERROR_NOT_FOUND_SESSION, input.Request(req));
            Assert.Equal(new[] { MAN_TYPE.SYSTEM_CLIENT }, req.m_lstRequestor);
        }

        [Fact]
        public void MissingDataGivesError()
        {
            // A server-connect request without data, and a SERVICE_STARTED event without an
            // ArchiveServer, must both give STATE_ERROR.
            Assert.Equal(NVConst.STATE_ERROR, m_Manager.Request(Request(REQ_TYPE.ARCHMAN_SERVERCONNECT)));
            Assert.Equal(NVConst.STATE_ERROR, m_System.m_Sink.OnEvent(new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STARTED }));
        }

        [Fact]
        public void NoClientGivesNotFoundSessionAndUndeliveredLoginRestarts()
        {
            m_Manager.PauseService();
            // After PauseService, an undeliverable LOGIN response must leave the status RUNNING.
            Assert.Equal(NVConst.STATE_ERROR_NOT_FOUND_SESSION, m_System.m_Sink.OnResponse(Request(REQ_TYPE.SYSMAN_LOGIN)));
            Assert.Equal(SERVICE_STATUS.RUNNING, m_Manager.m_nStatus);
            Assert.Equal(NVConst.STATE_ERROR_NOT_FOUND_SESSION, m_System.m_Sink.OnEvent(new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STOPPED }));
        }

        [Fact]
        public void LoginFromClientIsAnsweredBySystem()
        {
            // Unlike the empty event in MissingDataGivesError, SERVICE_STARTED with an
            // ArchiveServer gives STATE_OK.
            Assert.Equal(NVConst.STATE_OK, m_System.m_Sink.OnEvent(Started()));
            NetworkStream stream = Connect();
            stream.Write(Packet(REQ_TYPE.SYSMAN_LOGIN, "user"));

            RequestObj res = (RequestObj)Receive(stream);
            Assert.Equal(REQ_TYPE.SYSMAN_LOGIN, res.m_nCommand);
            Assert.Equal(new object[] { "user" }, res.m_lstData);
            Assert.Equal(new[] { MAN_TYPE.SYSTEM_CLIENT }, res.m_lstRequestor);
        }

        [Fact]
        public void PacketsSplitOrJoinedAllArriveAndWrongDelimiterCloses()
        {
            NetworkStream stream = Connect();
            // The header is 16 bytes (4 delimiter bytes and three uints), so the first 10-byte
            // write splits it. The 8000-character payload then arrives in a later write.
            byte[] login = Packet(REQ_TYPE.SYSMAN_LOGIN, new string('x', 8000));
            stream.Write(login, 0, 10);
            Thread.Sleep(50);
            stream.Write(login, 10, login.Length - 10);
            // Two whole packets in one write test that joined packets are separated.
            stream.Write([.. Packet(REQ_TYPE.SYSMAN_PING), .. Packet(REQ_TYPE.SYSMAN_LOGOUT)]);

            Assert.Equal(8000, ((string)((RequestObj)Receive(stream)).m_lstData[0]).Length);
            Assert.Equal(REQ_TYPE.SYSMAN_PING, ((RequestObj)Receive(stream)).m_nCommand);
            Assert.Equal(REQ_TYPE.SYSMAN_LOGOUT, ((RequestObj)Receive(stream)).m_nCommand);

            byte[] bad = Packet(REQ_TYPE.SYSMAN_PING);
            // Changing the first delimiter byte from 'R' must make the server close the
            // connection.
            bad[0] = (byte)'X';
            stream.Write(bad);
            Assert.Equal(0, stream.Read(new byte[16]));
        }

        [Fact]
        public void ReceiveThreadEndsWhenClientIsReleased()
        {
            // The session wraps an unconnected socket and is disconnected at once, so
            // ThreadRecvProc must return within 5 seconds instead of waiting.
            ClientSession session = new ClientSession(new Socket(SocketType.Stream, ProtocolType.Tcp), NetServerLib.PROTOCOL_TYPE.TCP, null);
            session.DisConnect();

            Assert.True(Task.Run(session.ThreadRecvProc).Wait(5000));
        }

        [Fact]
        public void OtherCommandGoesThroughReceiveQueueBackToClient()
        {
            NetworkStream stream = Connect();
            stream.Write(Packet(REQ_TYPE.ARCHMAN_STORAGECONNECT_RES));

            Assert.Equal(REQ_TYPE.ARCHMAN_STORAGECONNECT_RES, ((RequestObj)Receive(stream)).m_nCommand);
        }

        [Fact]
        public void SystemEventReachesClient()
        {
            NetworkStream stream = Connect();
            EventObj evt = new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STOPPED };
            // Right after Connect the server may not have registered the session yet, so the event
            // is retried until it returns STATE_OK.
            WaitFor(() => m_System.m_Sink.OnEvent(evt) == NVConst.STATE_OK);

            Assert.Equal(EVENT_TYPE.SERVICE_STOPPED, ((EventObj)Receive(stream)).m_nCommand);
        }

        public void Dispose()
        {
            if (m_Client != null)
            {//Wait until the closed client has left the session list.
                m_Client.Close();
                // The closed client leaves the session list asynchronously. Polling until a PING
                // response finds no session keeps the next test from seeing it.
                WaitFor(() => m_Manager.OnResponse(Request(REQ_TYPE.SYSMAN_PING)) == NVConst.STATE_ERROR_NOT_FOUND_SESSION);
            }
        }

        private NetworkStream Connect()
        {
            // NoDelay sends the small split writes at once, and ReceiveTimeout turns a missing
            // reply into an exception instead of a hang.
            m_Client = new TcpClient("127.0.0.1", 4509) { NoDelay = true, ReceiveTimeout = 5000 };
            return m_Client.GetStream();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // SpinUntil gives false after 5000 ms, which fails the test.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        private static EventObj Started()
        {
            EventObj evt = new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STARTED };
            evt.m_lstData.Add(new ArchiveServer { m_strName = "archive" });
            return evt;
        }

        private static RequestObj Request(REQ_TYPE nCommand, params object[] data)
        {
            RequestObj req = new RequestObj { m_nCommand = nCommand };
            req.m_lstData.AddRange(data);
            return req;
        }

        private static byte[] Packet(REQ_TYPE nCommand, params object[] data)
        {
            // Packets from the test carry session id 0.
            return REMOTE_PACKET.Marshal_ObjectToBytes(Request(nCommand, data), typeof(RequestObj), 0);
        }

        private static BaseObj Receive(NetworkStream stream)
        {
            byte[] header = new byte[Marshal.SizeOf(typeof(REMOTE_PACKET))];
            stream.ReadExactly(header);
            // The buffer is the 16-byte header plus nObjSize payload bytes; for example, nObjSize
            // 300 gives 316 bytes. The whole packet is then passed to UnMarshal_BytesToObject.
            byte[] packet = new byte[header.Length + REMOTE_PACKET.UnMarshal_BytesToHeader(header).nObjSize];
            header.CopyTo(packet, 0);
            stream.ReadExactly(packet, header.Length, packet.Length - header.Length);
            return REMOTE_PACKET.UnMarshal_BytesToObject(packet);
        }
    }
}
