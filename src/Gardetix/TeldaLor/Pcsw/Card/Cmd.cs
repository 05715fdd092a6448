using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public enum CmdType
    {
        At,
        Io,
        Os
    }

    /// <summary>
    /// Final result of an AT command; Ok is 0, which several parsers test as an int.
    /// </summary>
    public enum ATCmdResult
    {
        Ok = 0,
        Error,
        CmeError,
        CmsError,
        Timeout,
        None
    }

    internal delegate AgentAction CmdAtHandler(CmdAt cmd);
    internal delegate AgentAction CmdIoHandler(CmdIo cmd);

    /// <summary>
    /// One step of an agent: an AT command, a driver call or an OS action.
    /// </summary>
    public abstract class Cmd
    {
        private Agent myAgent;

        internal Cmd(Agent agent)
        {
            myAgent = agent;
        }

        internal Agent Agent
        {
            get { return myAgent; }
        }

        internal abstract CmdType Type { get; }

        internal abstract void Completed();

        internal abstract string InfoString();
    }

    /// <summary>
    /// An AT command: its text, the prefix of its tagged replies, a timeout in ms and the handler
    /// that reads the gathered response lines. The final line is counted as a response too.
    /// </summary>
    public class CmdAt : Cmd
    {
        private const string CmeErrorPrefix = "+CME ERROR:";
        private const string CmsErrorPrefix = "+CMS ERROR:";

        private string myCommand;
        private string myPrefix;
        private int myTimeout;
        private CmdAtHandler myHandler;
        private List<string> myResponses = new List<string>();
        private ATCmdResult myResult = ATCmdResult.None;
        private int myErrorCode;
        private string mySpecialResult;
        private string myTerminator = "\r";

        internal CmdAt(Agent agent, string command, string prefix, int timeout, CmdAtHandler handler)
            : base(agent)
        {
            myCommand = command;
            myPrefix = prefix;
            myTimeout = timeout;
            myHandler = handler;
        }

        internal override CmdType Type { get { return CmdType.At; } }
        internal string Command { get { return myCommand; } }
        internal string Prefix { get { return myPrefix; } }
        internal int Timeout { get { return myTimeout; } }
        internal ATCmdResult Result { get { return myResult; } set { myResult = value; } }
        internal int ErrorCode { get { return myErrorCode; } }
        internal int ResponseCount { get { return myResponses.Count; } }

        /// <summary>
        /// Text that ends the reply without a line end, such as the "> " prompt of a message.
        /// </summary>
        internal string SpecialResult { get { return mySpecialResult; } set { mySpecialResult = value; } }

        internal string Terminator { get { return myTerminator; } set { myTerminator = value; } }

        internal string ResponseLine(int index)
        {
            if (index >= 0 && index < myResponses.Count)
            {
                return myResponses[index];
            }
            return string.Empty;
        }

        internal void AddResponse(string text)
        {
            myResponses.Add(text);
        }

        internal void ClearResponses()
        {
            myResponses.Clear();
            myResult = ATCmdResult.None;
            myErrorCode = 0;
        }

        /// <summary>
        /// True when the line is the final result of this command; the line is kept as the last
        /// response.
        /// </summary>
        internal bool HandleResult(string text)
        {
            if (text == "OK" || (mySpecialResult != null && text == mySpecialResult.Trim()))
            {
                myResult = ATCmdResult.Ok;
            }
            else if (text == "ERROR")
            {
                myResult = ATCmdResult.Error;
            }
            else if (text.StartsWith(CmeErrorPrefix))
            {
                myResult = ATCmdResult.CmeError;
                int.TryParse(text.Substring(CmeErrorPrefix.Length).Trim(), out myErrorCode);
            }
            else if (text.StartsWith(CmsErrorPrefix))
            {
                myResult = ATCmdResult.CmsError;
                int.TryParse(text.Substring(CmsErrorPrefix.Length).Trim(), out myErrorCode);
            }
            else
            {
                return false;
            }
            myResponses.Add(text);
            return true;
        }

        internal override void Completed()
        {
            AgentAction action = (myHandler != null) ? myHandler(this) : AgentAction.Next;
            Agent.Act(action);
        }

        internal override string InfoString()
        {
            return string.Format("CmdAt <{0}> {1} {2}", myCommand, myResult, myErrorCode);
        }
    }

    /// <summary>
    /// A driver call: the ioctl code with its input structure and output buffer, both copied to
    /// unmanaged memory once. BytesRead is -1 when the call failed.
    /// </summary>
    public class CmdIo : Cmd
    {
        private CmdIoHandler myHandler;
        private DeviceIoctlCode myCode;
        private IntPtr myInput = IntPtr.Zero;
        private int myInputLength;
        private IntPtr myOutput = IntPtr.Zero;
        private int myOutputLength;
        private int myBytesRead;

        internal CmdIo(Agent agent, CmdIoHandler handler, DeviceIoctlCode code, object input, object output)
            : base(agent)
        {
            myHandler = handler;
            myCode = code;
            myInput = ToUnmanaged(input, out myInputLength);
            myOutput = ToUnmanaged(output, out myOutputLength);
        }

        ~CmdIo()
        {
            if (myInput != IntPtr.Zero) Marshal.FreeHGlobal(myInput);
            if (myOutput != IntPtr.Zero) Marshal.FreeHGlobal(myOutput);
        }

        private static IntPtr ToUnmanaged(object structure, out int length)
        {
            length = 0;
            if (structure == null)
            {
                return IntPtr.Zero;
            }
            length = Marshal.SizeOf(structure);
            IntPtr ptr = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(structure, ptr, false);
            return ptr;
        }

        internal override CmdType Type { get { return CmdType.Io; } }
        internal DeviceIoctlCode Code { get { return myCode; } }
        internal IntPtr Input { get { return myInput; } }
        internal int InputLength { get { return myInputLength; } }
        internal IntPtr Output { get { return myOutput; } }
        internal int OutputLength { get { return myOutputLength; } }
        internal int BytesRead { get { return myBytesRead; } set { myBytesRead = value; } }

        internal override void Completed()
        {
            AgentAction action = (myHandler != null) ? myHandler(this) : AgentAction.Next;
            Agent.Act(action);
        }

        internal override string InfoString()
        {
            return string.Format("CmdIo <{0}> in {1} out {2} read {3}", myCode, myInputLength, myOutputLength, myBytesRead);
        }
    }

    /// <summary>
    /// A step done by the host itself; its text goes to the shared OS command log.
    /// </summary>
    public class CmdOs : Cmd
    {
        private static DataText ourTextData = new DataText();
        private string myText;

        internal CmdOs(Agent agent, string text)
            : base(agent)
        {
            myText = text;
        }

        internal static DataText TextData
        {
            get { return ourTextData; }
            set { ourTextData = value; }
        }

        internal override CmdType Type { get { return CmdType.Os; } }

        internal override void Completed()
        {
            ourTextData.Notify(myText);
            Agent.Act(AgentAction.Next);
        }

        internal override string InfoString()
        {
            return "CmdOs <" + myText + ">";
        }
    }
}
