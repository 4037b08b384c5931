/*
 * Connect the client manager and the system manager in both directions. The sink passes requests
 * into the manager's Request, and the input passes responses and events into its OnResponse and
 * OnEvent.
 */
using CommonLib;
using CommonLib.IManager;

namespace DllClientManager
{
    public class ISystemInputSink : IManInputSink
    {
        public ISystemInputSink(BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.SYSTEM_CLIENT;
            // Both classes mark themselves as running from the system client toward the system
            // manager.
            m_nDestManType = MAN_TYPE.SYSTEM;

            m_BaseMan = baseMan;
        }

        public override int Request(RequestObj ReqObj)
        {
            return m_BaseMan.Request(ReqObj);
        }
    }

    public class ISystemInput : IManInput
    {
        public ISystemInput(BaseMan baseMan)
        {
            m_nManType = MAN_TYPE.SYSTEM_CLIENT;
            m_nDestManType = MAN_TYPE.SYSTEM;

            m_BaseMan = baseMan;
        }

        public override int OnResponse(RequestObj ResObj)
        {
            return m_BaseMan.OnResponse(ResObj);
        }

        public override int OnEvent(EventObj EvtObj)
        {
            return m_BaseMan.OnEvent(EvtObj);
        }
    }
}
