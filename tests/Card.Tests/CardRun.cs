using System;
using System.Threading;
using Gardetix.TeldaLor.Pcsw.Card;
using Modem.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Card.Tests
{
    /// <summary>
    /// A card core on the modem stand-in, joined as the example joins them; stopped on dispose.
    /// The agents share one agency per process, so the tests run one at a time.
    /// </summary>
    public sealed class CardRun : IDisposable
    {
        public const string CallbackCard = "MCCI F3507g Mini-Card";

        public readonly ModemStandIn Modem;
        public readonly CardCore Card;

        public CardRun(string friendlyName = CallbackCard, Action<ModemStandIn> setUp = null)
        {
            Modem = new ModemStandIn { FriendlyName = friendlyName };
            if (setUp != null) setUp(Modem);
            Card = new CardCore(Modem, Modem, Modem);
            // The core's parsers keep the card in UCS2, so the host turns the conversion on.
            Card.SetUcs2State(true);
        }

        public CardRun Started()
        {
            Card.Start();
            return this;
        }

        /// <summary>Started and through to service: communicating, SIM ready, registered.</summary>
        public CardRun InService()
        {
            Started();
            Wait(() => Card.Network.Service.HasService, "service", 60);
            return this;
        }

        public static void Wait(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Card.Stop();
        }
    }
}
