// Stand-in for the wireless modem card, its driver and the host's remote access service (RAS).
// It is not the hardware: it answers the AT commands and driver calls that the card library sends
// as a 3GPP TS 27.007 modem with the vendor replies the library's parsers read, from the state its
// caller sets, and sends the unsolicited lines a modem sends when that state changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Gardetix.TeldaLor.Pcsw.Card;

namespace Modem.StandIn
{
    /// <summary>
    /// An operator in reach: +COPS stat 0 unknown, 1 available, 2 current, 3 forbidden. A negative
    /// Act is left out of the +COPS? reply, as on modems that do not report it.
    /// </summary>
    public class Operator
    {
        public string Long, Short, Numeric;
        public int Status, Act = 2;

        public Operator(string longName, string shortName, string numeric, int status)
        {
            Long = longName;
            Short = shortName;
            Numeric = numeric;
            Status = status;
        }
    }

    public class ModemStandIn : IDevice, IRas, IGpsDevice
    {
        private readonly object myLock = new object();
        private readonly StringBuilder myInput = new StringBuilder();
        private readonly List<byte> myOutput = new List<byte>();
        private readonly AutoResetEvent myOutputReady = new AutoResetEvent(false);
        private ReadDeviceComplete myReadHandler;
        private EventHandler myRemovalHandler;
        private Thread myDeliveryThread;
        private bool myOpen, myOpenEx, myEcho = true, myUcs2, myE2nap, myE2cfun;
        private int myCopsFormat;
        private int myConnectionState;
        private DateTime myConnectedAt;

        // Card and driver
        public string FriendlyName = "MCCI PC300 Modem";
        public string RasDeviceType = "wwan";
        public string DriverVersion = "4.1.2.0";
        public string Manufacturer = "Modem stand-in", Model = "PC300", Firmware = "R3C02", Serial = "354000000000001";
        public string BuildDate = "2009-02-11 14:02", HardwareRevision = "R1A";
        public bool Removed;

        // SIM
        public string Pin = "1234", Puk = "12345678", Imsi = "240011234567890", OwnNumber = "+46701234567";
        public bool SimInserted = true, PinRequired, PinLockEnabled = true;
        public int PinRetries = 3, PukRetries = 10, Pin2Retries = 3, Puk2Retries = 10;

        // Radio and network
        public int Cfun = 1, WDisable;
        public int Registration = 1;
        /// <summary>+CREG reporting mode the card keeps in its profile; AT+CREG=n changes it.</summary>
        public int CregMode;
        public string Lac = "00C3", CellId = "0000A1B2";
        public List<Operator> Operators = new List<Operator>
        {
            new Operator("Telia Mobile", "Telia", "24001", 2),
            new Operator("Tele2 Sverige", "Tele2", "24007", 1),
        };
        public int SelectionMode;
        public int GsmRat, UmtsRat = 2;
        public int DownlinkKbps = 7200;
        public int Csq = 15, Bars = 3;
        public bool Attached = true;
        public List<string> Preferred = new List<string> { "24001", "24007" };
        public Dictionary<string, string> OperatorNames = new Dictionary<string, string> { { "24001", "Telia" }, { "24007", "Tele2" }, { "24008", "Telenor" } };

        // Call forwarding: reason (0 unconditional, 1 busy, 2 no reply, 3 not reachable) to class to number.
        public Dictionary<int, Dictionary<int, string>> Forwarding = new Dictionary<int, Dictionary<int, string>>();
        public int ForwardingBusyAnswers;

        // Packet connection
        public bool RefuseConnect;
        public string Address = "10.64.12.7";
        public string LastError = "SM26 Insufficient resources";
        public ulong RxBytes, TxBytes;
        public ConnectParametersPC300 LastConnect;
        /// <summary>APN of the last connect, decoded when the card is in UCS2.</summary>
        public string LastApn;

        // Faults
        public HashSet<string> Unanswered = new HashSet<string>();
        /// <summary>Commands, by their start, that get +CME ERROR with the code.</summary>
        public ConcurrentDictionary<string, int> Refused = new ConcurrentDictionary<string, int>();
        public int BusyAnswers;
        public string BusyCommand = "AT";

        private readonly List<string> myCommands = new List<string>();

        /// <summary>Every AT command written, in order (a copy, as the card core keeps writing).</summary>
        public List<string> Commands
        {
            get { lock (myLock) return new List<string>(myCommands); }
        }

        public int ConnectionState { get { return myConnectionState; } }
        public bool IsOpen { get { return myOpen; } }

        #region IRas and IGpsDevice

        public RasDevice[] GetDevices()
        {
            return Removed ? new RasDevice[0] : new[] { new RasDevice(FriendlyName, RasDeviceType) };
        }

        public bool GpsOpen;
        bool IGpsDevice.Open()
        {
            GpsOpen = true;
            return true;
        }
        void IGpsDevice.Close() { GpsOpen = false; }

        #endregion

        #region IDevice

        public bool Open(string name) { return OpenPort(name, false); }
        public bool OpenEx(string name) { return OpenPort(name, true); }

        private bool OpenPort(string name, bool ex)
        {
            if (Removed || name != "\\\\.\\" + FriendlyName)
            {
                return false;
            }
            lock (myLock)
            {
                myOpen = true;
                myOpenEx = ex;
                myOutput.Clear();
                myInput.Length = 0;
            }
            if (ex)
            {
                myDeliveryThread = new Thread(Deliver) { IsBackground = true, Name = "ModemStandIn read" };
                myDeliveryThread.Start();
            }
            return true;
        }

        public void Close()
        {
            lock (myLock)
            {
                myOpen = false;
                myOutputReady.Set();
            }
        }

        public byte[] Read(int count)
        {
            lock (myLock)
            {
                if (Removed || !myOpen)
                {
                    return null;
                }
                int n = Math.Min(count, myOutput.Count);
                byte[] block = myOutput.GetRange(0, n).ToArray();
                myOutput.RemoveRange(0, n);
                return block;
            }
        }

        public void Write(byte[] data) { Receive(data); }
        public void WriteEx(byte[] data) { Receive(data); }

        public string[] Version()
        {
            return new[] { DriverVersion + " Driver" };
        }

        public void SubscribeReadNotification(ReadDeviceComplete handler) { myReadHandler += handler; }
        public void SubscribeDeviceRemoval(EventHandler handler) { myRemovalHandler += handler; }

        public int Ioctl(DeviceIoctlCode code, IntPtr input, int inputLength, IntPtr output, int outputLength)
        {
            return DriverCall(code, input, output, outputLength);
        }

        public int IoctlEx(DeviceIoctlCode code, IntPtr input, int inputLength, IntPtr output, int outputLength)
        {
            return DriverCall(code, input, output, outputLength);
        }

        #endregion

        /// <summary>The card is pulled out: the port fails and the driver reports the removal.</summary>
        public void Remove()
        {
            Removed = true;
            Close();
            EventHandler handler = myRemovalHandler;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void SetRegistration(int status)
        {
            lock (myLock)
            {
                Registration = status;
                // Each call sends +CREG, even when the status has not changed, whereas a 27.007
                // modem sends it only when the registration status (or, in mode 2, the cell)
                // changes.
                if (CregMode > 0) Unsolicited("+CREG: " + status + AreaAndCell());
            }
        }

        /// <summary>The card sends a line by itself, e.g. a status report ahead of its PDU line.</summary>
        public void Report(string text)
        {
            lock (myLock)
            {
                Unsolicited(text);
            }
        }

        public void SetSignal(int csq, int bars)
        {
            lock (myLock)
            {
                Csq = csq;
                Bars = bars;
                // +CIEV is sent whenever the port is open, whereas a 27.007 modem sends it only
                // after AT+CMER enables indicator reports; AT+CMER itself gets ERROR from this
                // stub.
                Unsolicited("+CIEV: 2," + bars);
            }
        }

        /// <summary>The card changes its function level by itself, e.g. the radio switch.</summary>
        public void SetFunction(int level, int wDisable)
        {
            lock (myLock)
            {
                Cfun = level;
                WDisable = wDisable;
                if (myE2cfun) Unsolicited("*E2CFUN: " + level + "," + wDisable);
            }
        }

        private int DriverCall(DeviceIoctlCode code, IntPtr input, IntPtr output, int outputLength)
        {
            lock (myLock)
            {
                if (Removed || !myOpen) return -1;
                switch (code)
                {
                    case DeviceIoctlCode.QueryShortVersion:
                        byte[] text = Encoding.ASCII.GetBytes(DriverVersion + "\0");
                        int n = Math.Min(text.Length, outputLength);
                        Marshal.Copy(text, 0, output, n);
                        return n;
                    case DeviceIoctlCode.SetFunctionFull:
                        Cfun = 1;
                        return 0;
                    case DeviceIoctlCode.SetFunctionMinimal:
                        Cfun = 4;
                        return 0;
                    case DeviceIoctlCode.GprsConnectEx:
                        LastConnect = (ConnectParametersPC300)Marshal.PtrToStructure(input, typeof(ConnectParametersPC300));
                        LastApn = myUcs2 ? DecodeQuoted("\"" + LastConnect.Apn + "\"").Trim('"') : LastConnect.Apn;
                        if (RefuseConnect || !Attached || Registration != 1 && Registration != 5) return -1;
                        SetConnection(2);
                        SetConnection(1);
                        return 0;
                    case DeviceIoctlCode.GprsDisconnect:
                        if (myConnectionState == 0) return -1;
                        SetConnection(0);
                        return 0;
                    case DeviceIoctlCode.GprsQueryStatistics:
                        if (myConnectionState != 1) return -1;
                        ulong ms = (ulong)(DateTime.Now - myConnectedAt).TotalMilliseconds;
                        long[] counters = { (long)TxBytes, (long)RxBytes, (long)TxBytes / 1000, (long)RxBytes / 1000, 0, (long)ms };
                        Marshal.Copy(counters, 0, output, counters.Length);
                        return counters.Length * 8;
                }
                return -1;
            }
        }

        private void SetConnection(int state)
        {
            myConnectionState = state;
            if (state == 1) myConnectedAt = DateTime.Now;
            if (myE2nap) Unsolicited("*E2NAP: " + state);
        }

        #region AT commands

        private void Receive(byte[] data)
        {
            lock (myLock)
            {
                if (Removed || !myOpen) return;
                myInput.Append(Encoding.ASCII.GetString(data));
                string buffer = myInput.ToString();
                int end;
                while ((end = buffer.IndexOf('\r')) >= 0)
                {
                    string line = buffer.Substring(0, end);
                    buffer = buffer.Substring(end + 1);
                    if (line.Length > 0) Execute(line);
                }
                myInput.Length = 0;
                myInput.Append(buffer);
            }
        }

        private void Execute(string line)
        {
            myCommands.Add(line);
            if (myEcho) Emit(line + "\r");
            if (Unanswered.Any(line.StartsWith)) return;
            if (BusyAnswers > 0 && line.StartsWith(BusyCommand))
            {
                BusyAnswers--;
                Cme(513);
                return;
            }
            foreach (var refused in Refused)
            {
                if (line.StartsWith(refused.Key))
                {
                    Cme(refused.Value);
                    return;
                }
            }
            string command = myUcs2 && !line.Contains("CSCS") ? DecodeQuoted(line) : line;
            string name = command, args = null;
            int i = command.IndexOfAny(new[] { '=', '?' });
            if (i >= 0)
            {
                name = command.Substring(0, i);
                args = command.Substring(i);
            }
            Answer(name.ToUpperInvariant(), args);
        }

        // A command answered with data or nothing breaks to the final OK; one answered otherwise returns.
        private void Answer(string name, string args)
        {
            string[] p = args != null && args.StartsWith("=") ? Fields(args.Substring(1)) : new string[0];
            bool read = args == "?", test = args == "=?";
            switch (name)
            {
                // These commands get OK whatever their arguments, which are not stored, and their
                // read forms give no value; on a 27.007 modem, AT+CMGF? reports the message format
                // and AT+CGDCONT? reports the defined contexts.
                case "AT": case "ATV1": case "AT+CRC": case "AT+CLIP": case "AT+CMGF": case "AT+CNMI": case "AT+CGDCONT":
                case "AT+CMEE": case "AT*E2RESET":
                    break;
                case "ATE1": case "ATE0":
                    myEcho = name == "ATE1";
                    break;
                case "AT+CSCS":
                    // Any set value other than UCS2 selects GSM. Even the test form AT+CSCS=?
                    // does, because its field is "?". A 27.007 modem lists its character sets for
                    // the test form and refuses any set it does not support.
                    if (read)
                        Line("+CSCS: \"" + (myUcs2 ? "UCS2" : "GSM") + "\"");
                    else
                        myUcs2 = p.Length > 0 && p[0] == "UCS2";
                    break;
                case "AT+CGMI":
                    Line(Manufacturer);
                    break;
                case "AT+CGMM":
                    Line(Model);
                    break;
                case "AT+CGMR":
                    Line(Firmware);
                    break;
                case "AT+CGSN":
                    Line(Serial);
                    break;
                case "AT*EVER":
                    Line("*EVER: Build Date " + BuildDate);
                    Line("Hardware Revision " + HardwareRevision);
                    break;
                case "AT+CFUN":
                    if (read)
                    {
                        Line("+CFUN: " + Cfun);
                        break;
                    }
                    int level;
                    // Any integer level is taken and a second reset field is ignored, while a real
                    // modem refuses levels it does not support.
                    if (p.Length > 0 && int.TryParse(p[0], out level))
                    {
                        Ok();
                        SetFunction(level, WDisable);
                        return;
                    }
                    Error();
                    return;
                case "AT*E2CFUN":
                    if (read)
                        Line("*E2CFUN: " + Cfun + "," + WDisable);
                    else
                        myE2cfun = p.Length > 0 && p[0] == "1";
                    break;
                case "AT*E2NAP":
                    myE2nap = p.Length > 0 && p[0] == "1";
                    break;
                case "AT*ENAP":
                    if (p.Length > 0 && p[0] == "0" && myConnectionState != 0) SetConnection(0);
                    break;
                case "AT+CPIN":
                    Cpin(read, p);
                    return;
                case "AT*EPIN":
                    if (!SimInserted)
                    {
                        Cme(10);
                        return;
                    }
                    Line(string.Format("*EPIN: {0},{1},{2},{3}", PinRetries, PukRetries, Pin2Retries, Puk2Retries));
                    break;
                case "AT+CLCK":
                    // Every AT+CLCK form answers the SIM PIN lock state and changes nothing,
                    // whatever its facility, mode or password; in 27.007 only mode 2 queries,
                    // while modes 0 and 1 unlock and lock.
                    Line("+CLCK: " + (PinLockEnabled ? 1 : 0));
                    break;
                case "AT+CIMI":
                    if (!SimReady())
                        return;
                    Line(Imsi);
                    break;
                case "AT+CNUM":
                    if (!SimReady())
                        return;
                    Line("+CNUM: " + Q("") + "," + Q(OwnNumber) + ",145");
                    break;
                case "AT+CREG":
                    if (read)
                        Line("+CREG: " + CregMode + "," + (RadioOn() ? Registration : 0) + AreaAndCell());
                    else if (p.Length > 0)
                        int.TryParse(p[0], out CregMode);
                    break;
                case "AT+COPS":
                    Cops(read, test, p);
                    return;
                case "AT*ERINFO":
                    Line("*ERINFO: 0," + GsmRat + "," + UmtsRat);
                    break;
                case "AT*MRINFO":
                    Line("*MRINFO: " + GsmRat + "," + UmtsRat);
                    break;
                case "AT+CGEQNEG":
                    Line("+CGEQNEG: 1,2,384," + DownlinkKbps + ",0,0,0,1500");
                    break;
                case "AT+CSQ":
                    // The bit error rate is always 99, "not known".
                    Line("+CSQ: " + Csq + ",99");
                    break;
                case "AT+CIND":
                    Line("+CIND: 5," + Bars + "," + (Registered() ? 1 : 0) + ",0,0,0,0,0");
                    break;
                case "AT+CGATT":
                    if (read)
                    {
                        Line("+CGATT: " + (Attached ? 1 : 0));
                        break;
                    }
                    if (!Registered())
                    {
                        Cme(30);
                        return;
                    }
                    Attached = p.Length > 0 && p[0] == "1";
                    break;
                case "AT+CCFC":
                    Ccfc(p);
                    return;
                case "AT+COPN":
                    foreach (var pair in OperatorNames) Line("+COPN: " + Q(pair.Key) + "," + Q(pair.Value));
                    break;
                case "AT+CPOL":
                    Cpol(read, p);
                    return;
                case "AT+CGPADDR":
                    Line("+CGPADDR: 1,\"" + (myConnectionState == 1 ? Address : "0.0.0.0") + "\"");
                    break;
                case "AT+CEER":
                    Line("+CEER: " + LastError);
                    break;
                default:
                    Error();
                    return;
            }
            Ok();
        }

        private void Cpin(bool read, string[] p)
        {
            if (!SimInserted)
            {
                Cme(10);
                return;
            }
            if (read)
            {
                Line("+CPIN: " + (PukRetries == 0 ? "SIM PUK" : PinRetries == 0 ? "SIM PUK" : PinRequired ? "SIM PIN" : "READY"));
                Ok();
                return;
            }
            if (p.Length == 2)
            {
                if (p[0] == Puk)
                {
                    PukRetries = 10;
                    PinRetries = 3;
                    Pin = p[1];
                    PinRequired = false;
                    Ok();
                    return;
                }
                PukRetries--;
                Cme(16);
                return;
            }
            if (p.Length == 1 && PinRequired && PinRetries > 0)
            {
                if (p[0] == Pin)
                {
                    PinRetries = 3;
                    PinRequired = false;
                    Ok();
                    return;
                }
                PinRetries--;
                Cme(16);
                return;
            }
            Cme(3);
        }

        private void Cops(bool read, bool test, string[] p)
        {
            // In 27.007 the read form with no operator selected still answers with just the mode.
            // This stub instead refuses both the read and test forms with +CME ERROR 30 while it
            // is not registered.
            if (!Registered() && (read || test))
            {
                Cme(30);
                return;
            }
            Operator current = CurrentOperator();
            if (read)
            {
                if (current == null)
                {
                    Line("+COPS: " + SelectionMode);
                    Ok();
                    return;
                }
                string oper = myCopsFormat == 0 ? current.Long : myCopsFormat == 1 ? current.Short : current.Numeric;
                Line("+COPS: " + SelectionMode + "," + myCopsFormat + "," + Q(oper) + (current.Act < 0 ? "" : "," + current.Act));
                Ok();
                return;
            }
            if (test)
            {
                StringBuilder list = new StringBuilder("+COPS: ");
                foreach (Operator o in Operators)
                {
                    list.Append("(" + o.Status + "," + Q(o.Long) + "," + Q(o.Short) + "," + Q(o.Numeric) + "," + o.Act + "),");
                }
                Line(list + ",(0,1,3,4),(0,1,2)");
                Ok();
                return;
            }
            int mode;
            if (p.Length == 0 || !int.TryParse(p[0], out mode))
            {
                Error();
                return;
            }
            if (mode == 3)
            {
                int.TryParse(p.Length > 1 ? p[1] : "0", out myCopsFormat);
                Ok();
                return;
            }
            if (mode == 1 || mode == 4)
            {
                // The operator is matched by numeric code only, whatever format the second field
                // names, where 27.007 reads <oper> in that format. Mode 4 fails like mode 1 here,
                // while 27.007 falls back to automatic selection when the manual choice fails.
                Operator wanted = p.Length > 2 ? OperatorNumbered(p[2]) : null;
                if (wanted == null || wanted.Status == 3)
                {
                    Cme(wanted == null ? 32 : 31);
                    return;
                }
                if (current != null) current.Status = 1;
                wanted.Status = 2;
            }
            // Modes 0 and 2 only record the mode; the current operator and Registration stay as
            // they are, though 27.007 mode 2 deregisters from the network.
            SelectionMode = mode;
            Ok();
        }

        // The operator registered on (status 2), if any.
        private Operator CurrentOperator()
        {
            foreach (Operator o in Operators)
            {
                if (o.Status == 2) return o;
            }
            return null;
        }

        private Operator OperatorNumbered(string numeric)
        {
            foreach (Operator o in Operators)
            {
                if (o.Numeric == numeric) return o;
            }
            return null;
        }

        // AT+CCFC=reason,mode[,number[,type[,class]]]: mode 0 disable, 1 enable, 2 query, 3 register, 4 erase.
        private void Ccfc(string[] p)
        {
            int reason, mode, cls = 7;
            if (p.Length < 2 || !int.TryParse(p[0], out reason) || !int.TryParse(p[1], out mode))
            {
                Error();
                return;
            }
            if (ForwardingBusyAnswers > 0)
            {
                ForwardingBusyAnswers--;
                Cme(14);
                return;
            }
            if (p.Length > 4) int.TryParse(p[4], out cls);
            Dictionary<int, string> numbers;
            if (!Forwarding.TryGetValue(reason, out numbers)) Forwarding[reason] = numbers = new Dictionary<int, string>();
            if (mode == 2)
            {
                // The query lists classes 1, 2 and 4 even when the command names a single class.
                foreach (int c in new[] { 1, 2, 4 })
                {
                    string number;
                    if (numbers.TryGetValue(c, out number)) Line("+CCFC: 1," + c + "," + Q(number) + ",145");
                    else Line("+CCFC: 0," + c);
                }
                Ok();
                return;
            }
            foreach (int c in new[] { 1, 2, 4 })
            {
                if ((cls & c) == 0) continue;
                // Disable (0) drops the number just as erase (4) does, and enable (1) stores it
                // just as register (3) does; in 27.007 a disabled forwarding keeps its registered
                // number.
                if (mode == 1 || mode == 3) numbers[c] = p.Length > 2 ? p[2] : "";
                else numbers.Remove(c);
            }
            Ok();
        }

        private void Cpol(bool read, string[] p)
        {
            if (!SimReady()) return;
            if (read)
            {
                // Entries always come in numeric format 2, and AT+CPOL=index,format, which only
                // sets the format, changes nothing.
                for (int i = 0; i < Preferred.Count; i++) Line("+CPOL: " + (i + 1) + ",2," + Q(Preferred[i]));
                Ok();
                return;
            }
            int index;
            if (p.Length == 0 || !int.TryParse(p[0], out index))
            {
                Ok();
                return;
            }
            if (p.Length == 1)
            {
                if (index <= Preferred.Count) Preferred.RemoveAt(index - 1);
            }
            else if (p.Length > 2)
            {
                if (index <= Preferred.Count) Preferred[index - 1] = p[2];
                else Preferred.Add(p[2]);
            }
            Ok();
        }

        private bool SimReady()
        {
            if (!SimInserted)
            {
                Cme(10);
                return false;
            }
            if (PinRequired)
            {
                Cme(11);
                return false;
            }
            return true;
        }

        // ",area,cell" of a +CREG report: only in mode 2 and while registered.
        private string AreaAndCell()
        {
            return CregMode == 2 && Registered() ? "," + Q(Lac) + "," + Q(CellId) : "";
        }

        private bool Registered()
        {
            return (Registration == 1 || Registration == 5) && RadioOn();
        }

        private bool RadioOn()
        {
            return Cfun != 0 && Cfun != 4;
        }

        #endregion

        #region Text

        // The quoted fields lose their quotes; other fields keep their text.
        private static string[] Fields(string text)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    continue;
                }
                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString().Trim());
                    field.Length = 0;
                    continue;
                }
                field.Append(c);
            }
            fields.Add(field.ToString().Trim());
            return fields.ToArray();
        }

        private string Q(string text)
        {
            if (!myUcs2) return "\"" + text + "\"";
            StringBuilder hex = new StringBuilder("\"");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(text))
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.Append('"').ToString();
        }

        private static string DecodeQuoted(string line)
        {
            string[] parts = line.Split('"');
            for (int i = 1; i < parts.Length; i += 2)
            {
                string hex = parts[i];
                if (hex.Length % 4 != 0 || !hex.All(Uri.IsHexDigit)) continue;
                byte[] bytes = new byte[hex.Length / 2];
                for (int j = 0; j < bytes.Length; j++) bytes[j] = Convert.ToByte(hex.Substring(j * 2, 2), 16);
                parts[i] = Encoding.BigEndianUnicode.GetString(bytes);
            }
            return string.Join("\"", parts);
        }

        private void Line(string text) { Emit("\r\n" + text + "\r\n"); }
        private void Ok() { Line("OK"); }
        private void Error() { Line("ERROR"); }
        private void Cme(int code) { Line("+CME ERROR: " + code); }

        private void Unsolicited(string text)
        {
            if (myOpen && !Removed) Line(text);
        }

        private void Emit(string text)
        {
            myOutput.AddRange(Encoding.ASCII.GetBytes(text));
            myOutputReady.Set();
        }

        // The read callback of an OpenEx port runs on the driver's own thread.
        private void Deliver()
        {
            while (true)
            {
                myOutputReady.WaitOne(100);
                byte[] block;
                lock (myLock)
                {
                    if (!myOpen || Removed || !myOpenEx) return;
                    block = myOutput.ToArray();
                    myOutput.Clear();
                }
                ReadDeviceComplete handler = myReadHandler;
                if (block.Length > 0 && handler != null) handler(this, new ReadStringEventArgs(block));
            }
        }

        #endregion
    }
}
