using System.Text;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Runs one AT command for the caller, at any access level, and hands its reply lines,
    /// final result included, to the caller's DataText.
    /// </summary>
    internal class AgentSpecial : Agent
    {
        private DataText myText;

        internal AgentSpecial(DataText text, string at, int timeout)
        {
            myText = text;
            Priority = AgentPriority.Rush;
            Access = AgentAccess.All;
            AddCmd(new CmdAt(this, at, string.Empty, timeout, new CmdAtHandler(ReplyParser)));
        }

        private AgentAction ReplyParser(CmdAt cmd)
        {
            StringBuilder reply = new StringBuilder();
            for (int i = 0; i < cmd.ResponseCount; i++)
            {
                reply.Append(cmd.ResponseLine(i)).Append("\r\n");
            }
            myText.Notify(reply.ToString());
            return AgentAction.Next;
        }
    }
}
