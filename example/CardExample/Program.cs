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
        private static CardCore ourCard;
        private static string ourReply;

        private static int Main()
        {
            ModemStandIn modem = new ModemStandIn();
            CardCore card = new CardCore(modem, modem);
            ourCard = card;
            card.SetUcs2State(true);
            card.Start();

            bool ok = WaitFor(new Func<bool>(IsIdentified));
            Console.WriteLine("Card found: " + card.Startup.CardFound.IsFound);
            Console.WriteLine("Inserted: " + card.Startup.Inserted.IsInserted);
            Console.WriteLine("Communicating: " + card.Startup.Communicating.IsCommunicating + ", driver " + card.Startup.Communicating.DriverVersion);
            Console.WriteLine("Identity: " + card.Startup.Identity.FriendlyName + ", " + card.Startup.Identity.Type + " " + card.Startup.Identity.Model);

            card.SendATCmd("AT+CGMI", 5000, new EventHandler<CardTextEventArgs>(OnReply));
            ok &= WaitFor(new Func<bool>(HasReply));
            // A null reply prints as empty, and CRLF breaks are joined with " | " so the reply
            // prints on one line.
            Console.WriteLine("AT+CGMI: " + (ourReply ?? "").Trim().Replace("\r\n", " | "));
            Console.WriteLine("Version: " + string.Join(", ", card.Version()));

            card.Stop();
            Console.WriteLine("Stopped: " + !card.IsRunning);
            return ok ? 0 : 1;
        }

        private static bool IsIdentified()
        {
            return ourCard.Startup.Identity.IsValid && ourCard.Startup.Communicating.DriverVersion != null;
        }

        private static void OnReply(object sender, CardTextEventArgs e)
        {
            ourReply = e.Text;
        }

        private static bool HasReply()
        {
            return ourReply != null;
        }

        /// <summary>
        /// Polls up to 200 times with 100 ms sleeps, about 20 seconds. It returns the condition's
        /// final value, so a condition that turns true just after the last sleep still counts as
        /// success.
        /// </summary>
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
