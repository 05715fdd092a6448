namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>+CPIN state of the SIM.</summary>
    public enum LockType
    {
        Unknown,
        Ready,
        Sim,
        Puk,
        Phone,
        Network,
        NoSim
    }

    /// <summary>
    /// Radio function level (+CFUN) and the state of a change under way.
    /// </summary>
    public sealed class RadioData : DataAbstractBase
    {
        public RadioData()
        {
            Erase();
            E2CfunPending = -1;
        }

        public bool IsOn { get; internal set; }
        public int FunctionLevel { get; internal set; }
        public int LastCfunRecv { get; internal set; }
        public int LastWDisableRecv { get; internal set; }
        /// <summary>Level reported by *E2CFUN that the next poll takes; -1 when none.</summary>
        public int E2CfunPending { get; internal set; }
        public bool CfunEnableSent { get; internal set; }
        public bool IsTurningOn { get; internal set; }
        public bool IsTurningOff { get; internal set; }
        public bool IsShuttingDown { get; internal set; }
        public bool IsRadioShutdown { get; internal set; }
        public bool W_DisableIsBlocking { get; internal set; }
        public bool UserInitiatedAction { get; set; }
        public bool WDisableWarningShowing { get; set; }

        internal override void Erase()
        {
            IsValid = false;
            IsOn = false;
        }

        internal override string InfoString() { return "RadioData"; }
    }

    /// <summary>Model, firmware and serial number of the card.</summary>
    public sealed class HardwareData : DataAbstractBase
    {
        public HardwareData() { Erase(); }

        public string Model { get; internal set; }
        public string Version { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string FwBuildDate { get; internal set; }
        public string HardwareVersion { get; internal set; }
        public bool ResetDone { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
            Model = string.Empty;
            Version = string.Empty;
            SerialNumber = string.Empty;
        }

        internal override string InfoString() { return "HardwareData"; }
    }

    public sealed class LockData : DataAbstractBase
    {
        public LockData() { Erase(); }

        public LockType Lock { get; internal set; }
        public string LockString { get; internal set; }
        public int ErrorCode { get; internal set; }
        public ATCmdResult LatestATCmdresult { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
            Lock = LockType.Unknown;
            LockString = string.Empty;
        }

        internal override string InfoString() { return "LockData"; }
    }

    public sealed class UnlockData : DataAbstractBase
    {
        public UnlockData() { Erase(); }

        public bool IsSimUnlocking { get; internal set; }
        public bool Success { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
            IsSimUnlocking = false;
            Success = false;
        }

        internal override string InfoString() { return "UnlockData"; }
    }

    /// <summary>Attempts left for PIN, PUK, PIN2 and PUK2 (*EPIN).</summary>
    public sealed class LockRetryData : DataAbstractBase
    {
        public LockRetryData() { Erase(); }

        public int Chv1 { get; internal set; }
        public int Chv2 { get; internal set; }
        public int Unbl_chv1 { get; internal set; }
        public int Unbl_chv2 { get; internal set; }
        public int CMEErrorCode { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
        }

        internal override string InfoString() { return "LockRetryData"; }
    }

    /// <summary>Whether the SIM PIN lock facility ("SC") is on.</summary>
    public sealed class FacilityLockData : DataAbstractBase
    {
        public FacilityLockData() { Erase(); }

        public bool IsActiveSC { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
        }

        internal override string InfoString() { return "FacilityLockData"; }
    }
}
