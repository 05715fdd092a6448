/*
 * Brings the modem's AT interface into a known state and records that it is communicating. The
 * constructor queues verbose result codes, echo, numeric extended errors, the character set, a
 * driver version query through device I/O, extended ring reports and caller ID presentation, in
 * that order, and then registers with a 1000 ms period. An OK on AT+CMEE=1 sets IsCommunicating
 * and notifies, before the remaining setup commands have run.
 */
using System.Runtime.InteropServices;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    internal class AgentInit : Agent
    {
        #region Variables
        private CommunicatingData myData;
        private RadioData myRadioData;
        #endregion
        #region Constructors

        internal AgentInit(CommunicatingData data, bool useUcs2, RadioData radioData)
        {
            Access = AgentAccess.Init;
            myData = data;
            myRadioData = radioData;

            DriverVersion version;
            version.Text = "a.b.c.d";

            AddCmd(new CmdAt(this, "ATV1", "",
                              5000, new CmdAtHandler(ParserOk)));
            AddCmd(new CmdAt(this, "ATE1", "",
                              5000, new CmdAtHandler(ParserOk)));
            AddCmd(new CmdAt(this, "AT+CMEE=1", "+CMEE",
                              5000, new CmdAtHandler(ParserAtcmee)));


            // UCS2 or GSM sets how the modem encodes text strings for the commands that follow.
            if (useUcs2)
            {
                AddCmd(new CmdAt(this, "AT+CSCS=\"UCS2\"", "",
                              5000, new CmdAtHandler(ParserOk)));
            }
            else
            {
                AddCmd(new CmdAt(this, "AT+CSCS=\"GSM\"", "",
                              5000, new CmdAtHandler(ParserOk)));
            }

            // The version struct is handed to CmdIo as its last argument, and DriverVersionParser
            // reads the reply from cmd.Output.
            AddCmd(new CmdIo(this, new CmdIoHandler(DriverVersionParser), DeviceIoctlCode.QueryShortVersion,
                                                                            null, version));

            AddCmd(new CmdAt(this, "AT+CRC=1", "",
                              5000, new CmdAtHandler(ParserOk)));

            AddCmd(new CmdAt(this, "AT+CLIP=1", "",
                              5000, new CmdAtHandler(ParserOk)));
            Period = 1000;
            Register();
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Any non-OK reply returns ImmediateRetry rather than Next, so a setup step is not passed
        /// over.
        /// </summary>
        AgentAction ParserOk(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                Log.Card(InfoString() + " got OK");
                return AgentAction.Next;
            }
            return AgentAction.ImmediateRetry;
        }
        AgentAction ParserAtcmee(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                Log.Card(InfoString() + " Init complete ");
                myData.IsCommunicating = true;
                myData.Notify(true);
                return AgentAction.Next;
            }
            return AgentAction.ImmediateRetry;
        }

        AgentAction DriverVersionParser(CmdIo cmd)
        {
            // Copies the native buffer at cmd.Output into a DriverVersion; a null Text is stored
            // as an empty string, so this parser never leaves DriverVersion null.
            DriverVersion version = (DriverVersion)Marshal.PtrToStructure(cmd.Output, typeof(DriverVersion));
            if (version.Text != null)
            {
                myData.DriverVersion = version.Text;
            }
            else
            {
                myData.DriverVersion = "";
            }
            return AgentAction.Next;
        }
        #endregion
        internal struct DriverVersion
        {
            /// <summary>
            /// ByValTStr with SizeConst 25 lays the text out inline as a fixed 25-character buffer,
            /// terminator included.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
            public string Text;
        }    
    }
}
