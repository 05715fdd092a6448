/*
 * Sets up a dial-up data context by sending AT+CGDCONT with the given APN. The agent is allowed in
 * radio-off, no-service, idle and connected states. The reply only affects the error code stored
 * in ConnectionData.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
	using System;
	internal class AgentSetUpRas : Agent
	{
		#region Constructors
		public AgentSetUpRas(ConnectionData data)
		{
			myData = data;
			Access = AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
		}
		#endregion

		#region Methods - Public Instance

		public void SetUpRas(string apn)
		{
			// Keeps the APN as passed in. Only the copy sent to the card is cleaned.
			Apn = apn;
			Log.Card("Setting up RAS for: " + Apn);
			ClearCmds();
			// Null becomes empty, and quotes, CR and LF are removed so the APN cannot end the
			// quoted field or the command line.
			string safeApn = (Apn ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
			// For the APN internet this builds AT+CGDCONT=1,"IP","internet","",0,0.
			string cgdcont = @"AT+CGDCONT=1,""IP"",""" + safeApn + @""","""",0,0";
			this.AddCmd(new CmdAt(this, cgdcont, null, 5000, new CmdAtHandler(this.CgdcontParser)));
			Register();
		}
		#endregion

		#region Methods - Private Instance

		private AgentAction CgdcontParser(CmdAt cmd)
		{
			if (cmd.Result == ATCmdResult.Ok)
			{
				return AgentAction.Next;
			}
			// Failures still return Next. The error code is the only trace of a rejected command.
			myData.CmeeErrorCode = cmd.ErrorCode;
			return AgentAction.Next;
		}
		#endregion

		#region Properties - Protected Instance
		protected string Apn
		{
			get
			{
				return myApn;
			}
			set
			{
				myApn = value;
			}
		}
		#endregion

		#region Fields
		private ConnectionData myData;
		private string myApn;
		#endregion
	}
}
