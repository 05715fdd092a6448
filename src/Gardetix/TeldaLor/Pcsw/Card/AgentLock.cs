/*
 * Drives SIM lock checks and unlock requests as a queued agent. Each entry point clears the
 * command list, queues a fixed sequence of AT commands and registers the agent. Each command's
 * parser writes its result into the shared lock, unlock, retry-counter or facility-lock data
 * object and calls Notify on it. Parsers return Next to move on or Retry to repeat the command, so
 * the order in which commands are queued is the order in which the card is queried. A PIN or PUK
 * entry is followed by fresh retry-counter and lock-state queries, so the data objects reflect the
 * card after the attempt.
 */
using System;
using System.Threading;

namespace Gardetix.TeldaLor.Pcsw.Card
{
	class AgentLock: Agent
	{
		private LockData myLockData;
		private UnlockData myUnlockData;
		private LockRetryData myLockRetryData;
		private FacilityLockData myFacilityLockData;
		private ICardCore myCard;

		internal AgentLock(LockData lockData, UnlockData unlockData, LockRetryData retryData, FacilityLockData facilityLockData, ICardCore card)
		{
			Priority = AgentPriority.Normal;
			// Agency.IsAuthorized tests (level & Access) != 0, so this mask lets the agent run
			// while the agency level is any one of these flags.
			Access = AgentAccess.Locked | AgentAccess.RadioOff | AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Disconnecting | AgentAccess.Connecting | AgentAccess.Connected;
			myLockData = lockData;
			myUnlockData = unlockData;
			myLockRetryData = retryData;
			myFacilityLockData = facilityLockData;
			myCard = card;
		}
		
		internal void Start()
		{
			Log.Card("AgentLock Start");
			ClearCmds();
			// The retry counters are read on both sides of the lock-state query, and each read
			// notifies the retry data.
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			AddCmd(new CmdAt(this, "AT+CPIN?", "+CPIN", 10000, new CmdAtHandler(QueryParser)));
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			Register();
		}

		private AgentAction EpinParser(CmdAt cmd)
		{
			// The error code is recorded for every outcome, including success.
			myLockRetryData.CMEErrorCode = cmd.ErrorCode;
			if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount >= 2)
			{
				Log.Card(InfoString() + " EPIN Status: " + cmd.ResponseLine(0));
				string str = cmd.ResponseLine(0);
				string[] split = str.Split(new char[]{','});
				// Four or eight comma-separated fields are accepted, but only the first four are
				// used, in the order CHV1, unblock CHV1, CHV2, unblock CHV2. For "3,10,3,10" this
				// gives Chv1=3, Unbl_chv1=10, Chv2=3, Unbl_chv2=10. Any other field count retries.
				if (split.Length == 8 || split.Length == 4)
				{
					myLockRetryData.Chv1= int.Parse(split[0]);
					myLockRetryData.Chv2= int.Parse(split[2]);
					myLockRetryData.Unbl_chv1= int.Parse(split[1]);
					myLockRetryData.Unbl_chv2= int.Parse(split[3]);
					myLockRetryData.Notify(true);
					return AgentAction.Next;
				}
				return AgentAction.Retry;
			}
			if (cmd.Result == ATCmdResult.CmeError)
			{
				if (cmd.ErrorCode == 3)
				{
					// being busy is a temporary condition, stay for another try
					Log.Card(InfoString() + " EPIN CME ERROR 3 means card is busy");
					return AgentAction.Retry;
				}
				else
				{
					Log.Card(InfoString() + " EPIN Error.");
					// Any CME error other than busy leaves the counters alone and moves on to the
					// next command instead of repeating this one.
					return AgentAction.Next;
				}
			}
			
			Log.Warning(InfoString() + " EPIN failed");
			// Marking the lock data invalid makes the next successful lock-state query notify in
			// UpdateType, even if the type has not changed.
			myLockData.IsValid = false;
			return AgentAction.Retry;
		}
		
		private AgentAction ParserSC(CmdAt cmd)
		{
			// The first response line counts as active when it contains a 1. Of the shown
			// commands, only the PUK unlock queues this parser.
			if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount >= 2)
			{
				//
				// SC Resp. Line[0] : + CLCK : 1
				//
				//	Where lock is active
				//						1 - active
				//						0 - not active
				//
				myFacilityLockData.IsActiveSC = cmd.ResponseLine(0).Contains("1");
				myFacilityLockData.Notify(true);
				return AgentAction.Next;
			}
			else
			{
				return AgentAction.Retry;
			}
		}
	
		private AgentAction QueryParser(CmdAt cmd)
		{
			myLockData.LatestATCmdResult = cmd.Result;
			myLockData.ErrorCode = cmd.ErrorCode;
			
			if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount >= 2)
			{
				Log.Card(InfoString() + " CPIN Status: " + cmd.ResponseLine(0));
				
				LockType type;
				string response = cmd.ResponseLine(0);

				// SIM PUK and SIM PUK2 both map to Puk, and any unlisted response becomes Unknown.
				// The raw text is kept in LockString either way.
				switch(response)
				{
					case "READY":
						type = LockType.Ready;
						break;

					case "SIM PIN":
						type = LockType.Sim;
						break;
						
					case "SIM PUK":
						type = LockType.Puk;
						break;
						
					case "SIM PUK2":
						type = LockType.Puk;
						break;
						
					case "PH-SIM PIN":
						type = LockType.Phone;
						break;

					case "PH-NET PIN":
						type = LockType.Network;
						break;

					default:
						type = LockType.Unknown;
						break;
				}
				
				UpdateType(type, response);

				return AgentAction.Next;
			}
			else
			{
				if (cmd.Result == ATCmdResult.CmeError)
				{
					if (cmd.ErrorCode == 3)
					{
						// being busy is a temporary condition, stay for another try
						Log.Card(InfoString() + " CPIN CME ERROR 3 means card is busy");
						return AgentAction.Retry;
					}
					else
					{
						Log.Card(InfoString() + " CPIN Error.  Assume Sim not inserted");
						// A CME error other than busy is taken to mean no SIM. The type becomes
						// NoSim with an empty string, and the query still repeats.
						UpdateType(LockType.NoSim, string.Empty);
						return AgentAction.Retry;
					}
				}
				Log.Warning(InfoString() + " CPIN failed");
				myLockData.IsValid = false;
				return AgentAction.Retry;
			}
		}

		private void UpdateType(LockType type, string response)
		{
			// Notifies only when the data was invalid or the type changed, so a repeat of the same
			// valid type stays silent. This is why failed queries and successful unlocks clear
			// IsValid.
			if (!myLockData.IsValid || type != myLockData.Lock)
			{
				// only trigger when the lock state changes
				myLockData.Lock = type;
				myLockData.LockString = response;
				myLockData.Notify(true);
			}
		}

		// Removes characters that would end the quoted AT command argument.
		private static string StripQuotes(string value)
		{
			// For example, 12"34 becomes 1234. A null or empty value passes through unchanged, and
			// a null then formats as an empty quoted argument.
			if (string.IsNullOrEmpty(value))
				return value;
			return value.Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
		}

		internal void Unlock(string pin)
		{
			Log.Card(InfoString() + " Unlock SIM");

		
			// Listeners learn that an unlock is in progress before any command runs. UnlockParser
			// clears the flag on both outcomes.
			myUnlockData.IsSimUnlocking = true; // Before calling Thread.Sleep()
			myUnlockData.Success = false;
			myUnlockData.Notify(true);
			string strCmd;
			strCmd = string.Format("AT+CPIN=\"{0}\"", StripQuotes(pin));
			ClearCmds();
			// The order is: character-set check, the PIN entry, then retry counters, lock state
			// and retry counters again.
			AddCmd(new CmdAt(this, "AT+CSCS?", string.Empty, 10000, new CmdAtHandler(CSCSParser)));
			AddCmd(new CmdAt(this, strCmd, null, 10000, new CmdAtHandler(UnlockParser)));
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			AddCmd(new CmdAt(this, "AT+CPIN?", "+CPIN", 10000, new CmdAtHandler(QueryParser)));
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			Register();
		}
		
		private AgentAction UnlockParser(CmdAt cmd)
		{
			// Success needs OK with exactly one response line. Resetting the lock data to an
			// invalid Unknown state makes the following CPIN? query notify the real state through
			// UpdateType.
			if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount == 1)
			{
				Log.Card(InfoString() + " CPIN unlocked");
				Thread.Sleep(250); // Inserted 250 ms delay. If you get 'CPIN = -5' it is probably because you don't wait long enough in Thread.Sleep().
				myLockData.IsValid = false;
				myLockData.Lock = LockType.Unknown;
				myLockData.LockString = string.Empty;
				myUnlockData.IsSimUnlocking = false;
				myUnlockData.Success = true;
				myUnlockData.Notify(true);
				return AgentAction.Next;
			}
			Log.Error(InfoString() + " CPIN= Failed " + cmd.ErrorCode);
			myUnlockData.IsSimUnlocking = false;
			myUnlockData.Success = false;
            if(cmd.ErrorCode != 12) //When the SIM card is not Valid, do not trig the unlocking failed event. Trig it from the LockCheck
			    myUnlockData.Notify(true);
			// Both outcomes return Next, so the status queries queued after the entry still run
			// after a wrong PIN.
			return AgentAction.Next;
		}
		
		public void UnlockPuk(string puk, string pin)
		{
			Log.Card(InfoString() + " Unlock SIM Puk");
			myUnlockData.IsSimUnlocking = true;
			myUnlockData.Success = false;
			myUnlockData.Notify(true);
			string strCmd;
			strCmd = string.Format("AT+CPIN=\"{0}\",\"{1}\"", StripQuotes(puk), StripQuotes(pin));
			ClearCmds();
			AddCmd(new CmdAt(this, "AT+CSCS?", string.Empty, 10000, new CmdAtHandler(CSCSParser)));
			AddCmd(new CmdAt(this, strCmd, null, 10000, new CmdAtHandler(UnlockParser)));
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			AddCmd(new CmdAt(this, "AT+CPIN?","+CPIN", 10000, new CmdAtHandler(QueryParser)));
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinParser)));
			// Unlike the PIN path, this also queries the SC facility lock status, which ParserSC
			// handles.
			AddCmd(new CmdAt(this, "AT+CLCK=\"SC\",2", "+CLCK", 10000, new CmdAtHandler(ParserSC)));
			Register();
		}

		internal void GetUnlockRetries()
		{
			ClearCmds();
			// Only the counters are read here, through EpinStatusParser. Unlike EpinParser, it
			// leaves the error code untouched and retries on every failure.
			AddCmd(new CmdAt(this, "AT*EPIN?", "*EPIN", 10000, new CmdAtHandler(EpinStatusParser)));
			Register();
		}

		private AgentAction EpinStatusParser(CmdAt cmd)
		{
			if (cmd.Result == ATCmdResult.Ok && cmd.ResponseCount >= 2)
			{
				//
				// EPIN Resp. Line[0] : *EPIN: <CHV1 attempt 
				//						    counter>,<UNBLOCK_CHV1 attempt 
				//						    counter>,<CHV2 attempt 
				//						    counter><UNBLOCK_CHV2 attempt 
				//						    counter>
				//
				// Example	<*EPIN: 3,10,3,10>
				// CHV1 attempt counter - Describes number of lefted attempt to CHV
				// UNBLOCK_CHV1 attempt counter - Describes number of lefted attempt to UNBLOCK CHV
				// 

				Log.Card(InfoString() + " EPIN Status: " + cmd.ResponseLine(0));
				string str = cmd.ResponseLine(0);
				string[] split = str.Split(new char[]{','});
				if (split.Length == 8 || split.Length == 4)
				{
					myLockRetryData.Chv1 = int.Parse(split[0]);
					myLockRetryData.Chv2= int.Parse(split[2]);
					myLockRetryData.Unbl_chv1 = int.Parse(split[1]);
					myLockRetryData.Unbl_chv2= int.Parse(split[3]);
					myLockRetryData.Notify(true);
					return AgentAction.Next;
				}
				return AgentAction.Retry;
			}
			Log.Card(InfoString() + " EPIN CME ERROR");
			return AgentAction.Retry;
		}

		private AgentAction CSCSParser(CmdAt cmd)
		{
			if (cmd.Result == ATCmdResult.Ok)
			{
				string response = cmd.ResponseLine(0);
				Log.Card(InfoString() + " Character set = " + cmd.ResponseLine(0));
				// A character set without UCS is switched through SetCharacterSet, and the query
				// repeats until the answer contains UCS. A failed query moves on without changing
				// anything.
				if (!response.Contains("UCS"))
				{
					myCard.Startup.SetCharacterSet(true);
					return AgentAction.Retry;
				}
			}
			return AgentAction.Next;
		}
	}
}
