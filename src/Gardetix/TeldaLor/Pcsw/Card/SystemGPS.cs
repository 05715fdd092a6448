namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// The card's GPS port, when the caller hands one in.
    /// </summary>
    public class SystemGPS
    {
        private IGpsDevice myGpsDevice;

        internal SystemGPS(CardCore card, IGpsDevice gpsDevice)
        {
            myGpsDevice = gpsDevice;
        }

        public bool IsOpen { get; private set; }

        internal void Start()
        {
            if (myGpsDevice != null)
            {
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
