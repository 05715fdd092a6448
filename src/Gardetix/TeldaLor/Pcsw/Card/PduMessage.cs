using System;
using System.Collections.Generic;
using System.Text;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>Status of a message as the SIM stores it (+CMGL stat).</summary>
    public enum MessageType
    {
        ReceivedUnread = 0,
        ReceivedRead = 1,
        StoredUnsent = 2,
        StoredSent = 3
    }

    /// <summary>Alphabet of the user data.</summary>
    public enum MessageFormat
    {
        Gsm7Bit,
        EightBit,
        Ucs2
    }

    /// <summary>Relative validity period, valued as its TP-VP octet (3GPP TS 23.040).</summary>
    public enum MessageValidityPeriod
    {
        OneHour = 11,
        TwelveHours = 143,
        OneDay = 167,
        OneWeek = 173,
        Maximum = 255
    }

    /// <summary>
    /// A text encoded in one alphabet: one septet per byte for the GSM default alphabet (an
    /// extension character takes two), UCS2 big endian, or 8-bit Latin-1.
    /// </summary>
    internal class EncodedBytes
    {
        // GSM 03.38 default alphabet; '\u0000' marks the escape to the extension table.
        private const string Basic =
            "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u0000ÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        private const string Extension = "\f^{}\\[~]|€";
        private const string ExtensionCodes = "\n\u0014\u0028\u0029\u002F\u003C\u003D\u003E\u0040\u0065";
        private const byte Escape = 0x1B;

        private string myText;
        private MessageFormat myFormat;
        private byte[] myBytes;

        internal EncodedBytes(string text, MessageFormat format)
        {
            myText = text ?? string.Empty;
            myFormat = format;
            myBytes = Encode(myText, format);
        }

        internal string Text { get { return myText; } }
        internal MessageFormat Format { get { return myFormat; } }
        internal byte[] Bytes { get { return myBytes; } }

        /// <summary>Units one PDU holds alone, and with the concatenation header.</summary>
        private int SingleLimit { get { return myFormat == MessageFormat.Gsm7Bit ? 160 : 140; } }
        private int PartLimit { get { return myFormat == MessageFormat.Gsm7Bit ? 153 : 134; } }

        private static byte[] Encode(string text, MessageFormat format)
        {
            if (format == MessageFormat.Ucs2)
            {
                return Encoding.BigEndianUnicode.GetBytes(text);
            }
            if (format == MessageFormat.EightBit)
            {
                return Encoding.GetEncoding(28591).GetBytes(text);
            }
            List<byte> septets = new List<byte>();
            foreach (char c in text)
            {
                int basic = (c == '\u0000') ? -1 : Basic.IndexOf(c);
                int extended = Extension.IndexOf(c);
                if (basic >= 0)
                {
                    septets.Add((byte)basic);
                }
                else if (extended >= 0)
                {
                    septets.Add(Escape);
                    septets.Add((byte)ExtensionCodes[extended]);
                }
                else
                {
                    septets.Add((byte)Basic.IndexOf('?'));
                }
            }
            return septets.ToArray();
        }

        private int UnitsOf(char c)
        {
            if (myFormat == MessageFormat.Ucs2) return 2;
            if (myFormat == MessageFormat.EightBit) return 1;
            return Extension.IndexOf(c) >= 0 ? 2 : 1;
        }

        /// <summary>
        /// The text split into the parts of a concatenated message; a text that fits one PDU
        /// stays whole. No character is cut in two.
        /// </summary>
        internal List<EncodedBytes> Fragment()
        {
            List<EncodedBytes> parts = new List<EncodedBytes>();
            if (myBytes.Length <= SingleLimit)
            {
                parts.Add(this);
                return parts;
            }
            StringBuilder part = new StringBuilder();
            int units = 0;
            foreach (char c in myText)
            {
                if (units + UnitsOf(c) > PartLimit)
                {
                    parts.Add(new EncodedBytes(part.ToString(), myFormat));
                    part.Length = 0;
                    units = 0;
                }
                part.Append(c);
                units += UnitsOf(c);
            }
            parts.Add(new EncodedBytes(part.ToString(), myFormat));
            return parts;
        }
    }

    /// <summary>
    /// One SMS PDU: a part of a text message with its address and concatenation data, and for a
    /// message to send its SMS-SUBMIT TPDU in hex (3GPP TS 23.040).
    /// </summary>
    public class PduMessage
    {
        private string myAddress;
        private string myText;
        private string myPdu;

        internal PduMessage(string address, EncodedBytes bytes, int referenceNumber, int numberOfPackets, int sequenceNumber,
            MessageValidityPeriod period, bool statusReport)
        {
            myAddress = address;
            myText = bytes.Text;
            ReferenceNumber = referenceNumber;
            NumberOfPackets = numberOfPackets;
            SequenceNumber = sequenceNumber;
            IsConcatenated = numberOfPackets > 1;
            Type = MessageType.StoredUnsent;
            DateTime = DateTime.Now;
            myPdu = BuildSubmit(address, bytes, referenceNumber, numberOfPackets, sequenceNumber, period, statusReport);
        }

        public string Address { get { return myAddress; } }
        public string Text { get { return myText; } }
        public MessageType Type { get; internal set; }
        public DateTime DateTime { get; internal set; }
        public bool Opened { get; internal set; }
        public int SimIndex { get; internal set; }
        public bool IsConcatenated { get; internal set; }
        public int ReferenceNumber { get; internal set; }
        public int NumberOfPackets { get; internal set; }
        public int SequenceNumber { get; internal set; }

        /// <summary>The TPDU in hex, after a "00" that leaves the service centre to the SIM.</summary>
        public string Pdu { get { return myPdu; } }

        private static string BuildSubmit(string address, EncodedBytes bytes, int reference, int count, int sequence,
            MessageValidityPeriod period, bool statusReport)
        {
            bool udhi = count > 1;
            List<byte> pdu = new List<byte>();
            pdu.Add(0x00);
            pdu.Add((byte)(0x01 | 0x10 | (statusReport ? 0x20 : 0) | (udhi ? 0x40 : 0)));
            pdu.Add(0x00);
            string digits = (address ?? string.Empty).TrimStart('+');
            pdu.Add((byte)digits.Length);
            pdu.Add((byte)((address ?? string.Empty).StartsWith("+") ? 0x91 : 0x81));
            for (int i = 0; i < digits.Length; i += 2)
            {
                int low = digits[i] - '0';
                int high = (i + 1 < digits.Length) ? digits[i + 1] - '0' : 0x0F;
                pdu.Add((byte)((high << 4) | low));
            }
            pdu.Add(0x00);
            pdu.Add((byte)(bytes.Format == MessageFormat.Gsm7Bit ? 0x00 : bytes.Format == MessageFormat.EightBit ? 0x04 : 0x08));
            pdu.Add((byte)period);
            byte[] header = udhi ? new byte[] { 0x05, 0x00, 0x03, (byte)reference, (byte)count, (byte)sequence } : new byte[0];
            if (bytes.Format == MessageFormat.Gsm7Bit)
            {
                // The septets start on the first septet boundary after the header.
                int headerSeptets = (header.Length * 8 + 6) / 7;
                pdu.Add((byte)(headerSeptets + bytes.Bytes.Length));
                pdu.AddRange(header);
                pdu.AddRange(PackSeptets(bytes.Bytes, headerSeptets * 7 - header.Length * 8));
            }
            else
            {
                pdu.Add((byte)(header.Length + bytes.Bytes.Length));
                pdu.AddRange(header);
                pdu.AddRange(bytes.Bytes);
            }
            StringBuilder hex = new StringBuilder();
            foreach (byte b in pdu)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        private static byte[] PackSeptets(byte[] septets, int fillBits)
        {
            int bits = fillBits + septets.Length * 7;
            byte[] packed = new byte[(bits + 7) / 8];
            int position = fillBits;
            foreach (byte septet in septets)
            {
                for (int bit = 0; bit < 7; bit++, position++)
                {
                    if ((septet & (1 << bit)) != 0)
                    {
                        packed[position / 8] |= (byte)(1 << (position % 8));
                    }
                }
            }
            return packed;
        }
    }
}
