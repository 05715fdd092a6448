/*
 * Checks the ordering rules in CmdCenter and Agency by subclassing them to reach their protected
 * members. Probe is a minimal agent that carries one CmdAt. Center feeds single lines to
 * HandleLine and sets the active command directly. Levels calls the access-level transitions by
 * hand. The tests then read the resulting counters, states and active commands. Each test builds
 * its agency on a fresh CardRun that is never started, so no modem traffic interferes.
 */
using System.Collections.Generic;
using Gardetix.TeldaLor.Pcsw.Card;
using Modem.StandIn;
using Xunit;

namespace Card.Tests
{
    /// <summary>How CmdCenter sorts a line and how the Agency orders, holds and releases agents.</summary>
    public class AgencyRulesTests
    {
        /// <summary>
        /// Agent that owns exactly one CmdAt. The CmdAt has a 5000 timeout and a callback that
        /// always answers AgentAction.Next. Access and Priority are set before AddCmd, so
        /// registration sees the values under test.
        /// </summary>
        private class Probe : Agent
        {
            internal readonly CmdAt Cmd;

            internal Probe(AgentAccess access, AgentPriority priority, string command, string prefix = "")
            {
                Access = access;
                Priority = priority;
                Cmd = new CmdAt(this, command, prefix, 5000, c => AgentAction.Next);
                AddCmd(Cmd);
            }
        }

        /// <summary>
        /// Gives tests write access to ActiveATCmd and a direct route into HandleLine, so line
        /// sorting can be checked without a running read loop.
        /// </summary>
        private class Center : CmdCenter
        {
            internal Center(Agency agency, ModemStandIn modem) : base(agency, modem, modem) { }
            internal CmdAt Active { get { return ActiveATCmd; } set { ActiveATCmd = value; } }
            internal LineType Sort(string line) { return HandleLine(line); }
        }

        /// <summary>
        /// Exposes the protected access-level transitions so each rule can be driven one call at a
        /// time.
        /// </summary>
        private class Levels : Agency
        {
            internal Levels(CardCore card) : base(card) { }
            internal void Complete(AgentAccess level) { CompleteAccessLevel(level); }
            internal void Lift(AgentAccess level) { LiftAccessLevel(level); }
            internal void Drop(AgentAccess level) { DropAccessLevel(level); }
        }

        [Fact]
        public void CmdCenterSortsEachLine()
        {
            CardRun run = new CardRun();
            List<string> alerts = new List<string>();
            // The alert only records each line it receives and returns true. The final assertion
            // shows it gets the whole line, prefix included.
            run.Card.Agency.AddAlert(new Alert("+CREG", r => { alerts.Add(r); return true; }));
            Center center = new Center(run.Card.Agency, run.Modem);
            Probe csq = new Probe(AgentAccess.All, AgentPriority.Normal, "AT+CSQ", "+CSQ");
            center.Active = csq.Cmd;

            Assert.Equal(CmdCenter.LineType.Echo, center.Sort("AT+CSQ"));
            Assert.Equal(CmdCenter.LineType.Alert, center.Sort("+CREG: 1"));
            // While the active command has a prefix and no tagged line has arrived yet, a line
            // that matches neither echo, alert nor prefix is Unknown rather than NoTag.
            Assert.Equal(CmdCenter.LineType.Unknown, center.Sort("stray line"));
            Assert.Equal(CmdCenter.LineType.Tag, center.Sort("+CSQ: 15,99"));
            // The stored response drops the "+CSQ: " part, so "+CSQ: 15,99" is kept as "15,99".
            Assert.Equal("15,99", csq.Cmd.ResponseLine(0));
            // Once a tagged line has been seen, an untagged line counts as a continuation (NoTag).
            Assert.Equal(CmdCenter.LineType.NoTag, center.Sort("continued"));
            // A CME error with code 513 is sorted as Busy rather than as a final result. The
            // center moves to Wait and keeps the command active.
            Assert.Equal(CmdCenter.LineType.Busy, center.Sort("+CME ERROR: 513"));
            Assert.Equal(CmdCenterState.Wait, center.State.State);
            // OK ends the command: the center returns to Active and clears ActiveATCmd.
            Assert.Equal(CmdCenter.LineType.Result, center.Sort("OK"));
            Assert.Equal(CmdCenterState.Active, center.State.State);
            Assert.Null(center.Active);
            Assert.Equal(new[] { "+CREG: 1" }, alerts);

            Probe plain = new Probe(AgentAccess.All, AgentPriority.Normal, "AT+CGMM");
            center.Active = plain.Cmd;
            // With no prefix on the active command, any non-echo line is NoTag from the first line
            // on.
            Assert.Equal(CmdCenter.LineType.NoTag, center.Sort("PC300"));
        }

        [Fact]
        public void AgentsRunByPriorityThenArrivalWhenTheirAccessHoldsTheLevel()
        {
            Levels agency = new Levels(new CardRun().Card);
            Probe background = new Probe(AgentAccess.Init, AgentPriority.Background, "AT+A");
            Probe first = new Probe(AgentAccess.Init, AgentPriority.Rush, "AT+B");
            Probe second = new Probe(AgentAccess.Init, AgentPriority.Rush, "AT+C");
            Probe third = new Probe(AgentAccess.Init, AgentPriority.Rush, "AT+D");
            Probe idle = new Probe(AgentAccess.Idle, AgentPriority.Rush, "AT+E");
            // Before any level is lifted, all five agents sit in the locked set, and nothing is
            // active.
            foreach (Probe p in new[] { background, first, second, third, idle }) p.Register();
            Assert.Equal(5, agency.LockedCount);
            Assert.Null(agency.ActiveCmd());

            // Lifting to Init releases the four Init agents and leaves the Idle agent locked (4
            // ready, 1 locked).
            agency.Lift(AgentAccess.Init);
            Assert.Equal(4, agency.ReadyCount);
            Assert.Equal(1, agency.LockedCount);
            // Expected order: the three Rush agents in registration order, then Background.
            // Completed on each command lets the next one become active.
            foreach (Probe expected in new[] { first, second, third, background })
            {
                CmdAt cmd = (CmdAt)agency.ActiveCmd();
                Assert.Equal(expected.Cmd.Command, cmd.Command);
                cmd.Completed();
            }
            Assert.Null(agency.ActiveCmd());
            Assert.Equal(1, agency.LockedCount);
        }

        [Fact]
        public void DelayedAgentIsRequeuedOnceItsDelayPasses()
        {
            Levels agency = new Levels(new CardRun().Card);
            agency.Lift(AgentAccess.Idle);
            Probe late = new Probe(AgentAccess.Idle, AgentPriority.Normal, "AT+LATE");
            // The 1500 delay routes the agent into the delayed set at Register instead of straight
            // to the ready queue.
            late.Delay = 1500;
            late.Register();
            Assert.Equal(1, agency.DelayedCount);
            // After 1000 of the 1500 has elapsed, the agent stays delayed. After the second Run,
            // 2000 has passed, so it is requeued and becomes the active command.
            agency.Run(1000);
            Assert.Equal(1, agency.DelayedCount);
            agency.Run(1000);
            Assert.Equal(0, agency.DelayedCount);
            Assert.Same(late.Cmd, agency.ActiveCmd());
        }

        [Fact]
        public void LevelCompletesOnlyFromItselfLiftsOnlyUpAndDropsOnlyDown()
        {
            Levels agency = new Levels(new CardRun().Card);
            agency.Lift(AgentAccess.Init);
            // Completing RadioOff while the level is Init changes nothing. Only completing the
            // current level, Init, returns it to Locked.
            agency.Complete(AgentAccess.RadioOff);
            Assert.Equal(AgentAccess.Init, agency.AccessLevel);
            agency.Complete(AgentAccess.Init);
            Assert.Equal(AgentAccess.Locked, agency.AccessLevel);
            // Dropping to Idle from Locked has no effect, and lifting to Connecting after
            // Connected leaves Connected in place. So Idle ranks above Locked, and Connecting
            // ranks below Connected.
            agency.Drop(AgentAccess.Idle);
            Assert.Equal(AgentAccess.Locked, agency.AccessLevel);
            agency.Lift(AgentAccess.Connected);
            agency.Lift(AgentAccess.Connecting);
            Assert.Equal(AgentAccess.Connected, agency.AccessLevel);
            agency.Drop(AgentAccess.Idle);
            Assert.Equal(AgentAccess.Idle, agency.AccessLevel);
        }
    }
}
