/*
 * Holds one flag saying whether a device has been found, together with the base validity flag. The
 * constructor calls Erase, so a new instance starts invalid with the flag false; code outside this
 * assembly can read the flag but not set it.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    public sealed class CmdCenterDeviceFoundData : DataAbstractBase
    {

        #region Variables
        private bool myIsDeviceFound;
        #endregion
        #region Properties
        public bool IsDeviceFound
        {
            get { return myIsDeviceFound; }
            internal set { myIsDeviceFound = value; }
        }
        #endregion

        #region Constructors
        public CmdCenterDeviceFoundData()
        {
            Erase();
        }
        #endregion

       #region IDataAbstractBase Members
        internal override void Erase()
        {
            IsValid = false;
            IsDeviceFound = false;
        }
        internal override string InfoString()
        {
            return "CmdCenterDeviceFoundData"; 
        }
        #endregion//IDataAbstractBase Members
    }
}
