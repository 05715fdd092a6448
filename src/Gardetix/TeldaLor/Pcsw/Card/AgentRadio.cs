/*
 * Polls AT+CFUN? while the agency is in the init, locked, radio-off or no-service levels, and
 * publishes the card's function level and radio on/off state into the shared RadioData. GetParser
 * takes the level from the reply, but a pending *E2CFUN value overrides it. It notifies listeners
 * on a change, finishes a resume by restarting the lock agent and re-enabling the radio, and
 * requests the E2CFUN setting once.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Radio
    /// Output
    ///     IsOn
    ///         AT+CFUN
    /// </summary>
    internal class AgentRadio : Agent
    {
        private RadioData myData;
        private ICardCore myCard;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Output</param>
        /// <param name="card">Parent card</param>
        internal AgentRadio(RadioData data, ICardCore card)
            : base()
        {
            myData = data;
            myCard = card;
            AddCmd(new CmdAt(this, "AT+CFUN?", "+CFUN", 5000, new CmdAtHandler(GetParser)));
            Access = AgentAccess.Init | AgentAccess.Locked | AgentAccess.RadioOff | AgentAccess.NoService;
            Period = 5000;

            Log.Card(InfoString() + " constructor");
            Register();
            
        }

        private AgentAction GetParser(CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                int value = 0;
                // The reply must split into exactly one field. Anything else, like a non-OK
                // result, marks the data invalid and retries.
                String[] data = Utilities.ParseLine(cmd.ResponseLine(0));

                if (data.Length == 1)
                {
                    // A field that does not parse leaves value at 0, which is read as radio off.
                    int.TryParse(data[0], out value);

                    // A pending value other than -1 replaces the polled level and is reset, so it
                    // is used for one poll only.
                    if (myData.E2CfunPending != -1)
                    {
                        value = myData.E2CfunPending;
                        myData.E2CfunPending = -1;
                    }

                    // Levels 0 and 4 count as off, and any other level, e.g. 1, counts as on.
                    Boolean radioOn = !((value == 0) || (value == 4));

                    myData.FunctionLevel = value;

                    myData.LastCfunRecv = value;


                    // Only signal if something changed.
                    if (!myData.IsValid || radioOn != myData.IsOn || Agent.TheAgency.AccessLevel == AgentAccess.RadioOff && radioOn != false)
                    {
                        // Reached when the data is not yet valid, when the on/off state changed,
                        // or when the agency is at RadioOff while the card reports on.
                        Log.Card("AgentRadio Notify new state (" + radioOn + ")");
                        myData.IsOn = radioOn;
                        myData.Notify(true);
                    }
                    else
                    {
                        Log.Card("AgentRadio no change");
                    }

                    // The flag is cleared first, so resume handling runs on one successful poll
                    // only. For example, if the last CFUN sent was 1, the radio is re-enabled with
                    // 1. If it was 0 or 4, only a log line is written.
                    if (myCard.Startup.IsResuming)
                    {
                        Log.Card("Resuming CFUN=" + myCard.LastCfunSent.ToString() + " W_disable=" + myCard.Hardware.Radio.LastWDisableRecv);
                        myCard.Startup.IsResuming = false;
                        if (!myCard.Startup.CardRestarted)
                        {
                            myCard.Hardware.AgentLock.Start();
                        }
                        if (myCard.LastCfunSent != 4 && myCard.LastCfunSent != 0)
                        {
                            // Cleared before re-enabling, so this enable is not flagged as user
                            // initiated.
                            myCard.Hardware.Radio.UserInitiatedAction = false;
                            myCard.Hardware.EnableGsmRadio(myCard.LastCfunSent);
                        }
                        else
                            Log.Card("Not resuming. Last CFUN= " + myCard.LastCfunSent.ToString() + " LastWDisable = " + myData.LastWDisableRecv.ToString());
                    }

                    // The flag makes SetE2Cfun run once, after the first successful poll.
                    if (!myData.CfunEnableSent)
                    {
                        myData.CfunEnableSent = true;
                        myCard.Hardware.AgentSetRadioE2Cfun.SetE2Cfun();
                    }

                    return AgentAction.Next;
                }
            }
            myData.IsValid = false;
            Log.Error("AgentRadio Failed to get CFUN");
            return AgentAction.Retry;
        }
    }
}
