/*
 * Handles incoming mail that carries a receipt-number header and a decoded body. The first three
 * characters of the file name are dropped to get the report's name, and the card that journaled
 * that name is looked up. The body is parsed and written to that card's journal. The outcome is
 * given twice: as the return value (0 handled, -1 not handled or failed) and, when an isolated
 * message is attached, as its Result. Init must run before ProcessMessage, which reads the firm
 * code and user login from the stored context; the other interface members do nothing.
 */
using System;
using System.Collections.Generic;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.MailFiltering.Filters
{
	/// <summary>
	/// The tax service's receipts on submitted reports. A receipt is named after the report it
	/// answers: "@", the receipt type letter, the receipt number, then the report's file name.
	/// The report is found by that name in the document journal, the receipt is parsed and
	/// journaled on the report's card with the send status it gives.
	/// </summary>
	internal class GovKvtFilter : IMailProcessor
	{
		/// <summary>
		/// Header key of the final-receipt flag; only the value "1" counts as final.
		/// </summary>
		private const string FinKvtKey = "FINKVT";
		private const string KvtNumKey = "KVTNUM";
		/// <summary>
		/// Count of leading characters cut off before the report's name; for a 50-character name,
		/// the last 47 remain.
		/// </summary>
		private const int PrefixLength = 3;

		private Ctx _Ctx;

		public void Init(Ctx context)
		{
			_Ctx = context;
		}

		public void BeginProcess(IMailReceivePrt mailProto)
		{
		}

		public void EndProcess(IMailReceivePrt mailProto)
		{
		}

		public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
		{
		}

		public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
		{
		}

		public long ProcessMessage(ZMailFile mf, string dataFileName, ExchangeMsgWay exchangeMsgWay, MailHeader header,
			byte[] body, byte[] docBody, IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
		{
			// Anything without the receipt-number header or a decoded body is left to other
			// processors, and the isolated result is not touched.
			if (header == null || docBody == null || !header.ContainsKey(KvtNumKey))
				return -1;
			string fileName = header.GetValue(MailHeader.HeaderKeys.FileName, dataFileName);
			// The name must start with '@' and be longer than the prefix so that a report name
			// remains.
			if (string.IsNullOrEmpty(fileName) || fileName.Length <= PrefixLength || fileName[0] != '@')
				return -1;
			string reportFileName = fileName.Substring(PrefixLength);

			try
			{
				IReps reps = DMFEnvironment.GetObject<IReps>();
				long cardCode = FindReportCard(reps, reportFileName);
				// No journaled card with that report name means the receipt is not for this
				// organisation.
				if (cardCode <= 0)
				{
					SetResult(mailAnswTransport, IsolatedProcessing.MessageProcessResult.WrongReceiver);
					return -1;
				}

				NaklPacketData packetData = new NaklPacketData();
				NaklKvtData kvtData = new NaklKvtData();
				FinKvtParseHelper.ParseFinKvt(docBody, packetData, kvtData, "WIN");

				bool isFinal = header.ContainsKey(FinKvtKey) && header[FinKvtKey] == "1";
				// Only a final receipt whose parsed status is not NULL sets that status; every
				// other receipt records DPA_RECV.
				DocSendStt sendStt = isFinal && packetData.Status != DocSendStt.NULL ? packetData.Status : DocSendStt.DPA_RECV;
				string text = "Отримано квитанцію №" + header[KvtNumKey];
				if (!string.IsNullOrEmpty(kvtData.Reason))
					text += Environment.NewLine + kvtData.Reason;

				mailProto?.AddText(header.GetValue(MailHeader.HeaderKeys.Subj), text);
				// The journal keeps the whole message body, not only the decoded receipt.
				reps.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.MailFile, sendStt, text,
					body, null, 1, header.GetValue(MailHeader.HeaderKeys.SenderEdrpou), null, _Ctx.UserLogin, exchangeMsgWay);
			}
			catch (Exception ex)
			{
				Logger.LogException("GovKvtFilter.ProcessMessage", ex, fileName);
				// Any failure in lookup, parsing or journaling marks the message Failed and
				// returns -1.
				SetResult(mailAnswTransport, IsolatedProcessing.MessageProcessResult.Failed);
				return -1;
			}

			SetResult(mailAnswTransport, IsolatedProcessing.MessageProcessResult.Successful);
			return 0;
		}

		/// <summary>The card whose journal holds the sent report's file name.</summary>
		private long FindReportCard(IReps reps, string reportFileName)
		{
			// The search is limited to the context's firm, and the first row with a positive card
			// code wins.
			DocJournalDS.CARDJOURNALOPERDataTable journal = reps.GetJournalOperByName(reportFileName, null, _Ctx.FirmCode);
			if (journal == null)
				return -1;
			foreach (DocJournalDS.CARDJOURNALOPERRow row in journal)
			{
				if (row.CARDCODE > 0)
					return row.CARDCODE;
			}
			return -1;
		}

		private static void SetResult(IMailAnswTransport transport, IsolatedProcessing.MessageProcessResult result)
		{
			if (transport?.IsolatedMessage != null)
				transport.IsolatedMessage.Result = result;
		}
	}
}
