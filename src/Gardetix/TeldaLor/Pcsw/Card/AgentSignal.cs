/*
 * Polls the card's signal strength and publishes it through the SignalData object passed to the
 * constructor. Start and StartUnsolicited each clear the agent's queued commands, queue one AT
 * query chosen by card type, and register the agent. The agent's access is set to idle or
 * connected and its period to 5000. CsqParser or CindParser handles each reply. Either parser
 * notifies with true when the value changed or the data was not valid, and resets the data and
 * notifies with false when a reply can't be parsed while the data was valid.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    class AgentSignal : Agent  
    {
        private SignalData myData;

        public AgentSignal(SignalData data)
        {
            myData = data;
            Access = AgentAccess.Idle | AgentAccess.Connected;
            Period = 5000;
        }
        internal void Start(CardType type)
        {
            ClearCmds();
            // Ericsson and Sony_Ericsson cards are queried with AT+CIND?, which reports a bar
            // count directly. Agere and every other type use AT+CSQ.
            switch (type)
            {
                case CardType.Ericsson:
                case CardType.Sony_Ericsson:
                    AddCmd(new CmdAt(this, "AT+CIND?", "+CIND", 5000, new CmdAtHandler(CindParser)));
                    break;
                case CardType.Agere:
                default:
                    AddCmd(new CmdAt(this, "AT+CSQ", "+CSQ", 5000, new CmdAtHandler(CsqParser)));
                    break;
            }
            Register();
        }
        internal void StartUnsolicited(CardType type)
        {
            ClearCmds();
            // StartUnsolicited queues the same query per card type as Start.
            switch (type)
            {
                case CardType.Ericsson:
                case CardType.Sony_Ericsson:
                    AddCmd(new CmdAt(this, "AT+CIND?", "+CIND", 5000, new CmdAtHandler(CindParser)));
                    break;
                case CardType.Agere:
                default:
                    AddCmd(new CmdAt(this, "AT+CSQ", "+CSQ", 5000, new CmdAtHandler(CsqParser)));
                    break;
            }
            Register();
        }
        AgentAction CsqParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                int csq;
                string[] tokens = Utilities.ParseLine(cmd.ResponseLine(0));
                // Only the first token is read. Values of 33 or more, such as 99, and text that
                // isn't a number go to the invalid branch.
                if (tokens.Length > 0 && int.TryParse(tokens[0], out csq) && (csq < 33))
                {
                    if (!myData.IsValid || csq != myData.Csq)
                    {
                        myData.Csq = csq;
                        // Each CSQ step is 2 dBm above -113. For example, csq 0 gives -113, csq 15
                        // gives -83, and csq 31 gives -51.
                        myData.Dbm = -113 + csq * 2;
                        // CSQ gives no bar count, so Bars is left at ZeroBars on this path.
                        myData.Bars = SignalStrength.ZeroBars;
                        myData.Notify(true);
                    }
                }
                else
                {
                    Log.Card(InfoString() + " Invalid CSQ");
                    // Floor values are written and notified only when the data was valid, so
                    // repeated bad replies raise no further notifications.
                    if (myData.IsValid)
                    {
                        myData.Dbm = -113;
                        myData.Csq = 0;
                        myData.Bars = SignalStrength.ZeroBars;
                        myData.Notify(false);
                    }
                }
            }
            // Next is returned whether the command succeeded, failed or timed out.
            return AgentAction.Next;
        }
        AgentAction CindParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                int bars;
                string[] tokens = Utilities.ParseLine(cmd.ResponseLine(0));
                // The bar count is the second token of the +CIND reply, and the first token is
                // ignored. The reply needs at least two tokens.
                if (tokens.Length > 1 && int.TryParse(tokens[1], out bars))
                {
                    if (bars > 5)
                    {
                        // Counts above five are clamped, so a reply of 7 is stored as 5 bars.
                        bars = 5;
                    }
                    // The comparison uses the stored SignalStrength cast to int, so only a changed
                    // count, or data that was not yet valid, triggers a notification.
                    if (!myData.IsValid || bars != (int)myData.Bars)
                    {
                        Log.Card("AgentSignal CIND bars = " + bars);
                        myData.Bars = (SignalStrength)bars;
                        myData.Notify(true);
                    }
                }
                else
                {
                    Log.Card(InfoString() + " Invalid CIND");
                    if (myData.IsValid)
                    {
                        myData.Bars = SignalStrength.ZeroBars;
                        myData.Notify(false);
                    }
                }
            }
            return AgentAction.Next;
        }
    }
}
