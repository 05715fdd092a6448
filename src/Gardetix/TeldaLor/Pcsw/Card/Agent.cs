/*
 * Base for card agents, each holding an ordered list of commands, a cursor into it and scheduling
 * data: status, access, priority, period and delay. A command handler reports each finished stage
 * through Act, which moves the cursor, and ActiveCmd then yields the next command, or null once
 * the cursor is past the end. After a pass, PrepareToRepeat or PrepareToRepeatAsync rewinds the
 * cursor and uses the last action and the period to decide whether the agent stays, setting Delay,
 * which TimePassed counts down. Agents join the one static agency through Register.
 */
using System;
using System.Collections.Generic;

namespace Gardetix.TeldaLor.Pcsw.Card 
{
    internal abstract class Agent
    {
        #region Fields

        /// <summary>
        /// Shared by every agent; each constructor takes the current value as its number and then
        /// increments it, so the first agent built is number 0.
        /// </summary>
        private static int totalNumber;
        /// <summary>
        /// Static, so all agents share one agency; it must be assigned through TheAgency before any
        /// Register call, since Register calls a method on it.
        /// </summary>
        protected static Agency ourAgency;
        private AgentStatus myStatus;
        private AgentAccess myAccess;
        private int myNumber;
        private int myPeriod;
        private int myDelay;
        private AgentPriority myPriority;
        /// <summary>
        /// Commands run in list order; myIndex is the position of the command to run next.
        /// </summary>
        private List<Cmd> myList;
        private int myIndex;
        /// <summary>
        /// The action last passed to Act; the two PrepareToRepeat methods read it and Initialize
        /// resets it to None.
        /// </summary>
        private AgentAction myAction;

        #endregion Fields

        #region Properties

        internal AgentAction LastAction
        {
            get { return myAction; }
        }

        internal int Index
        {
            get { return myIndex; }
            set { myIndex = value; }
        }

        internal static Agency TheAgency
        {
            get { return ourAgency; }
            set { ourAgency = value; }
        }

        internal AgentStatus Status
        {
            get { return myStatus; }
            set 
            {
                // Logged before the assignment, so InfoString still shows the old status and the
                // line reads old status, then "-->", then the new one.
                Log.Card (InfoString ()+" --> "+value);
                myStatus = value;
            }
        }

        internal AgentAccess Access
        {
            get { return myAccess; }
            set { myAccess = value; }
        }

        internal int Period
        {
            get { return myPeriod; }
            set { myPeriod = value; }
        }

        internal int Delay
        {
            get { return myDelay; }
            set { myDelay = value; }
        }

        protected int Number
        {
            get { return myNumber; }
        }

        internal AgentPriority Priority
        {
            get { return myPriority; }
            set { myPriority = value; }
        }

        /// <summary>
        /// True if agent will do Express Commands
        /// </summary>
        internal bool IsExpress
        {
            // True only for a list of exactly one command that is not an AT command; an empty list
            // or a list of two commands gives false.
            get { return myList.Count == 1 && myList[0].Type != CmdType.At; }
        }

        #endregion Properties

        #region Methods

        protected void AddCmd (Cmd cmd)
        {
            myList.Add (cmd);
        }

        protected void ClearCmds ()
        {
            myList.Clear ();
        }

        protected Agent ()
        {
            Delay = 0;
            Period = 0;
            Access = AgentAccess.None;
            myStatus = AgentStatus.Unused;
            // Post-increment: this agent takes the old count and the counter moves on by one.
            myNumber = totalNumber ++;
            Priority = AgentPriority.Background;
            myList = new List<Cmd> ();
            myAction = AgentAction.None;
            // Runs after the fields are set, so the line shows this agent's number with Unused, p0
            // and d0.
            Log.Card (InfoString ()+" constructor ");
        }

        internal void Initialize ()    // begin from beginning of the list
        {
            myIndex = 0;
            myAction = AgentAction.None;
        }

        internal bool IsRepeated ()
        {
            // Zero or a negative period means the agent runs one pass only.
            if (Period > 0) return true;
            else return false;
        }

        /// <summary>
        /// Used when running a sequence of commands synchronously.
        /// </summary>
        /// <returns>true if the agent should remain in the agency and asynchronously repeat</returns>
        internal bool PrepareToRepeat ()
        {
            Index = 0;
            // In the synchronous variant, BackOfTheLine keeps the agent and leaves the current
            // Delay unchanged.
            if (myAction == AgentAction.BackOfTheLine)
            {
                return true;
            }
            else if (myAction == AgentAction.Retry)
            {
                // Retry waits one period if there is one, otherwise a fixed 10000; for example
                // Period 0 gives Delay 10000, and Period 3000 gives Delay 3000.
                if (Period > 0) Delay = Period;
                else Delay = 10000;
                return true;
            }
            // Any other last action, including Next, Abort and ImmediateRetry, repeats only for a
            // periodic agent, and then after one period.
            if (Period > 0)
            {
                Delay = Period;
                Log.Card (InfoString ()+" set to repeat in "+Period);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used when running commands asynchronously.
        /// </summary>
        /// <returns>true if the agent should remain in the agency and asynchronously repeat</returns>
        internal bool PrepareToRepeatAsync()
        {
            Index = 0;
            if (myAction == AgentAction.BackOfTheLine)
            {
                // Unlike the synchronous variant, BackOfTheLine waits one period here; with Period
                // 0 the delay is 0, so there is no wait.
                Delay = Period;
                return true;
            }
            else if (myAction == AgentAction.Retry)
            {
                if (Period > 0) Delay = Period;
                else Delay = 10000;
                return true;
            }
            // A plain finished pass is not repeated here, even when Period is above zero.
            return false;
        }
        /// <summary>
        /// Next Command to be executed
        /// </summary>
        internal Cmd ActiveCmd
        {
            get
            {
                // Gives null on an empty list and after Next, BackOfTheLine, Abort or Retry move
                // the index to or past Count.
                if (myList.Count > myIndex)
                    return myList[myIndex];
                return null;
            }
        }

        internal void Flush ()
        {
            Log.Card (InfoString () + " Flushed");
            // Like Finish, this writes the field directly rather than through Status, so no "-->"
            // line is logged.
            myStatus = AgentStatus.Finished;
        }

        internal virtual void Finish ()
        {
            Log.Card (InfoString ()+" Finished");
            myStatus = AgentStatus.Finished;
        }

        internal bool Register ()
        {
            // Returns the agency's result; callers in the shown code ignore it.
            return TheAgency.AddAgent (this);
        }

        /// <summary>
        /// A command stage has completed. Proceed to next step appropriately
        /// </summary>
        public void Act (AgentAction action)
        {
            // Stored before the index moves, so PrepareToRepeat can see which action ended the
            // pass.
            myAction = action;
            switch (action)
            {
                case AgentAction.Next:
                    // After the last command the index equals Count, so ActiveCmd returns null and
                    // the pass ends.
                    myIndex++;
                    break;
                case AgentAction.BackOfTheLine:
                    // BackOfTheLine, Abort and Retry all end the pass the same way; they differ
                    // only in how PrepareToRepeat treats the agent afterwards.
                    myIndex = myList.Count;
                    break;
                case AgentAction.Abort:
                    myIndex = myList.Count;
                    break;
                case AgentAction.Retry:
                    myIndex = myList.Count;
                    break;
                // The index is left where it is, so ActiveCmd returns the same command again.
                case AgentAction.ImmediateRetry:
                    break;
                default:
                    break;
            }
        }

        public void Stop ()
        {
            // Only access is cleared; status, commands and index are untouched.
            myAccess = AgentAccess.None;
        }

        public string InfoString ()
        {
            // Yields text such as "AgentPC300Connect <3 Active p0 d0> ", made of type name,
            // number, status, period and delay.
            return string.Format ("{0} <{1} {2} p{3} d{4}> ", this.GetType ().Name, myNumber, myStatus, myPeriod, myDelay);
        }

        internal bool IsDelayed
        {
            get { return myDelay > 0; }
        }

        internal void TimePassed (int time)
        {
            // Clamped at zero: Delay 300 with time 500 gives -200, which becomes 0, so IsDelayed
            // turns false.
            myDelay -= time;
            if (myDelay < 0)
                myDelay = 0;
        }

        public delegate void AlertCallback (string response);

        #endregion Methods
    }
}
