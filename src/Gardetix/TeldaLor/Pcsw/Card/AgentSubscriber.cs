/*
 * Two agents each read one subscriber value, queuing their command when constructed.
 * AgentSubscriberSim stores the IMSI from AT+CIMI, and AgentSubscriberNetwork stores the number
 * from AT+CNUM. Each notifies its data object on success and retries when the reply cannot be
 * used.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Reads the subscriber identity from the SIM (AT+CIMI).
    /// </summary>
    internal class AgentSubscriberSim : Agent
    {
        private DataSubscriberSim myData;

        internal AgentSubscriberSim(DataSubscriberSim data)
        {
            myData = data;
            Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
            AddCmd(new CmdAt(this, "AT+CIMI", string.Empty, 5000, new CmdAtHandler(ImsiParser)));
        }

        private AgentAction ImsiParser(CmdAt cmd)
        {
            // An Ok reply must have exactly two lines, the IMSI and the final result; any other
            // count retries.
            if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 2)
            {
                myData.Imsi = cmd.ResponseLine(0);
                myData.Notify(true);
                return AgentAction.Next;
            }
            return AgentAction.Retry;
        }
    }

    /// <summary>
    /// Reads the subscriber number (AT+CNUM: "alpha","number",type).
    /// </summary>
    internal class AgentSubscriberNetwork : Agent
    {
        private DataSubscriberNetwork myData;

        internal AgentSubscriberNetwork(DataSubscriberNetwork data)
        {
            myData = data;
            Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
            AddCmd(new CmdAt(this, "AT+CNUM", "+CNUM", 5000, new CmdAtHandler(NumberParser)));
        }

        private AgentAction NumberParser(CmdAt cmd)
        {
            if (cmd.Result != ATCmdResult.Ok)
            {
                return AgentAction.Retry;
            }
            string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
            // A reply with only the final line, or too few fields, stores an empty number and
            // still notifies; otherwise the second field, the number, is stored without its
            // quotes.
            myData.Msisdn = (cmd.ResponseCount > 1 && fields.Length > 1) ? fields[1].Trim('"') : string.Empty;
            myData.Notify(true);
            return AgentAction.Next;
        }
    }
}
