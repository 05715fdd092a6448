/*
 * Two agents handle network choice. AgentPLMN, on PLMNList, replaces its command with AT+COPS=?
 * and rebuilds PLMNData's list from the reply, notifying success or failure.
 * AgentPLMNSelectionMode reads the current mode on Start. On SetSelectionMode it builds and sends
 * a +COPS set command, and it stores the requested mode only once the modem accepts it.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Searches the networks in reach (AT+COPS=?).
    /// </summary>
    internal class AgentPLMN : Agent
    {
        private PLMNData myData;

        internal AgentPLMN(PLMNData data, CardCore card)
        {
            myData = data;
            Access = AgentAccess.NoService | AgentAccess.Idle;
        }

        internal void PLMNList()
        {
            ClearCmds();
            // The search is given 180000 ms, three minutes, before it times out.
            AddCmd(new CmdAt(this, "AT+COPS=?", "+COPS", 180000, new CmdAtHandler(ListParser)));
            Register();
        }

        private AgentAction ListParser(CmdAt cmd)
        {
            // The list is emptied before the result is checked, so after a failed search it is
            // empty instead of holding the networks from before.
            myData.PLMNList.Clear();
            if (cmd.Result == ATCmdResult.Ok)
            {
                // Only the first response line is parsed for the networks.
                myData.PLMNList.AddRange(Utilities.parseOperator(cmd.ResponseLine(0)));
                myData.Notify(true);
            }
            else
            {
                myData.Notify(false);
            }
            return AgentAction.Next;
        }
    }

    /// <summary>
    /// Reads and sets the network selection mode (+COPS): 0 automatic, or manual on a network
    /// code with an optional radio technology.
    /// </summary>
    internal class AgentPLMNSelectionMode : Agent
    {
        private PLMNSelectionData myData;
        /// <summary>
        /// Kept between SetSelectionMode and SetParser, so the mode can be stored only after the
        /// modem accepts the set command.
        /// </summary>
        private int myRequestedMode;

        internal AgentPLMNSelectionMode(PLMNSelectionData data, CardCore card)
        {
            myData = data;
            Priority = AgentPriority.Rush;
            Access = AgentAccess.NoService | AgentAccess.Idle;
        }

        internal void Start(CardType cardType)
        {
            ClearCmds();
            AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(ModeParser)));
            Register();
        }

        /// <summary>
        /// Mode 1, code "12345" and rat 2 give AT+COPS=1,2,"12345",2. Mode 0 ignores the code and
        /// the rat, giving AT+COPS=0, and a negative rat leaves the technology field out.
        /// </summary>
        internal void SetSelectionMode(int mode, string networkCode, int rat)
        {
            myRequestedMode = mode;
            string command = "AT+COPS=" + mode;
            if (mode != 0)
            {
                command += ",2,\"" + networkCode + "\"";
                if (rat >= 0)
                {
                    command += "," + rat;
                }
            }
            ClearCmds();
            AddCmd(new CmdAt(this, command, "+COPS", 120000, new CmdAtHandler(SetParser)));
            Register();
        }

        private AgentAction ModeParser(CmdAt cmd)
        {
            string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
            int mode;
            // The mode is the first field; a failed reply or a non-numeric field repeats the
            // query.
            if (cmd.Result == ATCmdResult.Ok && fields.Length > 0 && int.TryParse(fields[0], out mode))
            {
                myData.Mode = mode;
                myData.IsValid = true;
                return AgentAction.Next;
            }
            return AgentAction.Retry;
        }

        // The new mode is told to the listeners, which search the networks again.
        private AgentAction SetParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                myData.Mode = myRequestedMode;
                myData.Notify(true);
            }
            else
            {
                Log.Warning(InfoString() + " COPS set failed " + cmd.ErrorCode);
                // On failure listeners are still told, with success reported as whether a mode was
                // ever read; the stored mode stays as it was.
                myData.Notify(myData.IsValid);
            }
            return AgentAction.Next;
        }
    }
}
