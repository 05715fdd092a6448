/*
 * Exposes the call forwarding status texts as static string properties. Each property looks up its
 * key through one lazily created ResourceManager for the embedded Messages resources, using the
 * Culture set on the class. The first property read creates the manager, and setting Culture
 * changes which translation later reads return.
 */
namespace Gardetix.TeldaLor.Pcsw.Card.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Status texts of call forwarding, from Messages.resx.
    /// </summary>
    public class Messages
    {
        private static ResourceManager resourceMan;
        private static CultureInfo ourCulture;

        public static ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first read and reused afterwards.
                if (resourceMan == null)
                {
                    // The base name must match the embedded resource name. If the namespace or the
                    // resx file is renamed without updating it, lookups throw
                    // MissingManifestResourceException.
                    resourceMan = new ResourceManager("Gardetix.TeldaLor.Pcsw.Card.Resources.Messages", typeof(Messages).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Culture is null by default, and then GetString uses the current UI culture.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return ourCulture; }
            set { ourCulture = value; }
        }

        /// <summary>
        /// Each getter looks up the text again on every read, so a Culture change applies at once.
        /// A key missing from the resources gives null.
        /// </summary>
        public static string CallForwardingApply_Message_VoiceAlways { get { return ResourceManager.GetString("CallForwardingApply_Message_VoiceAlways", Culture); } }
        public static string CallForwardingApply_Message_VoiceMobileBusy { get { return ResourceManager.GetString("CallForwardingApply_Message_VoiceMobileBusy", Culture); } }
        public static string CallForwardingApply_Message_VoiceNoReply { get { return ResourceManager.GetString("CallForwardingApply_Message_VoiceNoReply", Culture); } }
        public static string CallForwardingApply_Message_VoiceNotReachable { get { return ResourceManager.GetString("CallForwardingApply_Message_VoiceNotReachable", Culture); } }
        public static string CallForwardingApply_Message_FaxAlways { get { return ResourceManager.GetString("CallForwardingApply_Message_FaxAlways", Culture); } }
        public static string CallForwardingApply_Message_DataSync_Always { get { return ResourceManager.GetString("CallForwardingApply_Message_DataSync_Always", Culture); } }
        public static string CallForwardingApply_Message_DataAsync_Always { get { return ResourceManager.GetString("CallForwardingApply_Message_DataAsync_Always", Culture); } }
        public static string CallForwardingRetrieve_Message_Unconditional { get { return ResourceManager.GetString("CallForwardingRetrieve_Message_Unconditional", Culture); } }
        public static string CallForwardingRetrieve_Message_MobileBusy { get { return ResourceManager.GetString("CallForwardingRetrieve_Message_MobileBusy", Culture); } }
        public static string CallForwardingRetrieve_Message_NoReply { get { return ResourceManager.GetString("CallForwardingRetrieve_Message_NoReply", Culture); } }
        public static string CallForwardingRetrieve_Message_NotReachable { get { return ResourceManager.GetString("CallForwardingRetrieve_Message_NotReachable", Culture); } }
    }
}
