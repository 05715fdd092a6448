/*
 * Asks the modem with AT+CEER for the cause of the last connection failure and records it in the
 * shared ConnectionDiagnosticData. GetLatestError replaces the agent's commands with that single
 * query and registers the agent. Its handler, ErrorParser, looks for an SM code in the response,
 * stores the matching SMCauses value with the CME error Cmee100, and calls Notify with true for a
 * recognized code or false otherwise. On SM26 it also asks the owning AgentPC300 to reconnect, but
 * only once, guarded by a flag in ConnectionData. Period is 0 and the handler always returns Next,
 * so each request runs one pass.
 */
using System;
using System.Linq;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    internal class AgentConnectionDiagnostic : Agent
    {
        /// <summary>
        /// Receives the decoded cause and error code; its Notify call tells listeners whether a
        /// cause was recognized.
        /// </summary>
        private ConnectionDiagnosticData myData;
        /// <summary>
        /// Used only for the single reconnect on SM26.
        /// </summary>
        private AgentPC300 myPC300;
        /// <summary>
        /// Holds the FirstReconnectAttempt flag that limits the SM26 reconnect to one attempt.
        /// </summary>
        private ConnectionData myConnectionData;

        public AgentConnectionDiagnostic (ConnectionDiagnosticData data, AgentPC300 pc300, ConnectionData connData)
        {
            myData = data;
            myPC300 = pc300;
            myConnectionData = connData;
            Period = 0;
            // Rush priority, with access granted in the idle, connecting, connected and
            // disconnecting states, so the query can run at any of these stages.
            Priority = AgentPriority.Rush;
            Access = AgentAccess.Idle | AgentAccess.Disconnecting | AgentAccess.Connecting | AgentAccess.Connected;
        }

        internal void GetLatestError()
        {
            // Cleared first, so repeated calls never stack queries and each call leaves exactly
            // one command.
            ClearCmds();
            Log.Card(InfoString() + " Get latest error with CEER call");
            AddCmd(new CmdAt(this, "AT+CEER", "+CEER", 5000, new CmdAtHandler(ErrorParser)));
            // The agency is told to run the agent; the returned bool is not checked.
            Register();
        }

        private AgentAction ErrorParser(CmdAt cmd)
        {
            // A result other than Ok falls through to the shared tail, which records Unknown and
            // notifies with false.
            if (cmd.Result == ATCmdResult.Ok)
            {
                // Only the first response line is examined.
                string[] parts = Utilities.ParseLine(cmd.ResponseLine(0));
                // A recognized code is looked for only when ParseLine yields exactly one part; any
                // other count falls through to the shared failure tail below.
                if (parts.Length == 1)
                {   
                    Log.Card(InfoString() + " Connection error: " + parts[0]);
                    // "SM8" is matched as a whole code, so "SM81" or "SM80" does not land on its cause.
                    if (System.Text.RegularExpressions.Regex.IsMatch(parts[0], @"\bSM8\b"))
                    {
                        myData.SMCause = SMCauses.SM8_Operator_Determined_Barring;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM24"))
                    {
                        myData.SMCause = SMCauses.SM24_MBMS_bearer_capabilities_insufficient_for_the_service;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM25"))
                    {
                        myData.SMCause = SMCauses.SM25_LLC_or_SNDCP_failure;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM26"))
                    {
                        // SM26 records its cause like the other codes and then may also trigger a
                        // reconnect.
                        myData.SMCause = SMCauses.SM26_Insufficient_resources;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                        // Reconnect once on SM 26
                        if (myConnectionData.FirstReconnectAttempt)
                        {
                            // The flag is cleared before ReConnect is called, so a later SM26 does
                            // not reconnect again until some other code sets the flag back to
                            // true.
                            myConnectionData.FirstReconnectAttempt = false;
                            // ReConnect resets the statistics and reruns the connect sequence with
                            // the last stored parameters.
                            myPC300.ReConnect();
                        }
                    }
                    else if (parts[0].Contains("SM27"))
                    {
                        myData.SMCause = SMCauses.SM27_Missing_or_unknown_APN;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM28"))
                    {
                        myData.SMCause = SMCauses.SM28_Unknown_PDP_address_or_PDP_type;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM29"))
                    {
                        myData.SMCause = SMCauses.SM29_User_authentication_failed;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM30"))
                    {
                        myData.SMCause = SMCauses.SM30_Activation_rejected_by_GGSN;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM31"))
                    {
                        myData.SMCause = SMCauses.SM31_Activation_rejected;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM32"))
                    {
                        myData.SMCause = SMCauses.SM32_Service_option_not_supported;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM33"))
                    {
                        myData.SMCause = SMCauses.SM33_Requested_service_option_not_subscribed;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM34"))
                    {
                        myData.SMCause = SMCauses.SM34_Service_option_temporarily_out_of_order;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM35"))
                    {
                        myData.SMCause = SMCauses.SM35_NSAPI_already_used;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM36"))
                    {
                        // SM36 is treated like an unrecognized code: Unknown cause, Notify(false),
                        // and the success log is skipped.
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                        myData.SMCause = SMCauses.Unknown;
                        myData.Notify(false);
                        // After ClearCmds the list is empty, so Next moves the index to 1, past
                        // the count of 0, and ActiveCmd returns null.
                        ClearCmds();
                        return AgentAction.Next;
                    }
                    else if (parts[0].Contains("SM37"))
                    {
                        myData.SMCause = SMCauses.SM37_QoS_not_accepted;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM38"))
                    {
                        myData.SMCause = SMCauses.SM38_Network_failure;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM39"))
                    {
                        myData.SMCause = SMCauses.SM39_Reactivation_required;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM40"))
                    {
                        myData.SMCause = SMCauses.SM40_Feature_not_supported;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM41"))
                    {
                        myData.SMCause = SMCauses.SM41_Semantic_error_in_the_TFT_operation;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM42"))
                    {
                        myData.SMCause = SMCauses.SM42_Syntactical_error_in_the_TFT_operation;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM43"))
                    {
                        myData.SMCause = SMCauses.SM43_Unknown_PDP_context;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM44"))
                    {
                        myData.SMCause = SMCauses.SM44_Semantic_errors_in_packet_filter;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM45"))
                    {
                        myData.SMCause = SMCauses.SM45_Syntactical_errors_in_packet_filter;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM46"))
                    {
                        myData.SMCause = SMCauses.SM46_PDP_context_without_TFT_already_activated;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM47"))
                    {
                        myData.SMCause = SMCauses.SM47_Multicast_group_membership_time_out;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM48"))
                    {
                        myData.SMCause = SMCauses.SM48_Activation_rejected_BCM_violation;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM49"))
                    {
                        myData.SMCause = SMCauses.SM49_PDPAuthenticationFailure;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM81"))
                    {
                        myData.SMCause = SMCauses.SM81_Invalid_transaction_identifier_value;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM95"))
                    {
                        myData.SMCause = SMCauses.SM95_Semantically_incorrect_message;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM96"))
                    {
                        myData.SMCause = SMCauses.SM96_Invalid_mandatory_information;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM97"))
                    {
                        myData.SMCause = SMCauses.SM97_Message_type_non_existent_or_not_implemented;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM98"))
                    {
                        myData.SMCause = SMCauses.SM98_Message_type_not_compatible_with_the_protocol_state;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM99"))
                    {
                        myData.SMCause = SMCauses.SM99_Information_element_non_existent_or_not_implemented;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM100"))
                    {
                        myData.SMCause = SMCauses.SM100_Conditional_IE_error;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM101"))
                    {
                        myData.SMCause = SMCauses.SM101_Message_not_compatible_with_the_protocol_state;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM111"))
                    {
                        myData.SMCause = SMCauses.SM111_Protocol_error_unspecified;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else if (parts[0].Contains("SM112"))
                    {
                        myData.SMCause = SMCauses.SM112_APN_restriction_value_incompatible_with_active_PDP_context;
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                    }
                    else
                    {
                        // Text with none of the listed codes is recorded as Unknown and reported
                        // as a failure.
                        myData.CMEError = CmeeErrorCodes.Cmee100;
                        myData.SMCause = SMCauses.Unknown;
                        myData.Notify(false);
                        ClearCmds();
                        return AgentAction.Next;
                    }
                    // Shared success tail for every recognized code other than SM36: log the
                    // cause, notify with true, end the pass.
                    Log.Card(InfoString() + " Notifying Connection Diagnostic Data: "+myData.SMCause);
                    myData.Notify(true);
                    ClearCmds();
                    return AgentAction.Next;
                }
                else
                {
                    Log.Card(InfoString() + " Could not get last connection error");
                }
            }
            else
            {
                Log.Card(InfoString() + " Could not get last connection error");
            }
            // Shared failure tail, reached for a non-Ok result or a part count other than one.
            myData.CMEError = CmeeErrorCodes.Cmee100;
            myData.SMCause = SMCauses.Unknown;
            ClearCmds();
            myData.Notify(false);
            return AgentAction.Next;
        }

    }
}
