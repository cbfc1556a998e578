namespace ZvitInterface.Mail
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// A key/value header of an exchanged message. The keys are compared case-insensitively: the code names them both
	/// as the HeaderKeys members do ("FileName") and upper-case ("FILENAME").
	/// </summary>
	[Serializable]
	public class ExchangeHeader : Dictionary<string, string>
	{
		/// <summary>
		/// The kind of document or receipt a message carries.
		/// </summary>
		public enum KvtDocType
		{
			Undefined = 0,
			CrRequest = 1,
			Dog = 2,
			DogRequest = 3,
			// one kind: the receive marks a container of tax documents GovXmlAndZip, the invoice filter's answers mark their container
			// of a receipt KVT_DOC_ANSW (revocation answer) and Kvt_1793 (delivery receipt), the primary documents' filter its receipt
			// "received" RplDoc, the filters read them all as EDI
			EDI = GovXmlAndZip,
			EDS_PISM_T = 5,
			EMail = 6,
			ERRORR = 7,
			ERRORS = 8,
			EcpDIACL = RTFKVTVER2, // one kind: the manual send (SendDocumentList) labels a primary document EcpDIACL, the primary documents' filter reads it as RTFKVTVER2
			Gov = 10,
			GovXmlAndZip = 1280,
			IDDEXISTENCECHECKREQUESTKVT = 11,
			Infodoc = RTFKVTVER2, // one kind: the automatic send to contractors labels a primary document Infodoc, the primary documents' filter reads it as RTFKVTVER2
			KVT_DOC_ANSW = GovXmlAndZip,
			Kv_KVT_NAKL = 14,
			Kvt = 15,
			KvtRpl = 16,
			Kvt_1792 = 17,
			Kvt_1793 = GovXmlAndZip,
			NakladnaKUPK = 19,
			PAK_DOC = 774,
			PosKvt = 20,
			RTFDOCPRINTREQUESTKVT = 21,
			RTFDOCREPLY = 22,
			RTFDOCUPDATE = 23,
			RTFKVTV2WITHSIGN = 24,
			RTFKVTVER2 = 25,
			RTFKVTVER2TEMPLATE = 26,
			RTFKVTVER2TEST = 27,
			RTFKVTVER2WITHEDITING = 28,
			RcvStt = 29,
			Recv2ACC_Kvt = 30,
			RplDoc = GovXmlAndZip,
			Rtf = 32,
			RtfCryptRequest = 33,
			RtfSignRequest = 34,
			SES0518_0 = 35,
			SESREQ_0 = 36,
			SESREQ_4 = 37,
			SESREQ_8 = 38,
			SpecOper = 39,
			VDELIVERYNOTIFICATIONKVT = 40,
			VDELIVERY_DOC_NOTIFICATION_KVT = 41,
			XML0000_0 = 42,
			XML0000_5 = 43,
			XML0302_4 = 44,
			XML0518_9 = 45,
			XMLNALREF_0 = 46,
			XMLNALREF_2 = 47,
			cHrefSended = 48,
			cKVTHref = 49,
			docSendingConfirmation = 50
		}

		public ExchangeHeader() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		public ExchangeHeader(IDictionary<string, string> other) : base(other, StringComparer.OrdinalIgnoreCase)
		{
		}

		protected ExchangeHeader(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
