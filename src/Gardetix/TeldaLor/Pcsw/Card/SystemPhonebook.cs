namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Incoming calls: the ring type (+CRING) and the caller's number (+CLIP).
    /// </summary>
    public class SystemPhonebook
    {
        private DataText myIncomingCall = new DataText();
        private DataText myCallerId = new DataText();

        internal SystemPhonebook(CardCore card)
        {
        }

        /// <summary>Type of the ringing call, e.g. VOICE.</summary>
        public DataText IncomingCall { get { return myIncomingCall; } }

        /// <summary>Number of the calling party.</summary>
        public DataText CallerId { get { return myCallerId; } }

        internal void Start()
        {
            Log.Card("SystemPhonebook Start");
            myIncomingCall.Erase();
            myCallerId.Erase();
        }

        internal bool OnCringReceived(string response)
        {
            myIncomingCall.Notify(response.Replace("+CRING:", string.Empty).Trim());
            return true;
        }

        internal bool OnClipReceived(string response)
        {
            string[] fields = Utilities.ParseLine(response.Replace("+CLIP:", string.Empty));
            if (fields.Length > 0)
            {
                myCallerId.Notify(fields[0].Trim('"'));
            }
            return true;
        }
    }
}
