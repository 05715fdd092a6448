using System;
using System.Collections;
using System.Collections.Generic;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>+CREG registration status.</summary>
    public enum RegistrationType
    {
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
        None,
        Gprs,
        Edge,
        Umts,
        Hsdpa
    }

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

    public enum GetCallForwardType
    {
        None,
        Unconditional,
        MobileBusy,
        NoReply,
        NotReachable
    }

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
        public int unsolCREGvalue;
        public ArrayList OperatorList = new ArrayList();
        public bool blnManualOperator;
        public bool setOperatorFinished;
        public bool reEnableRequired;

        /// <summary>Status of call forwarding retrieval or setting as it goes.</summary>
        public DataText objDivertCallMessage = new DataText();

        public event EventHandler DivertCallChanged;
        public event EventHandler OperatorsChanged;

        public ServiceData() { Erase(); }

        public RegistrationType Registration { get; internal set; }
        public ServiceType ServiceType { get; internal set; }
        public string LongOperatorName { get; internal set; }
        public string ShortOperatorName { get; internal set; }
        public string Plmn { get; internal set; }
        public int AcT { get; internal set; }
        public string LocationAreaCode { get; internal set; }
        public string CellId { get; internal set; }
        public ATCmdResult LatestATCmdResult { get; internal set; }
        public int ErrorCode { get; internal set; }

        public bool IsRegistered
        {
            get { return Registration == RegistrationType.Home || Registration == RegistrationType.Roaming; }
        }

        /// <summary>Registered with a known radio technology.</summary>
        public bool HasService
        {
            get { return IsRegistered && ServiceType != ServiceType.None; }
        }

        public bool DivertCall { get; set; }
        public string StatusMessage { get; internal set; }

        public string CallForwardNumberVoiceAlways { get; internal set; }
        public string CallForwardNumberVoiceMobileBusy { get; internal set; }
        public string CallForwardNumberVoiceNoReply { get; internal set; }
        public string CallForwardNumberVoiceNotReachable { get; internal set; }
        public string CallForwardNumberFaxAlways { get; internal set; }
        public string CallForwardNumberDataAlways { get; internal set; }
        public DivertCallResults CallForwardResultVoiceAlways { get; internal set; }
        public DivertCallResults CallForwardResultVoiceMobileBusy { get; internal set; }
        public DivertCallResults CallForwardResultVoiceNoReply { get; internal set; }
        public DivertCallResults CallForwardResultVoiceNotReachable { get; internal set; }
        public DivertCallResults CallForwardResultFaxAlways { get; internal set; }
        public DivertCallResults CallForwardResultDataAlways { get; internal set; }

        public bool HasVoiceAlwaysCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasVoiceMobileBusyCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasVoiceNoReplyCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasVoiceNotReachableCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasFaxAlwaysCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasDataSyncAlwaysCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned { get; internal set; }
        public bool HasUnconditionalCallForwardingRetrieveRoutineReturned { get; internal set; }
        public bool HasMobileBusyCallForwardingRetrieveRoutineReturned { get; internal set; }
        public bool HasNoReplyCallForwardingRetrieveRoutineReturned { get; internal set; }
        public bool HasNotReachableCallForwardingRetrieveRoutineReturned { get; internal set; }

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

        internal void notifyDivertCall()
        {
            EventHandler handler = DivertCallChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        internal void notifyOperators()
        {
            EventHandler handler = OperatorsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        internal override void Erase()
        {
            IsValid = false;
            Registration = RegistrationType.None;
            ServiceType = ServiceType.None;
            LongOperatorName = string.Empty;
            ShortOperatorName = string.Empty;
            Plmn = string.Empty;
            AcT = -1;
            LocationAreaCode = string.Empty;
            CellId = string.Empty;
        }

        internal override string InfoString() { return "ServiceData"; }
    }

    public sealed class SignalData : DataAbstractBase
    {
        public SignalData() { Erase(); }

        public int Csq { get; internal set; }
        public int Dbm { get; internal set; }
        public SignalStrength Bars { get; internal set; }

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
        public AttachData() { Erase(); }

        public bool IsAttached { get; internal set; }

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
        public PLMNSelectionData() { Erase(); }

        public int Mode { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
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
        public List<string> PreferredNetworkCache = new List<string>();
        public Dictionary<string, string> CopnCache = new Dictionary<string, string>();

        public PreferredNetworkData() { Erase(); }

        public PrefNetState PreferredNetworkState { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
            PreferredNetworkState = PrefNetState.Initial;
        }

        internal override string InfoString() { return "PreferredNetworkData"; }
    }
}
