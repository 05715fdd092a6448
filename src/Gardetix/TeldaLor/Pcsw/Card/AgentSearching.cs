/*
 * Polls the card's network registration state until it reports registered, then hands control to a
 * service agent. Start queues a single AT+CREG? query and registers this agent, and
 * RegistrationParser handles each reply. Every reply records its result and error code in the
 * shared ServiceData, and a successful one also records the registration type, location area code
 * and cell id. The agent keeps asking until registration is seen, then starts an AgentService on
 * the same ServiceData, PLMNSelectionData and card and aborts itself.
 */
using System;
namespace Gardetix.TeldaLor.Pcsw.Card

{
   internal class AgentSearching : Agent
    {
        #region Constructors
       public AgentSearching(ServiceData data, PLMNSelectionData plmnData, CardCore card)
        {
            myCard = card;
            myData = data;
            myPLMNSelectionData = plmnData;
            // Repeat period for the agent; the product is 120000, in the same units as the 10000
            // timeout passed to the AT+CREG? command.
            Period = 120*1000;
            Access = AgentAccess.NoService;
        }
        #endregion

        #region Methods - Internal Instance

        internal void Start(CardType cardType)
        {
            this.cardType = cardType;
            // Clears any command left from an earlier Start so that only one registration query is
            // queued.
            this.ClearCmds();
            this.AddCmd(new CmdAt(this, "AT+CREG?", "+CREG", 10000, new CmdAtHandler(this.RegistrationParser)));
            this.Register();
        }
        #endregion


        #region Methods - Private Instance
        private AgentAction RegistrationParser(CmdAt cmd)
        {
            int regStatus = 0;
            myData.LatestATCmdResult = cmd.Result;
            myData.ErrorCode = cmd.ErrorCode;

            // Two response lines are expected on success. Any other count without an error result
            // means an unsolicited line arrived first, so the query is retried.
            if ((cmd.ResponseCount != 2) && (cmd.Result != ATCmdResult.Error) && 
                (cmd.Result != ATCmdResult.CmeError) && (cmd.Result != ATCmdResult.CmsError))
            {
                Log.Card("Unsolicited message received before CREG response!");
                return AgentAction.Retry;
            }
            // Error results skip parsing and fall through to Retry below, keeping the error code
            // stored above.
            if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2))
            {
                ///////////////////////////////////////////////////////////////////////////
                // Registration status
                ///////////////////////////////////////////////////////////////////////////
                string[] reply = Utilities.ParseLine(cmd.ResponseLine(0));
                if (reply.Length > 1)
                {
                    // Field 1 holds the status. If it is missing or not a number, regStatus stays
                    // 0 and the switch maps it to None.
                    int.TryParse(reply[1], out regStatus);
                }

                ///////////////////////////////////////////////////////////////////////////
                // LAC and Cell ID
                ///////////////////////////////////////////////////////////////////////////
                if (reply.Length > 3)
                {
                    // Strips spaces and double quotes from both ends, so a field such as "00AB"
                    // with its quotes is stored as 00AB.
                    char[] charsToNormalize = new char[] { ' ', '"' };
                    myData.LocationAreaCode = reply[2].Trim(charsToNormalize);
                    myData.CellId = reply[3].Trim(charsToNormalize);
                }
                // Example: a status field of "5" gives Roaming, and "2" gives Searching. Searching
                // leaves the agent retrying unless IsRegistered says otherwise.
                switch (regStatus)
                {
                    case 1:
                        myData.Registration = RegistrationType.Home;
                        break;
                    case 2:
                        myData.Registration = RegistrationType.Searching;
                        break;
                    case 3:
                        myData.Registration = RegistrationType.Denied;
                        break;
                    case 4:
                        myData.Registration = RegistrationType.Unknown;
                        break;
                    case 5:
                        myData.Registration = RegistrationType.Roaming;
                        break;
                    default:
                        myData.Registration = RegistrationType.None;
                        break;
                }
                if (myData.IsRegistered)
                {
                    Log.Card("AgentSearching: registered!");
                    AgentService agentService = new AgentService(myData, myPLMNSelectionData, myCard);
                    agentService.StartOnUnsolicitedResp(myCard.Startup.Identity.Type);
                   // Abort ends this agent's polling once the new AgentService has been started.
                   return AgentAction.Abort;
                }
            }
            return AgentAction.Retry;
        }
        #endregion

        #region Fields
        private ServiceData myData;
        private PLMNSelectionData myPLMNSelectionData;
        
        private CardType cardType;
        private CardCore myCard;
        #endregion
    }
}
