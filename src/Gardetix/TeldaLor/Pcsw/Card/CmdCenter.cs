/*
 * Runs an AT command channel to a modem card as a polled state machine. Run is given the elapsed
 * time and dispatches on Init, Search, Active or Wait. Search looks for a known device name
 * through the RAS helpers and opens it with Open or with OpenEx. With Open, each tick reads the
 * device through ReadDevice. With OpenEx, Ericsson mode is set, and reading and line handling
 * happen in OnReadNotification. Received text collects in myRxString, ExtractNextLine splits it
 * into lines, and HandleLine classifies each one against the single active AT command. Whenever no
 * AT command is active, the agency's express command and then its active command are sent under
 * CardCore.myLockObject.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Text;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public class CmdCenter
    {
        /// <summary>
        /// This is the read chunk size. ReadDevice reads again whenever a read fills it. A 64-byte
        /// block triggers another read, and a 20-byte block ends the loop.
        /// </summary>
        private const int MaxInputBufSize = 64;
        /// <summary>
        /// This is the gap between device searches, in the units of Run's time argument. The
        /// constructor sets it to 2000.
        /// </summary>
        private int mySearchInterval;
        /// <summary>
        /// Holds the one AT command waiting for its final result. Null means the next queued
        /// command may be sent.
        /// </summary>
        private CmdAt myActiveATCmd;
        private IDevice myDevice;
        private string myDeviceFriendlyName;
        /// <summary>
        /// Counts CheckDevice passes that found serial ports. It is reset only when Search is
        /// entered, and a device is accepted from the second pass on.
        /// </summary>
        private int myDeviceOkCounter;
        private IRas myRas;
        /// <summary>
        /// Holds received text not yet split into lines. Lines are removed from its front by
        /// ExtractString.
        /// </summary>
        private string myRxString;
        /// <summary>
        /// Accumulates elapsed time, and state entry or sending an AT command resets it. It is
        /// compared with the search interval, the 3000 resend delay in Wait, and the active
        /// command's Timeout.
        /// </summary>
        private int myTimeCount;

        internal int SearchInterval
        {
            get { return mySearchInterval; }
        }

        Agency myAgency;
        DataText myCmdAtTextData;
        DataText myCmdIoTextData;
        StateData myState;
        CmdCenterDeviceFoundData myDeviceFound;
        /// <summary>
        /// Set when a device-found notification is raised and cleared once a device is opened. The
        /// second lookup path checks it so that it doesn't notify a second time.
        /// </summary>
        private bool blnFlagInsertNotify;
        /// <summary>
        /// Selects the Ex variants of write and ioctl, and makes the poll skip reading and line
        /// handling. LookForDevice sets it when it opens a device.
        /// </summary>
        private bool myIsEricssonCard;
        internal string DeviceFriendlyName { get { return myDeviceFriendlyName; } set { myDeviceFriendlyName = value; } }

        internal bool IsCardTypeEricsson
        {
            get { return myIsEricssonCard; }
        }

        internal DataText CmdAtData { get { return myCmdAtTextData; } }
        internal DataText CmdIoData { get { return myCmdIoTextData; } }
        internal StateData State { get { return myState; } }
        internal CmdCenterDeviceFoundData CmdDeviceFound { get { return myDeviceFound; } }

        protected int TimeCount { get { return myTimeCount; } set { myTimeCount = value; } }
        protected CmdAt ActiveATCmd { get { return myActiveATCmd; } set { myActiveATCmd = value; } }
        protected string RxString { get { return myRxString; } set { myRxString = value; } }

        /// <summary>
        /// These characters are trimmed from both ends of every extracted line, removing the CR and
        /// LF terminators.
        /// </summary>
        private char[] whiteSpace = new char[] { ' ', '\r', '\n' };

        /// <summary>
        /// ConvertParameters sets this to true when it converted at least one quoted parameter.
        /// WriteDevice and HandleLine use it to publish the UCS2 form. Reads and writes share this
        /// one flag.
        /// </summary>
        bool myUcs2Conversion = false;

        /// <summary>
        /// Taken around changes to myRxString in ChangeState and ExtractString.
        /// </summary>
        private static Object myLock;
        bool useUcs2 = false;
        /// <summary>
        /// enable/disable ucs2 commandconversion
        /// </summary>
        public bool UseUcs2
        {
            get { return useUcs2; }
            set { useUcs2 = value; }
        }

        internal CmdCenter(Agency agency, IDevice device, IRas ras)
        {
            Log.Card("CmdCenter constructor");
            myLock = new Object();

            myRxString = string.Empty;
            myAgency = agency;
            myDevice = device;
            myRas = ras;
            myCmdAtTextData = new DataText();
            myCmdIoTextData = new DataText();
            myState = new StateData();
            mySearchInterval = 2000;
            myDeviceFriendlyName = string.Empty;
            myDeviceFound = new CmdCenterDeviceFoundData();

            // The device delivers read data to OnReadNotification and removal events to
            // OnDeviceRemoval.
            myDevice.SubscribeReadNotification(new ReadDeviceComplete(OnReadNotification));
            myDevice.SubscribeDeviceRemoval(new EventHandler(OnDeviceRemoval));
        }

        internal virtual void Run(int time)
        {
            // Init adds no time. The other states add the tick before their handler runs, so each
            // handler compares the total including this tick.
            switch (myState.State)
            {
                case CmdCenterState.Init:
                    StateInit();
                    break;
                case CmdCenterState.Search:
                    myTimeCount += time;
                    StateSearch();
                    break;
                case CmdCenterState.Active:
                    myTimeCount += time;
                    StateActive();
                    break;
                case CmdCenterState.Wait:
                    myTimeCount += time;
                    StateWait();
                    break;
            }
        }
        protected virtual void NotifyCmdIo(CmdIo io)
        {
            Log.Device(io.InfoString());
            myCmdIoTextData.Notify(io.InfoString());
        }
        internal void ChangeState(CmdCenterState newState)
        {
            // Asking for the current state does nothing, so entry actions such as closing the
            // device, clearing the buffer and notifying run only on a real transition.
            if (newState == myState.State)
            {
                return;
            }
            myState.State = newState;
            switch (myState.State)
            {
                case CmdCenterState.Init:
                    break;
                case CmdCenterState.Search:
                    Log.Card(" ------- CmdCenter Search ------ ");
                    // Entering Search closes the device and drops the active AT command without
                    // completing it. Partial input is discarded under myLock.
                    myDevice.Close();
                    myActiveATCmd = null;
                    lock (myLock)
                    {
                        myRxString = string.Empty;
                    }
                    // Search for device immediately
                    myTimeCount = mySearchInterval;
                    // The counter is reset so that a newly found device must again pass
                    // CheckDevice twice before it is opened.
                    myDeviceOkCounter = 0;
                    myDeviceFriendlyName = string.Empty;
                    myState.Notify(true);
                    break;
                case CmdCenterState.Active:
                    Log.Card(" ------- CmdCenter Active ------ ");
                    // Entering Active restarts the time count.
                    myTimeCount = 0;
                    myState.Notify(true);
                    break;
                case CmdCenterState.Wait:
                    Log.Error("CmdCenter got Parser Busy Error");
                    Log.Card(" ------- CmdCenter Wait ------ ");
                    // Wait starts counting from zero, so StateWait resends the command only after
                    // 3000 have passed.
                    myTimeCount = 0;
                    myState.Notify(true);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Tries two RAS lookups in turn. The first found by FindMcciControlModem must also pass
        /// CheckDevice before any open is attempted. Names containing PC300, MD300 or EC400 are
        /// opened with Open and leave Ericsson mode off. Names containing Ericsson Mobile Platform,
        /// F3507g or 5530 are opened with OpenEx and turn Ericsson mode on. Returns true only after
        /// a successful open has moved the state to Active.
        /// </summary>
        protected bool LookForDevice()
        {
            string devnameemp = RasDevice.FindMcciControlModem(myRas);
            if (!string.IsNullOrEmpty(devnameemp))
            {
                Log.Card("CmdCenter found an GARDETIX MCCI device: " + devnameemp);
                // The device-found notification is raised once, while IsDeviceFound is still
                // false.
                if (!myDeviceFound.IsDeviceFound)
                {
                    blnFlagInsertNotify = true;
                    myDeviceFound.IsDeviceFound = true;
                    myDeviceFound.Notify(true);
                }

                // Returning here also skips the second lookup. On the first pass that finds a
                // device, nothing is opened, and the next search attempt can open it.
                if (!CheckDevice())
                {
                    return false;
                }

                if (devnameemp.Contains("PC300") || devnameemp.Contains("MD300") || devnameemp.Contains("EC400") || devnameemp.Contains("EC400g"))
                {

                    // The \\.\ prefix turns the friendly name into a Win32 device path for the
                    // open call.
                    if (myDevice.Open("\\\\.\\" + devnameemp))
                    {
                        blnFlagInsertNotify = false;
                        myDeviceFriendlyName = devnameemp;
                        Log.Card("CmdCenter Device Opened! " + myDeviceFriendlyName);
                        ChangeState(CmdCenterState.Active);
                        myIsEricssonCard = false;
                        return true;
                    }
                    Log.Warning("CmdCenter failed to open device: " + devnameemp);
                }
                else if (devnameemp.Contains("Ericsson Mobile Platform") || devnameemp.Contains("F3507g") || devnameemp.Contains("5530"))
                {
                    if (myDevice.OpenEx("\\\\.\\" + devnameemp))
                    {
                        blnFlagInsertNotify = false;
                        myDeviceFriendlyName = devnameemp;
                        Log.Card("CmdCenter Device Opened! " + myDeviceFriendlyName);
                        ChangeState(CmdCenterState.Active);
                        myIsEricssonCard = true;
                        return true;
                    }
                    Log.Warning("CmdCenter failed to open device: " + devnameemp);
                }
            }

            string devnamemapi = RasDevice.McciControlDeviceInList(myRas);
            if (!string.IsNullOrEmpty(devnamemapi))
            {
                Log.Card("CmdCenter found an EMP MCCI device: " + devnamemapi);
                // This path has no CheckDevice gate. It skips the notification when the first path
                // has already raised one and no open has cleared the flag since.
                if (!myDeviceFound.IsDeviceFound && !blnFlagInsertNotify)
                {
                    blnFlagInsertNotify = true;
                    myDeviceFound.IsDeviceFound = true;
                    myDeviceFound.Notify(true);
                }

                if (devnamemapi.Contains("PC300") || devnamemapi.Contains("MD300") || devnamemapi.Contains("EC400") || devnamemapi.Contains("EC400g"))
                {

                    if (myDevice.Open("\\\\.\\" + devnamemapi))
                    {
                        blnFlagInsertNotify = false;
                        myDeviceFriendlyName = devnamemapi;
                        Log.Card("CmdCenter Device Opened! " + myDeviceFriendlyName);
                        ChangeState(CmdCenterState.Active);
                        myIsEricssonCard = false;
                        return true;
                    }
                    Log.Warning("CmdCenter failed to open device: " + devnamemapi);
                }
                else if (devnamemapi.Contains("Ericsson Mobile Platform") || devnamemapi.Contains("F3507g") || devnamemapi.Contains("5530"))
                {
                    if (myDevice.OpenEx("\\\\.\\" + devnamemapi))
                    {
                        blnFlagInsertNotify = false;
                        myDeviceFriendlyName = devnamemapi;
                        Log.Card("CmdCenter Device Opened! " + myDeviceFriendlyName);
                        ChangeState(CmdCenterState.Active);
                        myIsEricssonCard = true;
                        return true;
                    }
                    Log.Warning("CmdCenter failed to open device: " + devnamemapi);
                }
            }

            return false;
        }

        protected void StateInit()
        {
            Log.Card("CmdCenter StateInit");
            // One attempt is made at startup. On failure, entering Search sets the time count to
            // the interval, so the next Run searches at once.
            if (!LookForDevice())
            {
                ChangeState(CmdCenterState.Search);
            }
        }

        protected void StateSearch()
        {
            // With the interval at 2000 and Run called every 500, a search happens on every fourth
            // tick after the previous one.
            if (myTimeCount >= mySearchInterval)
            {
                Log.Card("Search");
                myTimeCount = 0;
                // The result is not needed here, because a successful open already changed the
                // state to Active inside LookForDevice.
                LookForDevice();
            }
        }

        protected void StateActive()
        {
            Log.Card("Go");
            if (!myIsEricssonCard)
            {
                ReadDevice();
            }

            // ReadDevice switches to Search when a read fails, which closes the device, so the
            // rest of the tick is skipped.
            if (myState.State != CmdCenterState.Active)
            {
                return;
            }

            if (!myIsEricssonCard)
            {
                ProcessInput();
            }

            // This is the same lock OnReadNotification takes, so timeout checks and sends from the
            // poll never interleave with the read callback.
            lock (CardCore.myLockObject)
            {
                CheckTimeout();
                // The express command goes first. SendExpressCmd handles only Io and Os commands,
                // which complete at once, so myActiveATCmd is still null when the agency's active
                // command is sent.
                if (myActiveATCmd == null)
                {
                    SendExpressCmd(myAgency.GetExpressCmd());
                    SendNextCmd(myAgency.ActiveCmd());
                }
            }
        }

        protected void StateWait()
        {
            Log.Card("Wait");
            if (!myIsEricssonCard)
            {
                ReadDevice();
            }

            // A read failure during Wait moves the state to Search, and the resend is skipped.
            if (myState.State != CmdCenterState.Wait)
            {
                return;
            }

            if (!myIsEricssonCard)
            {
                ProcessInput();
            }

            // The same command is written again every 3000. SendATCmd resets the time count after
            // each write. The wait ends when ParserBusy sees any reply line other than the busy
            // error and returns to Active.
            if (myTimeCount >= 3000 && myActiveATCmd != null)
            {
                SendATCmd(myActiveATCmd);
            }
        }

        /// <summary>
        /// Completes the active command and frees the slot, so the next poll or read callback can
        /// send the following command.
        /// </summary>
        protected virtual void CmdComplete()
        {
            Log.Card("CmdCenter CmdComplete");
            if (myActiveATCmd != null)
            {
                myActiveATCmd.Completed();
            }
            myActiveATCmd = null;
        }

        protected virtual void CheckTimeout()
        {
            // With a Timeout of 5000 and Run called every 1000, the fifth tick after the write
            // reaches 5000. The command is then marked Timeout, given a TIMEOUT response, reported
            // on the AT text data and completed.
            if (myActiveATCmd != null && myTimeCount >= myActiveATCmd.Timeout)
            {
                Log.Error(string.Format(
                    "CmdCenter Timeout {0} for Command: {1} {2}", 
                    myTimeCount, 
                    myActiveATCmd.InfoString(), 
                    myActiveATCmd.Timeout));
                myActiveATCmd.Result = ATCmdResult.Timeout;
                myActiveATCmd.AddResponse("TIMEOUT");
                myCmdAtTextData.Notify(string.Format("TIMEOUT <{0}>\r\n", myActiveATCmd.Command));
                CmdComplete();
            }
        }

        protected virtual void SendNextCmd(Cmd cmd)
        {
            // Commands of any other type are ignored, and a null command means nothing is queued.
            if (cmd != null)
            {
                if (cmd.Type == CmdType.At)
                {
                    SendATCmd(cmd as CmdAt);
                }
                else if (cmd.Type == CmdType.Io)
                {
                    SendIoCmd(cmd as CmdIo);
                }
                else if (cmd.Type == CmdType.Os)
                {
                    SendOsCmd(cmd as CmdOs);
                }
            }
        }

        /// <summary>
        /// Express commands bypass the single AT slot. ExpressCmdComplete is called for every
        /// non-null command, including types that are not sent here.
        /// </summary>
        protected virtual void SendExpressCmd(Cmd cmd)
        {
            if (cmd != null)
            {
                if (cmd.Type == CmdType.Io)
                {
                    SendIoCmd(cmd as CmdIo);
                }
                else if (cmd.Type == CmdType.Os)
                {
                    SendOsCmd(cmd as CmdOs);
                }
                myAgency.ExpressCmdComplete();
            }
        }

        /// <summary>
        /// The ioctl runs synchronously, and BytesRead takes its return value before the command is
        /// reported and completed.
        /// </summary>
        protected virtual void SendIoCmd(CmdIo io)
        {
            if (!myIsEricssonCard)
            {
                io.BytesRead = myDevice.Ioctl(io.Code, io.Input, io.InputLength, io.Output, io.OutputLength);
            }
            else
            {
                io.BytesRead = myDevice.IoctlEx(io.Code, io.Input, io.InputLength, io.Output, io.OutputLength);
            }
            NotifyCmdIo(io);
            io.Completed();
        }

        protected virtual void SendOsCmd(CmdOs os)
        {
            // OS commands involve no device I/O and complete immediately.
            os.Completed();
        }

        protected virtual void SendATCmd(CmdAt at)
        {
            // The command is made active before it is written, so reply lines arriving through the
            // read callback are matched against it.
            myActiveATCmd = at;
            at.ClearResponses();
            Log.Device("TX: " + at.Command);
            WriteDevice(at.Command + at.Terminator);
            // The timeout is measured from the moment of the write.
            myTimeCount = 0;
        }

        /// <summary>
        /// Drains every complete line from the buffer. A +CDS line is joined with the next line by
        /// a comma, and the result is handled as one line. When the next line has not arrived yet,
        /// the header is handled alone with a trailing comma.
        /// </summary>
        protected virtual void ProcessInput()
        {
            string text;
            do
            {
                text = ExtractNextLine();
                // Lines that are empty after trimming, such as a bare CRLF, are skipped. Only a
                // null line, meaning no complete line is left, ends the loop.
                if (text != null && text.Length > 0)
                {
                    
                    string converted = ConvertParameters(text, false, ref myUcs2Conversion);
                    if (converted.StartsWith("+CDS"))
                    {
                        converted = converted + ",";
                        text = ExtractNextLine();
                        if (text != null)
                        {
                            converted += ConvertParameters(text, false, ref myUcs2Conversion);
                        }
                    }
                    HandleLine(converted);
                }
            }
            while (text != null);
        }

        public enum LineType
        {
            Echo,
            Result,
            Tag,
            NoTag,
            Alert,
            Busy,
            Unknown
        }

        // HandleLine tries to find a match
        protected virtual LineType HandleLine(string text)
        {
            // The order of the checks decides the type. Echo is tested before the result, and
            // tagged responses are tested before alerts. Alerts are tested before untagged
            // responses, so unsolicited lines during a command are not stored as its response.
            Log.Card(string.Format("HandleLine: {0}", text));
            if (myActiveATCmd == null)
            {
                // Command isn't waiting for a response
                // So if it is an unsolicited message, handle it
                if (myAgency.HandleAlert(text))
                {
                    Log.Card("HandleLine is Alert <" + text + ">");
                    // UCS2 message returns notification on new line...
                    if (myUcs2Conversion)
                    {
                        myCmdAtTextData.Notify(string.Format("from UCS2: {0}\r\n", text));
                    }
                    return LineType.Alert;
                }
            }
            else
            {
                // Command is waiting for a result, so check first handle
                // the cases that require communication with the Agency, then
                // see if the line completes the command
                if (HandleLineAsEcho(text))
                {
                    return LineType.Echo;
                }
                else if (ParserBusy(text))
                {
                    return LineType.Busy;
                }
                else
                {
                    // UCS2 message returns notification on new line...
                    if (myUcs2Conversion)
                    {
                        myCmdAtTextData.Notify(string.Format("from UCS2: {0}\r\n", text));
                    }
                    // HandleResult decides whether this line is the command's final result. When
                    // it is, the command completes and the slot is freed.
                    if (myActiveATCmd != null && myActiveATCmd.HandleResult(text))
                    {
                        // Result is official end of the command
                        Log.Card("HandleLine is Response <" + text + ">");
                        CmdComplete();
                        return LineType.Result;
                    }
                    else if (HandleLineAsTagResponse(text))
                    {
                        return LineType.Tag;
                    }
                    else if (myAgency.HandleAlert(text))
                    {
                        Log.Card("HandleLine is Alert <" + text + ">");
                        return LineType.Alert;
                    }
                    else if (HandleLineAsNoTagResponse(text))
                    {
                        return LineType.NoTag;
                    }
                }
            }
            // Lines reaching this point are logged and then dropped.
            Log.Error("CmdCenter Can't handle line: " + text);
            return LineType.Unknown;
        }

        private bool ParserBusy(string text)
        {
            // A +CME ERROR: 513 reply while a command is active puts the center in Wait, and
            // StateWait resends the command later.
            if ((myActiveATCmd != null) && text.Equals("+CME ERROR: 513"))
            {
                ChangeState(CmdCenterState.Wait);
                return true;
            }
            // Any other reply received while in Wait returns the state to Active, and the line is
            // then classified normally.
            if (myState.State == CmdCenterState.Wait)
            {
                Log.Card("CmdCenter Got Response while waiting");
                ChangeState(CmdCenterState.Active);
            }
            return false;
        }

        protected bool HandleLineAsNoTagResponse(string text)
        {
            // A line is stored untagged when the command expects no prefix, or once it already has
            // at least one response, such as a continuation after the tagged first line.
            if (myActiveATCmd.Prefix == null || myActiveATCmd.Prefix.Length <= 0 || myActiveATCmd.ResponseCount > 0)
            {
                // See if we can add it as a no tag response
                Log.Card(string.Format("HandleLineAsNoTagResponse <{0}>", text));
                myActiveATCmd.AddResponse(text);
                return true;
            }
            return false;
        }

        protected bool HandleLineAsTagResponse(string text)
        {
            if (text == null)
            {
                return false;
            }
            if (myActiveATCmd.Prefix != null && 
                myActiveATCmd.Prefix.Length > 0 && 
                text.StartsWith(myActiveATCmd.Prefix))
            {
                // With prefix +CSQ, the line "+CSQ: 15,99" is stored as "15,99". The prefix is
                // removed, and then colons and spaces are trimmed from both ends.
                text = text.Substring(myActiveATCmd.Prefix.Length);
                char[] trimmer = { ':', ' ' };
                text = text.Trim(trimmer);
                Log.Card(string.Format("HandleLineAsTagResponse <{0}>", text));
                myActiveATCmd.AddResponse(text);
                return true;
            }
            return false;
        }

        protected bool HandleLineAsEcho(string text)
        {
            // Only an exact match with the command text counts as the modem's echo.
            if (string.Equals(text, myActiveATCmd.Command))
            {
                Log.Card(string.Format("HandleLineAsEcho <{0}>", text));
                return true;
            }
            return false;
        }

        protected void WriteDevice(string text)
        {
            // Outgoing text is converted with toUCS2 set to true. A command containing CSCS is
            // sent unchanged.
            string converted = ConvertParameters(text, true, ref myUcs2Conversion);
            if (myUcs2Conversion)
            {
                myCmdAtTextData.Notify(string.Format("to UCS2: {0}", text));
            }
            if (!myIsEricssonCard)
            {
                // The text goes to the device as ASCII bytes, through Write for polled devices or
                // WriteEx for devices opened with OpenEx.
                myDevice.Write(Utilities.StringToAsciiBytes(converted));
            }
            else
            {
                myDevice.WriteEx(Utilities.StringToAsciiBytes(converted));
            }
        }

        /// <summary>
        /// Read callback used when the port was opened with OpenEx. It appends the data, then
        /// parses, checks for timeout and dispatches, all under the same lock as the poll. Any
        /// exception here is logged, so one bad read does not end the callback.
        /// </summary>
        private void OnReadNotification(object sender, ReadStringEventArgs e)
        {
            try
            {
                byte[] inputBlock;
                string text;
                lock (CardCore.myLockObject)
                {
                    inputBlock = e.ReadString;
                    if (inputBlock != null)
                    {
                        // Extract the text representation of the input
                        text = Utilities.AsciiBytesToString(inputBlock);
                        if (inputBlock.Length > 0)
                        {
                            // Append the input to our buffer
                            Log.Device("RX:\r\n" + text);
                            // NUL characters are trimmed from the ends of each block before it is
                            // appended to the buffer.
                            text = text.Trim(new char[] { '\0' });
                            myRxString += text;
                        }
                        // Line processing and dispatch run even for an empty block, so a callback
                        // with no data can still time out a command or send the next one.
                        ProcessInput();
                        CheckTimeout();
                        if (myActiveATCmd == null)
                        {
                            SendExpressCmd(myAgency.GetExpressCmd());
                            SendNextCmd(myAgency.ActiveCmd());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("CmdCenter read notification failed: " + ex);
            }
        }
        private void OnDeviceRemoval(object sender, EventArgs e)
        {
            lock (CardCore.myLockObject)
            {
                // Removal is handled under the shared lock. Entering Search closes the device and
                // drops the active command.
                ChangeState(CmdCenterState.Search);
            }
        }

        protected bool ReadDevice()
        {
            byte[] inputBlock;
            do
            {
                // Read data from the device
                inputBlock = myDevice.Read(MaxInputBufSize);
                if (inputBlock == null)
                {
                    // Error reading from the device, so attempt to find and reopen it
                    ChangeState(CmdCenterState.Search);
                    return false;
                }

                // Extract the text representation of the input
                string text = Utilities.AsciiBytesToString(inputBlock);
                if (inputBlock.Length > 0)
                {
                    // Append the input to our buffer
                    Log.Device("RX:\r\n" + text);
                    myRxString += text;
                }
            }
            while (inputBlock.Length >= MaxInputBufSize);
            return true;
        }

        // Takes a line of response text and extracts the text up to the line terminator
        protected string ExtractNextLine()
        {
            if (myRxString.Length > 0)
            {
                int i;
                // Adding one turns the index into the length of the line including its LF. When
                // there is no LF, the result is 0.
                i = 1 + myRxString.IndexOf('\n'); 
                if (i > 0)
                {
                    // For example, the buffer "OK\r\n+CSQ" yields "OK" and keeps "+CSQ" for a
                    // later call.
                    return ExtractString(i);
                }
                else
                {
                    // Without an LF, the active command's SpecialResult string can end a line. The
                    // line runs through the end of that string.
                    if (myActiveATCmd != null && myActiveATCmd.SpecialResult != null)
                    {
                        i = myRxString.IndexOf(myActiveATCmd.SpecialResult);
                        if (i >= 0)
                        {
                            return ExtractString(i + myActiveATCmd.SpecialResult.Length);
                        }
                    }
                    // A buffer of more than 200 characters containing neither terminator is
                    // discarded whole.
                    if (myRxString.Length > 200)
                    {
                        myRxString = string.Empty;
                    }
                }
            }
            // A null return means no complete line is buffered yet.
            return null;
        }

        private bool CheckDevice()
        {
            // The check only requires that at least one serial port name exists. The counter is
            // not reset when none is found.
            String[] ports = System.IO.Ports.SerialPort.GetPortNames();
            if (ports.Length > 0)
            {
                myDeviceOkCounter++;
                if (myDeviceOkCounter >= 2)
                {
                    Log.Card("Device is ok!");
                    return true;
                }
                else
                {
                    Log.Card("Ok. But check again to be sure...");
                    return false;
                }
            }
            else
            {
                Log.Card("Device not ok yet!");
                return false;
            }
        }

        private string ExtractString(int length)
        {
            string text = string.Empty;
            lock (myLock)
            {
                text = myRxString.Substring(0, length);
            }
            // The raw line, with its terminators, is published to the AT text data before
            // trimming.
            myCmdAtTextData.Notify(text);
            text = text.Trim(whiteSpace);
            lock (myLock)
            {
                // The buffer keeps only the text after the extracted line.
                myRxString = myRxString.Substring(length);
            }
            return text;
        }
        /// <summary>
        /// Looks for quoted commands and converts them to UCS2/unicode
        /// </summary>
        /// <param name="command"></param>
        /// <param name="toUCS2">true if conversion is to UCS2, false if from UCS2</param>
        /// <param name="conversionExists">set to true if some conversion happened</param>
        /// <returns></returns>
        public string ConvertParameters(string command, bool toUCS2, ref bool conversionExists)
        {
            // When UCS2 is off, the text is returned unchanged, and conversionExists keeps its
            // previous value.
            if (useUcs2)
            {
                int commandPosition = 0;
                bool paranthesisNotClosed = false;
                StringBuilder outputCommand = new StringBuilder();
                conversionExists = false;

                if (toUCS2)
                {
                    if (command.Contains("CSCS")) // forcing CSCS="UCS2" cmd shouldnt be converted to UCS2 hex string
                    {
                        return command;
                    }
                }
                // Text outside quotes is copied as is. The content of each complete quoted pair is
                // encoded or decoded, and both quotes are kept. AT+CMGS="123" becomes AT+CMGS=",
                // followed by the encoded form of 123, and then a closing quote.
                for (;;)
                {
                    // find a quote before start of command
                    while (commandPosition < command.Length && command[commandPosition] != '\"' && !paranthesisNotClosed)
                    {
                        outputCommand.Append(command[commandPosition++]);
                    }

                    // there was quote not closed before we reached end og the command
                    if (commandPosition == command.Length)
                    {
                        // Reaching the end of the text outside a quote ends the scan after this
                        // pass.
                        paranthesisNotClosed = true;
                    }

                    // now find quote after the start of the command
                    if (!paranthesisNotClosed && command[commandPosition] == '\"')
                    {
                        StringBuilder commandParamater = new StringBuilder();
                        outputCommand.Append(command[commandPosition++]);
                        while (commandPosition < command.Length &&
                            command[commandPosition] != '\"' && !paranthesisNotClosed)
                        {
                            commandParamater.Append(command[commandPosition++]);
                        }

                        // there was quote not closed before we reached end og the command
                        if (commandPosition == command.Length)
                        {
                            // When the closing quote is missing, the opening quote and the
                            // remaining text are appended without conversion.
                            paranthesisNotClosed = true;
                            outputCommand.Append(commandParamater);
                        }

                        // the command seems to be ok - encode it
                        if (!paranthesisNotClosed && command[commandPosition] == '\"')
                        {
                            string encoded;
                            // convert the edited text to ucs2/unicode
                            if (toUCS2)
                            {
                                encoded = Utilities.EncodeCommandParameter(commandParamater.ToString());
                                conversionExists = true;
                                Log.Card(string.Format("toUCS2:Input={0}\r\nOutput={1}", commandParamater.ToString(), encoded));
                            }
                            else 
                            {
                                encoded = Utilities.DecodeResponseParameter(commandParamater.ToString());
                                conversionExists = true;
                                Log.Card(string.Format("fromUCS2:Input={0}\r\nOutput={1}", commandParamater.ToString(), encoded));
                            }
                            outputCommand.Append(encoded);
                            // The closing quote is copied, and scanning continues after it for the
                            // next quoted parameter.
                            outputCommand.Append(command[commandPosition++]);
                        }
                    }
                    // until all commands have been processed    
                    if (paranthesisNotClosed)
                        break;
                }
                return outputCommand.ToString();
            }
            else
            {
                return command;
            }
        }
    }
}
