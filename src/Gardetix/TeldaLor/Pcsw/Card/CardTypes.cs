/*
 * Public enums the card core reports through: the card's hardware family and model, the command
 * center's states, the values CardCore maps +CME ERROR numbers to, and session management causes
 * of a failed packet connection. Each enum uses default numbering from 0. A member's numeric value
 * is therefore its position in the list, not the number in its name; Cmee3, for example, is 2.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Hardware family of the inserted card.
    /// </summary>
    public enum CardType
    {
        None,
        Agere,
        Broadcom,
        Ericsson,
        Sony_Ericsson
    }

    /// <summary>
    /// Model of the inserted card, taken from its friendly name.
    /// </summary>
    public enum CardModel
    {
        None,
        GC99,
        GC95,
        EricssonMobilePlatform,
        F3507g,
        DellWireless5530,
        PC300,
        MD300,
        EC400,
        EC400g,
        BroadcomGeneric
    }

    /// <summary>
    /// States of the command center.
    /// </summary>
    public enum CmdCenterState
    {
        Init,
        Search,
        Active,
        Wait
    }

    /// <summary>
    /// Error values shown for the modem's +CME ERROR numbers; CardCore maps each number to one.
    /// </summary>
    public enum CmeeErrorCodes
    {
        /// <summary>
        /// Casting an error number straight to this enum gives the member at that position, for
        /// example (CmeeErrorCodes)10 is Cmee13, so numbers go through CardCore's mapping instead.
        /// </summary>
        Cmee0,
        Cmee1,
        Cmee3,
        Cmee4,
        Cmee5,
        Cmee6,
        Cmee7,
        Cmee10,
        Cmee11,
        Cmee12,
        Cmee13,
        Cmee14,
        Cmee15,
        Cmee16,
        Cmee17,
        Cmee18,
        Cmee20,
        Cmee21,
        Cmee22,
        Cmee23,
        Cmee24,
        Cmee25,
        Cmee26,
        Cmee27,
        Cmee30,
        Cmee31,
        Cmee32,
        Cmee40,
        Cmee41,
        Cmee42,
        Cmee43,
        Cmee44,
        Cmee45,
        Cmee46,
        Cmee47,
        Cmee100,
        Cmee103,
        Cmee106,
        Cmee107,
        Cmee111,
        Cmee112,
        Cmee113,
        Cmee132,
        Cmee133,
        Cmee134,
        /// <summary>
        /// Cmee149 comes before Cmee148 here, so Cmee149 has the value 45 and Cmee148 has 46;
        /// ordering or comparing members by value follows this list order.
        /// </summary>
        Cmee149,
        Cmee148,
        Cmee150,
        Cmee257,
        Cmee258,
        Cmee259,
        Cmee260,
        Cmee261,
        Cmee262,
        Cmee263,
        Cmee264,
        Cmee265,
        Cmee266,
        Cmee267,
        Cmee268,
        Cmee269,
        Cmee270,
        Cmee271,
        Cmee300,
        Cmee301,
        Cmee302,
        Cmee303,
        Cmee304,
        Cmee305,
        Cmee306,
    }

    /// <summary>
    /// Session management causes of a failed packet connection (3GPP TS 24.008), as AT+CEER
    /// reports them.
    /// </summary>
    public enum SMCauses
    {
        /// <summary>
        /// Unknown is 0 and the first cause, SM8, is 1; as with the error codes, a member's value
        /// is its position, not its cause number.
        /// </summary>
        Unknown,
        SM8_Operator_Determined_Barring,
        SM24_MBMS_bearer_capabilities_insufficient_for_the_service,
        SM25_LLC_or_SNDCP_failure,
        SM26_Insufficient_resources,
        SM27_Missing_or_unknown_APN,
        SM28_Unknown_PDP_address_or_PDP_type,
        SM29_User_authentication_failed,
        SM30_Activation_rejected_by_GGSN,
        SM31_Activation_rejected,
        SM32_Service_option_not_supported,
        SM33_Requested_service_option_not_subscribed,
        SM34_Service_option_temporarily_out_of_order,
        SM35_NSAPI_already_used,
        SM37_QoS_not_accepted,
        SM38_Network_failure,
        SM39_Reactivation_required,
        SM40_Feature_not_supported,
        SM41_Semantic_error_in_the_TFT_operation,
        SM42_Syntactical_error_in_the_TFT_operation,
        SM43_Unknown_PDP_context,
        SM44_Semantic_errors_in_packet_filter,
        SM45_Syntactical_errors_in_packet_filter,
        SM46_PDP_context_without_TFT_already_activated,
        SM47_Multicast_group_membership_time_out,
        SM48_Activation_rejected_BCM_violation,
        SM49_PDPAuthenticationFailure,
        SM81_Invalid_transaction_identifier_value,
        SM95_Semantically_incorrect_message,
        SM96_Invalid_mandatory_information,
        SM97_Message_type_non_existent_or_not_implemented,
        SM98_Message_type_not_compatible_with_the_protocol_state,
        SM99_Information_element_non_existent_or_not_implemented,
        SM100_Conditional_IE_error,
        SM101_Message_not_compatible_with_the_protocol_state,
        SM111_Protocol_error_unspecified,
        SM112_APN_restriction_value_incompatible_with_active_PDP_context,
    }
}
