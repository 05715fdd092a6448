/*
 * Drives the packet connection against ModemStandIn through CardCore. Each test first brings the
 * card into service, then issues Connect or Disconnect and polls the shared data objects until
 * they change. The tests cover a successful connection, a reconnect after the card was removed and
 * reinserted, and a refused connection diagnosed with AT+CEER. They also cover cause parsing and a
 * disconnect request when already disconnected.
 */
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>The packet connection: connect, status, statistics, disconnect and diagnostics on the stand-in.</summary>
    public class ConnectionTests
    {
        private static void Connect(CardRun run)
        {
            // Connects with APN "internet", user "user" and password "secret". The remaining
            // arguments are fixed across every test.
            run.Card.Connection.Connect("internet", "user", "secret", "", "", "", 0, false, false);
        }

        [Fact]
        public void ConnectFollowStatisticsAndDisconnect()
        {
            using (CardRun run = new CardRun().InService())
            {
                // The same Status object is read before and after Connect; the tests rely on it
                // being updated in place.
                ConnectionData status = run.Card.Connection.Status;
                Connect(run);
                CardRun.Wait(() => status.IsConnected, "connected");
                Assert.Equal("10.64.12.7", status.IPAdress);
                Assert.Equal("internet", run.Modem.LastApn);
                // The context definition for context 1 must be sent before its address is queried.
                Assert.True(run.Modem.Commands.FindIndex(c => c.StartsWith("AT+CGDCONT=1")) < run.Modem.Commands.IndexOf("AT+CGPADDR=1"));
                Assert.Equal(AgentAccess.Connected, run.Card.Agency.AccessLevel);

                StatisticsData statistics = run.Card.Connection.Statistics;
                run.Modem.RxBytes = 40000;
                run.Modem.TxBytes = 9000;
                CardRun.Wait(() => statistics.RxBytes == 40000 && statistics.TxBytes == 9000, "counters");
                // Counters are set on the modem side and polled until the card reports them. A
                // nonzero rate follows from the byte counts growing.
                Assert.True(statistics.RxRate > 0);

                run.Card.Connection.Disconnect();
                CardRun.Wait(() => status.IsDisconnected, "disconnected");
                Assert.Equal(0, run.Modem.ConnectionState);
                Assert.Equal(string.Empty, status.IPAdress);
                // The access level returns to Idle only some time after the status shows
                // disconnected, hence a separate wait.
                CardRun.Wait(() => run.Card.Agency.AccessLevel == AgentAccess.Idle, "idle");
            }
        }

        [Fact]
        public void ConnectAfterTheCardWasPulledOutAndPutBack()
        {
            using (CardRun run = new CardRun().InService())
            {
                run.Modem.Remove();
                CardRun.Wait(() => !run.Card.Startup.Inserted.IsInserted, "removal");
                // Clearing Removed reinserts the card. Service must come back through the full
                // startup before Connect is tried.
                run.Modem.Removed = false;
                CardRun.Wait(() => run.Card.Network.Service.HasService, "service again", 60);
                Connect(run);
                CardRun.Wait(() => run.Card.Connection.Status.IsConnected, "connected");
                Assert.Equal("10.64.12.7", run.Card.Connection.Status.IPAdress);
            }
        }

        [Fact]
        public void RefusedConnectIsDiagnosedAndTriedOnceMore()
        {
            using (CardRun run = new CardRun(setUp: m => m.RefuseConnect = true).InService())
            {
                ConnectionDiagnosticData diagnostic = run.Card.Connection.Diagnostic;
                Connect(run);
                CardRun.Wait(() => diagnostic.IsValid, "diagnostic");
                Assert.Equal(SMCauses.SM26_Insufficient_resources, diagnostic.SMCause);
                Assert.Equal(ConnectionReason.CmeError, run.Card.Connection.Status.Reason);
                // The retry is shown by FirstReconnectAttempt turning false and by a second
                // AT+CEER. The APN is unchanged, so the retry reuses the original connect
                // arguments.
                CardRun.Wait(() => !run.Card.Connection.Status.FirstReconnectAttempt && run.Modem.Commands.FindAll(c => c == "AT+CEER").Count == 2, "second attempt diagnosed");
                Assert.Equal("internet", run.Modem.LastApn);
            }
        }

        [Fact]
        public void CauseWhoseNumberStartsLikeAnotherIsReadWhole()
        {
            using (CardRun run = new CardRun(setUp: m => { m.RefuseConnect = true; m.LastError = "SM81 Invalid transaction identifier value"; }).InService())
            {
                Connect(run);
                CardRun.Wait(() => run.Card.Connection.Diagnostic.IsValid, "diagnostic");
                // "SM81" must not be read as a shorter cause number that shares its leading
                // digits.
                Assert.Equal(SMCauses.SM81_Invalid_transaction_identifier_value, run.Card.Connection.Diagnostic.SMCause);
            }
        }

        [Fact]
        public void UnknownCauseLeavesTheDiagnosticInvalid()
        {
            using (CardRun run = new CardRun(setUp: m => { m.RefuseConnect = true; m.LastError = "No cause information"; }).InService())
            {
                Connect(run);
                CardRun.Wait(() => run.Modem.Commands.Contains("AT+CEER"), "CEER");
                // After AT+CEER is seen, the test waits 500 ms so that its reply is handled before
                // the diagnostic is checked.
                System.Threading.Thread.Sleep(500);
                Assert.False(run.Card.Connection.Diagnostic.IsValid);
                Assert.Equal(SMCauses.Unknown, run.Card.Connection.Diagnostic.SMCause);
            }
        }

        [Fact]
        public void DisconnectWhileDisconnectedChangesNothing()
        {
            using (CardRun run = new CardRun().InService())
            {
                int notices = 0;
                run.Card.Connection.Status.Subscribe((s, e) => notices++);
                run.Card.Connection.Disconnect();
                // Waits 1.5 s for any status notice to arrive. With none, and AT*ENAP=0 never
                // sent, the call is shown to do nothing when already disconnected.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(0, notices);
                Assert.True(run.Card.Connection.Status.IsDisconnected);
                Assert.DoesNotContain("AT*ENAP=0", run.Modem.Commands);
            }
        }
    }
}
