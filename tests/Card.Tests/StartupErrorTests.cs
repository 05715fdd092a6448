/*
 * Drives the card library through its failure paths: a command that gets no answer, a busy reply,
 * a device that is pulled out and put back, and a device of an unrecognised kind. Each test starts
 * a CardRun and, where a command must be sent, first waits until the startup reports
 * communication. It then changes how the device behaves and polls with CardRun.Wait until the
 * expected state appears.
 */
using System.Linq;
using System.Threading;
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>The error paths the start-up jobs rest on.</summary>
    public class StartupErrorTests
    {
        [Fact]
        public void UnansweredCommandTimesOut()
        {
            // The setUp hook marks AT+CGSN as never answered before the run starts. The 1000 ms
            // limit passed below is therefore what ends the command, and the callback gets the
            // timeout text instead of a reply.
            using (CardRun run = new CardRun(setUp: m => m.Unanswered.Add("AT+CGSN")).Started())
            {
                CardRun.Wait(() => run.Card.Startup.Communicating.IsCommunicating, "communicating");
                string reply = null;
                run.Card.SendATCmd("AT+CGSN", 1000, (s, e) => reply = e.Text);
                CardRun.Wait(() => reply != null, "timeout");
                Assert.Equal("TIMEOUT\r\n", reply);
            }
        }

        [Fact]
        public void BusyCardIsWaitedForAndTheCommandSentAgain()
        {
            using (CardRun run = new CardRun().Started())
            {
                CardRun.Wait(() => run.Card.Startup.Communicating.IsCommunicating, "communicating");
                // The device answers busy once, and only to AT+CGMI. The test then expects the
                // normal reply and two copies of the command in the device's log, which shows that
                // the library waited and sent it again.
                run.Modem.BusyCommand = "AT+CGMI";
                run.Modem.BusyAnswers = 1;
                string reply = null;
                run.Card.SendATCmd("AT+CGMI", 10000, (s, e) => reply = e.Text);
                CardRun.Wait(() => reply != null, "reply after busy");
                Assert.Equal("Modem stand-in\r\nOK\r\n", reply);
                Assert.Equal(2, run.Modem.Commands.Count(c => c == "AT+CGMI"));
            }
        }

        [Fact]
        public void PulledOutCardErasesStartupDataAndIsFoundAgain()
        {
            using (CardRun run = new CardRun().Started())
            {
                SystemStartup startup = run.Card.Startup;
                CardRun.Wait(() => startup.Identity.IsValid && startup.Communicating.IsCommunicating, "identity");
                int notices = 0;
                // The subscription starts only after identity is known, so the counter sees only
                // the notices that removal raises.
                startup.Inserted.Subscribe((s, e) => notices++);
                run.Modem.Remove();
                CardRun.Wait(() => !startup.Inserted.IsInserted, "removal");
                Assert.True(notices > 0);
                Assert.False(startup.Communicating.IsCommunicating);
                Assert.Equal(CardType.None, startup.Identity.Type);
                Assert.False(startup.CardFound.IsFound);

                // Clearing the flag makes the device present again, and the startup is expected to
                // find it and talk to it without a restart.
                run.Modem.Removed = false;
                CardRun.Wait(() => startup.Inserted.IsInserted && startup.Communicating.IsCommunicating, "found again");
            }
        }

        [Fact]
        public void CardOfNeitherFamilyIsFoundButNeverOpened()
        {
            using (CardRun run = new CardRun("MCCI Generic Modem"))
            {
                bool found = false;
                // Subscribed before Started so that a found notice raised during startup is not
                // missed. The flag is or-ed in, so a later not-found notice cannot clear it.
                run.Card.Startup.CardFound.Subscribe((s, e) => found |= run.Card.Startup.CardFound.IsFound);
                run.Started();
                CardRun.Wait(() => found, "found");
                // Gives the startup time to try opening the device after finding it. The asserts
                // below then show that it stayed closed, not merely that it was not opened yet.
                Thread.Sleep(2500);
                Assert.False(run.Modem.IsOpen);
                Assert.False(run.Card.Startup.Inserted.IsInserted);
            }
        }
    }
}
