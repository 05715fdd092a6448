using System;
using Microsoft.Win32;
using Gardetix.TeldaLor.Pcsw.Card.Resources;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Hardware related: card details, radio and SIM lock.
    /// </summary>
    public class SystemHardware
    {
        private CardCore myCard;
        private HardwareData myHardwareData;
        private RadioData myRadioData;
        private LockData myLockData;
        private UnlockData myUnlockData;
        private LockRetryData myLockRetryData;
        private FacilityLockData myFacilityLockData;

        private AgentHardware myAgentHardware;
        private AgentRadio myAgentRadio;
        private AgentLock myAgentLock;
        private AgentSetRadio myAgentSetRadio;
        private AgentSetRadioE2Cfun myAgentSetRadioE2Cfun;

        internal SystemHardware(CardCore card)
        {
            Log.Card("SystemHardware constructor");
            myCard = card;
            myHardwareData = new HardwareData();
            myRadioData = new RadioData();
            myLockData = new LockData();
            myUnlockData = new UnlockData();
            myLockRetryData = new LockRetryData();
            myFacilityLockData = new FacilityLockData();
        }

        public HardwareData Data { get { return myHardwareData; } }
        public RadioData Radio { get { return myRadioData; } }
        public LockData Lock { get { return myLockData; } }
        public UnlockData Unlock { get { return myUnlockData; } }
        public LockRetryData LockRetry { get { return myLockRetryData; } }
        public FacilityLockData FacilityLock { get { return myFacilityLockData; } }

        internal AgentLock AgentLock { get { return myAgentLock; } }
        internal AgentSetRadioE2Cfun AgentSetRadioE2Cfun { get { return myAgentSetRadioE2Cfun; } }

        internal void Start()
        {
            Log.Card("SystemHardware Start");
            myAgentHardware = new AgentHardware(myHardwareData);
            myAgentRadio = new AgentRadio(myRadioData, myCard);
            myAgentLock = new AgentLock(myLockData, myUnlockData, myLockRetryData, myFacilityLockData, myCard);
            myAgentLock.Start();
            myAgentSetRadio = new AgentSetRadio(myRadioData, myCard, myHardwareData);
            myAgentSetRadioE2Cfun = new AgentSetRadioE2Cfun();
            myCard.Startup.Identity.Subscribe(new EventHandler(OnCardChange));
        }

        // A removed card's lock and radio state go with it; a card inserted again after the
        // removal, which flushed every agent, is read anew.
        private void OnCardChange(object sender, EventArgs e)
        {
            if (myCard.Startup.Identity.Type == CardType.None)
            {
                myLockData.Erase();
                myLockData.Notify(false);
                myRadioData.Erase();
                myRadioData.Notify(false);
            }
            else
            {
                myAgentHardware.Register();
                myAgentRadio.Register();
                myAgentLock.Start();
            }
        }

        /// <summary>
        /// Sets the radio to the function level, e.g. 1 for full function.
        /// </summary>
        public void EnableGsmRadio(int ratType)
        {
            myAgentSetRadio.EnableRadio(ratType);
        }

        /// <summary>
        /// Switches the radio off (AT+CFUN=4).
        /// </summary>
        public void DisableGsmRadio()
        {
            myAgentSetRadio.DisableRadio();
        }

        /// <summary>
        /// Switches the radio off for a shutdown; a card that does not answer in time counts as shut down.
        /// </summary>
        public void ShutDownGsmRadio()
        {
            myAgentSetRadio.ShutDownRadio();
        }

        /// <summary>
        /// Full function through the driver.
        /// </summary>
        public void SetFunctionFull()
        {
            myAgentSetRadio.SetFunctionFull();
        }

        /// <summary>
        /// Minimal function through the driver.
        /// </summary>
        public void SetFuncMinimal()
        {
            myAgentSetRadio.SetFuncMinimal();
        }

        /// <summary>
        /// Resets the card (AT*E2RESET); Data.ResetDone tells when it is done.
        /// </summary>
        public void ResetDevice()
        {
            myAgentHardware.ResetDevice();
        }

        /// <summary>
        /// Enters the SIM PIN; Unlock tells whether it was taken, LockRetry the attempts left.
        /// </summary>
        public void UnlockSim(string pin)
        {
            myAgentLock.Unlock(pin);
        }

        /// <summary>
        /// Enters the PUK and the new PIN.
        /// </summary>
        public void UnlockSimPuk(string puk, string pin)
        {
            myAgentLock.UnlockPuk(puk, pin);
        }

        /// <summary>
        /// Reads the attempts left for the PINs and PUKs into LockRetry.
        /// </summary>
        public void GetUnlockRetries()
        {
            myAgentLock.GetUnlockRetries();
        }

        /// <summary>
        /// Keeps the last function level sent, so the radio can be restored after a resume.
        /// </summary>
        internal void SetRegistryLastCfun()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MiscStrings.RegistyPath_WirelessMangerSettings))
            {
                key.SetValue("LastCfunSent", myCard.LastCfunSent);
            }
        }

        /// <summary>
        /// "*E2CFUN: fun[,w_disable]": the card changed its function level by itself.
        /// </summary>
        internal bool OnE2CfunReceived(string response)
        {
            string[] fields = Utilities.ParseLine(response.Replace("*E2CFUN:", string.Empty));
            int level;
            if (fields.Length < 1 || !int.TryParse(fields[0], out level))
            {
                Log.Warning("SystemHardware invalid " + response);
                return true;
            }
            int wDisable;
            if (fields.Length > 1 && int.TryParse(fields[1], out wDisable))
            {
                myRadioData.LastWDisableRecv = wDisable;
            }
            bool radioOn = !((level == 0) || (level == 4));
            myRadioData.E2CfunPending = level;
            myRadioData.FunctionLevel = level;
            myRadioData.LastCfunRecv = level;
            if (!myRadioData.IsValid || radioOn != myRadioData.IsOn)
            {
                myRadioData.IsOn = radioOn;
                myRadioData.Notify(true);
            }
            return true;
        }
    }
}
