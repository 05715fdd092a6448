using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Startup related.
    /// Outputs 
    ///     Inserted 
    ///       - CardCore insertion status
    ///     IsCommunicating
    ///       - Inserted plus device and phone and can communicate
    ///     Identity
    ///       - Friendly name, type and model
    ///     CardFound
    ///       - Device found status
    /// </summary>
    public class SystemStartup
    {

        #region Private

        // Parent
        CardCore myCard;
        // enables startup of different levels
        Boolean myIsResuming;
        /// <summary>
        /// Read by AgentRadio during resume to decide whether the lock agent must be restarted.
        /// </summary>
        Boolean myCardRestarted;
        // Actual data-holding properties.
        CommunicatingData myCommunicatingData = null;
        InsertedData myInsertedData = null;
        IdentityData myIdentityData = null;
        CardFoundData myCardFoundData = null;

        AgentInit myAgentInit = null;

        #endregion

        #region Public

        /// <summary>
        /// <b>true</b> if Card is resuming after suspend<br></br>
        /// <b>false</b> otherwise
        /// </summary>
        public Boolean IsResuming 
        {
            get { return myIsResuming; }
            set { myIsResuming = value; }
        }

        /// <summary>
        /// <b>true</b> if Card was restarted during a resume<br></br>
        /// <b>false</b> otherwise
        /// </summary>
        public Boolean CardRestarted
        {
            get { return myCardRestarted; }
            set { myCardRestarted = value; }
        }

        /// <summary>
        /// Determines whether the Card can be accessed.
        /// </summary>
        public CommunicatingData CommunicatingData
        {
            get { return myCommunicatingData; }
            set { myCommunicatingData = value; }
        }

        /// <summary>
        /// Determines whether the Card can be accessed.
        /// </summary>
        public CommunicatingData Communicating
        {
            get { return myCommunicatingData; }
        }

        /// <summary>
        /// Determines if the Card is plugged in.
        /// </summary>
        public InsertedData Inserted {
          get { return myInsertedData; }
        }


        public CardFoundData CardFound {
            get { return myCardFoundData; }
        }

        /// <summary>
        /// Identity of the inserted Card.
        /// </summary>
        /// <returns>IdentityData with validity set.</returns>
        public IdentityData Identity {
          get { return myIdentityData; }
        }

        internal AgentInit AgentInit {
            get { return myAgentInit; }
        }
        
        /// <summary>
        /// Ensures the not-found notice on removal is sent once per insertion; set again when a
        /// card is inserted.
        /// </summary>
        private Boolean blnFlagInsertNotify = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="card">Creating card</param>
        internal SystemStartup(CardCore card) {
            Log.Card("SystemStartup constructor");

            // Parent
            myCard = card;

            // Defaults
            myCommunicatingData = new CommunicatingData();
            myInsertedData = new InsertedData();
            myIdentityData = new IdentityData();
            myCardFoundData = new CardFoundData();
            IsResuming = false;
            CardRestarted = false;
        }

        /// <summary>
        /// Subscriptions must exist before the command centre changes state, or the first insertion
        /// would be missed.
        /// </summary>
        internal void Start(Boolean useUcs2) {
            Log.Card("SystemStartup Start");
            myCard.CmdCenter.State.Subscribe(new EventHandler(OnCmdCenterStateChange));
            myCard.CmdCenter.CmdDeviceFound.Subscribe(new EventHandler(OnCmdDeviceFound));
            myAgentInit = new AgentInit(myCommunicatingData, useUcs2, myCard.Hardware.Radio);
        }

        #region State changes

        // The *MRDY alert is ignored.
        private Boolean CardReadyParser(String response)
        {
            Log.Card("SystemStartup CardReadyParser ignoring *MRDY");
            return true;
        }

        // Change in CmdCenter state. This is the lowest level, showing CardCore ready to communicate state.
        private void OnCmdCenterStateChange(Object sender, EventArgs e)
        {
  
            // CardCore Insertion
            if (myCard.CmdCenter.State.State == CmdCenterState.Active)
            {
                Log.Card("SystemStartup CardCore Insertion Detected");
                
                // Guards against repeated Active notifications adding the same alerts and
                // registering AgentInit twice.
                if (!myInsertedData.IsInserted)
                {
                    myInsertedData.IsInserted = true;
                    myInsertedData.Notify(true);
                    // Alerts are added before AgentInit registers so unsolicited lines arriving
                    // during init are already routed.
                    myCard.Agency.AddAlert(new Alert("*MRDY", new Alert.AlertCallback(CardReadyParser)));
                    myCard.Agency.AddAlert(new Alert("+CRING:", new Alert.AlertCallback(myCard.Phonebook.OnCringReceived)));
                    myCard.Agency.AddAlert(new Alert("+CLIP:", new Alert.AlertCallback(myCard.Phonebook.OnClipReceived)));
                    myCard.Agency.AddAlert(new Alert("*E2CFUN:", new Alert.AlertCallback(myCard.Hardware.OnE2CfunReceived)));
                    myAgentInit.Register();
                    blnFlagInsertNotify = true;
                    IdentifyCard();

                }          
            }
            // Card removal
            else if (myCard.CmdCenter.State.State == CmdCenterState.Search)
            
            {
                Log.Card("SystemStartup CardCore Removal Detected ");
                // Each data object is erased and notified, so listeners see communication,
                // identity and insertion all go invalid.
                myCommunicatingData.Erase();
                myCommunicatingData.Notify(true);
                myIdentityData.Erase();
                myIdentityData.Notify(true);
                myInsertedData.Erase();
                myInsertedData.Notify(true);

                // Found status is cleared here directly instead of waiting for the command centre
                // timeout.
                if (blnFlagInsertNotify)
                {
                    //Set Statusvariables to not found directly. Do not wait for CmdCenter timeout
                    myCard.CmdCenter.CmdDeviceFound.IsDeviceFound = false;
                    myCardFoundData.IsFound = false;
                    myCardFoundData.IsValid = true;

                    blnFlagInsertNotify = false;
                    myCardFoundData.Notify(true);
                }
            }   
        }

        public void SetCharacterSet(Boolean IsUCS2)
        {
            Log.Card("Set Character Format UCS2 = " + IsUCS2.ToString());
            // The new agent registers itself in its constructor, so the result need not be kept.
            new AgentPowerState(IsUCS2);
        }

        public void RestoreAfterS2(Boolean IsUCS2)
        {
            Log.Card("RestoreAfterS2 - Set Character Format UCS2 = " + IsUCS2.ToString());
            // RestoreAfterS1_S2 appends to the queue after the charset commands of this same
            // agent.
            AgentPowerState ap = new AgentPowerState(IsUCS2);
            ap.RestoreAfterS1_S2();
            myCard.Messages.RestoreAfterS1_S2();
        }

        private void OnCmdDeviceFound(Object sender, EventArgs e)
        {
            //Update Card found status variables
            myCardFoundData.IsFound = true;
            myCardFoundData.IsValid = true;
            myCardFoundData.Notify(true);
        }

        // Find out what kind of device is inserted.
        private void IdentifyCard()
        {
            String friendlyName = myCard.CmdCenter.DeviceFriendlyName;

            myIdentityData.FriendlyName = friendlyName;

            // Type and model are matched separately; any name not matched falls to Broadcom, so an
            // unknown card is never left as None.
            if (friendlyName.Contains("GC99") || friendlyName.Contains("GC95"))
            {
                Log.Card("SystemStartup found Agere Hardware!");
                myIdentityData.Type = CardType.Agere;
            }
            else if (friendlyName.Contains("Ericsson Mobile Platform") || friendlyName.Contains("F3507g") || friendlyName.Contains("Dell Wireless 5530"))
            {
                Log.Card("SystemStartup found Emp Hardware!");
                myIdentityData.Type = CardType.Ericsson;
            }
            else if (friendlyName.Contains("PC300") || friendlyName.Contains("MD300") || friendlyName.Contains("EC400")|| friendlyName.Contains("EC400g"))
            {
                Log.Card("SystemStartup found Emp Hardware!");
                myIdentityData.Type = CardType.Ericsson;
            }          
            else
            {
                Log.Card("SystemStartup found Broadcom Hardware!");
                myIdentityData.Type = CardType.Broadcom;
            }


            if (friendlyName.Contains("GC99"))
            {
                myIdentityData.Model = CardModel.GC99;
            }
            else if (friendlyName.Contains("GC95"))
            {
                myIdentityData.Model = CardModel.GC95;
            }
            else if (friendlyName.Contains("Ericsson Mobile Platform"))
            {
                myIdentityData.Model = CardModel.EricssonMobilePlatform;
            }
            else if (friendlyName.Contains("F3507g"))
            {
                myIdentityData.Model = CardModel.F3507g;
            }
            else if (friendlyName.Contains("Dell Wireless 5530"))
            {
                myIdentityData.Model = CardModel.DellWireless5530;
            }
            else if (friendlyName.Contains("PC300"))
            {
                myIdentityData.Model = CardModel.PC300;
            }
            else if (friendlyName.Contains("MD300"))
            {
                myIdentityData.Model = CardModel.MD300;
            }
            else if (friendlyName.Contains("EC400g"))
            {
                myIdentityData.Model = CardModel.EC400g;
            }
            else if (friendlyName.Contains("EC400"))
            {
                myIdentityData.Model = CardModel.EC400;
            }
            else
            {
                myIdentityData.Model = CardModel.BroadcomGeneric;
            }

            myIdentityData.Notify(true);
        }

        /// <summary>
        /// To resume the Ericsson cards, some parameters need to be set in the Agent Init object, before Agent Init is registered
        /// E2Cfun is used to determine if a resume has been done succesfully.
        /// The Plugin responsible for the resume functionality need to call OnSystemResume before the Agent Init runs
        /// </summary>
        public void OnSystemResume(Boolean IsUCS2)
        {
            // Must run before AgentInit; the CREG value of -1 and IsResuming are read by later
            // agents to finish the resume.
            myCard.Startup.SetCharacterSet(IsUCS2);
            myCard.Network.Service.unsolCREGvalue = -1;
            myCard.IsSuspending = false;
            IsResuming = true;
            CardRestarted = false;
        }

        #endregion
        #endregion
    }
}
