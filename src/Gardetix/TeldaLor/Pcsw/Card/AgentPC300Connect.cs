/*
 * Agent that brings up the packet data connection. Connect keeps the plain parameters for
 * ReConnect, reports ConnectingStart and queues three commands. The first is an AT wake-up that
 * retries until Ok. The second is a character-set query that restores settings and retries when
 * the reply lacks "UCS". The third is a GprsConnectEx device I/O call carrying the dial string,
 * credentials, APN, account and addresses, with the text values hex-encoded as UCS2 when useUcs2
 * was given. ConnectParser reports Disconnected with a CmeError reason when the I/O call read -1
 * bytes. Cancel aborts the sequence while the agent is Active.
 */
using System;
using System.Linq;
using System.Text;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    internal class AgentPC300Connect : Agent
    {
        #region Fields

        /// <summary>
        /// The fields up to myEnableDataComp hold the last parameters given to Connect, unencoded,
        /// so ReConnect can repeat them.
        /// </summary>
        private string myApn;
        private string myPassword;
        private string myUsername;
        private string myIPDNS;
        private string myIPAltDNS;
        private string myIPAddr;
        private int myAutProtocols;
        private bool myEnableHeaderComp;
        private bool myEnableDataComp;
        private string myAccount;
        /// <summary>
        /// Decides whether Connect hex-encodes the dial string, credentials, APN and account as
        /// UCS2.
        /// </summary>
        private bool myUseUcs2;
        private ConnectionData myData;
        private CardCore myCard;


        #region Properties

        protected string Apn
        {
            get { return myApn; }
            set { myApn = value; }
        }

        protected string Password
        {
            get { return myPassword; }
            set { myPassword = value; }
        }

        protected string UserName
        {
            get { return myUsername; }
            set { myUsername = value; }
        }

        protected string IPDNS
        {
            get { return myIPDNS; }
            set { myIPDNS = value; }
        }

        protected string IPAltDNS
        {
            get { return myIPAltDNS; }
            set { myIPAltDNS = value; }
        }

        protected string IPAddr
        {
            get { return myIPAddr; }
            set { myIPAddr = value; }

        }

        protected int AutProtocols
        {
            get { return myAutProtocols; }
            set { myAutProtocols = value; }
        }
        protected bool enableHeaderComp
        {
            get { return myEnableHeaderComp; }
            set { myEnableHeaderComp = value; }
        }
        protected bool enableDataComp
        {
            get { return myEnableDataComp; }
            set { myEnableDataComp = value; }
        }
        #endregion Properties

        #endregion Fields

        #region Constructors

        public AgentPC300Connect (ConnectionData data, bool useUcs2, CardCore card)
        {
            myCard = card;
            myUseUcs2 = useUcs2;
            // APN and credentials start empty, while the DNS and address fields start null.
            myApn = string.Empty;
            myUsername = string.Empty;
            myPassword = string.Empty;
            myData = data;
            Priority = AgentPriority.Rush;
            // This agent may run only while the connection is being set up.
            Access = AgentAccess.Connecting;
        }
        internal void Start (CardType type)
        {
        }
        ///<summary>
        /// Restart the registration agent.
        ///</summary>
        internal void Start ()
        {
            Access = AgentAccess.Connecting;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Cancel is called when the application wishes to cancel a connection attempt.
        /// </summary>
        public void Cancel ()
        {
            // Only an Active agent is aborted; Abort moves its index past the end so no further
            // command runs. Otherwise the call does nothing.
            if (Status == AgentStatus.Active)
            {
                Log.Card ("AgentConnect Abort");
                Act (AgentAction.Abort);
            }
        }

        ///<summary>
        /// Use to reconnect to the network.
        ///</summary>
        public void ReConnect()
        {
            // The stored values are the plain ones of the last Connect, encoded again as there.
            Connect(Apn, UserName, Password, IPDNS, IPAltDNS, IPAddr, AutProtocols, enableHeaderComp, enableDataComp);
        }
        
        /// <summary>
        /// Send the commands to the device to connect to the network.
        /// </summary>
        public void Connect (string apn, string userName, string password, string DNS, string AltDNS, string IPAddress, int authenticationProtocols, bool enableHeaderCompression, bool enableDataCompression)
        {

            // Stored before any encoding, so ReConnect passes the plain values back in.
            Apn = apn;
            UserName = userName;
            Password = password;
            IPDNS = DNS;
            IPAltDNS = AltDNS;
            IPAddr = IPAddress;
            IpAddress DNSAddr = new IpAddress(DNS);
            IpAddress AltDNSAddr = new IpAddress(AltDNS);
            IpAddress ipAddr = new IpAddress(IPAddress);
            AutProtocols = authenticationProtocols;
            enableHeaderComp = enableHeaderCompression;
            enableDataComp = enableDataCompression;

            Log.Card ("AgentPC300Connect Connect");
            // The state is reported before the commands are queued, so listeners learn of the
            // attempt first.
            myData.State = ConnectionState.ConnectingStart;
            myData.Reason = ConnectionReason.UserInitiated;
            myData.Notify (true);
            // Replaces any queue left from a previous attempt.
            ClearCmds ();

            // WakeUpParser returns Retry on failure; with this agent's Period of 0,
            // PrepareToRepeat then sets Delay to 10000 and the list reruns from here.
            AddCmd(new CmdAt(this, "AT", string.Empty, 10000, new CmdAtHandler(WakeUpParser)));

            // in this step we ask the modem what character set we are currently using.
            AddCmd(new CmdAt(this, "AT+CSCS?", "", 10000, new CmdAtHandler(CSCSParser)));

            string dialString = "*99***2#";
            myAccount = "Calvalin";
            if (myUseUcs2)
            {
                // Only the values handed to the driver are encoded; the stored ones stay plain for
                // ReConnect.
                dialString = EncodeCommandParameter(dialString);
                userName = EncodeCommandParameter(userName);
                password = EncodeCommandParameter(password);
                apn = EncodeCommandParameter(apn);
                myAccount = EncodeCommandParameter(myAccount);
            }
            // No flags are passed in the connect parameters.
            uint flags = 0;

            ConnectParametersPC300 p =
                new ConnectParametersPC300(dialString, userName, password, apn, myAccount, flags, ipAddr, DNSAddr, AltDNSAddr, authenticationProtocols);

            // Last step; its handler returns Next in both outcomes, so the pass ends after it.
            AddCmd (new CmdIo (this, new CmdIoHandler (ConnectParser),
                DeviceIoctlCode.GprsConnectEx, p, null));
            // Hands the agent to the shared agency.
            Register ();


        }
        /// <summary>
        /// Use to convert string to UCS2 that can be used when sending command to modem.
        /// </summary>
        public string EncodeCommandParameter(string parameter)
        {
            // Big-endian UTF-16. GetBytes writes no byte-order mark, so each character gives two
            // bytes: "A" (U+0041) gives 00 41.
            UnicodeEncoding u = new UnicodeEncoding(true, true);
            StringBuilder sb = new StringBuilder();

            byte[] b = new byte[u.GetByteCount(parameter)];
            u.GetBytes(parameter, 0, parameter.Length, b, 0);

            for (int i = 0; i < b.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so "A" encodes as "0041" and the
                // result has four digits per UTF-16 unit.
                sb.Append(String.Format("{0:X2}", b[i]));
            }

            string result = sb.ToString();
            Log.Card("Converted command parameter to UCS2");
            return result;
        }

        private void ConnectingFailed ()
        {
            Log.Card ("ConnectingFailed");
            myData.State = ConnectionState.Disconnected;
            myData.Reason = ConnectionReason.CmeError;
            myData.Notify (true);
        }

        private AgentAction Parser (CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                return AgentAction.Next;
            }
            // On a non-Ok result the error fields are set to no CME code and no RAS error before
            // failure is reported, and the sequence is aborted.
            myData.CmeeErrorCode = -1;
            myData.IsRasError = false;
            myData.RasErrorCode = 0;
            ConnectingFailed ();
            return AgentAction.Abort;
        }

        private AgentAction WakeUpParser (CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                return AgentAction.Next;
            }
            // Retry ends the pass; PrepareToRepeat then delays and restarts from the first
            // command.
            return AgentAction.Retry;
        }

        private AgentAction CSCSParser (CmdAt cmd)
        {
            if (cmd.Result == ATCmdResult.Ok)
            {
                string s = cmd.ResponseLine(0);
                Log.Card ("Character set = " + cmd.ResponseLine (0));

                // check whether the modem is currently using UCS2.
                if (!s.Contains("UCS"))
                {
                    // if not, switch to UCS2
                    myCard.Startup.RestoreAfterS2(true);
                    // Retry restarts the sequence from the AT command after the delay, so the
                    // character set is queried again once restored.
                    return AgentAction.Retry;
                }
            }
            // A failed query still moves on to the connect step.
            return AgentAction.Next;
        }

        private AgentAction ConnectParser (CmdIo cmd)
        {
            // Only -1 bytes read counts as failure; any other value, including 0, is success.
            if (cmd.BytesRead != -1)
            {
                return AgentAction.Next; // second step of connection
            }
            ConnectingFailed ();
            return AgentAction.Next;
        }

        #endregion Methods
    }
}
