namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Text messages: the card is set to PDU mode with new message indications.
    /// </summary>
    public class SystemMessages
    {
        private AgentMessageSettings myAgentSettings;

        internal SystemMessages(CardCore card)
        {
        }

        internal void Start()
        {
            Log.Card("SystemMessages Start");
            myAgentSettings = new AgentMessageSettings();
            myAgentSettings.Register();
        }

        /// <summary>
        /// The card forgets its message settings in a suspend, so they are sent again.
        /// </summary>
        internal void RestoreAfterS1_S2()
        {
            myAgentSettings.Register();
        }

        private class AgentMessageSettings : Agent
        {
            internal AgentMessageSettings()
            {
                Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
                AddCmd(new CmdAt(this, "AT+CMGF=0", string.Empty, 5000, new CmdAtHandler(ParserOk)));
                AddCmd(new CmdAt(this, "AT+CNMI=2,1,0,2,0", string.Empty, 5000, new CmdAtHandler(ParserOk)));
            }

            private AgentAction ParserOk(CmdAt cmd)
            {
                return (cmd.Result == ATCmdResult.Ok) ? AgentAction.Next : AgentAction.Retry;
            }
        }
    }
}
