/*
 * Two agents keep an AttachData current with the packet service attach state. AgentAttach queues a
 * single AT+CGATT? query when it is constructed. AgentSetAttach, on each Attach or Detach call,
 * replaces its commands with a set command followed by the same query, then registers itself. Both
 * read the reply through the shared ParseAttach, which notifies listeners only when the state is
 * first learned or changes.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Reads the packet service attach state (AT+CGATT?).
    /// </summary>
    internal class AgentAttach : Agent
    {
        private AttachData myData;

        internal AgentAttach(AttachData data)
        {
            myData = data;
            Access = AgentAccess.Idle | AgentAccess.Connected;
            AddCmd(new CmdAt(this, "AT+CGATT?", "+CGATT", 10000, new CmdAtHandler(AttachParser)));
        }

        internal static AgentAction ParseAttach(CmdAt cmd, AttachData data)
        {
            int state;
            // Only an Ok reply whose first line parses as a whole number counts; 1 means attached
            // and any other number means detached, while anything else asks for a retry.
            if (cmd.Result == ATCmdResult.Ok && int.TryParse(cmd.ResponseLine(0), out state))
            {
                // Listeners hear only the first valid reading or a change of state, so reading the
                // same state again sends no notification.
                if (!data.IsValid || data.IsAttached != (state == 1))
                {
                    data.IsAttached = (state == 1);
                    data.Notify(true);
                }
                return AgentAction.Next;
            }
            Log.Card("AgentAttach invalid CGATT");
            return AgentAction.Retry;
        }

        private AgentAction AttachParser(CmdAt cmd)
        {
            return ParseAttach(cmd, myData);
        }
    }

    /// <summary>
    /// Attaches to or detaches from the packet service, then reads the state back.
    /// </summary>
    internal class AgentSetAttach : Agent
    {
        private AttachData myData;

        internal AgentSetAttach(AttachData data)
        {
            myData = data;
            Priority = AgentPriority.Rush;
            Access = AgentAccess.Idle | AgentAccess.Connected;
        }

        internal void Attach()
        {
            SetAttach(1);
        }

        internal void Detach()
        {
            SetAttach(0);
        }

        private void SetAttach(int state)
        {
            // Clearing first drops the commands of an earlier Attach or Detach, so only the latest
            // request is queued.
            ClearCmds();
            AddCmd(new CmdAt(this, "AT+CGATT=" + state, string.Empty, 60000, new CmdAtHandler(SetParser)));
            AddCmd(new CmdAt(this, "AT+CGATT?", "+CGATT", 10000, new CmdAtHandler(AttachParser)));
            Register();
        }

        // A refused change still reads the state back.
        private AgentAction SetParser(CmdAt cmd)
        {
            if (cmd.Result != ATCmdResult.Ok)
            {
                Log.Warning(InfoString() + " CGATT set failed " + cmd.ErrorCode);
            }
            return AgentAction.Next;
        }

        private AgentAction AttachParser(CmdAt cmd)
        {
            return AgentAttach.ParseAttach(cmd, myData);
        }
    }
}
