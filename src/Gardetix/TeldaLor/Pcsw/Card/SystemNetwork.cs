/*
 * Groups a card's network-side data (service, signal, packet attach, preferred networks, PLMN list
 * and PLMN selection) with the agents that fill it. The constructor only creates the data objects;
 * Start creates the agents and subscribes to service, card identity, radio and PLMN selection
 * changes. When the card identity reports a type other than None, OnCardChange registers the
 * unsolicited +CREG, +CGREG, *MRINFO, *MTZ and +CIEV handlers and starts the agents. Public
 * methods either forward to a long-lived agent or build a fresh AgentService per request, all
 * sharing one ServiceData and PLMNSelectionData.
 */
using System;
using System.Collections;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public class SystemNetwork
    {
        #region Variables
        private ServiceData myServiceData;
        private SignalData mySignalData;
        private AttachData myAttachData;
        private PreferredNetworkData myPreferredNetData;
        // add PLMN data member
        private PLMNData myPLMNData;
        private PLMNSelectionData myPLMNSelectionData;

        /// <summary>
        /// All agents below stay null until Start runs; Attach, Detach and the cache methods check
        /// for that, while GetPLMNList and SetPLMNSelectionMode do not.
        /// </summary>
        private AgentAttach myAgentAttach;
        private AgentSetAttach myAgentSetAttach;
        private AgentService myAgentService;
        private AgentSignal myAgentSignal;
        private AgentPrefNetworks myAgentPrefNetworks;
        private AgentPLMN myAgentPLMN;
        private AgentPLMNSelectionMode myAgentPLMNSelectionMode;
        private AgentSearching myAgentSearching;

        private CardCore myCard;
        #endregion
        #region Properties

        public ServiceData Service
        {
            get { return myServiceData; }
        }
        public SignalData Signal
        {
            get { return mySignalData; }
        }
        public AttachData PacketAttach
        {
            get { return myAttachData; }
        }
        public PreferredNetworkData PreferredNetData
        {
            get { return myPreferredNetData; }
        }
        /// <summary>
        /// These properties forward straight to the shared ServiceData, so values set here are seen
        /// by every AgentService built from it.
        /// </summary>
        public bool DivertCall
        {
            get { return myServiceData.DivertCall; }
            set { myServiceData.DivertCall = value; }
        }
        public ArrayList OperatorList
        {
            get { return myServiceData.OperatorList; }
        }
        public bool blnManualOperator
        {
            get { return myServiceData.blnManualOperator; }
        }
        public bool setOperatorFinished
        {
            get { return myServiceData.setOperatorFinished; }
            set { myServiceData.setOperatorFinished = value; }
        }
        // add PLMN property
        public PLMNData PLMN
        {
            get { return myPLMNData; }
        }
        public PLMNSelectionData PLMNSelection
        {
            get { return myPLMNSelectionData; }
        }
        #endregion

        #region Constructors
        public SystemNetwork(CardCore card)
        {
            myCard = card;
            myServiceData = new ServiceData();
            mySignalData = new SignalData();
            myAttachData = new AttachData();
            // add PLMN data structure initialization
            myPLMNData = new PLMNData();
            myPLMNSelectionData = new PLMNSelectionData();

            myPreferredNetData = new PreferredNetworkData();

            // Negative value  to avoid duplicated responses. 
            myServiceData.unsolCREGvalue = -1;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Attach is requested only when not already attached and Detach only when attached, judged
        /// by the cached AttachData rather than a fresh query.
        /// </summary>
        public void Attach()
        {
            if ((myAgentSetAttach != null) && (!myAttachData.IsAttached))
            {
                Log.Card("SystemNetwork Attempt Attach");
                myAgentSetAttach.Attach();
            }
        }
        public void Detach()
        {
            if ((myAgentSetAttach != null) && (myAttachData.IsAttached))
            {
                Log.Card("SystemNetwork Attempt Detach");
                myAgentSetAttach.Detach();
            }
        }
        /// <summary>
        /// Builds a fresh AgentService for the request and returns the ServiceData operator list as
        /// it stands when OperatorList returns, the same value the OperatorList property reads.
        /// </summary>
        public ArrayList retrieveOperatorlist(bool reEnableReq, int ratPref, RadioData rData)
        {
            AgentService agentService = new AgentService(myServiceData, myPLMNSelectionData, myCard);
            agentService.OperatorList(reEnableReq, ratPref, rData);
            return myServiceData.OperatorList;
        }
        public void GetPLMNList()
        {
            {
                myAgentPLMN.PLMNList();
            }
        }
        public void SetPLMNSelectionMode(int mode, string networkCode, int rat)
        {
            myAgentPLMNSelectionMode.SetSelectionMode(mode, networkCode, rat);
        }
        /// <summary>
        /// The return flags are cleared once, then seven forwarding types are sent in a fixed
        /// order, each through its own AgentService, with no check here on any command or number.
        /// </summary>
        public void SetCallForward(string voiceAlwaysCommand, string voiceAlwaysNumber,
                                   string voiceMobileBusyCommand,  string voiceMobileBusyNumber,
                                   string voiceNoReplyCommand, string voiceNoReplyNumber,
                                   string voiceNotReachableCommand, string voiceNotReachableNumber,
                                   string faxAlwaysCommand, string faxAlwaysNumber,
                                   string dataSyncAlwaysCommand, string dataSyncAlwaysNumber,
                                   string dataAsyncAlwaysCommand, string dataAsyncAlwaysNumber)
        {
            //call ouside parameters
            myServiceData.ClearCallForwardingRoutinesReturnFlags();

            //Set Voice Always
            SetCallForwardByType(voiceAlwaysCommand, voiceAlwaysNumber, SetCallForwardType.VoiceAlways);

            //Set Voice Mobile Busy
            SetCallForwardByType(voiceMobileBusyCommand, voiceMobileBusyNumber, SetCallForwardType.VoiceMobileBusy);

            //Set Voice No Reply
            SetCallForwardByType(voiceNoReplyCommand, voiceNoReplyNumber, SetCallForwardType.VoiceNoReply);

            //Set Voice Not Reachable
            SetCallForwardByType(voiceNotReachableCommand, voiceNotReachableNumber, SetCallForwardType.VoiceNotReachable);
            
            //Set Fax Always
            SetCallForwardByType(faxAlwaysCommand, faxAlwaysNumber, SetCallForwardType.FaxAlways);

            //Set Data Sixnchronous Always 
            SetCallForwardByType(dataSyncAlwaysCommand, dataSyncAlwaysNumber, SetCallForwardType.DataSyncAlways);

            //Set Data Asynchronous Always
            SetCallForwardByType(dataAsyncAlwaysCommand, dataAsyncAlwaysNumber, SetCallForwardType.DataAsyncAlways);
        }

        /// <summary>
        /// A new AgentService per call gives each forwarding type its own agent, all writing into
        /// the same ServiceData.
        /// </summary>
        private void SetCallForwardByType(string command, string setCallForwardNumber, SetCallForwardType setCallForwardType) {
           
            AgentService agentService = new AgentService(myServiceData, myPLMNSelectionData, myCard);
            agentService.SetCallForward(command, setCallForwardNumber, setCallForwardType);

      }

        /// <summary>
        /// Same pattern as SetCallForward for four query types, clearing the shared return flags
        /// first.
        /// </summary>
        public void GetCallForward(string alwaysCommand, string mobileBusyCommand, string noReplyCommand, string notReachableCommand)
        {
            //call ouside parameters
            myServiceData.ClearCallForwardingRoutinesReturnFlags();

            //Get Always
            GetCallForwardByType(alwaysCommand, GetCallForwardType.Unconditional);

            //Get Mobile Busy
            GetCallForwardByType(mobileBusyCommand, GetCallForwardType.MobileBusy);

            //Get No Reply
            GetCallForwardByType(noReplyCommand, GetCallForwardType.NoReply);

            //Get Not Reachable
            GetCallForwardByType(notReachableCommand, GetCallForwardType.NotReachable);
        }

        public void GetCallForwardByType(string command, GetCallForwardType getCallForwardType) {   
            AgentService agentService = new AgentService(myServiceData, myPLMNSelectionData, myCard);
            agentService.GetCallForward(command, getCallForwardType);
        }
        /// <summary>
        /// Operator selection also goes through a fresh AgentService; reEnableReq, ratPref and
        /// rData are passed on unchanged.
        /// </summary>
        public void SetOperator(string OperatorNumber, bool reEnableReq, int ratPref, RadioData rData)
        {
            AgentService agentService = new AgentService(myServiceData,myPLMNSelectionData, myCard);
            agentService.SetCurrentOperator(OperatorNumber,reEnableReq, ratPref, rData);
        }
        public bool ReEnableRequired
        {
            get { return myServiceData.reEnableRequired; }
            set { myServiceData.reEnableRequired = value; }
        }
        #endregion
        #region Internal methods
        /// <summary>
        /// The agents are created before the subscriptions are added, so the handlers that use them
        /// (OnCardChange, OnServiceChange, OnPLMNSelectionModeChange) find them set.
        /// </summary>
        internal void Start()
        {
            myAgentService = new AgentService(myServiceData, myPLMNSelectionData, myCard);
            myAgentSignal = new AgentSignal(mySignalData);
            myAgentAttach = new AgentAttach(myAttachData);
            myAgentSetAttach = new AgentSetAttach(myAttachData);
            // add new AgentPLMN instantiation
            myAgentPLMN = new AgentPLMN(myPLMNData, myCard);
            myAgentPLMNSelectionMode = new AgentPLMNSelectionMode(myPLMNSelectionData, myCard);
            myAgentPrefNetworks = new AgentPrefNetworks(myPreferredNetData);
            myAgentSearching = new AgentSearching(myServiceData, myPLMNSelectionData, myCard);
            
            myServiceData.SubscribeInternal(new EventHandler(OnServiceChange));
            myCard.Startup.Identity.Subscribe(new EventHandler(OnCardChange));
            myCard.Hardware.Radio.Subscribe(new EventHandler(OnRadioChange));
            myCard.Network.PLMNSelection.Subscribe(new EventHandler(OnPLMNSelectionModeChange));
        }

        /// <summary>
        /// Handler for +CIEV: it creates one AgentSignal on the first alert and reuses it
        /// afterwards, each time setting Period 0 and starting its unsolicited read for the current
        /// card type, and it always returns true.
        /// </summary>
        bool EventReceiveParser(string response) {
          
                if (myUnsolicitedAgentSignal == null)
                    myUnsolicitedAgentSignal = new AgentSignal(mySignalData);
                myUnsolicitedAgentSignal.Period = 0;
                myUnsolicitedAgentSignal.StartUnsolicited(myCard.Startup.Identity.Type);                

                return true;
        }

        private AgentSignal myUnsolicitedAgentSignal;

        bool RegistrationParser(string response)
        {
            // The old registration is kept so subscribers are notified only when the state
            // changes, not on every repeated +CREG.
            RegistrationType old = myServiceData.Registration;

            try
            {
                char[] trimChar = { ' ', '"' };

                // Sample unsolicited string from AT+CREG notification 
                // Response string is      +CREG: 2, 4 

                response = response.Replace("+CREG:", "");
                // For "+CREG: 2, 4", removing the prefix leaves " 2, 4" and the split gives " 2"
                // and " 4"; the first part, trimmed, parses to 2 (Searching), and with only two
                // parts the location area code and cell id keep their old values.
                string[] parts = response.Split(',');

                if (parts.Length > 0)
                {   // Save the integer value
                    // A non-numeric first part makes int.Parse throw; the catch below then returns
                    // false, leaving Registration and unsolCREGvalue unchanged.
                    myServiceData.unsolCREGvalue = int.Parse(parts[0].Trim(trimChar));
                    switch (myServiceData.unsolCREGvalue) { 
                        case 1:
                            myServiceData.Registration = RegistrationType.Home;
                            break;
                        case 2:
                            myServiceData.Registration = RegistrationType.Searching;
                            break;
                        case 3:
                            myServiceData.Registration = RegistrationType.Denied;
                            break;
                        case 4:
                            myServiceData.Registration = RegistrationType.Unknown;
                            break;
                        case 5:                    
                            myServiceData.Registration = RegistrationType.Roaming;
                            break;
                        // 0 and any value outside 1 to 5 map to None.
                        case 0:
                        default:
                            myServiceData.Registration = RegistrationType.None;
                            break;
                                
                    }
                    // Each parsed +CREG also starts a fresh AgentService on the unsolicited
                    // response, whether or not the registration changed.
                    AgentService agentService = new AgentService(myServiceData, myPLMNSelectionData, myCard);
                    agentService.StartOnUnsolicitedResp(myCard.Startup.Identity.Type);
                }

                // Three or more parts are read as status, location area code and cell id, each
                // stripped of spaces and quotes; e.g. 1,"AB","CD" gives "AB" and "CD".
                if (parts.Length > 2)
                {                                  
                    myServiceData.LocationAreaCode = parts[1].Trim(trimChar);
                    myServiceData.CellId = parts[2].Trim(trimChar);
                    
                }

                if (myServiceData.Registration != old)
                {
                    Log.Card("Unsolicited network registration message - registration has changed");
                    myServiceData.Notify(true);
                }               
            }
            catch (SystemException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// These three handlers only log and return true, so their unsolicited messages have a
        /// handler that changes no data.
        /// </summary>
        bool GprsRegistrationParser(string response)
        {
            Log.Card("SystemNetwork GprsRegistrationParser ignoring +CGREG");
            return true;
        }
        bool PacketInformationParser(string response)
        {
            Log.Card("SystemNetwork PacketInformationParser ignoring *MRINFO");
            return true;
        }
        bool CarrierParser(string response)
        {
            Log.Card("SystemNetwork CarrierParser ignoring *MTZ");
            return true;
        }

        void OnRadioChange(object sender, EventArgs e)
        {
            // Network data is cleared only when the radio is off and W_Disable is not blocking, so
            // a blocked turn-on keeps the last known state. PLMN data is erased but, unlike the
            // other three, not notified.
            if (!myCard.Hardware.Radio.W_DisableIsBlocking && !myCard.Hardware.Radio.IsOn)
            {
                myServiceData.Erase();
                mySignalData.Erase();
                myAttachData.Erase();
                // add PLMN erase
                myPLMNData.Erase();

                myServiceData.Notify(false);
                mySignalData.Notify(false);
                myAttachData.Notify(false);
            }
        }
        void OnCardChange(object sender, EventArgs e)
        {
            // Any identity change, including one to None, resets the preferred network state and
            // both caches and notifies, dropping lists left from a previous card.
            CardType ct = myCard.Startup.Identity.Type;
            myPreferredNetData.PreferredNetworkState = PrefNetState.Initial;
            myPreferredNetData.PreferredNetworkCache.Clear();
            myPreferredNetData.CopnCache.Clear();
            
            myPreferredNetData.Notify(true);

            if (ct != CardType.None)
            {
                // Handlers are registered and agents started only for a known card type, and this
                // runs again on each later identity change to a type other than None.
                myCard.Agency.AddAlert(new Alert("+CREG", new Alert.AlertCallback(RegistrationParser)));
                myCard.Agency.AddAlert(new Alert("+CGREG", new Alert.AlertCallback(GprsRegistrationParser)));
                myCard.Agency.AddAlert(new Alert("*MRINFO", new Alert.AlertCallback(PacketInformationParser)));
                myCard.Agency.AddAlert(new Alert("*MTZ", new Alert.AlertCallback(CarrierParser)));
                myCard.Agency.AddAlert(new Alert("+CIEV", new Alert.AlertCallback(EventReceiveParser)));
                myAgentService.Start(ct, myCard.Startup.Identity.Model);
                myAgentSignal.Start(ct);
                myAgentPLMNSelectionMode.Start(ct);
                myAgentAttach.Register();
                myAgentSearching.Start(ct);
            }
        }

        void OnServiceChange(object sender, EventArgs e)
        {
            // With service, attach status is polled again; without it, attach and signal data are
            // erased and notified only if currently valid, which avoids repeat notifications while
            // service stays lost.
            if (myServiceData.HasService)
                myAgentAttach.Register();
            else
            {
                if (myAttachData.IsValid)
                {
                    myAttachData.Erase();
                    myAttachData.Notify(true);
                }
                if (mySignalData.IsValid)
                {
                    mySignalData.Erase();
                    mySignalData.Notify(true);
                }
            }
        }
        void OnPLMNSelectionModeChange(object sender, EventArgs e)
        {
            // Restarts the service agent with the current identity's type and model.
            Log.Card("Plmn selection mode changed. Search networks");
            myAgentService.Start(myCard.Startup.Identity.Type, myCard.Startup.Identity.Model);
        }
        /// <summary>
        /// These accessors return null until Start has run.
        /// </summary>
        internal AgentService AgentService
        {
            get { return myAgentService; }
        }
        internal AgentSignal AgentSignal
        {
            get { return myAgentSignal; }
        }
        internal AgentAttach AgentAttach
        {
            get { return myAgentAttach; }
        }
        internal AgentSetAttach AgentSetAttach
        {
            get { 
                return myAgentSetAttach; 
            }
        }
 
        internal AgentPrefNetworks AgentPrefNetworks
        {
            get { return myAgentPrefNetworks; }
        }
        #endregion

        /// <summary>
        /// Cache and preferred-list requests are ignored until Start has created the preferred
        /// network agent.
        /// </summary>
        public void PopulateCOPNCache()
        {
            if (myAgentPrefNetworks != null)
            {
                myAgentPrefNetworks.PopulateCOPNCache();
            }
        }

        public void PopulatePrefNetCache()
        {
            if (myAgentPrefNetworks != null)
            {
                myAgentPrefNetworks.PopulatePrefNetCache();
            }
        }

        public void UpdatePreferredList()
        {
            if (myAgentPrefNetworks != null)
            {
                myAgentPrefNetworks.UpdatePreferredList();
            }
        }
    }
}
