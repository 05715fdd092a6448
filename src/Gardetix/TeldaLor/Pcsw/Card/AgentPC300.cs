/*
 * Groups the card's connection agents and implements IConnect on top of them. The constructor
 * builds one connect agent, two connection agents and two disconnect agents (one of each pair
 * started in AT mode) and a statistics agent. It starts them all and registers an alert whose
 * handler reads unsolicited "*E2NAP" lines into the shared ConnectionData. Connect and ReConnect
 * zero the traffic statistics and hand off to AgentPC300Connect. Disconnect cancels any connect in
 * progress, reports Disconnecting and asks both disconnect agents to act, while StopAgents and
 * StartAgents switch the agents off and back on.
 */
using System;
using System.Linq;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    internal class AgentPC300 : IConnect
    {
        #region Structures

        /// <summary>
        /// Pairs a state parsed from an *E2NAP line with a reason; the parser always sets the
        /// reason to Unknown.
        /// </summary>
        internal struct GprsStatus
        {
            public ConnectionState State;
            public ConnectionReason Reason;
        }

        #endregion Structures

        #region Fields
        private AgentPC300Connect myAgentConnect;
        private AgentDisconnect myAgentDisconnect;
        private AgentDisconnect myAgentDisconnectAT;
        private AgentConnection myAgentConnection;
        private AgentConnection myAgentConnectionAT;
        private AgentStatistics myAgentStatistics;
        private ConnectionData myConnectionData;
        private StatisticsData myStatistics;
        private CardCore myCard;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// AgentPC300 constructor
        /// </summary>
        public AgentPC300 (CardCore card, StatisticsData statisticsData, ConnectionData connectionData, bool useUcs2)
        {
            myCard = card;
            myConnectionData = connectionData;
            myAgentConnect = new AgentPC300Connect(connectionData, useUcs2, card);
            myAgentConnection = new AgentConnection (connectionData, card, statisticsData);
            myAgentConnectionAT = new AgentConnection(connectionData, card, statisticsData);
            myAgentDisconnect = new AgentDisconnect (connectionData, card, statisticsData);
            myAgentDisconnectAT = new AgentDisconnect(connectionData, card, statisticsData);
            myAgentStatistics = new AgentStatistics (statisticsData);
            myStatistics = statisticsData;
            // This overload of the connect agent's Start has an empty body, so the agent keeps the
            // Connecting access its constructor set.
            myAgentConnect.Start (card.Startup.Identity.Type);
            myAgentConnection.Start ();
            myAgentDisconnect.Start ();
            myAgentDisconnectAT.StartAT();
            myAgentStatistics.Start ();
            myAgentConnectionAT.StartAT();

            // Routes each "*E2NAP" line to ConnectionStatusParser.
            myCard.Agency.AddAlert(new Alert("*E2NAP", new Alert.AlertCallback(ConnectionStatusParser)));
        }

        #endregion Constructors

        #region Methods
        ///<summary>
        /// Start all agents.
        ///</summary>
        public void StartAgents()
        {
            myAgentConnect.Start ();
            myAgentConnection.Start ();
            myAgentDisconnect.Start ();
            myAgentDisconnectAT.StartAT();
            myAgentStatistics.Start();
            myAgentConnectionAT.StartAT();
            // Registers a new alert object on each call, as the constructor also does.
            myCard.Agency.AddAlert(new Alert("*E2NAP", new Alert.AlertCallback(ConnectionStatusParser)));
        }
         ///<summary>
        /// Kill all agents.
        ///</summary>
        public void StopAgents()
        {
            // The connect agent inherits Agent.Stop, which only sets its access to None.
            myAgentConnect.Stop ();
            myAgentConnection.Stop ();
            myAgentDisconnect.Stop ();
            myAgentDisconnectAT.Stop();
            myAgentStatistics.Stop();
            myAgentConnectionAT.Stop();
        }
        /// <summary>
        /// Parse response for *E2NAP
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool ConnectionStatusParser(string response)
        {
            if (response != null)
            {
                Log.Card("Parsing: " + response);
                // For example "*E2NAP: 1" splits into "*E2NAP" and " 1"; int.TryParse accepts the
                // leading space and gives 1.
                string[] parts = response.Split(':');
                GprsStatus status = new GprsStatus();
                status.Reason = ConnectionReason.Unknown; // We do not get reason from June 24 2008 SDK.
                if (parts.Length > 1) // parts[0] = *E2NAP:1
                {
                    int state;
                    // A failed parse leaves state at 0, which is then cast to ConnectionState.
                    int.TryParse(parts[1], out state);
                    status.State = (ConnectionState)state;
                    Log.Card("E2NAP parser: state = " + state);
                    // Nothing is stored or reported when the parsed state equals the stored one.
                    if (status.State != myConnectionData.State)
                    {
                        Log.Card("status:State: " + status.State);
                        Log.Card("myConnectionData.State: " + myConnectionData.State);
                        Log.Card("Status State Change: " + status.State + " Reason " + status.Reason);
                        if (status.State == ConnectionState.Connected)
                        {
                            Log.Card("Check IP address");
                            // A Connected report is not stored here; it starts the AT connection
                            // agent and returns before IsValid is set.
                            myAgentConnectionAT.StartAT();
                            return true;
                        }
                        else if ((status.State == ConnectionState.Connected && myConnectionData.State == ConnectionState.Disconnecting) ||
                            (myConnectionData.State == ConnectionState.Disconnected && status.State != ConnectionState.Connected) ||
                            (myConnectionData.State == ConnectionState.Disconnecting && status.State != ConnectionState.Disconnected))
                        {
                            
                        }
                        else
                        {
                            Log.Card("Change of state. Report it");
                            // Stored before Notify, so listeners read the new state and reason.
                            myConnectionData.State = status.State;
                            myConnectionData.Reason = status.Reason;
                            myConnectionData.Notify(true);
                        }
                    }
                    // Set for any line that has text after a colon, whether or not the state
                    // changed.
                    myConnectionData.IsValid = true;
                    return true;
                }
                // With no colon the line carries no state, so the stored data is marked invalid.
                myConnectionData.IsValid = false;
                Log.Card("E2NAP parser");
            }
            return true; // allow further parser to have a go at this
        }
        #endregion Methods

        #region IConnect Members

        public void Connect(string apn, string userName, string password, string DNS, string AltDNS, string IPAddress, int authenticationProtocols, bool enableHeaderCompression, bool enableDataCompression)
        {
            if (myAgentConnect != null)
            {
                Log.Card("AgentPC300 Connect");
                // Statistics are reset before connecting, so the byte counters of a new connection
                // start at zero.
                myStatistics.firstTimeVisit = true;
                myStatistics.TxBytes = 0;
                myStatistics.RxBytes = 0;
                myStatistics.ConnectionStartup = true;
                Log.Card("firstTimeVisit = true");
                Log.Card("ConnectionStartup = true");
                myAgentConnect.Connect(apn, userName, password, DNS, AltDNS, IPAddress, authenticationProtocols, enableHeaderCompression, enableDataCompression);
            }
        }
        ///<summary>
        /// This will refresh the GPRS connection.
        ///</summary>
        public void ReConnect()
        {
            if (myAgentConnect != null)
            {
                Log.Card("AgentPC300 reconnecting");
                myStatistics.firstTimeVisit = true;
                myStatistics.TxBytes = 0;
                myStatistics.RxBytes = 0;
                myStatistics.ConnectionStartup = true;
                Log.Card("firstTimeVisit = true");
                Log.Card("ConnectionStartup = true");
                myAgentConnect.ReConnect();
            }
        }

        public void Disconnect ()
        {
            // Any connect in progress is aborted first, so its commands stop before the disconnect
            // runs.
            if (myAgentConnect != null)
                myAgentConnect.Cancel ();

            // Disconnecting is reported only when not already disconnected, which avoids a second
            // report.
            if (!myConnectionData.IsDisconnected)
            {
                myConnectionData.State = ConnectionState.Disconnecting;
                myConnectionData.Reason = ConnectionReason.UserInitiated;
                myConnectionData.Notify (true);
            }

            // Both the normal and the AT disconnect agents are asked to disconnect.
            if (myAgentDisconnect != null)
                myAgentDisconnect.Disconnect ();

            if (myAgentDisconnectAT != null)
                myAgentDisconnectAT.Disconnect();
        }
        #endregion IConnect Members

        /// <summary>
        /// Only the non-AT agent of each pair is exposed.
        /// </summary>
        internal AgentConnection AgentConnection
        {
            get { return myAgentConnection; }
        }

        internal AgentStatistics AgentStatistics
        {
            get { return myAgentStatistics; }
        }

        internal AgentPC300Connect AgentConnect
        {
            get { return myAgentConnect; }
        }

        internal AgentDisconnect AgentDisconnect
        {
            get { return myAgentDisconnect; }
        }

    }
}
