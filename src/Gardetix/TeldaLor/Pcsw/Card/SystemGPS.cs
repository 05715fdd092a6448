/*
 * Opens and closes an optional GPS device given at construction and keeps whether it is open.
 * Without a device, Start and CloseGPSPort do nothing and IsOpen stays false.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// The card's GPS port, when the caller hands one in.
    /// </summary>
    public class SystemGPS
    {
        private IGpsDevice myGpsDevice;
        private bool myIsOpen;

        internal SystemGPS(CardCore card, IGpsDevice gpsDevice)
        {
            myGpsDevice = gpsDevice;
        }

        public bool IsOpen
        {
            get { return myIsOpen; }
            private set { myIsOpen = value; }
        }

        internal void Start()
        {
            if (myGpsDevice != null)
            {
                // If Open returns false, IsOpen stays false, so a later CloseGPSPort skips Close.
                IsOpen = myGpsDevice.Open();
                Log.Card("SystemGPS Start, port open " + IsOpen);
            }
        }

        internal void CloseGPSPort()
        {
            if (myGpsDevice != null && IsOpen)
            {
                myGpsDevice.Close();
                IsOpen = false;
            }
        }
    }
}
