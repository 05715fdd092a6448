/*
 * Drives a card through AT command sequences that keep service, registration, operator and
 * radio-access state current, and that carry out call-forwarding, operator-search,
 * operator-selection and radio on/off requests. Each entry method clears the command queue, adds
 * CmdAt commands each bound to a parser method, sets Period and calls Register. The parsers then
 * handle the replies one by one and return Next, Retry or Abort. Parsers write results into the
 * shared ServiceData object, and also into PLMNSelectionData or RadioData, and call their Notify
 * methods when a value changes. Order inside a sequence matters: the COPS format set just before
 * each COPS? query decides which field its reply fills.
 */
using System;
using System.Collections;

namespace Gardetix.TeldaLor.Pcsw.Card {
	class AgentService : Agent {
		/// <summary>
		/// Shared result object. Most parsers copy the command's Result and ErrorCode into it
		/// before examining the reply, so LatestATCmdResult reflects whichever of those parsers ran
		/// last.
		/// </summary>
		ServiceData myData = null;
		/// <summary>
		/// Both PlmnParser and NameParser write the COPS selection mode here.
		/// </summary>
		PLMNSelectionData myPLMNSelectionData = null;
		/// <summary>
		/// Null until OperatorList or SetCurrentOperator stores one. The CFUN parsers dereference
		/// it, and only those two methods queue CFUN commands, after assigning it.
		/// </summary>
		RadioData myRadioData = null;
		/// <summary>
		/// Counts CME error 14 retries of the call-forward query. It is reset when a query starts,
		/// while reading an OK reply, and on final failure.
		/// </summary>
		int divertRetryCount = 0;
        /// <summary>
        /// Remembered by SetCallForward so SetCallForwardParser knows which forwarding slot to
        /// update. None is handled exactly like VoiceAlways.
        /// </summary>
        SetCallForwardType setCallForwardType = SetCallForwardType.None;
        /// <summary>
        /// Remembered by GetCallForward for GetCallForwardParser. None is handled exactly like
        /// Unconditional.
        /// </summary>
        GetCallForwardType getCallForwardType = GetCallForwardType.None;

		/// <summary>
		/// Set only by Start. RatParser reads it to give MD300 and PC300 cards their own path on
		/// plain UMTS.
		/// </summary>
		CardModel cardModel = CardModel.None;
		/// <summary>
		/// True once AT*E2NAP=1 has been answered with OK. StartOnUnsolicitedResp then skips that
		/// command, and CSCSParser clears the flag so it is sent again.
		/// </summary>
		bool myUnsolicitedSet = false;
		/// <summary>
		/// Copied into ServiceData only when the set command returns OK and is classed as an enable
		/// request.
		/// </summary>
		string setCallForwardNumber = string.Empty;

		/// <summary>
		/// Used only by CSCSParser, to reach the startup restore routine.
		/// </summary>
		CardCore myCard = null;

		/// <summary>
		/// Period starts at 5000. The request methods below set it to 0, and Start leaves it as it
		/// is. Access lists the three states in which this agent may run.
		/// </summary>
		public AgentService(ServiceData data, PLMNSelectionData plmnData, CardCore card) {
			myCard = card;
			myData = data;
			myPLMNSelectionData = plmnData;
			Period = 5000;
			Access = AgentAccess.NoService | AgentAccess.Idle | AgentAccess.Connected;
		}

		/// <summary>
		/// Builds the periodic status poll. For an Ericsson MD300 card the queue holds 11 commands:
		/// E2NAP, CSCS?, CREG?, six COPS commands, ERINFO? and CGEQNEG. A Broadcom card gets 9: no
		/// E2NAP, and MRINFO? replaces the last two. Start resets myUnsolicitedSet first, so on
		/// Ericsson cards E2NAP is always resent.
		/// </summary>
		internal void Start(CardType card, CardModel cardModel) {
			this.cardModel = cardModel;
			myUnsolicitedSet = false;
			ClearCmds();
			if (card == CardType.Ericsson) {
				AddCmd(new CmdAt(this, "AT*E2NAP=1", "", 5000, new CmdAtHandler(ParserOk)));
			}
			AddCmd(new CmdAt(this, "AT+CSCS?", "", 10000, new CmdAtHandler(CSCSParser)));
			// Registration is read before any operator query. RegistrationParser returns Next only
			// for a registered card and Abort otherwise.
			AddCmd(new CmdAt(this, "AT+CREG?", "+CREG", 10000, new CmdAtHandler(RegistrationParser)));
			// The three set/query pairs read the operator in numeric, long (0) and short (1)
			// format in turn. PlmnParser takes the numeric code. NameParser chooses the long or
			// short slot from the format field echoed in the reply. The card is left in short
			// format afterwards.
			AddCmd(new CmdAt(this, "AT+COPS=3,2", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(PlmnParser)));
			AddCmd(new CmdAt(this, "AT+COPS=3,0", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(NameParser)));
			AddCmd(new CmdAt(this, "AT+COPS=3,1", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(NameParser)));
			// The radio-access query comes last. Broadcom cards answer MRINFO with two fields,
			// other cards answer ERINFO.
			if (card == CardType.Broadcom) {
				AddCmd(new CmdAt(this, "AT*MRINFO?", "*MRINFO", 5000, new CmdAtHandler(BroadcomRatParser)));
			} else {
				AddCmd(new CmdAt(this, "AT*ERINFO?", "*ERINFO", 5000, new CmdAtHandler(RatParser)));
				// Queued only for these two models. For them RatParser returns Next on plain UMTS
				// and leaves SpeedParser to choose between UMTS and HSDPA.
				if (cardModel == CardModel.MD300 || cardModel == CardModel.PC300) {
					AddCmd(new CmdAt(this, "AT+CGEQNEG", "", 5000, new CmdAtHandler(SpeedParser)));
				}
			}
			Register();
		}

		/// <summary>
		/// Same poll as Start, with these differences: Period becomes 0; E2NAP is sent only if it
		/// has not yet been acknowledged; myUnsolicitedSet is not reset; CGEQNEG is queued for
		/// every non-Broadcom card. There is no model parameter, so RatParser keeps the cardModel
		/// from the last Start.
		/// </summary>
		internal void StartOnUnsolicitedResp(CardType card) {
			Period = 0;
			ClearCmds();
			if (myUnsolicitedSet == false && card == CardType.Ericsson) {
				AddCmd(new CmdAt(this, "AT*E2NAP=1", "", 5000, new CmdAtHandler(ParserOk)));
			}
			AddCmd(new CmdAt(this, "AT+CSCS?", "", 10000, new CmdAtHandler(CSCSParser)));
			AddCmd(new CmdAt(this, "AT+CREG?", "+CREG", 10000, new CmdAtHandler(RegistrationParser)));
			AddCmd(new CmdAt(this, "AT+COPS=3,2", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(PlmnParser)));
			AddCmd(new CmdAt(this, "AT+COPS=3,0", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(NameParser)));
			AddCmd(new CmdAt(this, "AT+COPS=3,1", "+COPS", 10000, new CmdAtHandler(SetOperatorFormatParser)));
			AddCmd(new CmdAt(this, "AT+COPS?", "+COPS", 20000, new CmdAtHandler(NameParser)));
			if (card == CardType.Broadcom) {
				AddCmd(new CmdAt(this, "AT*MRINFO?", "*MRINFO", 5000, new CmdAtHandler(BroadcomRatParser)));
			} else {
				AddCmd(new CmdAt(this, "AT*ERINFO?", "*ERINFO", 5000, new CmdAtHandler(RatParser)));
				// Queued for every non-Broadcom card here. RatParser returns Next only for MD300
				// or PC300 on plain UMTS. For other models it sets the service type itself and
				// returns Abort.
				AddCmd(new CmdAt(this, "AT+CGEQNEG", "", 5000, new CmdAtHandler(SpeedParser)));
			}
			Register();
		}

		/// <summary>
		/// Any result other than OK returns Retry. This method puts no limit on the number of
		/// attempts.
		/// </summary>
		AgentAction ParserOk(CmdAt cmd) {
			AgentAction retval = AgentAction.Retry;
			if (cmd.Result == ATCmdResult.Ok) {
				Log.Card(InfoString() + " got OK");
				myUnsolicitedSet = true;
				retval = AgentAction.Next;
			}
			return retval;
		}

		/// <summary>
		/// Erases and notifies only while a service type is still set, so repeated losses produce a
		/// single notification. Every call returns Abort.
		/// </summary>
		AgentAction LostService() {
            if (myData.ServiceType != ServiceType.None) {
				Log.Card(InfoString() + " Lost Service!");
				myData.Erase();
				myData.Notify(true);
			}
			return AgentAction.Abort;
		}

		/// <summary>
		/// A reply must be OK with exactly two response lines. fields[1] is the status after the
		/// CREG setting. For example, fields "0","5" give status 5 and Roaming. reg holds the value
		/// from before this reply so a change can be detected.
		/// </summary>
		AgentAction RegistrationParser(CmdAt cmd) {
            int status = 0;
            RegistrationType reg = myData.Registration;
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
			// status stays 0 when the field is missing or does not parse, which maps to None in
			// the default case.
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2)) {
                string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
                if (fields.Length > 1)
                    int.TryParse(fields[1], out status);
                // Location area and cell id are updated only when four or more fields are present,
                // with spaces and quotes trimmed. Otherwise the previous values remain.
                if (fields.Length > 3) {
				    char[] trim = { ' ', '"' };
					myData.LocationAreaCode = fields[2].Trim(trim);
                    myData.CellId = fields[3].Trim(trim);
                }
                switch (status) {
                    case 1:
						myData.Registration = RegistrationType.Home;
						break;
                    case 2:
						myData.Registration = RegistrationType.Searching;
						break;
                    case 3:
						myData.Registration = RegistrationType.Denied;
						break;
                    case 4:
						myData.Registration = RegistrationType.Unknown;
						break;
                    case 5:
						myData.Registration = RegistrationType.Roaming;
						break;
                    default:
						myData.Registration = RegistrationType.None;
						break;
					}
                // A registered card returns Next with no notification here. Names and service type
                // are cleared only on a change to an unregistered value, so a card that stays in
                // Searching notifies once.
                if (myData.IsRegistered)
					return AgentAction.Next;
				if (myData.Registration != reg) {
					Log.Card("AgentService lost registration");
					myData.LongOperatorName = string.Empty;
					myData.ShortOperatorName = string.Empty;
					myData.ServiceType = ServiceType.None;
					myData.Notify(true);
				}
				return AgentAction.Abort;
			} else if (cmd.Result == ATCmdResult.Error || cmd.Result == ATCmdResult.CmeError || cmd.Result == ATCmdResult.CmsError) {
				Log.Card("AgentService CREG returns Error");
				myData.LongOperatorName = string.Empty;
				myData.ShortOperatorName = string.Empty;
				myData.ServiceType = ServiceType.None;
				myData.Notify(true);
			}
			return AgentAction.Abort;
		}

		/// <summary>
		/// Reads an operator name reply in long or short format. A CME error or a bare "0" reply,
		/// meaning a mode with no operator, counts as lost service. Any other reply that is not OK,
		/// lacks two lines or has fewer than 3 fields marks the data invalid.
		/// </summary>
		AgentAction NameParser(CmdAt cmd) {
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
            bool shortname=false;
			if (cmd.Result == ATCmdResult.CmeError) {
				return LostService();
			}
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2)) {
				string name = string.Empty;
				if (cmd.ResponseLine(0) == "0")
					return LostService();
				string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
				if (fields.Length >= 3) {
					int mode = -1, format, accessTechnology = -1;
                    // If mode or format fails to parse, name stays empty and becomes "<unknown>".
                    // shortname stays false, so the value is treated as a long name.
                    if (int.TryParse(fields[0], out mode) && int.TryParse(fields[1], out format)) {
                        myPLMNSelectionData.Mode = mode;
                        // Format 1 is the short alphanumeric form set by COPS=3,1. Any other value
                        // is stored as the long name.
                        shortname = (1 == format);
						char[] trim = { '"' };
						name = fields[2].Trim(trim);
					}
					if (string.IsNullOrEmpty(name)) {
						name = "<unknown>";
                    }
                    // AcT is an optional fourth field. It stays -1 when absent, and an unparsable
                    // value also gives -1. For example, "1,0,\"Name\",2" yields mode 1, a long
                    // name and AcT 2.
                    if (fields.Length >= 4) {
                        try {
                            accessTechnology = System.Convert.ToInt32(fields[3]);
                            // some modems respond with an empty AcT parameter
                        } catch {
                            accessTechnology = -1;
                        }
                    }
                    // A short name is stored silently. A long name or AcT change is logged and
                    // stored, and a notification is sent only while HasService holds.
                    if (shortname == true)
						myData.ShortOperatorName = name;
					else if (name != myData.LongOperatorName || accessTechnology != myData.AcT)	{
						Log.Card(InfoString() + " Network Name or AcT Changed: " + name + "AcT: " + accessTechnology);
						myData.LongOperatorName = name;
                        myData.AcT = accessTechnology;
                        if (myData.HasService)
							myData.Notify(true);
                    }
                    return AgentAction.Next;
				}
			}
			// Reached by any non-OK result other than a CME error, by a wrong line count, or by
			// fewer than 3 fields.
			Log.Card(InfoString() + " Invalid COPS response");
			myData.IsValid = false;
			return AgentAction.Abort;
		}

		/// <summary>
		/// Runs right after COPS=3,2, so the operator field holds the numeric code. The selection
		/// data is marked valid only when the mode parses. Every result except a CME error returns
		/// Next, and a non-OK result leaves Plmn unchanged.
		/// </summary>
		AgentAction PlmnParser(CmdAt cmd) {
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
			if (cmd.Result == ATCmdResult.CmeError)	{
                return LostService();
            }
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2)) {
                string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
                int mode;
                if (int.TryParse(fields[0], out mode)) {
                    myPLMNSelectionData.Mode = mode;
                    myPLMNSelectionData.IsValid = true;
                }
				// Mode, format and oper are required; the AcT field may be left out.
				if (fields.Length >= 3) {
					char[] trim = { '"' };
					myData.Plmn = fields[2].Trim(trim);
				} else {
					myData.Plmn = string.Empty;
                }
            }
			return AgentAction.Next;
		}

		/// <summary>
		/// fields[0] is the GPRS/EDGE value and fields[1] the UMTS/HSDPA value. UMTS is checked
		/// first, so "2,1" gives Umts and "2,0" gives Edge. A field that fails to parse counts as
		/// 0. Success also returns Abort, since this is the last command in the Broadcom queue.
		/// RatParser calls this method for two-field ERINFO replies.
		/// </summary>
		AgentAction BroadcomRatParser(CmdAt cmd)
		{
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2))
			{
				int gprsEdge, umtsHsdpa;
                ServiceType sType;
				string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
				if (fields.Length > 1)
				{
					int.TryParse(fields[0], out gprsEdge);
					int.TryParse(fields[1], out umtsHsdpa);
					if (umtsHsdpa > 1) sType = ServiceType.Hsdpa;
					else if (umtsHsdpa == 1) sType = ServiceType.Umts;
					else if (gprsEdge > 1) sType = ServiceType.Edge;
					else if (gprsEdge == 1) sType = ServiceType.Gprs;
                    else sType = ServiceType.None;
					if (sType != myData.ServiceType)
					{
						myData.ServiceType = sType;
						myData.Notify(true);
					}
					return AgentAction.Abort;
				}
			}
			Log.Card(InfoString() + " Invalid MRINFO");
			myData.IsValid = false;
			return AgentAction.Abort;
		}

		/// <summary>
		/// With three or more fields, fields[1] is the GPRS/EDGE value and fields[2] the UMTS/HSDPA
		/// value, and fields[0] is ignored. For example, "1,0,2" gives Hsdpa. A plain Error result
		/// returns Retry. Any other failure, or a reply of one field, marks the data invalid.
		/// </summary>
		AgentAction RatParser(CmdAt cmd)
		{
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2))
			{
				int gprsEdge, umtsHsdpa;
				ServiceType sType;
				string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
				// A two-field reply has the MRINFO layout, so the Broadcom mapping is applied to
				// it.
				if (fields.Length == 2) {
					Log.Warning("AgentService using 2-parameter RAT Parser");
					return BroadcomRatParser(cmd);
				}
				if (fields.Length > 2)
				{
					int.TryParse(fields[1], out gprsEdge);
					int.TryParse(fields[2], out umtsHsdpa);
					if (umtsHsdpa > 1) sType = ServiceType.Hsdpa;
					else if (umtsHsdpa == 1)
					{
						// These models return Next without touching ServiceType, so the queued
						// CGEQNEG reply decides between UMTS and HSDPA.
						if (cardModel == CardModel.MD300 || cardModel == CardModel.PC300)
							return AgentAction.Next;
						sType = ServiceType.Umts;
					}
					else if (gprsEdge > 1) sType = ServiceType.Edge;
					else if (gprsEdge == 1) sType = ServiceType.Gprs;
					else sType = ServiceType.None;
					if (sType != myData.ServiceType)
					{
						myData.ServiceType = sType;
						myData.Notify(true);
					}
					return AgentAction.Abort;
				}
			}
			else if (cmd.Result == ATCmdResult.Error)
				return AgentAction.Retry;
			Log.Card(InfoString() + " Invalid ERINFO");
			myData.IsValid = false;
			return AgentAction.Abort;
		}

		/// <summary>
		/// Starts from Umts and upgrades to Hsdpa when the fourth field, the negotiated downlink
		/// rate, exceeds 384. For example, "1,3,64,3600,..." gives Hsdpa. The reply needs more than
		/// four fields. A failed command or short reply still sets Umts and notifies if that
		/// differs. Always returns Abort.
		/// </summary>
		AgentAction SpeedParser(CmdAt cmd)
		{
			ServiceType sType = ServiceType.Umts;
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
			if ((cmd.Result == ATCmdResult.Ok) && (cmd.ResponseCount == 2))
			{
				int speed;
				string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
				if (fields.Length > 4)
				{
					int.TryParse(fields[3], out speed);
					if (speed > 384) sType = ServiceType.Hsdpa;
				}
			}
			if (sType != myData.ServiceType)
			{
				myData.ServiceType = sType;
				myData.Notify(true);
			}
			return AgentAction.Abort;
		}

		/// <summary>
		/// An OK reply must name a UCS character set. Otherwise the startup restore routine runs,
		/// myUnsolicitedSet is cleared so E2NAP is resent on the next start, and the command is
		/// retried with no limit. Non-OK results skip the check and return Next.
		/// </summary>
		AgentAction CSCSParser(CmdAt cmd)
		{
			if (cmd.Result == ATCmdResult.Ok) {
                string echo = cmd.ResponseLine(0);
                Log.Card("Character set = " + cmd.ResponseLine(0));
                if (!echo.Contains("UCS")) {
                    myCard.Startup.RestoreAfterS2(true);
					myUnsolicitedSet = false;
                    return AgentAction.Retry;
                }
			}
			return AgentAction.Next;
		}

		/// <summary>
		/// cmd is sent exactly as given, with a 60000 timeout and no response prefix. The number
		/// and type are stored before Register, so the parser sees the values for this request.
		/// </summary>
		public void SetCallForward(string cmd, string callForwardNumber, SetCallForwardType callForwardType) {
			ClearCmds();
            CmdAt _cmd = new CmdAt(this, cmd, null, 60000, new CmdAtHandler(SetCallForwardParser));
			setCallForwardNumber = callForwardNumber;
            setCallForwardType = callForwardType;
			Period = 0;
			AddCmd(_cmd);
			Register();
        }

        /// <summary>
        /// Works in three steps. First it marks the slot's routine as returned and posts its status
        /// message, whatever the result. Then on OK it records an enable or disable. Otherwise it
        /// records a failure. CultureOverride runs before any resource message string is read.
        /// Every path returns Next.
        /// </summary>
        AgentAction SetCallForwardParser(CmdAt cmd) {
            Utilities.CultureOverride();
            myData.LatestATCmdResult = cmd.Result;
            myData.ErrorCode = cmd.ErrorCode;

            switch (setCallForwardType) {
                case SetCallForwardType.None:
                case SetCallForwardType.VoiceAlways:
                    myData.HasVoiceAlwaysCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_VoiceAlways;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.VoiceMobileBusy:
                    myData.HasVoiceMobileBusyCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_VoiceMobileBusy;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.VoiceNoReply:
                    myData.HasVoiceNoReplyCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_VoiceNoReply;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.VoiceNotReachable:
                    myData.HasVoiceNotReachableCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_VoiceNotReachable;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.FaxAlways:
                    myData.HasFaxAlwaysCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_FaxAlways;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.DataSyncAlways:
                    myData.HasDataSyncAlwaysCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_DataSync_Always;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case SetCallForwardType.DataAsyncAlways:
                    myData.HasDataAsyncAlwaysCallForwardingNumberSetRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingApply_Message_DataAsync_Always;
                    myData.objDivertCallMessage.Notify(true);
                    break;
            }

            if (cmd.Result == ATCmdResult.Ok) {
                // A command containing a reason digit followed by ",1" counts as an enable
                // request. For example, "AT+CCFC=2,1" enables, while "AT+CCFC=2,0" takes the
                // disable branch and clears the stored number.
                if (cmd.Command.Contains("0,1") || cmd.Command.Contains("1,1") || cmd.Command.Contains("2,1") || cmd.Command.Contains("3,1")) {
                    switch (setCallForwardType) {
                        case SetCallForwardType.None:
                        case SetCallForwardType.VoiceAlways:
                            myData.CallForwardResultVoiceAlways = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberVoiceAlways = setCallForwardNumber;
                            break;
                        case SetCallForwardType.VoiceMobileBusy:
                            myData.CallForwardResultVoiceMobileBusy = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberVoiceMobileBusy = setCallForwardNumber;
                            break;
                        case SetCallForwardType.VoiceNoReply:
                            myData.CallForwardResultVoiceNoReply = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberVoiceNoReply = setCallForwardNumber;
                            break;
                        case SetCallForwardType.VoiceNotReachable:
                            myData.CallForwardResultVoiceNotReachable = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberVoiceNotReachable = setCallForwardNumber;
                            break;
                        case SetCallForwardType.FaxAlways:
                            myData.CallForwardResultFaxAlways = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberFaxAlways = setCallForwardNumber;
                            break;
                        case SetCallForwardType.DataSyncAlways:
                            // The sync and async data types share the single DataAlways result and
                            // number.
                            myData.CallForwardResultDataAlways = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberDataAlways = setCallForwardNumber;
                            break;
                        case SetCallForwardType.DataAsyncAlways:
                            myData.CallForwardResultDataAlways = DivertCallResults.EnableSuccess;
                            myData.CallForwardNumberDataAlways = setCallForwardNumber;
                            break;
                    }
                } else {
                    switch (setCallForwardType) {
                        case SetCallForwardType.None:
                        case SetCallForwardType.VoiceAlways:
                            myData.CallForwardResultVoiceAlways = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberVoiceAlways = string.Empty;
                            break;
                        case SetCallForwardType.VoiceMobileBusy:
                            myData.CallForwardResultVoiceMobileBusy = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberVoiceMobileBusy = string.Empty;
                            break;
                        case SetCallForwardType.VoiceNoReply:
                            myData.CallForwardResultVoiceNoReply = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberVoiceNoReply = string.Empty;
                            break;
                        case SetCallForwardType.VoiceNotReachable:
                            myData.CallForwardResultVoiceNotReachable = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberVoiceNotReachable = string.Empty;
                            break;
                        case SetCallForwardType.FaxAlways:
                            myData.CallForwardResultFaxAlways = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberFaxAlways = string.Empty;
                            break;
                        case SetCallForwardType.DataSyncAlways:
                            myData.CallForwardResultDataAlways = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberDataAlways = string.Empty;
                            break;
                        case SetCallForwardType.DataAsyncAlways:
                            myData.CallForwardResultDataAlways = DivertCallResults.DisableSuccess;
                            myData.CallForwardNumberDataAlways = string.Empty;
                            break;
                    }
                }

                // Any OK sets DivertCall true and notifies. The failure path below sets it false.
                myData.DivertCall = true;
		        myData.notifyDivertCall();
                return AgentAction.Next;
    		}

            // Any non-OK result marks only the selected slot as failed. The stored number is kept.
            switch (setCallForwardType) {
                case SetCallForwardType.None:
                case SetCallForwardType.VoiceAlways:
                    myData.CallForwardResultVoiceAlways = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.VoiceMobileBusy:
                    myData.CallForwardResultVoiceMobileBusy = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.VoiceNoReply:
                    myData.CallForwardResultVoiceNoReply = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.VoiceNotReachable:
                    myData.CallForwardResultVoiceNotReachable = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.FaxAlways:
                    myData.CallForwardResultFaxAlways = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.DataSyncAlways:
                    myData.CallForwardResultDataAlways = DivertCallResults.EnableDisableFailure;
                    break;
                case SetCallForwardType.DataAsyncAlways:
                    myData.CallForwardResultDataAlways = DivertCallResults.EnableDisableFailure;
                    break;
            }

            myData.DivertCall = false;
		    myData.notifyDivertCall();
		    return AgentAction.Next;
		}
		
		/// <summary>
		/// cmd is sent as given with a 30000 timeout and the +CCFC prefix. Access is narrowed to
		/// Idle and Connected, dropping NoService. No method in this class widens it again.
		/// </summary>
		public void GetCallForward(string cmd, GetCallForwardType callForwardType) {
			divertRetryCount = 0;
			ClearCmds();
            AddCmd(new CmdAt(this, cmd, "+CCFC", 30000, new CmdAtHandler(GetCallForwardParser)));
			getCallForwardType = callForwardType;
			Period = 0;
			Access = AgentAccess.Idle | AgentAccess.Connected;
			Register();
		}

        /// <summary>
        /// Mirrors SetCallForwardParser. It first marks the query type as returned and posts its
        /// message, then reads the reply lines on OK. On CME error 14 it retries while budget
        /// remains. Everything else is recorded as a retrieve failure.
        /// </summary>
        AgentAction GetCallForwardParser(CmdAt cmd) {
            Utilities.CultureOverride();
            myData.LatestATCmdResult = cmd.Result;
            myData.ErrorCode = cmd.ErrorCode;

            switch (getCallForwardType) {
                case GetCallForwardType.None:
                case GetCallForwardType.Unconditional:
                    myData.HasUnconditionalCallForwardingRetrieveRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingRetrieve_Message_Unconditional;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case GetCallForwardType.MobileBusy:
                    myData.HasMobileBusyCallForwardingRetrieveRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingRetrieve_Message_MobileBusy;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case GetCallForwardType.NoReply:
                    myData.HasNoReplyCallForwardingRetrieveRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingRetrieve_Message_NoReply;
                    myData.objDivertCallMessage.Notify(true);
                    break;
                case GetCallForwardType.NotReachable:
                    myData.HasNotReachableCallForwardingRetrieveRoutineReturned = true;
                    myData.StatusMessage = Resources.Messages.CallForwardingRetrieve_Message_NotReachable;
                    myData.objDivertCallMessage.Notify(true);
                    break;
            }

            if (cmd.Result == ATCmdResult.Ok) {
                // Every response line except the last is read. fields[0] is the status, fields[1]
                // the class and fields[2] the number. A line "1,1,\"n\",129" stores n as the voice
                // number with RetrieveSuccess. Class values not listed are ignored.
                for (int i = 0; i < cmd.ResponseCount - 1; i++) {
                    string[] fields = Utilities.ParseLine(cmd.ResponseLine(i));
                    divertRetryCount = 0;

                    if (fields[0] != null && fields[0].Trim() == "1") {
                        string number = string.Empty;
                        if (fields[2] != null) number = fields[2].Trim('"');
                        switch (getCallForwardType) {
                            case GetCallForwardType.None:
                            case GetCallForwardType.Unconditional:
                                // An unconditional query sorts lines by class: 1 is voice, 4 is
                                // fax, and 2, 16 and 32 all go to the shared data slot. The other
                                // query types act only on class 1.
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardNumberVoiceAlways = number;
                                        myData.CallForwardResultVoiceAlways = DivertCallResults.RetrieveSuccess;
                                        break;
                                    case "4":
                                        myData.CallForwardNumberFaxAlways = number;
                                        myData.CallForwardResultFaxAlways = DivertCallResults.RetrieveSuccess;
                                        break;
                                    case "2":
                                    case "16":
                                    case "32":
                                        myData.CallForwardNumberDataAlways = number;
                                        myData.CallForwardResultDataAlways = DivertCallResults.RetrieveSuccess;
                                        break;
                                }
                                break;
                            case GetCallForwardType.MobileBusy:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardNumberVoiceMobileBusy = number;
                                        myData.CallForwardResultVoiceMobileBusy = DivertCallResults.RetrieveSuccess;
                                        break;
                                }
                                break;
                            case GetCallForwardType.NoReply:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardNumberVoiceNoReply = number;
                                        myData.CallForwardResultVoiceNoReply = DivertCallResults.RetrieveSuccess;
                                        break;
                                }
                                break;
                            case GetCallForwardType.NotReachable:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardNumberVoiceNotReachable = number;
                                        myData.CallForwardResultVoiceNotReachable = DivertCallResults.RetrieveSuccess;
                                        break; 
                                }
                                break;
                        }
                    } else if (fields[0] !=null && fields[0].Trim() =="0") {
                        switch (getCallForwardType) {
                            case GetCallForwardType.None:
                            case GetCallForwardType.Unconditional:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardResultVoiceAlways = DivertCallResults.NotActive;
                                        break;
                                    case "4":
                                        myData.CallForwardResultFaxAlways = DivertCallResults.NotActive;
                                        break;
                                    case "2":
                                    case "16":
                                    case "32":
                                        myData.CallForwardResultDataAlways = DivertCallResults.NotActive;
                                        break;
                                }
                                break;
                            case GetCallForwardType.MobileBusy:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardResultVoiceMobileBusy = DivertCallResults.NotActive;
                                        break;
                                }
                                break;
                            case GetCallForwardType.NoReply:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardResultVoiceNoReply = DivertCallResults.NotActive;
                                        break;
                                }
                                break;
                            case GetCallForwardType.NotReachable:
                                switch (fields[1]) {
                                    case "1":
                                        myData.CallForwardResultVoiceNotReachable = DivertCallResults.NotActive;
                                        break; 
                                }
                                break;
                        }
                    }
                }
                myData.notifyDivertCall();
                return AgentAction.Next;
            } else if (cmd.Result == ATCmdResult.CmeError && cmd.ErrorCode == 14) {
                if (divertRetryCount++ < 5) {
                    switch (getCallForwardType) {
                        case GetCallForwardType.None:
                        case GetCallForwardType.Unconditional:
                            myData.CallForwardResultVoiceAlways = DivertCallResults.NetworkBusy;
                            myData.CallForwardResultFaxAlways = DivertCallResults.NetworkBusy;
                            myData.CallForwardResultDataAlways = DivertCallResults.NetworkBusy;
                            break;
                        case GetCallForwardType.MobileBusy:
                            myData.CallForwardResultVoiceMobileBusy = DivertCallResults.NetworkBusy;
                            break;
                        case GetCallForwardType.NoReply:
                            myData.CallForwardResultVoiceNoReply = DivertCallResults.NetworkBusy;
                            break;
                        case GetCallForwardType.NotReachable:
                            myData.CallForwardResultVoiceNotReachable = DivertCallResults.NetworkBusy;
                            break;
                    }
                    myData.notifyDivertCall();
                    return AgentAction.Retry;
                }
            }

            // The rest of the message responses indicate failure...restore failure state for current GetCallForward I/O
            divertRetryCount = 0;
            // An unconditional query fails all three of its slots at once. Each other type fails
            // only its voice slot.
            switch (getCallForwardType) {
                case GetCallForwardType.None:
                case GetCallForwardType.Unconditional:
                    myData.CallForwardResultVoiceAlways = DivertCallResults.RetrieveFailure;
                    myData.CallForwardResultFaxAlways = DivertCallResults.RetrieveFailure;
                    myData.CallForwardResultDataAlways = DivertCallResults.RetrieveFailure;
                    break;
                case GetCallForwardType.MobileBusy:
                    myData.CallForwardResultVoiceMobileBusy = DivertCallResults.RetrieveFailure;
                    break;
                case GetCallForwardType.NoReply:
                    myData.CallForwardResultVoiceNoReply = DivertCallResults.RetrieveFailure;
                    break;
                case GetCallForwardType.NotReachable:
                    myData.CallForwardResultVoiceNotReachable = DivertCallResults.RetrieveFailure;
                    break;
            }
            Log.Warning(InfoString() + " CSCA failed");
            myData.notifyDivertCall();
            return AgentAction.Next;
        }

        /// <summary>
        /// When reEnableReq is set, the radio is first cycled: CFUN=4, a read-back, then CFUN set
        /// to ratPref, for example 1 giving "AT+CFUN=1", and another read-back. The operator search
        /// then gets a 180000 timeout.
        /// </summary>
        public void OperatorList(bool reEnableReq, int ratPref, RadioData rData) {
            ClearCmds();
			myRadioData = rData;

            if (reEnableReq == true) {
                AddCmd(new CmdAt(this, "AT+CFUN=4", string.Empty, 5000, new CmdAtHandler(SetCfunParser)));
                AddCmd(new CmdAt(this, "AT+CFUN?", "+CFUN", 5000, new CmdAtHandler(GetCfunParser)));
                AddCmd(new CmdAt(this, ("AT+CFUN=" + ratPref.ToString()), string.Empty, 5000, new CmdAtHandler(SetCfunParser)));
                AddCmd(new CmdAt(this, "AT+CFUN?", "+CFUN", 5000, new CmdAtHandler(GetCfunParser)));
            }

            CmdAt _cmd = new CmdAt(this, "AT+COPS=?", "+COPS", 180000, new CmdAtHandler(OperatorListParser));

            Period = 0;
            AddCmd(_cmd);
            Register();
        }

        /// <summary>
        /// The list is cleared before the result is checked. A failed search therefore leaves it
        /// empty, and a notification is still sent. Only the first response line is parsed.
        /// </summary>
        AgentAction OperatorListParser(CmdAt cmd) {
            myData.LatestATCmdResult = cmd.Result;
            myData.ErrorCode = cmd.ErrorCode;
            myData.OperatorList.Clear();

            if (cmd.Result == ATCmdResult.Ok) {
                ArrayList arrOrp = Utilities.parseOperator(cmd.ResponseLine(0));
                myData.OperatorList.InsertRange(0, arrOrp);
            }
            myData.notifyOperators();
            return AgentAction.Next;
        }

        /// <summary>
        /// OperatorNumber is the whole command string, sent as is with a 120000 timeout. It goes
        /// after the same optional radio cycle as OperatorList.
        /// </summary>
        public void SetCurrentOperator(string OperatorNumber, bool reEnableReq, int ratPref, RadioData rData) {
            ClearCmds();
			myRadioData = rData;

            if (reEnableReq == true) {
                AddCmd(new CmdAt(this, "AT+CFUN=4", string.Empty, 5000, new CmdAtHandler(SetCfunParser)));
                AddCmd(new CmdAt(this, "AT+CFUN?", "+CFUN", 5000, new CmdAtHandler(GetCfunParser)));
                AddCmd(new CmdAt(this, ("AT+CFUN=" + ratPref.ToString()), string.Empty, 5000, new CmdAtHandler(SetCfunParser)));
                AddCmd(new CmdAt(this, "AT+CFUN?", "+CFUN", 5000, new CmdAtHandler(GetCfunParser)));
            }

            AddCmd(new CmdAt(this, OperatorNumber, "+COPS", 120000, new CmdAtHandler(SetOperatorParser)));

            Period = 0;
            Register();
        }

        /// <summary>
        /// Success needs a result other than a CME error and a first response line equal to "ok",
        /// ignoring case and surrounding spaces. setOperatorFinished is set either way, but
        /// operators are notified only on failure, which also returns Abort.
        /// </summary>
        AgentAction SetOperatorParser(CmdAt cmd) {
            myData.LatestATCmdResult = cmd.Result;
            myData.ErrorCode = cmd.ErrorCode;
            if ((cmd.Result == ATCmdResult.CmeError) || cmd.ResponseLine(0).Trim().ToLower() != "ok") {
                myData.blnManualOperator = false;
                myData.setOperatorFinished = true;
                myData.notifyOperators();
                return AgentAction.Abort;
            }
            myData.blnManualOperator = true;
            myData.setOperatorFinished = true;
            return AgentAction.Next;
        }

        /// <summary>
        /// Only a CME error returns Abort. An Error or Timeout continues, and the following COPS?
        /// reply is then read in whatever format the card still has.
        /// </summary>
        AgentAction SetOperatorFormatParser(CmdAt cmd) {
			myData.LatestATCmdResult = cmd.Result;
			myData.ErrorCode = cmd.ErrorCode;
            if (cmd.Result == ATCmdResult.CmeError) {
                return AgentAction.Abort;
            }
            return AgentAction.Next;
        }

        /// <summary>
        /// An OK with exactly one response line commits the pending change. IsOn takes IsTurningOn,
        /// IsRadioShutdown takes IsShuttingDown, and both transitional flags clear. A timeout
        /// during shutdown counts as a finished shutdown and returns Abort with IsOn untouched. Any
        /// other result is retried with no limit.
        /// </summary>
        AgentAction SetCfunParser(CmdAt cmd) {
            if ((cmd.Result == ATCmdResult.Ok) && cmd.ResponseCount == 1) {
                Log.Card(InfoString() + " CFUN set");
                myRadioData.IsOn = myRadioData.IsTurningOn;
                myRadioData.IsRadioShutdown = myRadioData.IsShuttingDown;
                myRadioData.IsTurningOn = false;
                myRadioData.IsTurningOff = false;
                myRadioData.Notify(true);
                return AgentAction.Next;              
            }
			if ((cmd.Result == ATCmdResult.Timeout) && myRadioData.IsShuttingDown) {
				myRadioData.IsRadioShutdown = myRadioData.IsShuttingDown;
				myRadioData.IsTurningOn = false;
				myRadioData.IsTurningOff = false;
				myRadioData.Notify(true);
				return AgentAction.Abort;
			}
			Log.Error(InfoString() + " Failed to set CFUN");
            return AgentAction.Retry;
        }

        /// <summary>
        /// The reply must hold exactly one field. States 0 and 4 mean off and any other value means
        /// on, so "1" gives on and "4" off. An unparsable field counts as 0, which is off. A
        /// notification is sent when the radio data is not valid, when on/off changed, or when the
        /// agency is at RadioOff while the card reports on. Failures mark the data invalid and
        /// retry.
        /// </summary>
        AgentAction GetCfunParser(CmdAt cmd) {
            if (cmd.Result == ATCmdResult.Ok) {
                int state;
                string[] fields = Utilities.ParseLine(cmd.ResponseLine(0));
                if (fields.Length == 1) { 
                    int.TryParse(fields[0], out state);
                    bool isOn = (state != 0) && (state != 4);
					if ((myRadioData.IsValid != true) || (isOn != myRadioData.IsOn) 
						|| (Agent.TheAgency.AccessLevel == AgentAccess.RadioOff && isOn != false)) {                  
						Log.Card("AgentService Notify new CFUN state (" + isOn + ")");
                        myRadioData.IsOn = isOn;
                        myRadioData.Notify(true);
                    } else {
                        Log.Card("AgentService no CFUN change");
                    }
                    return AgentAction.Next;
                }
            }
            myRadioData.IsValid = false;
            Log.Error("AgentService Failed to get CFUN");
            return AgentAction.Retry;
        }
    }
}
