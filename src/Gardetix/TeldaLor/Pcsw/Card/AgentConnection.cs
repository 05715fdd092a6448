using System.Net;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Follows the packet connection: once *E2NAP reports it up, the address of the context is
    /// read (AT+CGPADDR) and the connection counts as connected when it holds a real one.
    /// </summary>
    internal class AgentConnection : Agent
    {
        private ConnectionData myData;

        internal AgentConnection(ConnectionData data, CardCore card, StatisticsData statistics)
        {
            myData = data;
            Priority = AgentPriority.Rush;
        }

        internal void Start()
        {
            Access = AgentAccess.Connecting | AgentAccess.Connected;
            ClearCmds();
        }

        internal void StartAT()
        {
            Start();
            AddCmd(new CmdAt(this, "AT+CGPADDR=1", "+CGPADDR", 5000, new CmdAtHandler(AddressParser)));
            Register();
        }

        private AgentAction AddressParser(CmdAt cmd)
        {
            string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
            IPAddress address;
            if (cmd.Result != ATCmdResult.Ok || fields.Length < 2 ||
                !IPAddress.TryParse(fields[1].Trim('"'), out address) || address.Equals(IPAddress.Any))
            {
                Log.Card(InfoString() + " no address yet");
                return AgentAction.Next;
            }
            myData.IPAdress = address.ToString();
            if (!myData.IsConnected)
            {
                myData.State = ConnectionState.Connected;
                myData.Notify(true);
            }
            return AgentAction.Next;
        }
    }
}
