using System;

namespace Gardetix.TeldaLor.Pcsw.Card {
    /// <summary>
    /// CardCore found status
    /// </summary>
    public sealed class CardFoundData : DataAbstractBase {

        private Boolean myIsFound;

        /// <summary>
        /// <b>true</b> if device is found<br></br>
        /// <b>false</b> if device is not found
        /// </summary>
        public Boolean IsFound {
            get { return myIsFound; }
            internal set { myIsFound = value; }
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public CardFoundData() { Erase(); }
        /// <summary>
        /// Invalidates and clears the flag together so a reset never leaves a stale found state
        /// marked valid.
        /// </summary>
        internal override void Erase() 
        {
            this.IsValid = false;
            this.IsFound = false;
        }
        internal override String InfoString() { return "CardFoundData"; }
    }
}
