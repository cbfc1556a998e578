/*
 * Handles invoice mail in three ways. It reads seller and buyer tax numbers from a UniXML body,
 * imports incoming UniXML invoices and answers each with a receipt, and records send statuses once
 * outgoing messages have left. ImportUniXMLNakl runs in a fixed order: format check, own-firm
 * skip, import (possibly repeated), journal operation, receipt build and send, then either an RPL
 * reply or a KvtData entry appended to _ProtData. AfterSendMessage writes statuses either onto a
 * ReadyForCryptDoc's ContinuationProps, when the context is collecting crypt blocks, or straight
 * to the repository interfaces.
 */
using DMF.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ZvitData;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Mail;
using ZvitInterface.Nakl;
using ZvitInterface.RTFDoc;
using SDoc = ZvitInterface.SDoc;
using ZvitDocFlowInterface.Rst;
using ZvitShared.Resource;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;

namespace ZvitShared.MailFiltering.Filters
{
	public partial class NaklMailFilter : IMailProcessor
	{
		/// <summary>
		/// Scans only the first DECLAR element and, inside its DECLARBODY subtrees, reads HKSEL
		/// into IPN and HKBUY into buyerIPN. A tag that is absent leaves its output as the empty
		/// string set below.
		/// </summary>
		private void GetBuyerAndSellerIPN(byte[] docBody, out string IPN, out string buyerIPN)
		{
			int foundCount = 0;
			IPN = buyerIPN = string.Empty;
			using (MemoryStream stream = new MemoryStream(docBody))
			using (XmlTextReader reader = new XmlTextReader(stream))
			{
				// With no resolver, the reader does not fetch external resources that the document
				// refers to.
				reader.XmlResolver = null;
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && reader.Name == "DECLAR")
					{
						XmlReader rDeclar = reader.ReadSubtree();
						while (rDeclar.Read())
						{
							if ((rDeclar.NodeType == XmlNodeType.Element) &&
								string.CompareOrdinal(rDeclar.Name, "DECLARBODY") == 0)
							{
								bool found = false;
								XmlReader rDeclarBody = rDeclar.ReadSubtree();
								while (rDeclarBody.Read())
								{
									if (rDeclarBody.Name.Equals("HKSEL"))
									{
										IPN = rDeclarBody.ReadString();
										foundCount++;
									}
									else if (rDeclarBody.Name.Equals("HKBUY"))
									{
										buyerIPN = rDeclarBody.ReadString();
										foundCount++;
									}
									// foundCount is shared by both tags and is never reset between
									// DECLARBODY elements, so reading stops at the second matched
									// tag overall.
									if (foundCount == 2)
									{
										found = true;
										break;
									}
								}
								if (found)
								{
									return;
								}
							}
						}
						// Returns after the first DECLAR element whether or not both numbers were
						// found.
						return;
					}
				}
			}
		}
		#region import

		/// <summary>
		/// Returns false when the data is not UniXML or the import yields no usable card. Returns
		/// true once the message is handled, including the case where the message is skipped as the
		/// firm's own.
		/// </summary>
		private bool ImportUniXMLNakl(byte[] docData, byte[] body, string filename,
			IMailAnswTransport answTransport,
			ZvitInterface.Mail.MailHeader header, ZvitInterface.ExchangeMsgWay msgWay)
		{
			var cfg = ZvitInterface.ObjHelper.GetGlobalConfig;
			var reps = ZvitInterface.ObjHelper.GetReps;

			if (!ZDocImpItem.CheckUniXMLFormat(docData)) return false;

			// A message whose sender EDRPOU header equals this firm's EDRPOU is this firm's own
			// invoice: it is taken as handled (true) and nothing is imported.
			if (header.GetValue(MailHeader.HeaderKeys.SenderEdrpou) == _Ctx.FirmEDRPOU)
			{
				return true;
			}

			var lstImpErrors = new List<string>();
			// First import pass. The result counts only if its first entry has a positive card
			// code and no error.
			var imp = reps.ImportUNIXMLDoc(filename, docData, null, _Ctx.FirmCode, false,
				true, null, _Ctx.IdUser, DocMoveType.Notify,
				false, false, lstImpErrors, false, TypeImpDup.Quiet, 0, _Ctx.FirmCode);
			if (imp.Count == 0 || imp[0].pImpFilesCardCode <= 0 ||
				imp[0].HasError)
				return false;

			bool AlreadyImportedFirst = false;
			// A result cancelled as NaklDE whose card already has DPANotValid status is treated as
			// already imported, and journal and status work is skipped. Any other NaklDE result is
			// imported again with the sixth argument false, and that result replaces imp.
			if (imp[0].pImpFilesCancelled == DocImpCancelled.NaklDE)
			{
				if (DMFEnvironment.GetObject<ZvitInterface.INakl>().GetNaklSendDPAStatus(imp[0].pImpFilesCardCode, imp[0].pImpFilesIdForm) == NaklStatus.DPANotValid)
				{
					AlreadyImportedFirst = true;
				}
				else
				{
					imp = reps.ImportUNIXMLDoc(filename, docData, null, _Ctx.FirmCode, false,
						false, null, _Ctx.IdUser, DocMoveType.Notify,
						false, false, lstImpErrors, false, TypeImpDup.Quiet, 0, _Ctx.FirmCode);
				}
			}
			var imp2 = imp[0];

			long cardOper = 0;
			DateTime DPADate;
			// AnswDate is expected as yyyyMMddHHmmss. If parsing fails, DPADate stays
			// DateTime.MinValue and no SndDate text is added. A parsed value is written as
			// "SndDate=dd.MM.yyyy HH:mm".
			DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.AnswDate), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DPADate);

			StringBuilder cardExtraInfo = new StringBuilder();
			if (DPADate > DateTime.MinValue)
			{
				cardExtraInfo.Append("SndDate=");
				cardExtraInfo.Append(DPADate.ToString("dd.MM.yyyy HH:mm"));
			}

			// Any status of the existing card other than Completed becomes Received. This value
			// also decides below whether the card joins the incoming in-process list.
			DocSendStt setSendStt = _RepsIntf.GetDocSTT(imp2.pExistingCardCode);
			if (setSendStt != DocSendStt.Completed)
				setSendStt = DocSendStt.Received;

			if (!AlreadyImportedFirst)
			{
				// Records the incoming file against the imported card, using the upper-cased file
				// name and the computed send status. The returned operation id ends up in the
				// KvtData entry.
				cardOper = reps.AddCardJournalOperWithSendStt(imp2.pImpFilesCardCode,
					header.GetValue(MailHeader.HeaderKeys.szFileName).ToUpper(),
					OperFileType.Nakl, setSendStt, cardExtraInfo.ToString(), body,
					null, 2, header.GetValue(MailHeader.HeaderKeys.RecverEDRPOU),
					null, _Ctx.UserLogin, msgWay);

				if (imp2.pImpFilesCardCode > 0)
				{
					// Stores the transport's encipher certificate with the card before updating
					// its registration status.
					ZvitInterface.ObjHelper.DocCryptCert.SaveDocCryptCert(imp2.pImpFilesCardCode, answTransport.EncipherCert);
					_NaklIntf.UpdateNaklRegStatusForSingleDocument(imp2.pImpFilesCardCode, NaklMoveType.FirmEdrpou, imp2.pImpFilesIdForm, NaklFunction.IsCoveringForm(imp2.pImpFilesIdForm));
				}
			}

			string szBuyerEDRPOU = header.GetValue(MailHeader.HeaderKeys.szSenderIPN);
			string sTxtNaklType = imp2.pImpFilesFormCharCode;
			string sIdNakl = imp2.pImpFilesDocName;

			// Получен НН учасником, формируем КВТ о успешном контроле НН
			string sAnsDoc = string.Format(NaklResource.NaklKvt1, szBuyerEDRPOU, header.GetValue(MailHeader.HeaderKeys.szSender), header.GetValue(MailHeader.HeaderKeys.szSenderEDRPOU), _Ctx.FirmEDRPOU, _Ctx.FirmName, header.GetValue(MailHeader.HeaderKeys.szRecverEDRPOU), DateTime.Now.ToShortDateString(),
				DateTime.Now.ToShortTimeString(), sTxtNaklType, sIdNakl);
			// The receipt header mirrors the incoming one. This firm becomes the sender, the
			// incoming sender fields become the receiver fields, and the file name and idInnerCode
			// are carried over unchanged.
			ZvitInterface.Mail.MailHeader pz = new ZvitInterface.Mail.MailHeader(false, cfg.InteropMode == ZvitInterface.PrgInteropMode.Gis11, 1);
			pz.HdrKvtDocType = ZvitInterface.Mail.MailHeader.KvtDocType.docSendingConfirmation;
			pz.Add(MailHeader.HeaderKeys.szFileName, header.GetValue(MailHeader.HeaderKeys.szFileName));
			pz.Add(MailHeader.HeaderKeys.SenderEdrpou, _Ctx.FirmEDRPOU);
			pz.Add(MailHeader.HeaderKeys.RecverEDRPOU, header.GetValue(MailHeader.HeaderKeys.SenderEdrpou));
			pz.Add(MailHeader.HeaderKeys.szSender, _Ctx.FirmName);
			pz.Add(MailHeader.HeaderKeys.szSenderEDRPOU, header.GetValue(MailHeader.HeaderKeys.szRecverEDRPOU));
			// szSenderIPN carries the value read from the incoming szSenderIPN, which is also the
			// first argument of the receipt text.
			pz.Add(MailHeader.HeaderKeys.szSenderIPN, szBuyerEDRPOU);
			pz.Add(MailHeader.HeaderKeys.szRecver, header.GetValue(MailHeader.HeaderKeys.szSender));
			pz.Add(MailHeader.HeaderKeys.szRecverEDRPOU, header.GetValue(MailHeader.HeaderKeys.szSenderEDRPOU));
			pz.Add(MailHeader.HeaderKeys.AnswDate, DateTime.Now.ToShortDateString());
			pz.Add(MailHeader.HeaderKeys.AnswType, "1"); //NaklQueryDoc.NAKL_ANSW_CONFIRM_RECEIPT
			pz.Add(MailHeader.HeaderKeys.AnswSubType, 0);
			pz.Add(MailHeader.HeaderKeys.szSubject, ZvitSharedResource.SubjectReceived);
			pz.Add(MailHeader.HeaderKeys.idInnerCode, header.GetValue(MailHeader.HeaderKeys.idInnerCode));
			pz.Add(MailHeader.HeaderKeys.mailMsgSubType, "WIN");
			byte[] blockz = pz.GetBlock();
			byte[] dataz =
				Encoding.GetEncoding("windows-1251").GetBytes(sAnsDoc);
			// The header block comes first and the windows-1251 text follows it. For example, a
			// 100-byte block and 50 text bytes give 150 bytes, with the text starting at offset
			// 100.
			byte[] fullz = new byte[blockz.Length + dataz.Length];
			blockz.CopyTo(fullz, 0);
			dataz.CopyTo(fullz, blockz.Length);
			// The name is 32 upper-case hex digits from a new GUID plus ".NAKLKVT", so each
			// receipt gets its own file name.
			string atNamez = Guid.NewGuid().ToString("N").ToUpper() + ".NAKLKVT";
			answTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.szSenderEDRPOU), atNamez,
				fullz, MailAddrType.Partner, false, imp2.pImpFilesCardCode, ZvitSharedResource.SubjectReceived);
			// Only a newly journalled card whose status was not already Completed goes to the
			// incoming in-process list.
			if (!AlreadyImportedFirst && setSendStt != DocSendStt.Completed)
			{
				AddIncomingNNToRdInproc(imp2.pExistingCardCode);
			}
			// An already-imported card gets an RPL reply to the sending partner with a fixed
			// message. Otherwise a KvtData entry with the journal operation id is queued in
			// _ProtData.
			if (AlreadyImportedFirst)
			{
				SendRPL(_Ctx, answTransport.IsolatedMessage, new List<long> { imp[0].pImpFilesCardCode }, true,
					"Документ уже прийнято контрагентом від ДПС", null, true, null, false, null, false, false, null, false, null, null, false,
					new PartnerInfo(header.GetValue(MailHeader.HeaderKeys.SenderEdrpou),
						header.GetValue(MailHeader.HeaderKeys.SenderIPN)));
			}
			else
			{
				KvtData kvtData = new KvtData();
				kvtData.Comment = NaklResource.NaklIn;
				kvtData.OperationID = cardOper;
				kvtData.SendStt = 0;
				kvtData.ExchangeMsgWay = msgWay;
				_ProtData.Add(kvtData);
			}
			return true;
		}
        /// <summary>
        /// Records that a message went to a partner or to DPA. With a positive docSignId the card
        /// is found by its sign code; otherwise it is looked up by file name. Other address types
        /// change nothing.
        /// </summary>
        public void AfterSendMessage(ZvitInterface.MailAddrType addrType, ZvitInterface.Mail.MailHeader header, long docSignId, long idOrg)
        {
			string fileName = header.GetValue(MailHeader.HeaderKeys.szFileName);
			// Non-null only while the context collects crypt blocks. In that case statuses are set
			// on the pending document's ContinuationProps instead of being saved now.
			ReadyForCryptDoc readyForCriptDoc = _Ctx.CollectReadyForCryptBlocks ? _Ctx.ReadyForCryptDocs.FindByFileName(fileName, addrType) : null;
			if (docSignId > 0)
			{
				long lCardCode = _NaklIntf.GetNaklCardCodeBySignCode(docSignId);

				// For a card already marked DPANotValid, only the send status AnswerFromPartner is
				// set, and partner or DPA send statuses are left untouched.
				if (_NaklIntf.GetNaklSendDPAStatus(lCardCode) == NaklStatus.DPANotValid)
				{
					if (readyForCriptDoc != null)
					{
						readyForCriptDoc.ContinuationProps.SetSendStt = DocSendStt.AnswerFromPartner;
					}
					else
					{
						_RepsIntf.SaveDocSTT(lCardCode, (int)DocSendStt.AnswerFromPartner);
					}
					return;
				}

				if (addrType == MailAddrType.Partner)
				{
					if (readyForCriptDoc != null)
					{
						readyForCriptDoc.ContinuationProps.SetNaklStatusPartner = NaklStatus.PartnerSended;
					}
					else
					{
						_NaklIntf.SetNaklSendStatus(lCardCode, null, NaklStatus.PartnerSended);
					}
				}
				else if (addrType == MailAddrType.DPA)
				{
					if (readyForCriptDoc != null)
					{
						readyForCriptDoc.ContinuationProps.SetNaklStatusDPA = NaklStatus.DPASended;
					}
					else
					{
						_NaklIntf.SetNaklSendStatus(lCardCode, null, NaklStatus.DPASended);
					}
				}

				if (readyForCriptDoc != null)
				{
					// Links the pending document to the card found from the sign code.
					readyForCriptDoc.CardCode = lCardCode;
				}

				return;
			}
			// Опция выгрузки документа из окна просмотра документа
			// не содержит информации о коде подписи
			if (_NaklIntf.CheckDocByFileName(fileName, idOrg) > 0)
			{
				// This path sets statuses by file name, and only when CheckDocByFileName reports a
				// positive result for the organisation.
				if (addrType == MailAddrType.Partner)
				{
					if (readyForCriptDoc != null)
					{
						readyForCriptDoc.ContinuationProps.SetNaklStatusPartner = NaklStatus.PartnerSended;
					}
					else
					{
						_NaklIntf.SetNaklSendStatus(fileName, NaklStatus.PartnerSended);
					}
				}
				else
				{
					if (addrType == MailAddrType.DPA)
					{
						if (readyForCriptDoc != null)
						{
							readyForCriptDoc.ContinuationProps.SetNaklStatusDPA = NaklStatus.DPASended;
						}
						else
						{
							_NaklIntf.SetNaklSendStatus(fileName, NaklStatus.DPASended);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds an incoming NaklD card for the current firm to the in-process list.
		/// </summary>
		private void AddIncomingNNToRdInproc(long cardCode)
		{
			IReps rps = DMFEnvironment.GetObject<ZvitInterface.IReps>();
			rps.DFAddIncomingToInProc(SDoc.NaklD, _Ctx.FirmCode, cardCode);
		}

		/// <summary>
		/// Reads the firm's first outgoing NaklD exchange code and mode. Only the mode is passed
		/// on, and the call uses DFXchgCode.Map_EXCHJR whatever code is read.
		/// </summary>
		private void AddOutgoingNNToRdInproc(long cardCode)
		{
			IReps rps = DMFEnvironment.GetObject<ZvitInterface.IReps>();
			IDFDocs docs = DMFEnvironment.GetObject<ZvitDocFlowInterface.Rst.IDFDocs>();
			DFXchgCode log = default;
			NNXchgMode mode = default;
			DMFEnvironment.GetObject<ZvitInterface.DocFlow.IDFDocParams>()
				.GetFirstXchgCode(_Ctx.FirmCode, SDoc.NaklD, RTFDocRoute.Outgoing, ref log, ref mode);
			rps.DirectAddToInProc(new long[] {cardCode}, _Ctx.FirmCode, DFXchgCode.Map_EXCHJR, mode);
		}
		#endregion

		/// <summary>
		/// Reports false on every call.
		/// </summary>
		public bool SendKVT()
		{
			return false;
		}
	}
}
