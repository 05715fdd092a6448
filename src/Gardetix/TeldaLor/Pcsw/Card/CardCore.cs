/*
 * Runs the card engine. The constructor builds an Agency, a CmdCenter bound to the device and RAS,
 * System* subsystems that each receive this core, and a table that maps modem CME error numbers to
 * CmeeErrorCodes values. Start first starts every subsystem and then a background thread. About
 * every 700 ms that thread runs CmdCenter and then Agency under a shared static lock, passing each
 * the elapsed milliseconds. Stop drops the connection, clears the run flag and waits for the
 * thread, aborting it after about five seconds. A small event-args class carries a copied byte
 * array.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public class CardCore : ICardCore
    {
        #region Fields
        /// <summary>
        /// Target length in milliseconds of one ThreadLoop pass; the constructor sets it to 700.
        /// </summary>
        private int myRunInterval;
        private IDevice myDevice = null;
        private IRas myRas = null;
        private IGpsDevice myGPSDevice = null;
        private Agency myAgency = null;
        private CmdCenter myCmdCenter = null;
        private Thread myThread = null;
        /// <summary>
        /// Set true in Start before the thread begins; Stop clears it to end the ThreadLoop while
        /// loop.
        /// </summary>
        private bool myRunFlag;
        /// <summary>
        /// Kept so StartSystems can pass the UCS2 choice to Startup and Connection on the next
        /// Start.
        /// </summary>
        private bool myUseUcs2 = false;
        /// <summary>
        /// Read only by StartSystems, so a change reaches Connection at the next Start.
        /// </summary>
        private bool myConnectionTypeNdis = false;

        private SystemConnection myConnection = null;
        private SystemNetwork myNetwork;
        private SystemHardware myHardware = null;
        private SystemSubscriber mySubscriber = null;
        private SystemStartup myStartup = null;
        private SystemMessages myMessages;
        private SystemPhonebook myPhoneBook;
        private SystemGPS myGPS = null;
        /// <summary>
        /// Filled once in the constructor; MapCmeeError and MapCMEErrorCode search it linearly.
        /// </summary>
        public CmeeMap myCmeeMap;

        /// <summary>
        /// Starts at 4 in the constructor; other code reads and writes it through LastCfunSent.
        /// </summary>
        private int myLastCfunSent;
        private bool myIsSuspending = false;

        private bool myVoiceMailAlert = false;

        #endregion

        #region properties
        public int LastCfunSent
        {
            get { return myLastCfunSent; }
            set { myLastCfunSent = value; }
        }
        public bool IsSuspending
        {
            get { return myIsSuspending; }
            set { myIsSuspending = value; }
        }
        public SystemSubscriber Subscriber
        {
            get { return mySubscriber; }
        }
        public SystemConnection Connection
        {
            get { return myConnection; }
        }
        public SystemNetwork Network
        {
            get { return myNetwork; }
        }
        public SystemHardware Hardware
        {
            get { return myHardware; }
        }
        public SystemStartup Startup
        {
            get { return myStartup; }
        }
        public SystemMessages Messages
        {
            get { return myMessages; }
        }

        public SystemPhonebook Phonebook
        {
            get { return myPhoneBook; }
        }

        public SystemGPS GPS
        {
            get { return myGPS; }
        }

        public bool VoiceMailAlert
        {
            get { return myVoiceMailAlert; }
            set { myVoiceMailAlert = value; }
        }

        /// <summary>
        /// True only while a core thread has been created and has not ended; Stop returns at once
        /// when this is false.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return (myThread != null && myThread.IsAlive);
            }
        }
        /// <summary>
        /// Forwarded from CmdCenter; the command and log buffers below come from the static CmdOs
        /// and Log instead of this instance.
        /// </summary>
        public DataText CmdAtData
        {
            get
            {
                return myCmdCenter.CmdAtData;
            }
        }
        public DataText CmdIoData
        {
            get
            {
                return myCmdCenter.CmdIoData;
            }
        }
        public DataText CmdOsData
        {
            get
            {
                return CmdOs.TextData;
            }
        }
        public DataText DeviceLogs
        {
            get
            {
                return Log.DeviceLogData;
            }
        }
        public DataText CardLogs
        {
            get
            {
                return Log.CardLogData;
            }
        }
        public DataText PresenterLogs
        {
            get
            {
                return Log.PresenterLogData;
            }
        }
        public DataText ViewLogs
        {
            get
            {
                return Log.ViewLogData;
            }
        }
        public DataText WarningLogs
        {
            get
            {
                return Log.WarningLogData;
            }
        }
        public DataText ErrorLogs
        {
            get
            {
                return Log.ErrorLogData;
            }
        }
        #endregion
        #region protected properties
        protected IDevice Device
        {
            get
            {
                return myDevice;
            }
        }
        internal IRas Ras
        {
            get
            {
                return myRas;
            }
        }

        protected IGpsDevice GPSDevice
        {
            get
            {
                return myGPSDevice;
            }
        }

        internal Agency Agency
        {
            get
            {
                return myAgency;
            }
            set
            {
                myAgency = value;
            }
        }
        protected internal CmdCenter CmdCenter
        {
            get
            {
                return myCmdCenter;
            }
            set
            {
                myCmdCenter = value;
            }
        }
        protected Thread CoreThread
        {
            get
            {
                return myThread;
            }
            set
            {
                myThread = value;
            }

        }


        #endregion

        /// <summary>
        /// Creates a core without a GPS device, so SystemGPS is given null.
        /// </summary>
        public CardCore(IDevice device, IRas ras)
            : this(device, ras, null)
        {
        }

        public CardCore(IDevice device, IRas ras, IGpsDevice gpsDevice)
        {
            Log.Card("CardCore constructor");

            // CmdOs.TextData is static, so each new core replaces the buffer that CmdOsData
            // returns for every instance.
            CmdOs.TextData = new DataText();

            // Agency is created before CmdCenter because CmdCenter's constructor takes it.
            myAgency = new Agency(this);
            myDevice = device;
            myRas = ras;
            myGPSDevice = gpsDevice;
            myCmdCenter = new CmdCenter(myAgency, device, ras);

            myRunInterval = 700;
            myLastCfunSent = 4;

            // Each subsystem is handed this core; all of them must exist before Start, which
            // starts them in StartSystems.
            myConnection = new SystemConnection(this);
            myNetwork = new SystemNetwork(this);
            myStartup = new SystemStartup(this);
            myHardware = new SystemHardware(this);
            mySubscriber = new SystemSubscriber(this);
            myMessages = new SystemMessages(this);
            myPhoneBook = new SystemPhonebook(this);
            myGPS = new SystemGPS(this, myGPSDevice);

            // Build CMEE map to handle all errors returned by the modem:
            myCmeeMap = new CmeeMap();
            // Each entry pairs a modem error number with its enum value; numbers absent here, such
            // as 2 or 8, map to Cmee100 in MapCmeeError.
            myCmeeMap.Add(new CmeeMapEntry(0, CmeeErrorCodes.Cmee0));
            myCmeeMap.Add(new CmeeMapEntry(1, CmeeErrorCodes.Cmee1));
            myCmeeMap.Add(new CmeeMapEntry(3, CmeeErrorCodes.Cmee3));
            myCmeeMap.Add(new CmeeMapEntry(4, CmeeErrorCodes.Cmee4));
            myCmeeMap.Add(new CmeeMapEntry(5, CmeeErrorCodes.Cmee5));
            myCmeeMap.Add(new CmeeMapEntry(6, CmeeErrorCodes.Cmee6));
            myCmeeMap.Add(new CmeeMapEntry(7, CmeeErrorCodes.Cmee7));
            myCmeeMap.Add(new CmeeMapEntry(10, CmeeErrorCodes.Cmee10));
            myCmeeMap.Add(new CmeeMapEntry(11, CmeeErrorCodes.Cmee11));
            myCmeeMap.Add(new CmeeMapEntry(12, CmeeErrorCodes.Cmee12));
            myCmeeMap.Add(new CmeeMapEntry(13, CmeeErrorCodes.Cmee13));
            myCmeeMap.Add(new CmeeMapEntry(14, CmeeErrorCodes.Cmee14));
            myCmeeMap.Add(new CmeeMapEntry(15, CmeeErrorCodes.Cmee15));
            myCmeeMap.Add(new CmeeMapEntry(16, CmeeErrorCodes.Cmee16));
            myCmeeMap.Add(new CmeeMapEntry(17, CmeeErrorCodes.Cmee17));
            myCmeeMap.Add(new CmeeMapEntry(18, CmeeErrorCodes.Cmee18));
            myCmeeMap.Add(new CmeeMapEntry(20, CmeeErrorCodes.Cmee20));
            myCmeeMap.Add(new CmeeMapEntry(21, CmeeErrorCodes.Cmee21));
            myCmeeMap.Add(new CmeeMapEntry(22, CmeeErrorCodes.Cmee22));
            myCmeeMap.Add(new CmeeMapEntry(23, CmeeErrorCodes.Cmee23));
            myCmeeMap.Add(new CmeeMapEntry(24, CmeeErrorCodes.Cmee24));
            myCmeeMap.Add(new CmeeMapEntry(25, CmeeErrorCodes.Cmee25));
            myCmeeMap.Add(new CmeeMapEntry(26, CmeeErrorCodes.Cmee26));
            myCmeeMap.Add(new CmeeMapEntry(27, CmeeErrorCodes.Cmee27));
            myCmeeMap.Add(new CmeeMapEntry(30, CmeeErrorCodes.Cmee30));
            myCmeeMap.Add(new CmeeMapEntry(31, CmeeErrorCodes.Cmee31));
            myCmeeMap.Add(new CmeeMapEntry(32, CmeeErrorCodes.Cmee32));
            myCmeeMap.Add(new CmeeMapEntry(40, CmeeErrorCodes.Cmee40));
            myCmeeMap.Add(new CmeeMapEntry(41, CmeeErrorCodes.Cmee41));
            myCmeeMap.Add(new CmeeMapEntry(42, CmeeErrorCodes.Cmee42));
            myCmeeMap.Add(new CmeeMapEntry(43, CmeeErrorCodes.Cmee43));
            myCmeeMap.Add(new CmeeMapEntry(44, CmeeErrorCodes.Cmee44));
            myCmeeMap.Add(new CmeeMapEntry(45, CmeeErrorCodes.Cmee45));
            myCmeeMap.Add(new CmeeMapEntry(46, CmeeErrorCodes.Cmee46));
            myCmeeMap.Add(new CmeeMapEntry(47, CmeeErrorCodes.Cmee47));
            myCmeeMap.Add(new CmeeMapEntry(100, CmeeErrorCodes.Cmee100));
            myCmeeMap.Add(new CmeeMapEntry(103, CmeeErrorCodes.Cmee103));
            myCmeeMap.Add(new CmeeMapEntry(106, CmeeErrorCodes.Cmee106));
            myCmeeMap.Add(new CmeeMapEntry(107, CmeeErrorCodes.Cmee107));
            myCmeeMap.Add(new CmeeMapEntry(111, CmeeErrorCodes.Cmee111));
            myCmeeMap.Add(new CmeeMapEntry(112, CmeeErrorCodes.Cmee112));
            myCmeeMap.Add(new CmeeMapEntry(113, CmeeErrorCodes.Cmee113));
            myCmeeMap.Add(new CmeeMapEntry(132, CmeeErrorCodes.Cmee132));
            myCmeeMap.Add(new CmeeMapEntry(133, CmeeErrorCodes.Cmee133));
            myCmeeMap.Add(new CmeeMapEntry(134, CmeeErrorCodes.Cmee134));
            myCmeeMap.Add(new CmeeMapEntry(149, CmeeErrorCodes.Cmee149));
            myCmeeMap.Add(new CmeeMapEntry(148, CmeeErrorCodes.Cmee148));
            myCmeeMap.Add(new CmeeMapEntry(150, CmeeErrorCodes.Cmee150));
            myCmeeMap.Add(new CmeeMapEntry(257, CmeeErrorCodes.Cmee257));
            myCmeeMap.Add(new CmeeMapEntry(258, CmeeErrorCodes.Cmee258));
            myCmeeMap.Add(new CmeeMapEntry(259, CmeeErrorCodes.Cmee259));
            myCmeeMap.Add(new CmeeMapEntry(260, CmeeErrorCodes.Cmee260));
            myCmeeMap.Add(new CmeeMapEntry(261, CmeeErrorCodes.Cmee261));
            myCmeeMap.Add(new CmeeMapEntry(262, CmeeErrorCodes.Cmee262));
            myCmeeMap.Add(new CmeeMapEntry(263, CmeeErrorCodes.Cmee263));
            myCmeeMap.Add(new CmeeMapEntry(264, CmeeErrorCodes.Cmee264));
            myCmeeMap.Add(new CmeeMapEntry(265, CmeeErrorCodes.Cmee265));
            myCmeeMap.Add(new CmeeMapEntry(266, CmeeErrorCodes.Cmee266));
            myCmeeMap.Add(new CmeeMapEntry(267, CmeeErrorCodes.Cmee267));
            myCmeeMap.Add(new CmeeMapEntry(268, CmeeErrorCodes.Cmee268));
            myCmeeMap.Add(new CmeeMapEntry(269, CmeeErrorCodes.Cmee269));
            myCmeeMap.Add(new CmeeMapEntry(270, CmeeErrorCodes.Cmee270));
            myCmeeMap.Add(new CmeeMapEntry(271, CmeeErrorCodes.Cmee271));
            myCmeeMap.Add(new CmeeMapEntry(300, CmeeErrorCodes.Cmee300));
            myCmeeMap.Add(new CmeeMapEntry(301, CmeeErrorCodes.Cmee301));
            myCmeeMap.Add(new CmeeMapEntry(302, CmeeErrorCodes.Cmee302));
            myCmeeMap.Add(new CmeeMapEntry(303, CmeeErrorCodes.Cmee303));
            myCmeeMap.Add(new CmeeMapEntry(304, CmeeErrorCodes.Cmee304));
            myCmeeMap.Add(new CmeeMapEntry(305, CmeeErrorCodes.Cmee305));
            myCmeeMap.Add(new CmeeMapEntry(306, CmeeErrorCodes.Cmee306));

        }

        /// <summary>
        /// The finalizer runs Stop on the finalizer thread; Stop does nothing if the core thread is
        /// not alive.
        /// </summary>
        ~CardCore()
        {
            Log.Card("CardCore destructor");
            Stop();
        }

        /// <summary>
        /// Puts this assembly's version, tagged " Card", in front of the device's version strings;
        /// with two device strings the result has three, with the card entry at index 0.
        /// </summary>
        public virtual string[] Version()
        {

            string[] devVersions = myDevice.Version();

            int devVersionsCnt = devVersions.Length;
            var versions = new string[devVersionsCnt+1]; //extra for Card
            
            versions[0] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " Card";

            devVersions.CopyTo(versions, 1);
           
            return versions;
        }
        public void SetLogLevel(LogLevels levels)
        {
            Log.SetLevel(levels);
        }
        public virtual void LogString(LogLevels level, string text)
        {
            Log.LogString(level, text);
        }

        public void CloseDevice()
        {
            myDevice.Close();
        }

        public bool SaveLogFile(string fileName)
        {
            Log.Card("SaveLogFile " + fileName);

            return Log.TheLog().SaveLog(fileName);
        }


        /// <summary>
        /// The GPS port is closed and the connection dropped and polled before the run flag is
        /// cleared, so the loop keeps running while disconnecting and then exits and closes the
        /// device itself.
        /// </summary>
        public virtual void Stop()
        {
            Log.Card(" ------- CardCore Stop -------");

            if (IsRunning == false)
            {
                return;
            }
            GPS.CloseGPSPort();
            if (Connection.Status.IsDisconnected == false)
            {
                Connection.Disconnect();
            }
            // Polls every 100 ms; because the test is timeout >= 0, up to 11 sleeps (about 1.1 s)
            // happen before giving up, and a failure is only logged.
            int timeout = 1000;
            while (Connection.Status.IsDisconnected == false && timeout >= 0)
            {
                Thread.Sleep(100);
                timeout -= 100;
            }
            if (Connection.Status.IsDisconnected == false)
            {
                Log.Error("Core Stop() Failed to disconnect");
            }

            // signal thread to exit
            myRunFlag = false;

            // wait for thread to exit;
            timeout = 5 * 1000;
            // Waits up to 50 sleeps of 100 ms, about 5 s, for ThreadLoop to see the cleared flag.
            while (myThread.IsAlive && timeout > 0)
            {
                Thread.Sleep(100);
                timeout -= 100;
            }
            // On timeout the thread is aborted and the device is closed here, because ThreadLoop's
            // own Close after its loop would not run.
            if (myThread.IsAlive)
            {
                Log.Error("Core thread failed to exit");
                // kill thread
                myThread.Abort();
                myDevice.Close();
            }

        }

        /// <summary>
        /// Takes effect on CmdCenter immediately, and on Startup and Connection at the next Start.
        /// </summary>
        public void SetUcs2State(bool useUcs2)
        {
            myUseUcs2 = useUcs2;
            myCmdCenter.UseUcs2 = useUcs2;
        }

        /// <summary>
        /// Only stored; Connection receives it at the next Start through StartSystems.
        /// </summary>
        public void SetConnectionType(bool ConnectionTypeNdis)
        {
            myConnectionTypeNdis = ConnectionTypeNdis;
        }

        /// <summary>
        /// Does nothing while a core thread is alive, so repeated calls don't start a second loop;
        /// subsystems are started on the caller's thread before the loop thread begins.
        /// </summary>
        public virtual void Start()
        {
            if (myThread == null || myThread.IsAlive == false)
            {
                Log.Card(" ------- CardCore Start -------");

                StartSystems();
                // The lock object is static and replaced on each Start, so every CardCore instance
                // uses whichever object the most recent Start created; ThreadLoop needs it set
                // before the thread runs.
                myLockObject = new object();

                // start the core thread
                myRunFlag = true;
                myThread = new Thread(new ThreadStart(ThreadLoop));
                myThread.Name = "CardCore";
                myThread.Start();

            }
        }


        /// <summary>
        /// The handler is subscribed to a fresh DataText that goes to the AgentSpecial along with
        /// the command and the unchanged timeout.
        /// </summary>
        public virtual void SendATCmd(string at, int timeout, EventHandler<CardTextEventArgs> handler)
        {
            // create new textData with user's callback
            DataText text = new DataText();
            text.Subscribe(handler);

            // Register will add this to the queue
            AgentSpecial newAt = new AgentSpecial(text, at, timeout);
            newAt.Register();
        }

        /// <summary>
        /// Linear search that returns the first entry with that number; an unlisted number, for
        /// example 2, yields Cmee100.
        /// </summary>
        public CmeeErrorCodes MapCmeeError(int code)
        {
            for (int i = 0; i < myCmeeMap.Count; i++)
            {
                if (myCmeeMap[i].cmeeCode == code)
                {
                    return myCmeeMap[i].mappedValue;
                }
            }
            return CmeeErrorCodes.Cmee100;
        }

        /// <summary>
        /// Reverse lookup by enum value; returns 100 when the value has no entry.
        /// </summary>
        public int MapCMEErrorCode(CmeeErrorCodes CMECode)
        {
            for (int i = 0; i < myCmeeMap.Count; i++)
            {
                if (myCmeeMap[i].mappedValue == CMECode)
                {
                    return myCmeeMap[i].cmeeCode;
                }
            }
            return 100;
        }

        /// <summary>
        /// Subsystems start in this fixed order with Agency last; the UCS2 and connection-type
        /// settings are read here, so changes made after Start apply only at the next Start.
        /// </summary>
        private void StartSystems()
        {
            // start all systems
            myStartup.Start(myUseUcs2);
            myHardware.Start();
            myConnection.Start(myUseUcs2, myConnectionTypeNdis);
            myNetwork.Start();
            mySubscriber.Start();
            myMessages.Start();
            myPhoneBook.Start();
            myGPS.Start();
            myAgency.Start();
       }


        // lock object for Agency and CmdCenter
        internal static object myLockObject;

        /// <summary>
        /// Each pass hands CmdCenter and Agency the milliseconds since the previous pass began,
        /// then sleeps so that one pass lasts about myRunInterval.
        /// </summary>
        private void ThreadLoop()
        {
            DateTime now = DateTime.Now;

            Log.Card("Core ThreadLoop started");

            while (myRunFlag)
            {
                // If the clock moved backwards, the baseline is reset so the elapsed time becomes
                // zero instead of negative.
                if (now > DateTime.Now)
                {
                    now = DateTime.Now;
                }
                TimeSpan ts = DateTime.Now - now;
                now = DateTime.Now;
                // The two separate lock scopes release myLockObject between the CmdCenter and
                // Agency steps, so another thread taking the lock can run in between.
                lock(myLockObject)
                {
                    myCmdCenter.Run((int)ts.TotalMilliseconds);
                }

                lock(myLockObject)
                {
                    myAgency.Run((int)ts.TotalMilliseconds);
                }
                DateTime end = DateTime.Now;
                if (now > end)
                {
                    now = end;
                }
                ts = end - now;
                // Example: if the work took 200 ms it sleeps 500 ms; if it took 900 ms the
                // interval is clamped to 0 and the next pass starts at once.
                int runInterval = myRunInterval - (int)ts.TotalMilliseconds;
                if (runInterval <= 0)
                {
                    runInterval = 0;
                }
                Thread.Sleep(runInterval);
            }
            // Reached after Stop clears myRunFlag; the device is then closed by the core thread
            // itself.
            myDevice.Close();
        }

    }

    /// <summary>
    /// Carries a private copy of a byte array.
    /// </summary>
    public class ReadStringEventArgs : EventArgs
    {
        private Byte[] mybArray;

        /// <summary>
        /// Copies into an array one byte longer than the input, so the last byte stays zero; if
        /// bArray is null the exception is swallowed and ReadString stays null.
        /// </summary>
        public ReadStringEventArgs(Byte[] bArray)
        {
            try
            {
                Int32 l = bArray.GetLength(0);
                mybArray = new Byte[l + 1];
                bArray.CopyTo(mybArray, 0);
            }
            catch
            {

            }
        }

        public Byte[] ReadString
        {
            get { return mybArray; }
        }
    }


}
