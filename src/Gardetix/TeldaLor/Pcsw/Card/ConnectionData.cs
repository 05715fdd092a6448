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
        public ConnectionData()
        {
            Erase();
            FirstReconnectAttempt = true;
        }

        public ConnectionState State { get; internal set; }
        public ConnectionReason Reason { get; internal set; }
        public string IPAdress { get; internal set; }
        public string DNSAdress { get; internal set; }
        public int CmeeErrorCode { get; internal set; }
        public bool IsRasError { get; internal set; }
        public int RasErrorCode { get; internal set; }
        /// <summary>A connection that fails for lack of resources is tried once more.</summary>
        public bool FirstReconnectAttempt { get; internal set; }

        public bool IsConnected { get { return State == ConnectionState.Connected; } }
        public bool IsDisconnected { get { return State == ConnectionState.Disconnected; } }
        public bool IsDisconnecting { get { return State == ConnectionState.Disconnecting; } }

        public bool IsConnecting
        {
            get { return State == ConnectionState.Connecting || State == ConnectionState.ConnectingStart; }
        }

        internal override void Erase()
        {
            IsValid = false;
            State = ConnectionState.Disconnected;
            Reason = ConnectionReason.Unknown;
            IPAdress = string.Empty;
            DNSAdress = string.Empty;
        }

        internal override string InfoString() { return "ConnectionData"; }
    }

    /// <summary>
    /// Byte and frame counters of the connection and the rates averaged over the last samples.
    /// </summary>
    public sealed class StatisticsData : DataAbstractBase
    {
        private bool myConnectionStartup;

        public StatisticsData() { Erase(); }

        /// <summary>Samples the rates are averaged over, one a second.</summary>
        public int RateAveragingWindow { get { return 5; } }

        public ulong TxBytes { get; internal set; }
        public ulong RxBytes { get; internal set; }
        public ulong TmpTxBytes { get; internal set; }
        public ulong TmpRxBytes { get; internal set; }
        public ulong TxFrames { get; internal set; }
        public ulong RxFrames { get; internal set; }
        public ulong Errors { get; internal set; }
        public ulong Milliseconds { get; internal set; }
        public ulong RxRate { get; internal set; }
        public ulong TxRate { get; internal set; }
        public bool CorruptTimer { get; internal set; }
        internal bool firstTimeVisit;

        /// <summary>When the connection was started; the own timer counts from it.</summary>
        public DateTime TimeStamp { get; internal set; }

        /// <summary>Set when a connection starts, which restarts the own timer.</summary>
        public bool ConnectionStartup
        {
            get { return myConnectionStartup; }
            internal set
            {
                myConnectionStartup = value;
                if (value)
                {
                    TimeStamp = DateTime.Now;
                }
            }
        }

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
        public ConnectionDiagnosticData() { Erase(); }

        public SMCauses SMCause { get; internal set; }
        public CmeeErrorCodes CMEError { get; internal set; }

        internal override void Erase()
        {
            IsValid = false;
            SMCause = SMCauses.Unknown;
        }

        internal override string InfoString() { return "ConnectionDiagnosticData"; }
    }
}
