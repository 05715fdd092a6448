/*
 * Pairs a prefix string with a callback that interprets a response text; Process hands the text to
 * that callback and returns whatever it reports.
 */
using System.Diagnostics;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public class Alert
    {
        public delegate bool AlertCallback(string response);

        private readonly string myPrefix;
        private AlertCallback myHandler;

        public string Prefix
        {
            get
            {
                return this.myPrefix;
            }
        }

        public AlertCallback Handler
        {
            get
            {
                return this.myHandler;
            }
        }


        public Alert(string prefix, AlertCallback parser)
        {
            myPrefix = prefix;
            myHandler = parser;
        }

        /// <summary>
        /// Without a handler the text is logged as a warning and true is returned.
        /// </summary>
        public bool Process(string text)
        {
            if (myHandler != null)
            {
                return myHandler(text);
            }
            Log.Warning("No Handler for Alert: " + text);
            return true;

        }
    }
}
