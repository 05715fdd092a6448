/*
 * Holds the network side of the card's state as data objects derived from DataAbstractBase:
 * registration, operator and call forwarding, signal, packet attach, PLMN search results,
 * selection mode and the preferred network lists. Each constructor calls Erase, and each Erase
 * clears IsValid, so a fresh or reset object reads as not yet reported. Most setters are internal,
 * so values are written inside the assembly and read outside it. ServiceData also raises
 * DivertCallChanged and OperatorsChanged when its internal notify methods are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>+CREG registration status.</summary>
    public enum RegistrationType
    {
        /// <summary>
        /// Values 0 to 5 follow the order of the +CREG stat codes, from not registered (None) to
        /// registered roaming (Roaming), so reordering them would break that correspondence.
        /// </summary>
        None,
        Home,
        Searching,
        Denied,
        Unknown,
        Roaming
    }

    /// <summary>Radio technology of the service.</summary>
    public enum ServiceType
    {
        /// <summary>
        /// None also means no known technology: HasService is false with it even when registered.
        /// </summary>
        None,
        Gprs,
        Edge,
        Umts,
        Hsdpa
    }

    /// <summary>
    /// Outcome of one call forwarding set or retrieve. One value is kept per kind in the
    /// CallForwardResult properties of ServiceData.
    /// </summary>
    public enum DivertCallResults
    {
        None,
        EnableSuccess,
        DisableSuccess,
        EnableDisableFailure,
        RetrieveSuccess,
        RetrieveFailure,
        NotActive,
        NetworkBusy
    }

    /// <summary>
    /// The seven kinds that can be set. Each non-None value has its own SetRoutineReturned flag in
    /// ServiceData.
    /// </summary>
    public enum SetCallForwardType
    {
        None,
        VoiceAlways,
        VoiceMobileBusy,
        VoiceNoReply,
        VoiceNotReachable,
        FaxAlways,
        DataSyncAlways,
        DataAsyncAlways
    }

    /// <summary>
    /// The four kinds that can be read back, each with its own RetrieveRoutineReturned flag in
    /// ServiceData.
    /// </summary>
    public enum GetCallForwardType
    {
        None,
        Unconditional,
        MobileBusy,
        NoReply,
        NotReachable
    }

    /// <summary>
    /// Ordinals 0 to 5 equal the bar count, so casting Bars to int gives the number of bars.
    /// </summary>
    public enum SignalStrength
    {
        ZeroBars,
        OneBar,
        TwoBars,
        ThreeBars,
        FourBars,
        FiveBars
    }

    /// <summary>Progress of the preferred network caches.</summary>
    public enum PrefNetState
    {
        /// <summary>
        /// Initial is the value Erase restores.
        /// </summary>
        Initial,
        CopnCached,
        PreferredCached,
        Updated,
        Failed
    }

    /// <summary>
    /// Registration, operator, radio technology, the operator list and call forwarding.
    /// </summary>
    public sealed class ServiceData : DataAbstractBase
    {
        private RegistrationType myRegistration;
        private ServiceType myServiceType;
        private string myLongOperatorName;
        private string myShortOperatorName;
        private string myPlmn;
        private int myAcT;
        private string myLocationAreaCode;
        private string myCellId;
        private ATCmdResult myLatestATCmdResult;
        private int myErrorCode;
        private bool myDivertCall;
        private string myStatusMessage;
        private string myCallForwardNumberVoiceAlways;
        private string myCallForwardNumberVoiceMobileBusy;
        private string myCallForwardNumberVoiceNoReply;
        private string myCallForwardNumberVoiceNotReachable;
        private string myCallForwardNumberFaxAlways;
        private string myCallForwardNumberDataAlways;
        private DivertCallResults myCallForwardResultVoiceAlways;
        private DivertCallResults myCallForwardResultVoiceMobileBusy;
        private DivertCallResults myCallForwardResultVoiceNoReply;
        private DivertCallResults myCallForwardResultVoiceNotReachable;
        private DivertCallResults myCallForwardResultFaxAlways;
        private DivertCallResults myCallForwardResultDataAlways;
        /// <summary>
        /// There are eleven flags, seven for set requests and four for retrieve requests.
        /// ClearCallForwardingRoutinesReturnFlags clears them all together, and Erase clears none
        /// of them.
        /// </summary>
        private bool myHasVoiceAlwaysCallForwardingNumberSetRoutineReturned;
        private bool myHasVoiceMobileBusyCallForwardingNumberSetRoutineReturned;
        private bool myHasVoiceNoReplyCallForwardingNumberSetRoutineReturned;
        private bool myHasVoiceNotReachableCallForwardingNumberSetRoutineReturned;
        private bool myHasFaxAlwaysCallForwardingNumberSetRoutineReturned;
        private bool myHasDataSyncAlwaysCallForwardingNumberSetRoutineReturned;
        private bool myHasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned;
        private bool myHasUnconditionalCallForwardingRetrieveRoutineReturned;
        private bool myHasMobileBusyCallForwardingRetrieveRoutineReturned;
        private bool myHasNoReplyCallForwardingRetrieveRoutineReturned;
        private bool myHasNotReachableCallForwardingRetrieveRoutineReturned;

        /// <summary>
        /// This field and the four after it are public and untouched by Erase, so a reset leaves
        /// the operator list and these values as they were.
        /// </summary>
        public int unsolCREGvalue;
        /// <summary>
        /// The list is untyped: entries are plain objects, and a reader must cast each one to the
        /// type its writer stored.
        /// </summary>
        public ArrayList OperatorList = new ArrayList();
        public bool blnManualOperator;
        public bool setOperatorFinished;
        public bool reEnableRequired;

        /// <summary>Status of call forwarding retrieval or setting as it goes.</summary>
        public DataText objDivertCallMessage = new DataText();

        /// <summary>
        /// Both events are raised only through notifyDivertCall and notifyOperators. Setting a
        /// property alone raises nothing.
        /// </summary>
        public event EventHandler DivertCallChanged;
        public event EventHandler OperatorsChanged;

        /// <summary>
        /// Erase sets the defaults. Call forwarding fields keep the type defaults: null strings,
        /// None results and false flags.
        /// </summary>
        public ServiceData() { Erase(); }

        public RegistrationType Registration
        {
            get { return myRegistration; }
            internal set { myRegistration = value; }
        }
        public ServiceType ServiceType
        {
            get { return myServiceType; }
            internal set { myServiceType = value; }
        }
        public string LongOperatorName
        {
            get { return myLongOperatorName; }
            internal set { myLongOperatorName = value; }
        }
        public string ShortOperatorName
        {
            get { return myShortOperatorName; }
            internal set { myShortOperatorName = value; }
        }
        public string Plmn
        {
            get { return myPlmn; }
            internal set { myPlmn = value; }
        }
        public int AcT
        {
            get { return myAcT; }
            internal set { myAcT = value; }
        }
        public string LocationAreaCode
        {
            get { return myLocationAreaCode; }
            internal set { myLocationAreaCode = value; }
        }
        public string CellId
        {
            get { return myCellId; }
            internal set { myCellId = value; }
        }
        public ATCmdResult LatestATCmdResult
        {
            get { return myLatestATCmdResult; }
            internal set { myLatestATCmdResult = value; }
        }
        public int ErrorCode
        {
            get { return myErrorCode; }
            internal set { myErrorCode = value; }
        }

        /// <summary>
        /// True only for Home or Roaming. Searching, Denied, Unknown and None all count as not
        /// registered.
        /// </summary>
        public bool IsRegistered
        {
            get { return Registration == RegistrationType.Home || Registration == RegistrationType.Roaming; }
        }

        /// <summary>Registered with a known radio technology.</summary>
        public bool HasService
        {
            // For example, Roaming with Umts gives true, Home with ServiceType None gives false,
            // and Searching gives false whatever the technology.
            get { return IsRegistered && ServiceType != ServiceType.None; }
        }

        /// <summary>
        /// Unlike the other properties, this one has a public setter, so code outside the assembly
        /// can change it directly.
        /// </summary>
        public bool DivertCall
        {
            get { return myDivertCall; }
            set { myDivertCall = value; }
        }
        public string StatusMessage
        {
            get { return myStatusMessage; }
            internal set { myStatusMessage = value; }
        }

        public string CallForwardNumberVoiceAlways
        {
            get { return myCallForwardNumberVoiceAlways; }
            internal set { myCallForwardNumberVoiceAlways = value; }
        }
        public string CallForwardNumberVoiceMobileBusy
        {
            get { return myCallForwardNumberVoiceMobileBusy; }
            internal set { myCallForwardNumberVoiceMobileBusy = value; }
        }
        public string CallForwardNumberVoiceNoReply
        {
            get { return myCallForwardNumberVoiceNoReply; }
            internal set { myCallForwardNumberVoiceNoReply = value; }
        }
        public string CallForwardNumberVoiceNotReachable
        {
            get { return myCallForwardNumberVoiceNotReachable; }
            internal set { myCallForwardNumberVoiceNotReachable = value; }
        }
        public string CallForwardNumberFaxAlways
        {
            get { return myCallForwardNumberFaxAlways; }
            internal set { myCallForwardNumberFaxAlways = value; }
        }
        /// <summary>
        /// There is a single data number here, not one each for data sync and data async, although
        /// each of those has its own set flag.
        /// </summary>
        public string CallForwardNumberDataAlways
        {
            get { return myCallForwardNumberDataAlways; }
            internal set { myCallForwardNumberDataAlways = value; }
        }
        /// <summary>
        /// There is one result per kind, each None (the enum default) until internal code writes
        /// it.
        /// </summary>
        public DivertCallResults CallForwardResultVoiceAlways
        {
            get { return myCallForwardResultVoiceAlways; }
            internal set { myCallForwardResultVoiceAlways = value; }
        }
        public DivertCallResults CallForwardResultVoiceMobileBusy
        {
            get { return myCallForwardResultVoiceMobileBusy; }
            internal set { myCallForwardResultVoiceMobileBusy = value; }
        }
        public DivertCallResults CallForwardResultVoiceNoReply
        {
            get { return myCallForwardResultVoiceNoReply; }
            internal set { myCallForwardResultVoiceNoReply = value; }
        }
        public DivertCallResults CallForwardResultVoiceNotReachable
        {
            get { return myCallForwardResultVoiceNotReachable; }
            internal set { myCallForwardResultVoiceNotReachable = value; }
        }
        public DivertCallResults CallForwardResultFaxAlways
        {
            get { return myCallForwardResultFaxAlways; }
            internal set { myCallForwardResultFaxAlways = value; }
        }
        public DivertCallResults CallForwardResultDataAlways
        {
            get { return myCallForwardResultDataAlways; }
            internal set { myCallForwardResultDataAlways = value; }
        }

        public bool HasVoiceAlwaysCallForwardingNumberSetRoutineReturned
        {
            get { return myHasVoiceAlwaysCallForwardingNumberSetRoutineReturned; }
            internal set { myHasVoiceAlwaysCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasVoiceMobileBusyCallForwardingNumberSetRoutineReturned
        {
            get { return myHasVoiceMobileBusyCallForwardingNumberSetRoutineReturned; }
            internal set { myHasVoiceMobileBusyCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasVoiceNoReplyCallForwardingNumberSetRoutineReturned
        {
            get { return myHasVoiceNoReplyCallForwardingNumberSetRoutineReturned; }
            internal set { myHasVoiceNoReplyCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasVoiceNotReachableCallForwardingNumberSetRoutineReturned
        {
            get { return myHasVoiceNotReachableCallForwardingNumberSetRoutineReturned; }
            internal set { myHasVoiceNotReachableCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasFaxAlwaysCallForwardingNumberSetRoutineReturned
        {
            get { return myHasFaxAlwaysCallForwardingNumberSetRoutineReturned; }
            internal set { myHasFaxAlwaysCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasDataSyncAlwaysCallForwardingNumberSetRoutineReturned
        {
            get { return myHasDataSyncAlwaysCallForwardingNumberSetRoutineReturned; }
            internal set { myHasDataSyncAlwaysCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned
        {
            get { return myHasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned; }
            internal set { myHasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned = value; }
        }
        public bool HasUnconditionalCallForwardingRetrieveRoutineReturned
        {
            get { return myHasUnconditionalCallForwardingRetrieveRoutineReturned; }
            internal set { myHasUnconditionalCallForwardingRetrieveRoutineReturned = value; }
        }
        public bool HasMobileBusyCallForwardingRetrieveRoutineReturned
        {
            get { return myHasMobileBusyCallForwardingRetrieveRoutineReturned; }
            internal set { myHasMobileBusyCallForwardingRetrieveRoutineReturned = value; }
        }
        public bool HasNoReplyCallForwardingRetrieveRoutineReturned
        {
            get { return myHasNoReplyCallForwardingRetrieveRoutineReturned; }
            internal set { myHasNoReplyCallForwardingRetrieveRoutineReturned = value; }
        }
        public bool HasNotReachableCallForwardingRetrieveRoutineReturned
        {
            get { return myHasNotReachableCallForwardingRetrieveRoutineReturned; }
            internal set { myHasNotReachableCallForwardingRetrieveRoutineReturned = value; }
        }

        /// <summary>
        /// Resets all eleven returned flags at once. After a clear, a flag reads true only once its
        /// routine sets it again.
        /// </summary>
        internal void ClearCallForwardingRoutinesReturnFlags()
        {
            HasVoiceAlwaysCallForwardingNumberSetRoutineReturned = false;
            HasVoiceMobileBusyCallForwardingNumberSetRoutineReturned = false;
            HasVoiceNoReplyCallForwardingNumberSetRoutineReturned = false;
            HasVoiceNotReachableCallForwardingNumberSetRoutineReturned = false;
            HasFaxAlwaysCallForwardingNumberSetRoutineReturned = false;
            HasDataSyncAlwaysCallForwardingNumberSetRoutineReturned = false;
            HasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned = false;
            HasUnconditionalCallForwardingRetrieveRoutineReturned = false;
            HasMobileBusyCallForwardingRetrieveRoutineReturned = false;
            HasNoReplyCallForwardingRetrieveRoutineReturned = false;
            HasNotReachableCallForwardingRetrieveRoutineReturned = false;
        }

        /// <summary>
        /// The event carries EventArgs.Empty, so handlers read the new state from the sender's
        /// properties.
        /// </summary>
        internal void notifyDivertCall()
        {
            // Copying the delegate to a local first means that a handler removed between the null
            // check and the call cannot cause a null reference.
            EventHandler handler = DivertCallChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        internal void notifyOperators()
        {
            EventHandler handler = OperatorsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resets only the registration, technology, operator and cell fields. Call forwarding
        /// values, return flags, DivertCall, StatusMessage, ErrorCode, LatestATCmdResult and the
        /// public fields keep their values.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            Registration = RegistrationType.None;
            ServiceType = ServiceType.None;
            LongOperatorName = string.Empty;
            ShortOperatorName = string.Empty;
            Plmn = string.Empty;
            // AcT is set to -1 rather than the int default 0, so a reset value differs from a
            // reported 0.
            AcT = -1;
            LocationAreaCode = string.Empty;
            CellId = string.Empty;
        }

        internal override string InfoString() { return "ServiceData"; }
    }

    /// <summary>
    /// Holds one signal reading in three forms: Csq, Dbm and Bars. This class only stores them and
    /// derives none from another.
    /// </summary>
    public sealed class SignalData : DataAbstractBase
    {
        private int myCsq;
        private int myDbm;
        private SignalStrength myBars;

        public SignalData() { Erase(); }

        public int Csq
        {
            get { return myCsq; }
            internal set { myCsq = value; }
        }
        public int Dbm
        {
            get { return myDbm; }
            internal set { myDbm = value; }
        }
        public SignalStrength Bars
        {
            get { return myBars; }
            internal set { myBars = value; }
        }

        /// <summary>
        /// The readings go back to fixed defaults together with IsValid false, so a consumer should
        /// check IsValid before showing them.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            Csq = 0;
            Dbm = -113;
            Bars = SignalStrength.ZeroBars;
        }

        internal override string InfoString() { return "SignalData"; }
    }

    /// <summary>Packet service attach state (+CGATT).</summary>
    public sealed class AttachData : DataAbstractBase
    {
        private bool myIsAttached;

        public AttachData() { Erase(); }

        public bool IsAttached
        {
            get { return myIsAttached; }
            internal set { myIsAttached = value; }
        }

        /// <summary>
        /// A reset reads as detached, and IsValid false tells it apart from a reported detach.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            IsAttached = false;
        }

        internal override string InfoString() { return "AttachData"; }
    }

    /// <summary>The networks found by a PLMN search; each entry is an operator's fields.</summary>
    public sealed class PLMNData : DataAbstractBase
    {
        /// <summary>
        /// Erase empties the list in place, so anyone holding this same ArrayList sees it cleared.
        /// </summary>
        public ArrayList PLMNList = new ArrayList();

        public PLMNData() { Erase(); }

        internal override void Erase()
        {
            IsValid = false;
            PLMNList.Clear();
        }

        internal override string InfoString() { return "PLMNData"; }
    }

    /// <summary>The +COPS selection mode: 0 automatic, 1 manual, 4 manual then automatic.</summary>
    public sealed class PLMNSelectionData : DataAbstractBase
    {
        private int myMode;

        public PLMNSelectionData() { Erase(); }

        public int Mode
        {
            get { return myMode; }
            internal set { myMode = value; }
        }

        internal override void Erase()
        {
            IsValid = false;
            // -1 is none of the modes the summary lists, so it marks the mode as not yet read.
            Mode = -1;
        }

        internal override string InfoString() { return "PLMNSelectionData"; }
    }

    /// <summary>
    /// The SIM's preferred operator list (numeric codes in order) and the operator names the
    /// card knows (numeric code to name).
    /// </summary>
    public sealed class PreferredNetworkData : DataAbstractBase
    {
        private PrefNetState myPreferredNetworkState;

        /// <summary>
        /// The list keeps insertion order, so the preferred order is the order of adding. CopnCache
        /// maps a numeric code to a name, and its Add throws on a duplicate code.
        /// </summary>
        public List<string> PreferredNetworkCache = new List<string>();
        public Dictionary<string, string> CopnCache = new Dictionary<string, string>();

        public PreferredNetworkData() { Erase(); }

        /// <summary>
        /// The state and the caches are set independently, and filling a cache does not move the
        /// state.
        /// </summary>
        public PrefNetState PreferredNetworkState
        {
            get { return myPreferredNetworkState; }
            internal set { myPreferredNetworkState = value; }
        }

        /// <summary>
        /// Sets the state back to Initial but leaves the entries of both caches in place.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            PreferredNetworkState = PrefNetState.Initial;
        }

        internal override string InfoString() { return "PreferredNetworkData"; }
    }
}
