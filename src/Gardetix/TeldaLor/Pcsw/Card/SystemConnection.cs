using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Packet connection: connect, follow the state (*E2NAP), statistics, disconnect and the
    /// diagnostics of a failed connection.
    /// </summary>
    public class SystemConnection
    {
        private CardCore myCard;
        private ConnectionData myConnectionData;
        private StatisticsData myStatisticsData;
        private ConnectionDiagnosticData myDiagnosticData;
        private AgentPC300 myAgentPC300;
        private AgentConnectionDiagnostic myAgentConnectionDiagnostic;
        private AgentSetUpRas myAgentSetUpRas;
        private bool myConnectionTypeNdis;
        private bool myCardRemoved;

        internal SystemConnection(CardCore card)
        {
            Log.Card("SystemConnection constructor");
            myCard = card;
            myConnectionData = new ConnectionData();
            myStatisticsData = new StatisticsData();
            myDiagnosticData = new ConnectionDiagnosticData();
        }

        public ConnectionData Status { get { return myConnectionData; } }
        public StatisticsData Statistics { get { return myStatisticsData; } }
        public ConnectionDiagnosticData Diagnostic { get { return myDiagnosticData; } }

        internal void Start(bool useUcs2, bool connectionTypeNdis)
        {
            Log.Card("SystemConnection Start");
            myConnectionTypeNdis = connectionTypeNdis;
            myAgentPC300 = new AgentPC300(myCard, myStatisticsData, myConnectionData, useUcs2);
            myAgentConnectionDiagnostic = new AgentConnectionDiagnostic(myDiagnosticData, myAgentPC300, myConnectionData);
            myAgentSetUpRas = new AgentSetUpRas(myConnectionData);
            // The context is set up while connecting, ahead of the dial's commands.
            myAgentSetUpRas.Access |= AgentAccess.Connecting;
            myAgentSetUpRas.Priority = AgentPriority.Rush;
            myConnectionData.SubscribeInternal(new EventHandler(OnConnectionChange));
            myCard.Startup.Identity.Subscribe(new EventHandler(OnCardChange));
        }

        // A removal drops every agent and alert; the card that comes back gets them again.
        private void OnCardChange(object sender, EventArgs e)
        {
            if (myCard.Startup.Identity.Type == CardType.None)
            {
                myAgentPC300.StopAgents();
                myCardRemoved = true;
            }
            else if (myCardRemoved)
            {
                myAgentPC300.StartAgents();
                myCardRemoved = false;
            }
        }

        /// <summary>
        /// A RAS connection sets up the packet context for the APN first; an NDIS one does not.
        /// </summary>
        public void Connect(string apn, string userName, string password, string DNS, string AltDNS, string IPAddress,
            int authenticationProtocols, bool enableHeaderCompression, bool enableDataCompression)
        {
            if (!myConnectionTypeNdis)
            {
                myAgentSetUpRas.SetUpRas(apn);
            }
            myAgentPC300.Connect(apn, userName, password, DNS, AltDNS, IPAddress, authenticationProtocols,
                enableHeaderCompression, enableDataCompression);
        }

        public void Disconnect()
        {
            myAgentPC300.Disconnect();
        }

        // A connection attempt that failed asks the card for the cause.
        private void OnConnectionChange(object sender, EventArgs e)
        {
            if (myConnectionData.IsDisconnected && myConnectionData.Reason == ConnectionReason.CmeError)
            {
                myAgentConnectionDiagnostic.GetLatestError();
            }
        }
    }
}
