/*
 * Imports an incoming mail message as a document and records a receipt operation for it. The
 * message is rejected when its header status is not Good or its version is not 2, and it is
 * treated as a duplicate when its file name already has a journal card for the firm. Otherwise the
 * stripped body is imported, and the card is kept only if its form is a receipt form. The result
 * is returned as 0 or -1 and is also copied into the isolated message's Result when one is
 * attached. Init must run first because the context it stores supplies firm, user and login.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Data;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.MailFiltering.Filters
{
	internal class AbandonedKvtMailFilter : IMailProcessor
	{
		/// <summary>
		/// Set by Init; ProcessMessage reads firm code, user id and login from it, so calling it
		/// before Init fails with a null reference.
		/// </summary>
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

		public long ProcessMessage(ZMailFile mf, string dataFileName,
			ExchangeMsgWay exchangeMsgWay, MailHeader header, byte[] body, byte[] docBody, IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
		{
			IReps rps = DMFEnvironment.GetObject<IReps>();
			ZvitData.DocJournalDS.CARDJOURNALOPERDataTable tbl;
			long nCardCode = -1;
			string fileName = header.GetValue(MailHeader.HeaderKeys.FileName, string.Empty);
			// A missing version header defaults to "0" and so fails the version check; a
			// non-numeric value throws here, outside the try block, and reaches the caller.
			int version = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.Version, "0"));

			if (header.HdrStType != MailHeader.StType.Good)
			{
				if (mailAnswTransport.IsolatedMessage != null)
				{
					mailAnswTransport.IsolatedMessage.Result
						= IsolatedProcessing.MessageProcessResult.Unprocessable;
				}
				return -1;
			}

			if (version != 2)
			{
				if (mailAnswTransport.IsolatedMessage != null)
				{
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Unprocessable;
				}

				return -1;
			}

			// Journal operations are looked up by file name for this firm, and the loop stops at
			// the first positive card code: rows with codes 0 and 15 yield 15, which marks the
			// message Duplicate.
			tbl = rps.GetJournalOperByName(fileName, null, _Ctx.FirmCode);
			if (tbl != null)
			{
				foreach (ZvitData.DocJournalDS.CARDJOURNALOPERRow row in tbl)
				{
					nCardCode = row.CARDCODE;
					if (nCardCode > 0)
					{
						break;
					}
				}
			}

			if (nCardCode > 0)
			{
				if (mailAnswTransport.IsolatedMessage != null)
				{
					mailAnswTransport.IsolatedMessage.Result
						= IsolatedProcessing.MessageProcessResult.Duplicate;
				}
				return -1;
			}

			try
			{
				// Only the payload returned by GetNakedData is imported; any exception from here
				// on, import or parsing alike, is caught below and reported as Unprocessable.
				byte[] gnauBody = GovMailFilterHelper.GetNakedData(body);
				ZDocImpItem ri = rps.ImportXMLDoc(fileName, gnauBody,
					_Ctx.FirmCode, false, false, null, _Ctx.IdUser,
					DocMoveType.ExchangeFile, false, false, 0L, false, true, false,
					null, NaklCheckDuplicateOptions.None, true, null, false, null, false);
				if (ri.pImpFilesCardCode > 0)
				{
					nCardCode = ri.pImpFilesCardCode;

					// A card created from a form that is not a receipt form is deleted before
					// rejecting, so no stray document remains.
					if (!NaklFunction.isGnauKvtDoc(ri.pImpFilesIdForm))
					{
						rps.DeleteDocument(nCardCode);
						if (mailAnswTransport.IsolatedMessage != null)
						{
							mailAnswTransport.IsolatedMessage.Result
								= IsolatedProcessing.MessageProcessResult.Unprocessable;
						}
						return -1;
					}

					DocSendStt send_stt;

					// An absent RcvReceipt header or a value of 0 gives Received_ReceiptOfRcpt,
					// and any other number gives Received_ConfirmationOfRcpt; a registration-break
					// message parsed below overrides both.
					if (Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.RcvReceipt, "0")) == 0)
					{
						send_stt = DocSendStt.Received_ReceiptOfRcpt;
					}
					else
					{
						send_stt = DocSendStt.Received_ConfirmationOfRcpt;
					}

					if (version == 2 &&
						header.HdrStType == MailHeader.StType.Good)
					{

						NaklPacketData packetData = new NaklPacketData();
						NaklKvtData kvtdata = new NaklKvtData();

						// Parses docBody, not body, together with the RptRegNum header; only
						// HasRegBreakMessage is used afterwards.
						FinKvtParseHelper.ParseFinKvt(docBody, packetData, kvtdata, header.GetValue(MailHeader.HeaderKeys.RptRegNum));

						if (packetData.HasRegBreakMessage) // порушено порядок реєстрації
							send_stt = DocSendStt.RrroReqRegRegistered;
					}

					mailProto.AddText(header.GetValue(MailHeader.HeaderKeys.Subj), "Отримано квитанцію");
					// The operation stores the full original body rather than the stripped
					// payload.
					ObjHelper.GetReps.AddCardJournalOperWithSendStt(nCardCode, fileName,
						OperFileType.MailFile, send_stt, "Отримано квитанцію",
						body, null, 1, header.GetValue(MailHeader.HeaderKeys.SenderEdrpou),
						null, _Ctx.UserLogin, exchangeMsgWay);
				}
				else
				{
					// When the import yields no positive card code, the message is reported as
					// WrongReceiver.
					if (mailAnswTransport.IsolatedMessage != null)
					{
						mailAnswTransport.IsolatedMessage.Result
							= IsolatedProcessing.MessageProcessResult.WrongReceiver;
					}
					return -1;
				}
			}
			catch
			{
				if (mailAnswTransport.IsolatedMessage != null)
				{
					mailAnswTransport.IsolatedMessage.Result
						= IsolatedProcessing.MessageProcessResult.Unprocessable;
				}
				return -1;
			}

			if (mailAnswTransport.IsolatedMessage != null)
			{
				mailAnswTransport.IsolatedMessage.Result
					= IsolatedProcessing.MessageProcessResult.Successful;
			}

			return 0;

		}

		public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
		{

		}

		public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
		{

		}
	}
}
