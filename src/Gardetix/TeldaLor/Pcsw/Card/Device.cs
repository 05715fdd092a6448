using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    public delegate void ReadDeviceComplete(object sender, ReadStringEventArgs e);

    /// <summary>
    /// Driver calls of the card's control port.
    /// </summary>
    public enum DeviceIoctlCode
    {
        QueryShortVersion,
        SetFunctionFull,
        SetFunctionMinimal,
        GprsConnectEx,
        GprsDisconnect,
        GprsQueryStatistics
    }

    /// <summary>
    /// The card's control port as its driver offers it; the caller hands it in. Open and Read
    /// serve the polled cards, OpenEx, WriteEx, IoctlEx and the read notification the others.
    /// </summary>
    public interface IDevice
    {
        bool Open(string name);
        bool OpenEx(string name);
        void Close();

        /// <summary>Up to count bytes, none when nothing waits; null when the port is lost.</summary>
        byte[] Read(int count);
        void Write(byte[] data);
        void WriteEx(byte[] data);

        /// <summary>Bytes written to output, -1 when the call failed.</summary>
        int Ioctl(DeviceIoctlCode code, IntPtr input, int inputLength, IntPtr output, int outputLength);
        int IoctlEx(DeviceIoctlCode code, IntPtr input, int inputLength, IntPtr output, int outputLength);

        string[] Version();
        void SubscribeReadNotification(ReadDeviceComplete handler);
        void SubscribeDeviceRemoval(EventHandler handler);
    }

    /// <summary>
    /// The host's remote access service, which lists the dial-up devices.
    /// </summary>
    public interface IRas
    {
        RasDevice[] GetDevices();
    }

    /// <summary>
    /// The GPS port of the card.
    /// </summary>
    public interface IGpsDevice
    {
        bool Open();
        void Close();
    }

    /// <summary>
    /// A device as the remote access service lists it, and the searches for the card's MCCI
    /// control device among them.
    /// </summary>
    public class RasDevice
    {
        private const string Mcci = "MCCI";
        private const string ModemType = "modem";

        private string myName;
        private string myDeviceType;

        public RasDevice(string name, string deviceType)
        {
            myName = name;
            myDeviceType = deviceType;
        }

        public string Name { get { return myName; } }
        public string DeviceType { get { return myDeviceType; } }

        /// <summary>
        /// Name of the first MCCI device listed as a modem, or null.
        /// </summary>
        public static string FindMcciControlModem(IRas ras)
        {
            foreach (RasDevice device in ras.GetDevices())
            {
                if (device.Name.Contains(Mcci) && string.Equals(device.DeviceType, ModemType, StringComparison.OrdinalIgnoreCase))
                {
                    return device.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Name of the first MCCI device of any type, or null.
        /// </summary>
        public static string McciControlDeviceInList(IRas ras)
        {
            foreach (RasDevice device in ras.GetDevices())
            {
                if (device.Name.Contains(Mcci))
                {
                    return device.Name;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// An IPv4 address in network order as the driver takes it; empty or invalid text gives 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IpAddress
    {
        public uint Address;

        public IpAddress(string text)
        {
            IPAddress parsed;
            Address = 0;
            if (!string.IsNullOrEmpty(text) && IPAddress.TryParse(text, out parsed))
            {
                Address = BitConverter.ToUInt32(parsed.GetAddressBytes(), 0);
            }
        }
    }

    /// <summary>
    /// Input of the GprsConnectEx driver call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ConnectParametersPC300
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DialString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Password;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Apn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Account;
        public uint Flags;
        public IpAddress IpAddress;
        public IpAddress Dns;
        public IpAddress AltDns;
        public int AuthenticationProtocols;

        public ConnectParametersPC300(string dialString, string userName, string password, string apn, string account,
            uint flags, IpAddress ipAddress, IpAddress dns, IpAddress altDns, int authenticationProtocols)
        {
            DialString = dialString;
            UserName = userName;
            Password = password;
            Apn = apn;
            Account = account;
            Flags = flags;
            IpAddress = ipAddress;
            Dns = dns;
            AltDns = altDns;
            AuthenticationProtocols = authenticationProtocols;
        }
    }
}
