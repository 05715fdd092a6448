/*
 * Checks text handling in the card library. A long message is split into PDUs and joined again in
 * any order, resource strings are read, and quoted parameters in AT commands are encoded to UCS2
 * hex or decoded from it. The ConvertParameters cases first run with the card's UCS2 state left as
 * a new run sets it. They then set that state off with SetUcs2State(false), after which no text is
 * converted.
 */
using Gardetix.TeldaLor.Pcsw.Card;
using Gardetix.TeldaLor.Pcsw.Card.Resources;
using Xunit;

namespace Card.Tests
{
    /// <summary>TextMessage, MiscStrings and CmdCenter.ConvertParameters.</summary>
    public class TextTests
    {
        [Fact]
        public void LongTextIsSplitAndPartsJoinInOrderWithGapsMarked()
        {
            // 153 'a's and 153 'b's each fill one part, so the two-character tail lands alone in a
            // third part, as the asserts show.
            string text = new string('a', 153) + new string('b', 153) + "c{";
            TextMessage message = new TextMessage("+4670", text);
            message.CreatePdus(MessageValidityPeriod.OneWeek);
            Assert.Equal(3, message.PduList.Count);
            Assert.Equal(text, message.Text);
            Assert.All(message.PduList, p => Assert.True(p.IsConcatenated && p.NumberOfPackets == 3));
            Assert.Equal("c{", message.PduList[2].Text);

            TextMessage received = new TextMessage(message.PduList[2]);
            // Built from the last part only, the text marks each missing part with "(...)" in its
            // place.
            Assert.Equal("(...)(...)c{", received.Text);
            Assert.True(received.AddPdu(message.PduList[0]));
            // Adding a part that is already held returns false and leaves the text unchanged.
            Assert.False(received.AddPdu(message.PduList[0]));
            Assert.Equal(new string('a', 153) + "(...)c{", received.Text);
            Assert.False(received.Complete);
            Assert.True(received.AddPdu(message.PduList[1]));
            Assert.Equal(text, received.Text);
            Assert.True(received.Complete);
        }

        [Fact]
        public void MiscStringsComeFromTheResources()
        {
            Assert.Equal("WScard Pcsw Helper", MiscStrings.ApplicationName);
            Assert.Equal("MSCHAPv2 (MSCHAP, CHAP and PAP are fallback)", MiscStrings.AuthenticationProtocol_MSCHAPv2);
            Assert.Equal("5.0.0.0", MiscStrings.Version);
            Assert.Equal("Unconditional call forwarding retrieved", Messages.CallForwardingRetrieve_Message_Unconditional);
        }

        [Fact]
        public void ConvertParametersEncodesQuotedTextOnlyWithUcs2()
        {
            CardCore card = new CardRun().Card;
            bool converted = false;
            // With true, each character of quoted text becomes four hex digits of its UTF-16 code,
            // so '1' becomes 0031, and the ref flag reports that a conversion took place.
            Assert.Equal("AT+CPIN=\"0031003200330034\"", card.CmdCenter.ConvertParameters("AT+CPIN=\"1234\"", true, ref converted));
            Assert.True(converted);
            // With false the quoted hex is decoded back to text.
            Assert.Equal("+COPS: 0,0,\"Telia\"", card.CmdCenter.ConvertParameters("+COPS: 0,0,\"00540065006C00690061\"", false, ref converted));
            // The character-set name itself is left as it is, so that the command can still switch
            // the set.
            Assert.Equal("AT+CSCS=\"UCS2\"", card.CmdCenter.ConvertParameters("AT+CSCS=\"UCS2\"", true, ref converted));
            // Only a closed quote pair is converted: "a" becomes 0061, while the unterminated "b
            // is passed through unchanged.
            Assert.Equal("AT+X=\"0061\",\"b", card.CmdCenter.ConvertParameters("AT+X=\"a\",\"b", true, ref converted));

            // With the UCS2 state off nothing is converted, and the flag stays false.
            card.SetUcs2State(false);
            converted = false;
            Assert.Equal("AT+CPIN=\"1234\"", card.CmdCenter.ConvertParameters("AT+CPIN=\"1234\"", true, ref converted));
            Assert.False(converted);
        }
    }
}
