using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Sets the character set used by the card and restores
    /// unsolicited reporting settings.
    /// </summary>
    internal class AgentPowerState : Agent {

        /// <summary>
        /// The constructor queues its commands and registers at once, so creating an instance is
        /// enough to run it; callers need not keep the reference.
        /// </summary>
        internal AgentPowerState(Boolean useUcs2) 
            :base() {

            // Allowed in every listed state so the character set can be set whatever the radio or
            // connection is doing.
            Access = AgentAccess.Locked | AgentAccess.RadioOff | AgentAccess.NoService
                | AgentAccess.Idle
                | AgentAccess.Disconnecting
                | AgentAccess.Connecting
                | AgentAccess.Connected;
            Priority = AgentPriority.Rush;

            if (useUcs2)
            {
                // Queried first; CSCSParser skips the set command when the card already reports a
                // UCS charset, so it is sent only when needed.
                AddCmd(new CmdAt(this, "AT+CSCS?", "", 5000, new CmdAtHandler(CSCSParser)));
                AddCmd(new CmdAt(this, "AT+CSCS=\"UCS2\"", "", 5000, new CmdAtHandler(ParserOk)));
            }
            else
            {
                AddCmd(new CmdAt(this, "AT+CSCS=\"GSM\"", "", 5000, new CmdAtHandler(ParserOk)));
            }

            Register();
        }

        
        /// <summary>
        /// Adds to the queue of an already registered agent, so these run after the charset
        /// commands.
        /// </summary>
        internal void RestoreAfterS1_S2()
        {
            AddCmd(new CmdAt(this, "AT*E2NAP=1", "", 5000, new CmdAtHandler(ParserUnsolicitedOk)));
            AddCmd(new CmdAt(this, "AT+CREG=2", "", 5000, new CmdAtHandler(ParserUnsolicitedOk)));
            AddCmd(new CmdAt(this, "AT+CMEE=1", string.Empty, 5000, new CmdAtHandler(ParserUnsolicitedOk)));
        }

        /// <summary>
        /// Any result other than Completed retries the same command with no limit.
        /// </summary>
        private AgentAction ParserOk(CmdAt cmd)
        {
            
            if (cmd.Result == ATCmdResult.Ok)
            {
                Log.Card(InfoString() + " got OK");
                // Setting the chars format to be used succeeded, continue sending the commands in the queue.
                return AgentAction.Next;
            }
            else
            {
                Log.Card(InfoString() + " Got error from AT+CSCS - Retry immediately");
                // Something was wrong, try again immediatly.
                return AgentAction.Retry;
            }
        }

        private AgentAction ParserUnsolicitedOk(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                Log.Card(InfoString() + " got OK");
                // The setting succeeded, continue sending the commands in the queue.
                return AgentAction.Next;
            }
            else
            {
                Log.Card(InfoString() + " Got error - Retry immediately");
                // Something was wrong, try again immediatly.
                return AgentAction.Retry;
            }
        }

        /// <summary>
        /// A failed query falls through to Next, so the charset is then set anyway.
        /// </summary>
        private AgentAction CSCSParser(CmdAt cmd)
        {
                if (cmd.Result == ATCmdResult.Ok)
                {
                    String charset = cmd.ResponseLine(0);
                    Log.Card("Character set = " + cmd.ResponseLine(0));
                    // Contains rather than equality, since the response line carries the value in
                    // its reported form.
                    if (charset.Contains("UCS"))
                    {
                        // UCS2 is the char format being used; skip the set command
                        Index++;
                    }
                }
            return AgentAction.Next;
        }

    }
}
