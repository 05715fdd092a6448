/*
 * Holds the published state of the packet data link: connection state with its reason, addresses
 * and error codes, the traffic counters and rates, and the cause of the last failed connection.
 * Each class derives from DataAbstractBase, so code in the assembly sets the internal properties
 * and then calls Notify, which stores the validity, logs InfoString and tells the core's listeners
 * before the caller's. Erase puts each object back to an invalid state but resets only the fields
 * it names, so the others keep their last values across an erase.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Packet connection state; the first three are the *E2NAP values.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected = 0,
        Connected = 1,
        Connecting = 2,
        Disconnecting = 3,
        /// <summary>
        /// ConnectingStart is not one of the reported values; IsConnecting treats it the same as
        /// Connecting, so a caller asking whether a connection is under way sees both.
        /// </summary>
        ConnectingStart = 4
    }

    public enum ConnectionReason
    {
        Unknown,
        UserInitiated,
        CmeError
    }

    public sealed class ConnectionData : DataAbstractBase
    {
        private ConnectionState myState;
        private ConnectionReason myReason;
        private string myIPAdress;
        private string myDNSAdress;
        private int myCmeeErrorCode;
        private bool myIsRasError;
        private int myRasErrorCode;
        private bool myFirstReconnectAttempt;

        /// <summary>
        /// Erase runs first, so a new object starts invalid and Disconnected, with an Unknown
        /// reason and empty addresses. FirstReconnectAttempt is set to true only here, so erasing
        /// the data later does not set it back to true.
        /// </summary>
        public ConnectionData()
        {
            Erase();
            FirstReconnectAttempt = true;
        }

        public ConnectionState State
        {
            get { return myState; }
            internal set { myState = value; }
        }
        public ConnectionReason Reason
        {
            get { return myReason; }
            internal set { myReason = value; }
        }
        public string IPAdress
        {
            get { return myIPAdress; }
            internal set { myIPAdress = value; }
        }
        public string DNSAdress
        {
            get { return myDNSAdress; }
            internal set { myDNSAdress = value; }
        }
        public int CmeeErrorCode
        {
            get { return myCmeeErrorCode; }
            internal set { myCmeeErrorCode = value; }
        }
        public bool IsRasError
        {
            get { return myIsRasError; }
            internal set { myIsRasError = value; }
        }
        public int RasErrorCode
        {
            get { return myRasErrorCode; }
            internal set { myRasErrorCode = value; }
        }
        /// <summary>A connection that fails for lack of resources is tried once more.</summary>
        public bool FirstReconnectAttempt
        {
            get { return myFirstReconnectAttempt; }
            internal set { myFirstReconnectAttempt = value; }
        }

        /// <summary>
        /// Each of these reads State alone; ConnectingStart makes only IsConnecting true, and a
        /// value cast from outside the enum makes all four false.
        /// </summary>
        public bool IsConnected { get { return State == ConnectionState.Connected; } }
        public bool IsDisconnected { get { return State == ConnectionState.Disconnected; } }
        public bool IsDisconnecting { get { return State == ConnectionState.Disconnecting; } }

        public bool IsConnecting
        {
            get { return State == ConnectionState.Connecting || State == ConnectionState.ConnectingStart; }
        }

        /// <summary>
        /// CmeeErrorCode, IsRasError, RasErrorCode and FirstReconnectAttempt are left untouched, so
        /// the error details of a failed attempt can still be read after a reset. The addresses
        /// become empty strings, not null.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            State = ConnectionState.Disconnected;
            Reason = ConnectionReason.Unknown;
            IPAdress = string.Empty;
            DNSAdress = string.Empty;
        }

        /// <summary>
        /// The returned name starts the log line that DataAbstractBase.Notify writes.
        /// </summary>
        internal override string InfoString() { return "ConnectionData"; }
    }

    /// <summary>
    /// Byte and frame counters of the connection and the rates averaged over the last samples.
    /// </summary>
    public sealed class StatisticsData : DataAbstractBase
    {
        private ulong myTxBytes;
        private ulong myRxBytes;
        private ulong myTmpTxBytes;
        private ulong myTmpRxBytes;
        private ulong myTxFrames;
        private ulong myRxFrames;
        private ulong myErrors;
        private ulong myMilliseconds;
        private ulong myRxRate;
        private ulong myTxRate;
        private bool myCorruptTimer;
        private DateTime myTimeStamp;

        private bool myConnectionStartup;

        /// <summary>
        /// Erase zeroes only the byte totals and rates; every other field starts at its default, so
        /// the frame and error counters read 0, the flags false, and TimeStamp holds
        /// DateTime.MinValue until ConnectionStartup is first set to true.
        /// </summary>
        public StatisticsData() { Erase(); }

        /// <summary>Samples the rates are averaged over, one a second.</summary>
        public int RateAveragingWindow { get { return 5; } }

        public ulong TxBytes
        {
            get { return myTxBytes; }
            internal set { myTxBytes = value; }
        }
        public ulong RxBytes
        {
            get { return myRxBytes; }
            internal set { myRxBytes = value; }
        }
        public ulong TmpTxBytes
        {
            get { return myTmpTxBytes; }
            internal set { myTmpTxBytes = value; }
        }
        public ulong TmpRxBytes
        {
            get { return myTmpRxBytes; }
            internal set { myTmpRxBytes = value; }
        }
        public ulong TxFrames
        {
            get { return myTxFrames; }
            internal set { myTxFrames = value; }
        }
        public ulong RxFrames
        {
            get { return myRxFrames; }
            internal set { myRxFrames = value; }
        }
        public ulong Errors
        {
            get { return myErrors; }
            internal set { myErrors = value; }
        }
        public ulong Milliseconds
        {
            get { return myMilliseconds; }
            internal set { myMilliseconds = value; }
        }
        public ulong RxRate
        {
            get { return myRxRate; }
            internal set { myRxRate = value; }
        }
        public ulong TxRate
        {
            get { return myTxRate; }
            internal set { myTxRate = value; }
        }
        public bool CorruptTimer
        {
            get { return myCorruptTimer; }
            internal set { myCorruptTimer = value; }
        }
        internal bool firstTimeVisit;

        /// <summary>When the connection was started; the own timer counts from it.</summary>
        public DateTime TimeStamp
        {
            get { return myTimeStamp; }
            internal set { myTimeStamp = value; }
        }

        /// <summary>Set when a connection starts, which restarts the own timer.</summary>
        public bool ConnectionStartup
        {
            get { return myConnectionStartup; }
            // Setting true stamps TimeStamp with the local DateTime.Now every time, even when the
            // flag is already true; setting false leaves the earlier stamp as it was.
            internal set
            {
                myConnectionStartup = value;
                if (value)
                {
                    TimeStamp = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Frame counts, Errors, Milliseconds, the Tmp byte counters, CorruptTimer and TimeStamp
        /// keep their values after an erase; only the byte totals and the two rates go back to
        /// zero.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            TxBytes = 0;
            RxBytes = 0;
            RxRate = 0;
            TxRate = 0;
        }

        internal override string InfoString() { return "StatisticsData"; }
    }

    /// <summary>Cause of the last failed connection, as AT+CEER gives it.</summary>
    public sealed class ConnectionDiagnosticData : DataAbstractBase
    {
        private SMCauses mySMCause;
        private CmeeErrorCodes myCMEError;

        public ConnectionDiagnosticData() { Erase(); }

        public SMCauses SMCause
        {
            get { return mySMCause; }
            internal set { mySMCause = value; }
        }
        public CmeeErrorCodes CMEError
        {
            get { return myCMEError; }
            internal set { myCMEError = value; }
        }

        /// <summary>
        /// CMEError is not reset, so after an erase it still holds the last error while SMCause
        /// reads Unknown; on a new object it holds the enum's zero value.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            SMCause = SMCauses.Unknown;
        }

        internal override string InfoString() { return "ConnectionDiagnosticData"; }
    }
}
