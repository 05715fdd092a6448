/*
 * Two holders of the subscriber's identity, one for the value read from the SIM and one for the
 * number the network gave, each keep one string. Each constructor calls Erase, so a new holder
 * starts out not valid and empty.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>The subscriber identity stored on the SIM (AT+CIMI).</summary>
    public sealed class DataSubscriberSim : DataAbstractBase
    {
        private string myImsi;

        public DataSubscriberSim() { Erase(); }

        public string Imsi
        {
            get { return myImsi; }
            // Only code in this assembly can set the value, and setting it leaves IsValid as it
            // was.
            internal set { myImsi = value; }
        }

        internal override void Erase()
        {
            IsValid = false;
            Imsi = string.Empty;
        }

        internal override string InfoString() { return "DataSubscriberSim"; }
    }

    /// <summary>The subscriber number the network gave (AT+CNUM).</summary>
    public sealed class DataSubscriberNetwork : DataAbstractBase
    {
        private string myMsisdn;

        public DataSubscriberNetwork() { Erase(); }

        public string Msisdn
        {
            get { return myMsisdn; }
            internal set { myMsisdn = value; }
        }

        internal override void Erase()
        {
            IsValid = false;
            Msisdn = string.Empty;
        }

        internal override string InfoString() { return "DataSubscriberNetwork"; }
    }
}
