/*
 * Sends AT*E2CFUN=1 and then the AT*E2CFUN? query when AgentSetRadio's SetParser calls SetE2Cfun,
 * clearing any earlier queue first. The set command retries on a non-OK result, the query retries
 * immediately, and the content of the query's reply is not parsed. Unlike AgentSetRadio, Locked is
 * not among its allowed states.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    class AgentSetRadioE2Cfun : Agent
    {
        public AgentSetRadioE2Cfun()
        {
            Log.Card(InfoString() + " constructor");
            Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
            Priority = AgentPriority.Rush;
        }

        public void SetE2Cfun()
        {
            ClearCmds();
            AddCmd(new CmdAt(this, "AT*E2CFUN=1", String.Empty,
                          5000, new CmdAtHandler(ParserOK)));
            AddCmd(new CmdAt(this, "AT*E2CFUN?", "E2CFUN",
                            5000, new CmdAtHandler(ParserE2Cfun)));
            Register();
        }

        private AgentAction ParserOK(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                return AgentAction.Next;
            }
            else
            {
                return AgentAction.Retry;
            }
        }
        private AgentAction ParserE2Cfun(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                return AgentAction.Next;
            }
            else
            {
                return AgentAction.ImmediateRetry;
            }
        }
    }
}
