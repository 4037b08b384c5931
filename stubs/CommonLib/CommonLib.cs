// Stand-in for the maker's CommonLib, which no registry serves: only the members that
// DllClientManager, the SystemHost stand-in and the tests call, doing the real work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using CommonLib.Control;

namespace CommonLib
{
    /// <summary>
    /// Defines the status codes, command and event enums, and the request and event objects that
    /// managers pass along. It also defines the manager wiring, in which an input forwards Request
    /// to the sink that accepted it, and the sink forwards OnResponse and OnEvent back to that
    /// input. REMOTE_PACKET frames one RequestObj or EventObj as a sequential header followed by
    /// the object as DataContract XML. The header holds the four delimiter bytes, a session id, the
    /// index of the object type and the payload size. Reading a packet returns null when the bytes
    /// are too short or fail to deserialize.
    /// </summary>
    public static class NVConst
    {
        public const int STATE_OK = 0;
        public const int STATE_ERROR = -1;
        public const int STATE_ERROR_EXCEPTION = -2;
        public const int STATE_ERROR_NOT_FOUND_SESSION = -3;
    }

    public static class NVRUtil
    {
        public static void OutputDebugString(string strText)
        {
            Console.Error.WriteLine(strText);
        }

        public static void OutputDebugString(int nLevel, object Sender, string strText)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", nLevel, Sender.GetType().Name, strText);
        }
    }

    public enum MAN_TYPE { SYSTEM, SYSTEM_CLIENT }

    public enum SERVICE_STATUS { STOP, RUNNING, PAUSED }

    public class BaseObj
    {
    }

    public class RequestObj : BaseObj
    {
        public REQ_TYPE m_nCommand;
        public uint m_nSeqID;
        public uint m_nStorageUID;
        public List<MAN_TYPE> m_lstRequestor = new List<MAN_TYPE>();
        public List<object> m_lstData = new List<object>();

        public void PushRequestor(MAN_TYPE nManType, uint nSeqID)
        {//The chain and the sequence id travel with the request and its response.
            m_lstRequestor.Add(nManType);
            m_nSeqID = nSeqID;
        }
    }

    public class EventObj : BaseObj
    {
        public EVENT_TYPE m_nCommand;
        public List<object> m_lstData = new List<object>();
    }
}

namespace CommonLib.Control
{
    public enum REQ_TYPE
    {
        SYSMAN_LOGIN, SYSMAN_LOGOUT, SYSMAN_PING,
        ARCHMAN_SERVERCONNECT, ARCHMAN_SERVERDISCONNECT, ARCHMAN_STORAGECONNECT_RES
    }

    public enum EVENT_TYPE { SERVICE_STARTED, SERVICE_CONNECTED, SERVICE_STOPPED }
}

namespace CommonLib.Units
{
    public class Unit
    {
        public string m_strName;
    }

    public class ArchiveServer : Unit
    {
        public ArchiveServer Copy()
        {
            return (ArchiveServer)MemberwiseClone();
        }
    }
}

namespace CommonLib.IManager
{
    public abstract class BaseMan
    {
        public MAN_TYPE m_nManType;
        public SERVICE_STATUS m_nStatus;
        public List<IManInput> m_lstInput = new List<IManInput>();
        public List<IManInputSink> m_lstInputSink = new List<IManInputSink>();
        private uint m_nSeqID = 0;

        public abstract int StartService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int StopService();
        public abstract int AcceptInput(IManInput Input);
        public abstract int OnEvent(EventObj EvtObj);
        public abstract int OnResponse(RequestObj ResObj);
        public abstract int Request(RequestObj ReqObj);

        public IManInput GetInput(MAN_TYPE nDestManType)
        {
            return m_lstInput.Find(input => input.m_nDestManType == nDestManType);
        }

        public uint GetNextSeqID()
        {
            return Interlocked.Increment(ref m_nSeqID);
        }
    }

    public abstract class IManInput
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        public IManInputSink m_Sink;

        public int Request(RequestObj ReqObj)
        {
            return m_Sink == null ? NVConst.STATE_ERROR : m_Sink.Request(ReqObj);
        }

        public abstract int OnResponse(RequestObj ResObj);
        public abstract int OnEvent(EventObj EvtObj);
    }

    public abstract class IManInputSink
    {
        public MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        public BaseMan m_BaseMan;
        public IManInput m_Input;

        public abstract int Request(RequestObj ReqObj);

        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.m_Sink = this;
            return NVConst.STATE_OK;
        }

        public int OnResponse(RequestObj ResObj)
        {
            return m_Input == null ? NVConst.STATE_ERROR : m_Input.OnResponse(ResObj);
        }

        public int OnEvent(EventObj EvtObj)
        {
            return m_Input == null ? NVConst.STATE_ERROR : m_Input.OnEvent(EvtObj);
        }
    }
}

namespace CommonLib.Remoting
{
    /// <summary>
    /// Header of a REM packet; the payload of nObjSize bytes (the object as XML) follows it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class REMOTE_PACKET
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] delimeter = { (byte)'R', (byte)'E', (byte)'M', 0 };
        public uint nSessID;
        public uint nObjType;   // 0: RequestObj, 1: EventObj
        public uint nObjSize;

        private static readonly Type[] m_ObjTypes = { typeof(RequestObj), typeof(EventObj) };
        private static readonly Type[] m_KnownTypes = { typeof(Units.ArchiveServer) };

        public static byte[] Marshal_ObjectToBytes(object Obj, Type ObjType, uint nSessID)
        {
            MemoryStream payload = new MemoryStream();
            new DataContractSerializer(ObjType, m_KnownTypes).WriteObject(payload, Obj);

            REMOTE_PACKET header = new REMOTE_PACKET();
            header.nSessID = nSessID;
            header.nObjType = (uint)Array.IndexOf(m_ObjTypes, ObjType);
            header.nObjSize = (uint)payload.Length;

            byte[] bytes = new byte[Marshal.SizeOf(typeof(REMOTE_PACKET)) + payload.Length];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(header, handle.AddrOfPinnedObject(), false);
            handle.Free();
            payload.ToArray().CopyTo(bytes, Marshal.SizeOf(typeof(REMOTE_PACKET)));
            return bytes;
        }

        public static REMOTE_PACKET UnMarshal_BytesToHeader(byte[] Bytes)
        {
            GCHandle handle = GCHandle.Alloc(Bytes, GCHandleType.Pinned);
            try
            {
                return (REMOTE_PACKET)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(REMOTE_PACKET));
            }
            finally
            {
                handle.Free();
            }
        }

        public static BaseObj UnMarshal_BytesToObject(byte[] Bytes)
        {
            int nHeaderSize = Marshal.SizeOf(typeof(REMOTE_PACKET));
            if (Bytes == null || Bytes.Length < nHeaderSize)
            {
                return null;
            }

            try
            {
                REMOTE_PACKET header = UnMarshal_BytesToHeader(Bytes);
                MemoryStream payload = new MemoryStream(Bytes, nHeaderSize, (int)header.nObjSize);
                return (BaseObj)new DataContractSerializer(m_ObjTypes[header.nObjType], m_KnownTypes).ReadObject(payload);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
