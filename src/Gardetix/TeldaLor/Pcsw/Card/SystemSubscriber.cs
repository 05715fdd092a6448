/*
 * Holds the SIM and network subscriber data and the agents that fill them. Start subscribes to
 * card identity changes and creates both agents. OnCardChange uses those agents, so Start must run
 * before any identity change is handled. On each change, both data sets are erased.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public class SystemSubscriber
    {
        private DataSubscriberSim mySimData;
        private DataSubscriberNetwork myNetworkData;
        private AgentSubscriberSim myAgentSubscriberSim;
        private AgentSubscriberNetwork myAgentSubscriberNetwork;
        private ICardCore myCard;

        public DataSubscriberSim Sim
        {
            get { return mySimData; }
        }

        public DataSubscriberNetwork Network
        {
            get { return myNetworkData; }
        }

        internal AgentSubscriberSim AgentSubscriberSim
        {
            get { return myAgentSubscriberSim; }
        }

        internal AgentSubscriberNetwork AgentSubscriberNetwork
        {
            get { return myAgentSubscriberNetwork; }
        }

        public SystemSubscriber(ICardCore card)
        {
            myCard = card;
            mySimData = new DataSubscriberSim();
            myNetworkData = new DataSubscriberNetwork();
        }

        internal void Start()
        {
            myCard.Startup.Identity.Subscribe(new EventHandler(OnCardChange));
            myAgentSubscriberSim = new AgentSubscriberSim(mySimData);
            myAgentSubscriberNetwork = new AgentSubscriberNetwork(myNetworkData);
        }

        private void OnCardChange(object sender, EventArgs e)
        {
            Log.Card("SystemSubscriber OnCardChange");
            mySimData.Erase();
            myNetworkData.Erase();
            // A missing card leaves both data sets empty and notifies them with false.
            if (myCard.Startup.Identity.Type == CardType.None)
            {
                mySimData.Notify(false);
                myNetworkData.Notify(false);
            }
            else
            {
                // A present card registers both agents again, so the erased data can be filled for
                // the new card.
                myAgentSubscriberSim.Register();
                myAgentSubscriberNetwork.Register();
            }
        }
    }
}
