using System;

namespace Gardetix.TeldaLor.Pcsw.Card {
    /// <summary>
    /// CardCore insertion status
    /// </summary>
    public sealed class InsertedData : DataAbstractBase {

        private Boolean myInserted;

        /// <summary>
        /// <b>true</b> if CardCore is inserted and communication can be established<br></br>
        /// <b>false</b> if CardCore is not inserted
        /// </summary>
        public Boolean IsInserted {
            get { return myInserted; }
            internal set { myInserted = value; }
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public InsertedData() { Erase(); }
        /// <summary>
        /// Called on removal; listeners see IsValid false together with IsInserted false.
        /// </summary>
        internal override void Erase() 
        {
            this.IsValid = false;
            this.IsInserted = false;
        }
        internal override String InfoString() { return "InsertedData"; }
    }
}
