/*
 * Holds the inserted card's friendly name, hardware type and model as a notifiable data object;
 * the constructor calls Erase so it starts invalid.
 */
using System;

namespace Gardetix.TeldaLor.Pcsw.Card {
    /// <summary>
    /// Card identity
    /// </summary>
    public sealed class IdentityData : DataAbstractBase {

        private String myFriendlyName;
        private CardType myType;
        private CardModel model;

        /// <summary>
        /// Friendly name of the device
        /// </summary>
        public String FriendlyName {
            get { return myFriendlyName; }
            internal set { myFriendlyName = value; }
        }

        /// <summary>
        /// Hardware type of the card
        /// </summary>
        public CardType Type
        {
            get { return myType; }
            // Type and Model have public setters, unlike the internal setter on FriendlyName.
            set { myType = value; }
        }

        public CardModel Model
        {
            get { return model; }
            set { model = value; }
        }
        /// <summary>
        /// Resets name and type but leaves Model as it was, so after an erase Model still shows the
        /// last card's value.
        /// </summary>
        internal override void Erase()
        {
            IsValid = false;
            FriendlyName = String.Empty;
            Type = CardType.None;
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public IdentityData() { Erase(); }
        internal override String InfoString() { return "IdentityData"; }
    }
}
