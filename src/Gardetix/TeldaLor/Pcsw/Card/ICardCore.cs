namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// The parts of the core that its agents and systems reach back to.
    /// </summary>
    public interface ICardCore
    {
        SystemStartup Startup { get; }
        SystemHardware Hardware { get; }
        int LastCfunSent { get; set; }
    }

    /// <summary>
    /// A way of making the packet connection.
    /// </summary>
    internal interface IConnect
    {
        void Connect(string apn, string userName, string password, string DNS, string AltDNS, string IPAddress,
            int authenticationProtocols, bool enableHeaderCompression, bool enableDataCompression);
        void Disconnect();
    }
}
