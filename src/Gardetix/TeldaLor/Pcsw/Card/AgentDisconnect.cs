/*
 * Drives a GPRS disconnect through the card's agent command queue. Start queues a character-set
 * query followed by the driver's disconnect ioctl, StartAT instead queues the single AT*ENAP=0
 * command, and Disconnect only logs and registers the agent, so one of the two must have queued
 * commands first. Each reply goes to a parser that returns Next or Retry. The disconnect parser
 * clears the IP and DNS strings in the shared ConnectionData.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// GPRS disconnection.
    /// Checks the character set, then disconnects the GPRS session
    /// and clears the IP and DNS addresses.
    /// </summary>
    internal class AgentDisconnect : Agent
    {
        private ConnectionData myData;
        private CardCore myCard;
        private StatisticsData myStatistics;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Output</param>
        /// <param name="card">Parent card</param>
        /// <param name="dataStats">Connection statistics</param>
        public AgentDisconnect(ConnectionData data, CardCore card, StatisticsData dataStats)
            : base()
        {
            Access = AgentAccess.Disconnecting;
            Priority = AgentPriority.Rush;
            myData = data;
            myCard = card;
            myStatistics = dataStats;
        }

        /// <summary>
        /// Instruct card agent to start polling
        /// </summary>
        internal void Start()
        {
            Access = AgentAccess.Disconnecting;
            ClearCmds();
            // The query runs before the ioctl. If the card does not report a UCS charset, the
            // disconnect waits while CSCSParser restores settings and retries the query.
            AddCmd(new CmdAt(this, "AT+CSCS?", "", 10000, new CmdAtHandler(CSCSParser)));
            AddCmd(new CmdIo(this, new CmdIoHandler(Parser), DeviceIoctlCode.GprsDisconnect, null, null));
        }

        internal void Disconnect()
        {
            Log.Card("AgentDisconnect Disconnect");
            Register();
        }

        internal void StartAT()
        {
            Access = AgentAccess.Disconnecting;
            ClearCmds();
            AddCmd(new CmdAt(this, "AT*ENAP=0", "*ENAP", 5000, new CmdAtHandler(SetParser)));

        }


        /// <summary>
        /// The ioctl is retried only when BytesRead is -1 and the state is not yet Disconnected. A
        /// failed read is therefore accepted once the state shows Disconnected, and the addresses
        /// are cleared either way.
        /// </summary>
        private AgentAction Parser(CmdIo cmd)
        {
            if (cmd.BytesRead == -1 && myData.State != ConnectionState.Disconnected)
            {
                return AgentAction.Retry;
            }
            myData.IPAdress = string.Empty;
            myData.DNSAdress = string.Empty;
            
            return AgentAction.Next;
        }
        
        /// <summary>
        /// The retry loop also ends once the state has left Disconnecting by other means, even if
        /// the card never answers OK.
        /// </summary>
        private AgentAction SetParser(CmdAt cmd)
        {

            if (cmd.Result == ATCmdResult.Ok || myData.State != ConnectionState.Disconnecting)
                return AgentAction.Next;
            else
                return AgentAction.Retry;
    
        }

        /// <summary>
        /// Only an OK reply is inspected, and errors move on. For example, "GSM" calls
        /// RestoreAfterS2(true), which sets UCS2 and restores reporting settings, and then this
        /// query is retried to check the result.
        /// </summary>
        private AgentAction CSCSParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                String charset = cmd.ResponseLine(0);
                Log.Card("Character set = " + cmd.ResponseLine(0));
                if (!charset.Contains("UCS"))
                {
                    myCard.Startup.RestoreAfterS2(true);
                    return AgentAction.Retry;
                }
            }
            return AgentAction.Next;
        }


    }
}
