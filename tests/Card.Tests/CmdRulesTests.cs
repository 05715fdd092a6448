/*
 * Checks how a CmdAt decides a line is final, what Result and ErrorCode it records, and how it
 * counts responses. Also checks how Utilities.ParseLine splits a response into fields.
 */
using Gardetix.TeldaLor.Pcsw.Card;
using Xunit;

namespace Card.Tests
{
    /// <summary>How a CmdAt recognises its final line and counts its responses.</summary>
    public class CmdRulesTests
    {
        private class Probe : Agent
        {
        }

        /// <summary>
        /// Builds a CmdAt with the given prefix and a null callback. HandleResult is called
        /// directly, so the callback is never reached here.
        /// </summary>
        private static CmdAt Cmd(string prefix)
        {
            return new CmdAt(new Probe(), "AT+CSQ", prefix, 5000, null);
        }

        [Fact]
        public void FinalLinesSetResultAndCountAsResponses()
        {
            CmdAt ok = Cmd("+CSQ");
            ok.AddResponse("15,99");
            // A non-final line returns false. Together with the added response and OK, the count
            // reaches 2, so the final line counts as a response too.
            Assert.False(ok.HandleResult("15,99"));
            Assert.True(ok.HandleResult("OK"));
            Assert.Equal(ATCmdResult.Ok, ok.Result);
            Assert.Equal(0, (int)ok.Result);
            Assert.Equal(2, ok.ResponseCount);

            CmdAt error = Cmd("");
            Assert.True(error.HandleResult("ERROR"));
            Assert.Equal(ATCmdResult.Error, error.Result);

            CmdAt cme = Cmd("");
            Assert.True(cme.HandleResult("+CME ERROR: 14"));
            Assert.Equal(ATCmdResult.CmeError, cme.Result);
            Assert.Equal(14, cme.ErrorCode);

            CmdAt cms = Cmd("");
            Assert.True(cms.HandleResult("+CMS ERROR: 500"));
            Assert.Equal(ATCmdResult.CmsError, cms.Result);
            Assert.Equal(500, cms.ErrorCode);

            CmdAt special = Cmd("");
            // With SpecialResult set to "> ", the bare line ">" without the trailing space is
            // accepted as final and reported as Ok.
            special.SpecialResult = "> ";
            Assert.True(special.HandleResult(">"));
            Assert.Equal(ATCmdResult.Ok, special.Result);
        }

        [Fact]
        public void ParseLineSplitsOutsideQuotesAndTrims()
        {
            // Commas inside quotes do not split, quotes are kept, and spaces after commas are
            // trimmed. An empty line gives no fields, and a line without commas keeps its inner
            // spaces.
            Assert.Equal(new[] { "2", "1", "\"00C3\"", "\"A,B\"" }, Utilities.ParseLine("2, 1,\"00C3\", \"A,B\""));
            Assert.Empty(Utilities.ParseLine(""));
            Assert.Equal(new[] { "SM26 Insufficient resources" }, Utilities.ParseLine("SM26 Insufficient resources"));
        }
    }
}
