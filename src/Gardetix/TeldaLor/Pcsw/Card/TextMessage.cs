/*
 * Holds one SMS text message, either assembled from received PDUs or split into PDUs for sending.
 * AddPdu merges parts of a concatenated message that share address and reference number, keeps
 * them sorted by sequence number and rebuilds the text after each addition. CreatePdus fragments
 * the encoded text and feeds the parts back through AddPdu. The PDU list is not serialized, so a
 * deserialized message has no PDUs and reports Complete.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Gardetix.TeldaLor.Pcsw.Card
{
	[Serializable]
	public sealed class TextMessage
	{
		private string myText;
		private string myAddress;
		private DateTime myDateTime;
		private bool myOpened;
		private MessageType myType;
		private	bool myStatusReport;
		private int mySimIndex;
		private bool mySendFailed;
		private MessageFormat encoding;
		[NonSerialized]
		private List<PduMessage> myPduList;

		public MessageType Type
		{
			get { return myType; }
			set { myType = value; }
		}
		public List<PduMessage> PduList
		{
			get { return myPduList; }
		}
		public DateTime DateTime
		{
			get { return myDateTime; }
			set { myDateTime = value; }
		}
		public bool StatusReport
		{
			get { return myStatusReport; }
			set { myStatusReport = value; }
		}
		public string Text
		{
			get { return myText; }
		}
		public string Address
		{
			get { return myAddress; }
		}
		public bool SendFailed
		{
			get { return mySendFailed; }
			set { mySendFailed = value; }
		}
		public bool Opened
		{
			get { return myOpened; }
			set { myOpened = value; }
		}
		public int SimIndex
		{
			get { return mySimIndex; }
			set { mySimIndex = value; }
		}
		public bool Complete
		{
			// For example, a first PDU announcing 3 packets with only 2 held gives false. A
			// message with no PDUs, or with a single unconcatenated one, is complete.
			get { return (myPduList == null || myPduList.Count == 0 || !myPduList[0].IsConcatenated || (myPduList[0].NumberOfPackets == myPduList.Count)); }
		}
		public MessageFormat Encoding
		{
			get
			{
				return encoding;
			}
			set
			{
				encoding = value;
			}
		}
		
		public TextMessage() : this(string.Empty, string.Empty)
		{
		}
		public TextMessage(string address, string text)
		{
			myAddress = address;
			myText    = text; 
		}
		public TextMessage(string address, string text, MessageFormat encoding)
		{
			this.myAddress = address;
			this.myText = text;
			this.encoding = encoding;
		}

		internal TextMessage(PduMessage pdu)
		{
			AddPdu(pdu);
		}

		internal bool AddPdu(PduMessage pdu)
		{
			if( myPduList == null )
			{
				myPduList = new List<PduMessage>();
			}

			if (myPduList.Count == 0)
			{
				// Add the first and presumably only Pdu
				myPduList.Add(pdu);
				myAddress   = pdu.Address;
				myType      = pdu.Type;
				myDateTime  = pdu.DateTime;
				myOpened    = pdu.Opened;
				mySimIndex  = pdu.SimIndex;
				
				if (pdu.IsConcatenated)
					ConcatenateText();
				else
					myText = pdu.Text;
				
				return true;
			}
			
			// A later PDU is refused when the message is not concatenated, already holds every
			// packet, differs in address or reference number, or repeats a held sequence number.
			if (!myPduList[0].IsConcatenated)
				return false;

			if (myPduList[0].NumberOfPackets == myPduList.Count)
				return false;

			if (pdu.Address != myAddress)
				return false;

			if (pdu.ReferenceNumber != myPduList[0].ReferenceNumber)
				return false;

			foreach (PduMessage p in myPduList)
			{
				if (pdu.SequenceNumber == p.SequenceNumber)
					return false;
			}

			myPduList.Add(pdu);
			// Sorting by sequence number lets ConcatenateText walk the parts in order. The message
			// date then becomes the latest PDU date.
			myPduList.Sort(SortPdus);
			ConcatenateText();
			if (myDateTime < pdu.DateTime)
				myDateTime = pdu.DateTime;
					
			Log.Card("TextMessage added concatenated PDU.  Message = " + myText);
			
			return true;
		}

		private int SortPdus(PduMessage pdu1, PduMessage pdu2)
		{
			return pdu1.SequenceNumber - pdu2.SequenceNumber;
		}

		private void ConcatenateText()
		{
			myText = string.Empty;

			if (myPduList == null || myPduList.Count == 0)
				return;

			int i = 0;
			// Walks the expected numbers 1..NumberOfPackets against the sorted list and fills each
			// gap with a marker. For example, holding parts 1 and 3 of 3 gives text1 + "(...)" +
			// text3.
			for (int j = 1; j <= myPduList[0].NumberOfPackets; j++ )
			{
				if (i < myPduList.Count && myPduList[i].SequenceNumber == j)
				{
					myText += myPduList[i].Text;
					i++;
				}
				else
					myText += "(...)";
			}
		}

		internal void CreatePdus(MessageValidityPeriod period)
		{
			myPduList = new List<PduMessage>();
			myDateTime = DateTime.Now;

			EncodedBytes bytes = new EncodedBytes(myText, encoding);
			List<EncodedBytes> splitList = bytes.Fragment();
			bool concatenated = (splitList.Count > 1);

			int sequenceNumber = 1;
			foreach (EncodedBytes eb in splitList)
			{
				// Sequence numbers start at 1, and every part carries the total count. The first
				// AddPdu sets the message fields, and when the message is concatenated AddPdu
				// rebuilds the text from the parts.
				PduMessage pm = new PduMessage(myAddress, eb, 7, splitList.Count, sequenceNumber, period, myStatusReport);
				pm.IsConcatenated = concatenated;
				pm.NumberOfPackets = splitList.Count;
				pm.SequenceNumber = sequenceNumber++;
				AddPdu(pm);
			}
		}
	}
}
