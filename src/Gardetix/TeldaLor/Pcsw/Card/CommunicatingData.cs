using System;

namespace Gardetix.TeldaLor.Pcsw.Card {
    /// <summary>
    /// Communicating status
    /// </summary>
    public sealed class CommunicatingData : DataAbstractBase {

        private Boolean myCommunicating;
        private String myDriverVersion;

        /// <summary>
        /// <b>true</b> if driver is ready to communicate<br></br>
        /// <b>false</b> if communication is not yet possible or is lost
        /// </summary>
        public Boolean IsCommunicating {
            get { return myCommunicating; }
            internal set { myCommunicating = value; }
        }

        /// <summary>
        /// Current driver version as reported by CardCore
        /// </summary>
        public String DriverVersion {
            get { return myDriverVersion; }
            internal set { myDriverVersion = value; }
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public CommunicatingData() { Erase(); }
        /// <summary>
        /// DriverVersion is left as it was; only validity and the flag are reset.
        /// </summary>
        internal override void Erase() 
        {
            this.IsValid = false;
            this.IsCommunicating = false;
        }
        internal override String InfoString() { return "CommunicatingData"; }
    }
}
