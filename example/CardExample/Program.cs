using System;
using System.Threading;
using Gardetix.TeldaLor.Pcsw.Card;
using Modem.StandIn;

namespace CardExample
{
    /// <summary>
    /// Does the host's part: hands the modem stand-in to the card core, starts it, prints what
    /// the card reports, sends one AT command, then stops.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            ModemStandIn modem = new ModemStandIn();
            CardCore card = new CardCore(modem, modem);
            card.SetUcs2State(true);
            card.Start();

            bool ok = WaitFor(() => card.Startup.Identity.IsValid && card.Startup.Communicating.DriverVersion != null);
            Console.WriteLine("Card found: " + card.Startup.CardFound.IsFound);
            Console.WriteLine("Inserted: " + card.Startup.Inserted.IsInserted);
            Console.WriteLine("Communicating: " + card.Startup.Communicating.IsCommunicating + ", driver " + card.Startup.Communicating.DriverVersion);
            Console.WriteLine("Identity: " + card.Startup.Identity.FriendlyName + ", " + card.Startup.Identity.Type + " " + card.Startup.Identity.Model);

            string reply = null;
            card.SendATCmd("AT+CGMI", 5000, (sender, e) => reply = e.Text);
            ok &= WaitFor(() => reply != null);
            Console.WriteLine("AT+CGMI: " + (reply ?? "").Trim().Replace("\r\n", " | "));
            Console.WriteLine("Version: " + string.Join(", ", card.Version()));

            card.Stop();
            Console.WriteLine("Stopped: " + !card.IsRunning);
            return ok ? 0 : 1;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
