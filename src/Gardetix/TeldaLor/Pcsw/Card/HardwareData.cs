/*
 * Holds what the card reports about its radio and SIM: the radio function level with the flags of
 * a change under way, the model and firmware identity, the SIM lock state, an unlock in progress,
 * the attempts left and whether the PIN lock facility is on. Each class derives from
 * DataAbstractBase: code in the assembly sets the properties and then calls Notify to mark the
 * data valid and tell the listeners. Erase marks an object invalid but resets only some fields,
 * and the others keep their last values, so IsValid is what tells a reader whether the values are
 * current.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>+CPIN state of the SIM.</summary>
    public enum LockType
    {
        /// <summary>
        /// Unknown is the zero value, so a LockType that was never assigned reads Unknown.
        /// </summary>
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
        private bool myIsOn;
        private int myFunctionLevel;
        private int myLastCfunRecv;
        private int myLastWDisableRecv;
        private int myE2CfunPending;
        private bool myCfunEnableSent;
        private bool myIsTurningOn;
        private bool myIsTurningOff;
        private bool myIsShuttingDown;
        private bool myIsRadioShutdown;
        private bool myW_DisableIsBlocking;
        private bool myUserInitiatedAction;
        private bool myWDisableWarningShowing;

        /// <summary>
        /// Erase runs first, then E2CfunPending is set to -1 here only; Erase does not reset it, so
        /// a level left pending stays pending across an erase. All other fields start at their
        /// defaults: levels at 0 and flags false.
        /// </summary>
        public RadioData()
        {
            Erase();
            E2CfunPending = -1;
        }

        public bool IsOn
        {
            get { return myIsOn; }
            internal set { myIsOn = value; }
        }
        public int FunctionLevel
        {
            get { return myFunctionLevel; }
            internal set { myFunctionLevel = value; }
        }
        public int LastCfunRecv
        {
            get { return myLastCfunRecv; }
            internal set { myLastCfunRecv = value; }
        }
        public int LastWDisableRecv
        {
            get { return myLastWDisableRecv; }
            internal set { myLastWDisableRecv = value; }
        }
        /// <summary>Level reported by *E2CFUN that the next poll takes; -1 when none.</summary>
        public int E2CfunPending
        {
            get { return myE2CfunPending; }
            internal set { myE2CfunPending = value; }
        }
        public bool CfunEnableSent
        {
            get { return myCfunEnableSent; }
            internal set { myCfunEnableSent = value; }
        }
        public bool IsTurningOn
        {
            get { return myIsTurningOn; }
            internal set { myIsTurningOn = value; }
        }
        public bool IsTurningOff
        {
            get { return myIsTurningOff; }
            internal set { myIsTurningOff = value; }
        }
        public bool IsShuttingDown
        {
            get { return myIsShuttingDown; }
            internal set { myIsShuttingDown = value; }
        }
        public bool IsRadioShutdown
        {
            get { return myIsRadioShutdown; }
            internal set { myIsRadioShutdown = value; }
        }
        public bool W_DisableIsBlocking
        {
            get { return myW_DisableIsBlocking; }
            internal set { myW_DisableIsBlocking = value; }
        }
        /// <summary>
        /// UserInitiatedAction and WDisableWarningShowing have public setters, unlike the rest of
        /// RadioData, so code outside the assembly can change them, and no Notify follows such a
        /// change.
        /// </summary>
        public bool UserInitiatedAction
        {
            get { return myUserInitiatedAction; }
            set { myUserInitiatedAction = value; }
        }
        public bool WDisableWarningShowing
        {
            get { return myWDisableWarningShowing; }
            set { myWDisableWarningShowing = value; }
        }

        /// <summary>
        /// Only IsValid and IsOn are reset; FunctionLevel, the last received values and all the
        /// turning, shutdown and blocking flags keep what they held, so a change under way is still
        /// visible after an erase.
        /// </summary>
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
        private string myModel;
        private string myVersion;
        private string mySerialNumber;
        private string myFwBuildDate;
        private string myHardwareVersion;
        private bool myResetDone;

        public HardwareData() { Erase(); }

        public string Model
        {
            get { return myModel; }
            internal set { myModel = value; }
        }
        public string Version
        {
            get { return myVersion; }
            internal set { myVersion = value; }
        }
        public string SerialNumber
        {
            get { return mySerialNumber; }
            internal set { mySerialNumber = value; }
        }
        public string FwBuildDate
        {
            get { return myFwBuildDate; }
            internal set { myFwBuildDate = value; }
        }
        public string HardwareVersion
        {
            get { return myHardwareVersion; }
            internal set { myHardwareVersion = value; }
        }
        public bool ResetDone
        {
            get { return myResetDone; }
            internal set { myResetDone = value; }
        }

        /// <summary>
        /// Model, Version and SerialNumber become empty strings, while FwBuildDate and
        /// HardwareVersion are not touched, so on a new object those two are null until set, and
        /// ResetDone is false.
        /// </summary>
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
        private LockType myLock;
        private string myLockString;
        private int myErrorCode;
        private ATCmdResult myLatestATCmdResult;

        public LockData() { Erase(); }

        public LockType Lock
        {
            get { return myLock; }
            internal set { myLock = value; }
        }
        public string LockString
        {
            get { return myLockString; }
            internal set { myLockString = value; }
        }
        public int ErrorCode
        {
            get { return myErrorCode; }
            internal set { myErrorCode = value; }
        }
        /// <summary>
        /// LatestATCmdResult starts at the enum's zero value, ATCmdResult.Ok, so a new LockData
        /// reports Ok before any command has run. Neither it nor ErrorCode is reset by Erase.
        /// </summary>
        public ATCmdResult LatestATCmdResult
        {
            get { return myLatestATCmdResult; }
            internal set { myLatestATCmdResult = value; }
        }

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
        private bool myIsSimUnlocking;
        private bool mySuccess;

        public UnlockData() { Erase(); }

        public bool IsSimUnlocking
        {
            get { return myIsSimUnlocking; }
            internal set { myIsSimUnlocking = value; }
        }
        public bool Success
        {
            get { return mySuccess; }
            internal set { mySuccess = value; }
        }

        /// <summary>
        /// An erase ends any unlock in progress, since both flags go back to false along with the
        /// validity.
        /// </summary>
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
        private int myChv1;
        private int myChv2;
        private int myUnbl_chv1;
        private int myUnbl_chv2;
        private int myCMEErrorCode;

        public LockRetryData() { Erase(); }

        public int Chv1
        {
            get { return myChv1; }
            internal set { myChv1 = value; }
        }
        public int Chv2
        {
            get { return myChv2; }
            internal set { myChv2 = value; }
        }
        public int Unbl_chv1
        {
            get { return myUnbl_chv1; }
            internal set { myUnbl_chv1 = value; }
        }
        public int Unbl_chv2
        {
            get { return myUnbl_chv2; }
            internal set { myUnbl_chv2 = value; }
        }
        public int CMEErrorCode
        {
            get { return myCMEErrorCode; }
            internal set { myCMEErrorCode = value; }
        }

        /// <summary>
        /// Only the validity is cleared; the attempt counts and CMEErrorCode keep their last
        /// values, and on a new object each reads 0, so IsValid is what separates a real count of
        /// zero from no count read yet.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
        }

        internal override string InfoString() { return "LockRetryData"; }
    }

    /// <summary>Whether the SIM PIN lock facility ("SC") is on.</summary>
    public sealed class FacilityLockData : DataAbstractBase
    {
        private bool myIsActiveSC;

        public FacilityLockData() { Erase(); }

        public bool IsActiveSC
        {
            get { return myIsActiveSC; }
            internal set { myIsActiveSC = value; }
        }

        /// <summary>
        /// IsActiveSC keeps its last value after an erase and is false on a new object, so false
        /// alone does not show that the facility was read as off.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
        }

        internal override string InfoString() { return "FacilityLockData"; }
    }
}
