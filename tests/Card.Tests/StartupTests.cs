/*
 * Exercises the public surface of CardCore against the simulated device: startup and
 * identification, stopping, AT commands with callbacks, version strings, logging and saving logs,
 * unsolicited status reports, CME error mapping, and the character-set and resume commands. Most
 * tests start a CardRun inside a using block and poll with CardRun.Wait. They then check state on
 * run.Card.Startup or the list of commands the device received. The Version and CmeErrors tests
 * never start the run, because those calls need no running loop.
 */
using System;
using System.IO;
using System.Linq;
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>Start, stop, AT commands, version, logs, CME errors, character set and resume through CardCore on the stand-in.</summary>
    public class StartupTests
    {
        [Fact]
        public void StartFindsOpensInitialisesAndIdentifiesTheCard()
        {
            using (CardRun run = new CardRun().Started())
            {
                SystemStartup startup = run.Card.Startup;
                // The driver version arrives separately from identification, so both are waited
                // for before any state is asserted.
                CardRun.Wait(() => startup.Identity.IsValid && startup.Communicating.DriverVersion == "4.1.2.0", "identity and driver");
                Assert.True(startup.CardFound.IsFound);
                Assert.True(startup.Inserted.IsInserted);
                Assert.True(startup.Communicating.IsCommunicating);
                Assert.Equal(CardRun.CallbackCard, startup.Identity.FriendlyName);
                Assert.Equal(CardType.Ericsson, startup.Identity.Type);
                Assert.Equal(CardModel.F3507g, startup.Identity.Model);
                // Startup is expected to switch on numeric CME error reports during
                // initialisation, which the device's command log shows.
                Assert.Contains("AT+CMEE=1", run.Modem.Commands);
            }
        }

        [Fact]
        public void StopEndsTheLoopAndClosesTheDevice()
        {
            // No using block here, because Stop is the call under test. The asserts right after it
            // expect the loop to have ended and the device to be closed by the time Stop returns.
            CardRun run = new CardRun().Started();
            CardRun.Wait(() => run.Modem.IsOpen, "open");
            run.Card.Stop();
            Assert.False(run.Card.IsRunning);
            Assert.False(run.Modem.IsOpen);
        }

        [Fact]
        public void SendATCmdHandsTheReplyToTheCallback()
        {
            using (CardRun run = new CardRun().Started())
            {
                string reply = null;
                // The 5000 ms limit gives the reply time to arrive. The callback receives the
                // device's whole answer text, final OK included.
                run.Card.SendATCmd("AT+CGMM", 5000, (s, e) => reply = e.Text);
                CardRun.Wait(() => reply != null, "reply");
                Assert.Equal("PC300\r\nOK\r\n", reply);
            }
        }

        [Fact]
        public void VersionListsTheLibraryThenTheDevice()
        {
            CardRun run = new CardRun();
            // Works on a run that was never started. The first entry ends in " Card" and the
            // second carries the driver version followed by " Driver".
            string[] versions = run.Card.Version();
            Assert.Equal(2, versions.Length);
            Assert.EndsWith(" Card", versions[0]);
            Assert.Equal("4.1.2.0 Driver", versions[1]);
        }

        [Fact]
        public void LogsNotifyTheirSubscribersAndSaveToAFile()
        {
            using (CardRun run = new CardRun())
            {
                string cardLine = null, traffic = "";
                run.Card.CardLogs.Subscribe((EventHandler<CardTextEventArgs>)((s, e) => cardLine = e.Text));
                run.Card.CmdAtData.Subscribe((EventHandler<CardTextEventArgs>)((s, e) => traffic += e.Text));
                // With level None the Card line below is dropped, so neither the subscriber nor
                // the saved file may see it.
                run.Card.SetLogLevel(LogLevels.None);
                run.Card.LogString(LogLevels.Card, "hidden line");
                Assert.Null(cardLine);
                run.Card.SetLogLevel(LogLevels.All);
                run.Card.LogString(LogLevels.Card, "marker line");
                // With level All the line reaches the subscriber with the level name placed before
                // the text.
                Assert.EndsWith("Card marker line", cardLine);

                run.Started();
                CardRun.Wait(() => traffic.Contains("OK"), "command traffic");
                string file = Path.GetTempFileName();
                // Saving is expected to return true. A path that runs through an existing file
                // cannot be created, and saving to it is expected to return false rather than
                // throw.
                Assert.True(run.Card.SaveLogFile(file));
                string saved = File.ReadAllText(file);
                Assert.Contains("marker line", saved);
                Assert.DoesNotContain("hidden line", saved);
                Assert.False(run.Card.SaveLogFile(Path.Combine(file, "no", "such")));
                run.Card.SetLogLevel(LogLevels.Warning | LogLevels.Error);
            }
        }

        [Fact]
        public void StatusReportWhosePduLineIsYetToComeGoesOnAlone()
        {
            using (CardRun run = new CardRun().Started())
            {
                string handled = null;
                run.Card.CardLogs.Subscribe((EventHandler<CardTextEventArgs>)((s, e) => { if (e.Text.Contains("HandleLine: +CDS")) handled = e.Text; }));
                CardRun.Wait(() => run.Card.Startup.Communicating.IsCommunicating, "communicating");
                run.Card.SetLogLevel(LogLevels.All);
                // A status report header with no PDU line after it. The library is expected to
                // handle the line on its own instead of waiting for the rest of the report.
                run.Modem.Report("+CDS: 25");
                CardRun.Wait(() => handled != null, "status report handled");
                run.Card.SetLogLevel(LogLevels.Warning | LogLevels.Error);
                // The logged line shows the header followed by a comma, that is, with the missing
                // PDU part left empty.
                Assert.Contains("HandleLine: +CDS: 25,", handled);
            }
        }

        [Fact]
        public void CmeErrorsMapBothWays()
        {
            CardCore card = new CardRun().Card;
            Assert.Equal(CmeeErrorCodes.Cmee14, card.MapCmeeError(14));
            // A code with no mapping of its own, 9999 here, falls back to Cmee100.
            Assert.Equal(CmeeErrorCodes.Cmee100, card.MapCmeeError(9999));
            Assert.Equal(148, card.MapCMEErrorCode(CmeeErrorCodes.Cmee148));
            Assert.Equal(306, card.MapCMEErrorCode(CmeeErrorCodes.Cmee306));
        }

        [Fact]
        public void CharacterSetAndResumeCommandsReachTheCard()
        {
            using (CardRun run = new CardRun().Started())
            {
                CardRun.Wait(() => run.Card.Startup.Communicating.IsCommunicating, "communicating");
                // Asks for UCS2, and the device is expected to receive AT+CSCS="UCS2".
                run.Card.Startup.SetCharacterSet(true);
                CardRun.Wait(() => run.Modem.Commands.Contains("AT+CSCS=\"UCS2\""), "UCS2 set");
                run.Card.Startup.RestoreAfterS2(true);
                // With true the card is already in UCS2, so only the registration and message
                // reports are restored.
                CardRun.Wait(() => run.Modem.Commands.Contains("AT+CREG=2") && run.Modem.Commands.Contains("AT+CNMI=2,1,0,2,0"), "reports restored on a card already in UCS2");

                run.Card.Startup.RestoreAfterS2(false);
                // Counts of two or more are needed because the restore above already sent each
                // command once. With false the character set goes back to GSM as well.
                CardRun.Wait(() => run.Modem.Commands.Count(c => c == "AT+CNMI=2,1,0,2,0") >= 2 && run.Modem.Commands.Count(c => c == "AT+CREG=2") >= 2, "message settings and reports again");
                Assert.Contains("AT+CSCS=\"GSM\"", run.Modem.Commands);

                run.Card.Startup.OnSystemResume(false);
                // Both asserts run straight after the call, so the resume flag and the reset of
                // the registration value to -1 are expected to be set synchronously.
                Assert.True(run.Card.Startup.IsResuming);
                Assert.Equal(-1, run.Card.Network.Service.unsolCREGvalue);
            }
        }
    }
}
