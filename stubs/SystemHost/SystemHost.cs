// Stand-in for the system service that loads ClientManager: a plain SYSTEM manager that
// answers each request with itself, and a Main that wires, starts and stops ClientManager.
using System;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using DllClientManager;

namespace SystemHost
{
    /// <summary>
    /// SystemMan logs each request and hands it straight back as the response through its sink;
    /// Main wires it to ClientManager's SYSTEM input, starts the service with a SERVICE_STARTED
    /// event, and on Enter stops it.
    /// </summary>
    public class SystemMan : BaseMan
    {
        public IManInputSink m_Sink;

        public SystemMan()
        {
            m_nManType = MAN_TYPE.SYSTEM;
        }

        public override int StartService() { m_nStatus = SERVICE_STATUS.RUNNING; return NVConst.STATE_OK; }
        public override int PauseService() { m_nStatus = SERVICE_STATUS.PAUSED; return NVConst.STATE_OK; }
        public override int ContinueService() { m_nStatus = SERVICE_STATUS.RUNNING; return NVConst.STATE_OK; }
        public override int StopService() { m_nStatus = SERVICE_STATUS.STOP; return NVConst.STATE_OK; }
        public override int OnEvent(EventObj EvtObj) { return NVConst.STATE_OK; }
        public override int OnResponse(RequestObj ResObj) { return NVConst.STATE_OK; }

        public override int AcceptInput(IManInput Input)
        {//ISystemInputSink hands each request to the BaseMan it is made for, here SYSTEM.
            m_Sink = new ISystemInputSink(this);
            return m_Sink.AcceptInput(Input);
        }

        public override int Request(RequestObj ReqObj)
        {
            Console.WriteLine("SYSTEM <- {0} requestors [{1}] data [{2}]", ReqObj.m_nCommand,
                string.Join(", ", ReqObj.m_lstRequestor), string.Join(", ", ReqObj.m_lstData));
            return m_Sink.OnResponse(ReqObj);
        }

        public static void Main()
        {
            ClientManager manager = ClientManager.GetInstance();
            SystemMan system = new SystemMan();
            system.AcceptInput(manager.GetInput(MAN_TYPE.SYSTEM));
            manager.StartService();

            EventObj started = new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STARTED };
            started.m_lstData.Add(new ArchiveServer { m_strName = "archive" });
            system.m_Sink.OnEvent(started);
            Console.WriteLine("ClientManager listens on TCP port 4509; press Enter to stop.");

            Console.ReadLine();
            system.m_Sink.OnEvent(new EventObj { m_nCommand = EVENT_TYPE.SERVICE_STOPPED });
            manager.StopService();
            Environment.Exit(0);
        }
    }
}
