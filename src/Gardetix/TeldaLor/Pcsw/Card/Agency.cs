using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// An agency manages the lifecycles of a set of agents.
    /// 
    /// Only one agent at a time has exclusive use of the active command.  
    /// Agents vie for the active command by competing with other agents for
    /// access through the Agency.
    /// </summary>
    internal class Agency
    {
        #region Protected and Internal Methods
        
        /// <summary>
        /// Delayed agents are checked once per this many milliseconds of accumulated Run time.
        /// </summary>
        public const int AtCmdDelayInterval = 1000;

        public void TriggerOnConnectionChange()
        {
            OnConnectionChange(null, null);
        }

        internal void Start()
        {
            myCard.Startup.Inserted.SubscribeInternal(OnCardInsertedChange);
            myCard.Startup.Communicating.SubscribeInternal(OnCommunicatingChange);
            myCard.Connection.Status.SubscribeInternal(OnConnectionChange);
            myCard.Network.Service.SubscribeInternal(OnServiceChange);
            myCard.Hardware.Lock.SubscribeInternal(OnLockChange);
            myCard.Hardware.Radio.SubscribeInternal(OnRadioChange);
        }

        private void OnRadioChange(object sender, EventArgs e)
        {
            if (myCard.Hardware.Radio.IsOn)
            {
                // Access levels are single bits in ascending order; completing one level shifts to
                // the next bit, and only when that level is the current one.
                CompleteAccessLevel(AgentAccess.RadioOff);
            }
            else
            {
                DropAccessLevel(AgentAccess.RadioOff);
            }
        }

        private void OnCommunicatingChange(object sender, EventArgs e)
        {
            if (myCard.Startup.Communicating.IsCommunicating)
            {
                CompleteAccessLevel(AgentAccess.Init);
            }
            else
            {
                DropAccessLevel(AgentAccess.Init);
            }
        }

        
        private void OnLockChange(object sender, EventArgs e)
        {
            if (myCard.Hardware.Lock.Lock == LockType.Ready)
            {
                CompleteAccessLevel(AgentAccess.Locked);
            }
            else
            {
                DropAccessLevel(AgentAccess.Locked);
            }
        }

        private void OnServiceChange(object sender, EventArgs e)
        {
            if (myCard.Network.Service.HasService)
            {
                CompleteAccessLevel(AgentAccess.NoService);
            }
            else
            {
                DropAccessLevel(AgentAccess.NoService);
            }
        }

        /// <summary>
        /// Connecting and connected can only raise the level; disconnecting and idle can only lower
        /// it.
        /// </summary>
        private void OnConnectionChange(object sender, EventArgs e)
        {
            if (myCard.Connection.Status.IsConnecting)
            {
                LiftAccessLevel(AgentAccess.Connecting);
            }
            else if (myCard.Connection.Status.IsConnected)
            {
                LiftAccessLevel(AgentAccess.Connected);
            }
            else if (myCard.Connection.Status.IsDisconnecting)
            {
                DropAccessLevel(AgentAccess.Disconnecting);
            }
            else
            {
                DropAccessLevel(AgentAccess.Idle);
            }
        }

        private void OnCardInsertedChange(object sender, EventArgs e)
        {
            if (myCard.Startup.Inserted.IsInserted)
            {
                LiftAccessLevel(AgentAccess.Init);
            }
            else
            {
                // On removal every agent and alert is dropped before the level goes to None.
                Flush();
                DropAccessLevel(AgentAccess.None);
            }
        }


        internal void Flush()
        {
            Log.Card(InfoString() + " Flush Agents " + myReadyList.Count + " " + myDelayedList.Count + " " + myLockedList.Count);
            Log.Card(InfoString() + " Flush Alerts " + myAlertList.Count);

            // All queues and the active agent are gathered under the lock and each agent is
            // flushed exactly once.
            lock (myLock)
            {
                List<Agent> flushedAgents = new List<Agent>(myReadyList);
                myReadyList.Clear();

                foreach (Agent agent in myLockedList)
                {
                    flushedAgents.Add(agent);
                }
                myLockedList.Clear();

                foreach (Agent agent in myDelayedList)
                {
                    flushedAgents.Add(agent);
                }
                myDelayedList.Clear();

                if (myActiveAgent != null)
                {
                    flushedAgents.Add(myActiveAgent);
                    myActiveAgent = null;
                }

                if (myExpressAgent != null)
                {
                    flushedAgents.Add(myExpressAgent);
                    myExpressAgent = null;
                }

                myAlertList.Clear();
                myActiveAlert = null;

                foreach (Agent agent in flushedAgents)
                {
                    agent.Flush();
                }
            }
        }

        internal int GetIndex(Agent agent)
        {
            if (myReadyList.Contains(agent))
            {
                return myReadyList.IndexOf(agent);
            }
            return -1;
        }
        #endregion

        #region Public Constructors

        /// <summary>
        /// Creates an agency for the specified card.
        /// </summary>
        /// <param name="card">The card whose state controls agent access.</param>
        public Agency(CardCore card)
        {
            Log.Card(InfoString() + " constructor");
            myCard = card;
            myAccessLevel = AgentAccess.None;
            myReadyList = new List<Agent>();
            myDelayedList = new List<Agent>();
            myLockedList = new List<Agent>();
            myAlertList = new List<Alert>();
            myLock = new object();
            
            Agent.TheAgency = this;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Advances the agency clock and checks the delayed list once per delay interval.
        /// </summary>
        /// <param name="time">The quantum of time in milliseconds.</param>
        public virtual void Run(int time)
        {
            myDelayTime += time;

            if (myDelayTime >= AtCmdDelayInterval)
            {
                CheckDelayList();

                myDelayTime = 0;
            }
        }

        /// <summary>
        /// Hands out the active agent's next command; an agent with no command left is finished and
        /// the next ready agent is tried, until one has a command or the ready list is empty.
        /// </summary>
        public virtual Cmd ActiveCmd()
        {
            lock (myLock)
            {
                while (RefreshActiveAgent() != null)
                {
                    Cmd cmd = myActiveAgent.ActiveCmd;
                    if (cmd != null)
                    {
                        return cmd;
                    }

                    FinishAgent(myActiveAgent);
                    myActiveAgent = null;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the first express agent out of the ready list ahead of priority order; it is not
        /// tracked as the active agent and must be finished with ExpressCmdComplete.
        /// </summary>
        public Cmd GetExpressCmd()
        {
            lock (myLock)
            {
                for (int i = 0; i < myReadyList.Count; i++)
                {
                    if (myReadyList[i].IsExpress)
                    {
                        myExpressAgent = myReadyList[i];
                        myReadyList.RemoveAt(i);
                        Log.Card(InfoString() + " Express Agent: " + myExpressAgent.InfoString());
                        myExpressAgent.Status = AgentStatus.Express;
                        return myExpressAgent.ActiveCmd;
                    }
                }
            }
            return null;
        }

        public void ExpressCmdComplete()
        {
            lock (myLock)
            {
                FinishAgent(myExpressAgent);
                myExpressAgent = null;
            }
        }


        /// <summary>
        /// Finishes an active agent when all of its commands are exhausted.
        /// 
        /// The method decides if the agent needs to be added to another list before letting the agent
        /// finish itself.
        /// </summary>
        /// <param name="agent">The exhausted agent.</param>
        private void FinishAgent(Agent agent)
        {
            lock (myLock)
            {
                if (agent != null)
                {
                    Log.Card(InfoString() + " finishAgent");
                    // On this card type an agent that will repeat later waits in the locked list
                    // instead of finishing.
                    if (myCard.CmdCenter.IsCardTypeEricsson)
                    {
                        if (agent.PrepareToRepeatAsync())
                        {
                            Enqueue(agent);
                        }
                        else if (agent.IsRepeated())
                        {
                            AddToLockedList(agent);
                        }
                        else
                        {
                            agent.Finish();
                        }
                    }
                    else
                    {
                        if (agent.PrepareToRepeat())
                        {
                            Enqueue(agent);
                        }
                        else
                        {
                            agent.Finish();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Let the agency process a spontaneous card answer if there is one.
        /// 
        /// The first alert whose prefix matches processes the text.
        /// </summary>
        /// <param name="text">The unhandled response.</param>
        /// <returns>True if an alert processed the text.</returns>
        public bool HandleAlert(string text)
        {
            lock (myLock)
            {
                // An alert that did not finish its text keeps receiving all following unsolicited
                // lines until Process returns true.
                if (myActiveAlert != null)
                {
                    if (myActiveAlert.Process(text))
                    {
                        myActiveAlert = null;
                    }
                    return true;
                }

                foreach (Alert alert in myAlertList)
                {
                    if (text.StartsWith(alert.Prefix))
                    {
                        Log.Card(InfoString() + " found Alert to handle: " + text);
                        if (!alert.Process(text))
                        {
                            myActiveAlert = alert;
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        public string InfoString()
        {
            return string.Format("Agency <{0}> ", myAccessLevel);
        }

        public void AddAlert(Alert al)
        {
            Log.Card(InfoString() + " AddAlert " + al.Prefix);
            lock (myLock)
            {
                if (myAlertList.Contains(al))
                {
                    Log.Card(InfoString() + " Alert already in list");
                    return;
                }
                myAlertList.Add(al);
            }
        }

        /// <summary>
        /// Adds an agent to the agency and begins maintaining it's lifecycle.
        /// 
        /// The agent is placed in the delayed list if the agent is delayed.  Otherwise,
        /// the queue method will look for authorization to put the agent directly into
        /// the ready list.
        /// </summary>
        /// <param name="agent">The agent to begin managing.</param>
        public bool AddAgent(Agent agent)
        {
            Log.Card(InfoString() + " AddAgent " + agent.InfoString());
            // Re-adding the active agent is refused; an agent in any waiting list is pulled out
            // and reinitialized before requeueing, so it is never listed twice.
            lock (myLock)
            {
                if (agent == myActiveAgent)
                {
                    return false;
                }

                List<Agent> list = FindList(agent);
                if (list != null)
                {
                    list.Remove(agent);
                }

                agent.Initialize();
                Enqueue(agent);
            }
            return true;
        }

        /// <summary>
        /// Puts the agent in the back of the ready list.
        /// 
        /// The ready list is then sorted according to agent priority and access level. 
        /// </summary>
        /// <param name="agent">The agent to put in the ready list.</param>
        private void AddToReadyList(Agent agent)
        {
            myReadyList.Add(agent);
            agent.Status = AgentStatus.Ready;
            Sort();
        }

        /// <summary>
        /// Sorts agents by priority and arrival order.
        /// </summary>
        /// <param name="agent1">The first agent.</param>
        /// <param name="agent2">The second agent.</param>
        private int SortAgents(Agent agent1, Agent agent2)
        {
            // Lower priority values sort first; equal priorities keep their ready list positions.
            int diff = (int)agent1.Priority - (int)agent2.Priority;

            if (diff == 0)
            {
                diff = myArrival.IndexOf(agent1) - myArrival.IndexOf(agent2);
            }

            return diff;
        }

        /// <summary>
        /// Puts the agent in the back of the locked list.
        /// </summary>
        /// <param name="agent">The locked agent.</param>
        private void AddToLockedList(Agent agent)
        {
            myLockedList.Add(agent);
            agent.Status = AgentStatus.Locked;
        }
        
        private void AddToDelayedList(Agent agent)
        {
            lock (myLock)
            {
                myDelayedList.Add(agent);
                agent.Status = AgentStatus.Delayed;
            }
        }

        private List<Agent> FindList(Agent agent)
        {
            lock (myLock)
            {
                if (myDelayedList.Contains(agent))
                {
                    Log.Card(InfoString() + " agent already in DelayedList");
                    return myDelayedList;
                }
                
				if (myLockedList.Contains(agent))
                {
                    Log.Card(InfoString() + " agent already in LockedList");
                    return myLockedList;
                }
                
				if (myReadyList.Contains(agent))
                {
                    Log.Card(InfoString() + " agent already in ReadyList");
                    return myReadyList;
                }

            	return null;
            }
        }
        
        /// <summary>
        /// Gives the agent some destination depending on it's authorizations and/or delays.
        /// 
        /// Agents with valid access go to the ready list.  Agents with a un-met delay wait 
        /// in the delayed list until they expire.  Unauthorized agents wait in the locked list.
        /// </summary>
        /// <param name="agent">The agent to place in the correct list.</param>
        private void Enqueue(Agent agent)
        {
            lock (myLock)
            {
                // Authorization is checked before delay, so an unauthorized agent waits in the
                // locked list even if its delay has passed.
                if (!IsAuthorized(agent))
                {
                    AddToLockedList(agent);
                }
                else if (!DelayExpired(agent))
                {
                    AddToDelayedList(agent);
                }
                else
                {
                    AddToReadyList(agent);
                }
            }
        }
        #endregion

        #region Protected and Internal Methods

        /// <summary>
        /// Overriddable sorting mechanism for controlling agent activation order in the ready list.
        /// </summary>
        internal virtual void Sort()
        {
            lock (myLock)
			{
                Log.Card(InfoString() + " Sort ");
                myArrival = new List<Agent>(myReadyList);
                myReadyList.Sort(SortAgents);
			}
        }

        /// <summary>
        /// Completes the current access level and moves on to the next one.
        /// </summary>
        /// <param name="oldLevel">The level that has been completed.</param>
        protected void CompleteAccessLevel(AgentAccess oldLevel)
        {
            // Take no action unless we match the current state

            if (oldLevel == myAccessLevel)
            {
                // E.g. completing RadioOff moves to the next higher bit of AgentAccess.
                AgentAccess newLevel = (AgentAccess)((int)myAccessLevel << 1);
                Log.Card(InfoString() + " CompleteAccessLevel " + oldLevel);
                SetAccessLevel(newLevel);
            }
            else
            {
                Log.Card(InfoString() + "CompleteAccessLevel ignored " + oldLevel);
            }
        }

        /// <summary>
        /// Raises agent access level for anything lower than the new level.
        /// </summary>
        /// <param name="newLevel">The new level to apply if greater than the current level.</param>
        protected void LiftAccessLevel(AgentAccess newLevel)
        {
            // Lift only raises and Drop only lowers, so a stale event cannot move the level the
            // wrong way.
            if (newLevel > myAccessLevel)
            {
                Log.Card(InfoString() + "LiftAccessLevel " + newLevel);
                SetAccessLevel(newLevel);
            }
            else
            {
                Log.Card(InfoString() + "LiftAccessLevel ignored " + newLevel);
            }
        }

        /// <summary>
        /// Drops the agent access to the specified level.
        /// </summary>
        /// <param name="newLevel">The new access level.</param>
        protected void DropAccessLevel(AgentAccess newLevel)
        {
            if (newLevel < myAccessLevel)
            {
                Log.Card(InfoString() + "DropAccessLevel " + newLevel);
                SetAccessLevel(newLevel);
            }
            else
            {
                Log.Card(InfoString() + "DropAccessLevel ignored " + newLevel);
            }
        }

        /// <summary>
        /// Sets a new access level and requeues all waiting agents.
        /// </summary>
        /// <param name="newLevel">The new access level.</param>
        protected void SetAccessLevel(AgentAccess newLevel)
        {
            if (newLevel != myAccessLevel)
            {
                AgentAccess accessLevel = myAccessLevel;
                myAccessLevel = newLevel;
                Log.Card(InfoString() + " SetAccessLevel: " + accessLevel + " -> " + newLevel);
                lock (myLock)
                {
                    // Every waiting agent is requeued against the new level; the active agent
                    // keeps running.
                    List<Agent> oldReadyList = new List<Agent>(myReadyList);
                    List<Agent> oldLockedList = new List<Agent>(myLockedList);
                    List<Agent> oldDelayedList = new List<Agent>(myDelayedList);

                    myReadyList.Clear();
                    myLockedList.Clear();
                    myDelayedList.Clear();

                    foreach (Agent agent in oldReadyList)
                    {
                        Enqueue(agent);
                    }

                    foreach (Agent agent in oldLockedList)
                    {
                        Enqueue(agent);
                    }

                    foreach (Agent agent in oldDelayedList)
                    {
                        Enqueue(agent);
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        private bool DelayExpired(Agent agent)
        {
            return !agent.IsDelayed;
        }

        /// <summary>
        /// Determines if this agent is authorized by comparing agent needs to
        /// available authorization.
        /// </summary>
        /// <param name="agent">The agent to categorize.</param>
        /// <returns>True if authorized.</returns>
        private bool IsAuthorized(Agent agent)
        {
            // An agent is allowed when its access mask includes the current level bit.
            return (myAccessLevel & agent.Access) != 0;
        }

        /// <summary>
        /// Checks for an expired delay, and moved expired agents from the
        /// delayed list to the ready list.
        /// </summary>
        private void CheckDelayList()
        {
            List<Agent> readyList;

            lock (myLock)
            {
                foreach (Agent agent in myDelayedList)
                {
                    // Delays are counted down by the accumulated time before it is reset in Run.
                    agent.TimePassed(myDelayTime);
                }

                // Expired agents go through Enqueue rather than straight to ready so the access
                // check is repeated.
                readyList = myDelayedList.FindAll(DelayExpired);
                myDelayedList.RemoveAll(DelayExpired);

                foreach (Agent agent in readyList)
                {
                    Enqueue(agent);
                }
            }
        }

        private Agent RefreshActiveAgent()
        {
            lock (myLock)
            {
                if (myActiveAgent == null && myReadyList.Count > 0)
                {
                    myActiveAgent = myReadyList[0];
                    myReadyList.RemoveAt(0);
                    Log.Card(InfoString() + " Ready Agent: " + myActiveAgent.InfoString());
                    myActiveAgent.Status = AgentStatus.Active;
                }
            }
            return myActiveAgent;
        }
        #endregion

        #region Internal Properties
        internal int AlertCount
        {
            get { return myAlertList.Count; }
        }

        internal int ReadyCount
        {
            get { return myReadyList.Count; }
        }

        internal int DelayedCount
        {
            get { return myDelayedList.Count; }
        }

        internal int LockedCount
        {
            get { return myLockedList.Count; }
        }
        #endregion
        #region Protected Properties
        protected Alert ActiveAlert
        {
            get { return myActiveAlert; }
            set { myActiveAlert = value; }
        }

        protected Agent ActiveAgent
        {
            get { return myActiveAgent; }
            set { myActiveAgent = value; }
        }

        public AgentAccess AccessLevel
        {
            get { return myAccessLevel; }
        }

        #endregion

        #region Private Variables
        private AgentAccess myAccessLevel;
        private Agent myActiveAgent;
        private Agent myExpressAgent;
        private List<Agent> myReadyList;
        private List<Agent> myArrival;
        private List<Agent> myDelayedList;
        private List<Agent> myLockedList;
        private List<Alert> myAlertList;
        private object myLock;
        private int myDelayTime;
        private Alert myActiveAlert;
        private CardCore myCard;
        #endregion
    }
}
