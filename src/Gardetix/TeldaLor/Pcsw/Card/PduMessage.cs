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

    /// <summary>Relative validity period of a message to send.</summary>
    public enum MessageValidityPeriod
    {
        OneHour,
        TwelveHours,
        OneDay,
        OneWeek,
        Maximum
    }

    /// <summary>
    /// A text in one alphabet, counted in the units a PDU holds: septets for the GSM default
    /// alphabet (an extension character takes two), bytes for UCS2 (two a character) and 8-bit.
    /// </summary>
    internal class EncodedBytes
    {
        // GSM 03.38 extension table: each is sent as an escape and a second septet.
        private const string Extension = "\f^{}\\[~]|€";

        private string myText;
        private MessageFormat myFormat;

        internal EncodedBytes(string text, MessageFormat format)
        {
            myText = text ?? string.Empty;
            myFormat = format;
        }

        internal string Text { get { return myText; } }

        /// <summary>Units one PDU holds alone, and with the concatenation header.</summary>
        private int SingleLimit { get { return myFormat == MessageFormat.Gsm7Bit ? 160 : 140; } }
        private int PartLimit { get { return myFormat == MessageFormat.Gsm7Bit ? 153 : 134; } }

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
            int total = 0;
            foreach (char c in myText)
            {
                total += UnitsOf(c);
            }
            if (total <= SingleLimit)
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
    /// One SMS PDU: a part of a text message with its address and concatenation data.
    /// </summary>
    public class PduMessage
    {
        private string myAddress;
        private string myText;
        private MessageType myType;
        private DateTime myDateTime;
        private bool myOpened;
        private int mySimIndex;
        private bool myIsConcatenated;
        private int myReferenceNumber;
        private int myNumberOfPackets;
        private int mySequenceNumber;

        internal PduMessage(string address, EncodedBytes bytes, int referenceNumber, int numberOfPackets, int sequenceNumber,
            MessageValidityPeriod period, bool statusReport)
        {
            myAddress = address;
            myText = bytes.Text;
            myReferenceNumber = referenceNumber;
            myNumberOfPackets = numberOfPackets;
            mySequenceNumber = sequenceNumber;
            myIsConcatenated = numberOfPackets > 1;
            myType = MessageType.StoredUnsent;
            myDateTime = DateTime.Now;
        }

        public string Address { get { return myAddress; } }
        public string Text { get { return myText; } }
        public MessageType Type
        {
            get { return myType; }
            internal set { myType = value; }
        }
        public DateTime DateTime
        {
            get { return myDateTime; }
            internal set { myDateTime = value; }
        }
        public bool Opened
        {
            get { return myOpened; }
            internal set { myOpened = value; }
        }
        public int SimIndex
        {
            get { return mySimIndex; }
            internal set { mySimIndex = value; }
        }
        public bool IsConcatenated
        {
            get { return myIsConcatenated; }
            internal set { myIsConcatenated = value; }
        }
        public int ReferenceNumber
        {
            get { return myReferenceNumber; }
            internal set { myReferenceNumber = value; }
        }
        public int NumberOfPackets
        {
            get { return myNumberOfPackets; }
            internal set { myNumberOfPackets = value; }
        }
        public int SequenceNumber
        {
            get { return mySequenceNumber; }
            internal set { mySequenceNumber = value; }
        }
    }
}
