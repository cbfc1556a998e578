/*
 * Routes one incoming mail message by the receipt type in its header and then by the extension of
 * its data file. Document types that arrive in an EDI container are imported through
 * ImportFromEDIContainer, and the kind of failure decides the return code and whether an automatic
 * rejection is sent. Print-request and partner-info responses are passed to their own processors.
 * .RTFKVT and .RTFKVTV2 receipts update the status of a card this firm sent earlier. A plain or
 * packed .XML document becomes a new card, and a delivery receipt is sent back to the sender. Each
 * reply goes through EndProcess while the shared _replyData list is swapped out for the call. A
 * positive journal id left in result at the end is added to _protData and returned as 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using ZvitShared.Mechanics;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
	public partial class RTFDocMailFilter : IMailProcessor
	{
		#region IMailProcessor Members

		/// <summary>
		/// Starts with result at -1 and branches first on header.HdrKvtDocType, then on the
		/// upper-cased extension of dataFileName. Branches return their own codes: 0, -1, -2 or
		/// -15. Only the .RTFKVTV2 branch and the .XML import reach the shared tail at the end of
		/// the method. Exceptions thrown outside the try blocks, such as from DateTime.ParseExact,
		/// Convert calls or missing XML nodes, propagate to the caller.
		/// </summary>
		long IMailProcessor.ProcessMessage(ZMailFile mf, string dataFileName,
			ExchangeMsgWay exchangeMsgWay, MailHeader header, byte[] body,
			byte[] docBody,
			IMailReceivePrt mailProto,
			IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
		{
			// Every bare "return result" that runs before a branch assigns result therefore
			// returns -1.
			long result = -1;
			IGlobalConfig gCfg = ObjHelper.GetGlobalConfig;

			// Filled by ProcessWithUniCrypt in the packed branches, or replaced by the encipher
			// certificate's data further down. It is read only by the CheckUpdatePartner guard.
			UAExtCertInfo? senderCertInfo = null;

			// A struct that UCL_Cert_GetExtStructB fills through its ref parameter.
			UAExtCertInfo certInfo = default(UAExtCertInfo);

			// лічильник версії документа
			long? sdo_ver = header.SdoDocVer;

			// запис лічильника версії документа в таблицю
			IReps Reps = DMFEnvironment.GetObject<IReps>();

			// Holds the reason ImportFromEDIContainer or its catch blocks give for rejecting an
			// import; the error handling below picks the return code from it.
			DocImpCancelled docImpCancelled = DocImpCancelled.None;

			// The template variant is dropped with 0 when the new exchange mode is on and the firm
			// already has a last version recorded. Otherwise the header itself is rewritten to
			// RTFKVTVER2, so the container branch below handles it and later readers of header see
			// the new type.
			if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2TEMPLATE)
			{
				if (_Ctx.NewSdoXchg && ObjHelper.GetSpecOp.GetDocLastVer(_Ctx.FirmCode) != 0)
				{
					return 0;
				}
				else
				{
					header.HdrKvtDocType = MailHeader.KvtDocType.RTFKVTVER2;
				}
			}
			
			// Presets Failed so that any early return below leaves the isolated message marked as
			// failed unless a branch overwrites the result.
			if (mailAnswTransport.IsolatedMessage != null)
				mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Failed;

			// Container branch for both RTFKVTVER2 and the editing variant; every path through it
			// returns and never reaches the extension checks.
			if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2 || (header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2WITHEDITING))
			{
				// перевіряємо по імені файла, чи це не дублікат
				if (mailAnswTransport.IsolatedMessage == null)
					lock (_LockedFileNames)
					{
						// The duplicate check runs only outside isolated processing. It takes the
						// lock because _LockedFileNames is shared, compares the upper-cased
						// FileName header value, and returns -2 when the name is already present.
						if (_LockedFileNames.Contains(header.GetValue(MailHeader.HeaderKeys.FileName).ToUpper()))
							return -2;
					}

				// Stays -1 unless ImportFromEDIContainer assigns it through its out parameter
				// before returning or throwing.
				long rtfCardCode = -1;

				// Receipts the importer queues. They are sent only after a successful import, in
				// the loop further down.
				List<MailAnswKvtData> mailAnswKvtData = new List<MailAnswKvtData>();
				string errMessage;
				// Set when the container carries an item of type MEDOC_KVT, that is, the message
				// is itself an error container; this suppresses the automatic rejection reply.
				bool processedContainerError = false;
				try
				{
					// An empty or null errMessage means the import succeeded; any text means
					// failure, and docImpCancelled tells which kind.
					errMessage = ImportFromEDIContainer(EDIMessage, header, body, docBody, mailProto,
						mailAnswTransport.EncipherCert, exchangeMsgWay,
						out rtfCardCode, mailAnswKvtData, 
						mailAnswTransport, out docImpCancelled);
				}
				catch (EDIMessageItemIncorrectException eex)
				{
					// A UE_VERIFY crypt error marks the document as InvalidSDoc, which leads below
					// to a -15 return with the NotParsed result and no rejection reply.
					errMessage = eex.Message;
					// помилка в підписанні - завантажувати нічого не варто
					if (eex.CryptErrors == CryptErrors.UE_VERIFY)
					{
						docImpCancelled = DocImpCancelled.InvalidSDoc;
					}
					Logger.LogException(eex);
					// перевіряємо наявність контейнера помилки
					if (EDIMessage != null)
						foreach (var msgItem in EDIMessage.MessageRoot.NestedItems)
						{
							if (msgItem.Type == EDIMessage.MsgItemType.MEDOC_KVT)
							{
								processedContainerError = true;
								break;
							}
						}
				}
				catch (Exception ex)
				{
					// The exception text becomes part of errMessage. The case is classed as
					// UnregisteredTemplate only if the importer had not set a reason, so a return
					// of -1 for it depends on whether that text contains "шаблон".
					errMessage = "Непередбачена ситуація, помилка: " + ex;
					if (docImpCancelled == DocImpCancelled.None)
						docImpCancelled = DocImpCancelled.UnregisteredTemplate;
					Logger.LogException(ex);
					// перевіряємо наявність контейнера помилки
					if (EDIMessage != null)
						foreach (var msgItem in EDIMessage.MessageRoot.NestedItems)
						{
							if (msgItem.Type == EDIMessage.MsgItemType.MEDOC_KVT)
							{
								processedContainerError = true;
								break;
							}
						}
				}

				// With ProcResult "2" in the header, no card created and no error, the message is
				// left unprocessed with -15 and the isolated result stays Failed.
				if ((header.GetValue(MailHeader.HeaderKeys.ProcResult, "0") == "2") && rtfCardCode <= 0 && string.IsNullOrEmpty(errMessage))
				{
					return -15;
				}

				// Runs before the error check, so the header's version counter is written whether
				// or not errMessage is set.
				if (sdo_ver != null)
					Reps.SetSdoLastVer(rtfCardCode, sdo_ver.Value);

				// The order of checks matters. InvalidSDoc or InvalidMail returns -15. A template
				// error mentioning "шаблон" returns -1 with nothing sent. A locked document
				// returns -2. After that the rejection reply is sent, and the method returns 0 for
				// MaxCounterValuePassed and UnregisteredTemplate and -1 for the rest. Example:
				// UnregisteredTemplate, text without "шаблон", no MEDOC_KVT item: result Failed,
				// rejection sent, protocol text added, return 0.
				if (!String.IsNullOrEmpty(errMessage))
				{
					if (docImpCancelled == DocImpCancelled.InvalidSDoc || docImpCancelled == DocImpCancelled.InvalidMail)
					{
						if (mailAnswTransport.IsolatedMessage != null)
							mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.NotParsed;

						return -15;
					}
					else if (docImpCancelled == DocImpCancelled.UnregisteredTemplate && errMessage.Contains("шаблон"))
					{
						return -1;
					}
					else
					{
						if (mailAnswTransport.IsolatedMessage != null)
							mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Failed;
					}

					// Returns before SendAutoRejectRpl, so a document locked for editing gets
					// protocol text and the DocumentLocked result but no rejection to the sender.
					if (docImpCancelled == DocImpCancelled.DocLockedForEdit)
					{
						mailProto.AddText("Первиний документ", errMessage);
						if (mailAnswTransport.IsolatedMessage != null)
							mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.DocumentLocked;
						return -2;
					}

					// NoPaymentInvoice is also excluded from the rejection reply.
					if (!processedContainerError && docImpCancelled != DocImpCancelled.NoPaymentInvoice)
						// у випадку обробленого контейнера помилки повідомлення про помилку не надсилається
						SendAutoRejectRpl(header, mailAnswTransport, errMessage, rtfCardCode);

					if (docImpCancelled == DocImpCancelled.UnregisteredTemplate)
						mailProto.AddText("Первиний документ", errMessage);

					if (docImpCancelled == DocImpCancelled.MaxCounterValuePassed ||
						docImpCancelled == DocImpCancelled.UnregisteredTemplate)
						return 0;
						
					return -1;
				}

				// Only reached when errMessage is empty; queued receipts go out before the result
				// is set to Successful.
				foreach (MailAnswKvtData aKvtData in mailAnswKvtData)
				{
					mailAnswTransport.SendAnswKvt(aKvtData);
				}
				if (mailAnswTransport.IsolatedMessage != null)
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;

				// For a cancellation document, the primary document is looked up. If it exists,
				// the two cards are linked and the primary gets a status derived from the
				// cancellation card's own send status and the sender's EDRPOU and name.
				SDoc sDocType = ObjHelper.GetRTFs.GetSDocType(rtfCardCode);
				if (sDocType == SDoc.BDA_BankDoc_Anulir)
				{
					// якщо отримано документ анулювання, додаємо зв'язок з первинним документом
					// і проставляємо статус первинного документа
					IRTFs iRTFs = ObjHelper.GetRtfDoc;
					long primaryDocCardCode = 0;
					// primaryDocCardCode is meaningful only when the check returns true; otherwise
					// nothing is linked and 0 is still returned.
					if(iRTFs.CheckExisistsInitialDocForCancelationDoc(rtfCardCode, _Ctx.FirmCode, ref primaryDocCardCode))
					{
						var iReps = ObjHelper.GetReps;
						ObjHelper.GetRTFs.AddRdcardLink(rtfCardCode, primaryDocCardCode);
						var docSendStt = (DocSendStt)iReps.GetDocSendStt(rtfCardCode);
						iRTFs.SetInitialDocStatusFromCancelationDoc(rtfCardCode, docSendStt, _Ctx.FirmCode, _Ctx.UserLogin, header.GetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU), header.GetValue(MailHeader.HeaderKeys.SenderOrgName));
					}
				}

				return 0;
			}
			else if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2TEST)
			{
				// Test documents are not imported; the isolated result stays at the preset Failed.
				return -1;
			}
			else if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFDOCPRINTREQUESTKVT)
			{
				// Print-request responses: records are filtered before the protocol is written,
				// and the branch always returns 0 with Successful.
				PrintQuerySender pqSender = new PrintQuerySender(_Ctx);
				List<RTFDocInfoMin> responseDocRecords = pqSender.ProcessResponse(docBody, true, false);
				if (responseDocRecords != null)
				{
					for (int i = 0; i < responseDocRecords.Count; i++)
					{
						RTFDocInfoMin item = responseDocRecords[i];
						// && binds tighter than ||, so a record is dropped when it was rejected,
						// or when it had a previous query status other than None that equals the
						// new one. Example: Rejected false, PrevQryStt X, PrnQryStt X drops it;
						// PrevQryStt None never drops a record that is not rejected.
						if (item.Rejected || item.PrevQryStt != PrnQryStt.None && item.PrevQryStt == item.PrnQryStt)
						{
							responseDocRecords.RemoveAt(i);
							// Stepping i back compensates for RemoveAt shifting the list, so the
							// element that moved into slot i is not skipped.
							i--;
						}
					}

					MakeMailProto(responseDocRecords, mailProto);
				}

				if (mailAnswTransport.IsolatedMessage != null)
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;

				return 0;
			}
			else if (header.HdrKvtDocType == MailHeader.KvtDocType.IDDEXISTENCECHECKREQUESTKVT)
			{
				// Partner data responses from ЄДК: only the two listed outcomes add protocol text,
				// but every outcome returns 0 with Successful.
				PartnerSyncResult partnerSyncResult = ObjHelper.GetPartner.ProcessPartnerInfoResponse(_Ctx.FirmCode, _Ctx.FirmEDRPOU, _Ctx.FirmDept, docBody, true);

				if (partnerSyncResult == PartnerSyncResult.DataReceived)
					mailProto.AddText("Отримано результат запиту", "Отримано результат запиту даних котрагентів в ЄДК");
				else if(partnerSyncResult == PartnerSyncResult.SynchronizationLocalOrgDataWithEDR)
				{
					mailProto.AddText("Отримано результат запиту", "Отримано результат запиту даних організації в ЄДК");
					// A flag on the shared context telling later code that the organisation's own
					// history data arrived.
					_Ctx.OrgHistoryDataReceived = true;
				}

				if (mailAnswTransport.IsolatedMessage != null)
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;

				return 0;
			}
			else if (header.HdrKvtDocType == MailHeader.KvtDocType.VDELIVERY_DOC_NOTIFICATION_KVT)
			{
				// Delivery notification receipts of this type are not handled here and return -1
				// with Failed.
				return -1;
			}

			// Path.GetExtension keeps the leading dot, and upper-casing makes the comparisons with
			// ".RTFKVT", ".RTFKVTV2" and ".XML" case-insensitive.
			string dataFileExt = Path.GetExtension(dataFileName).ToUpper();
			// Used only to build the name of the receipt file sent at the end of the XML import.
			string dataFileNameWithoutExt = Path.GetFileNameWithoutExtension(dataFileName).ToUpper();

			// Receipts about documents this firm sent earlier; this branch always returns.
			if (dataFileExt == ".RTFKVT")
			{
				string dstOrgEDRPOU = header.GetValue(MailHeader.HeaderKeys.DstOrgEDRPOU);
				// A receipt addressed to another EDRPOU is ignored with -1. An empty target is
				// accepted, and only the header value is trimmed before the ordinal comparison.
				if (!String.IsNullOrEmpty(dstOrgEDRPOU) && String.CompareOrdinal(dstOrgEDRPOU.Trim(), _Ctx.FirmEDRPOU) != 0)
				{
					return result;
				}

				// A reply document is XML with RTFRPL/OUTID, DOCID and TEXT. Load failure returns
				// -1. A missing node throws a NullReferenceException, because the SelectSingleNode
				// results are used directly.
				if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFDOCREPLY)
				{
					XmlDocument replyDoc;
					try
					{
						replyDoc = XmlUtils.Load(docBody);
					}
					catch
					{
						return result;
					}

					string replyOutId = replyDoc.SelectSingleNode("//RTFRPL/OUTID").LastChild.Value;
					string replyDocId = replyDoc.SelectSingleNode("//RTFRPL/DOCID").LastChild.Value;
					string replyText = replyDoc.SelectSingleNode("//RTFRPL/TEXT").LastChild.Value;

					// The sent card is found in the journal by the file name OUTID plus ".XML",
					// across all bundled organisations.
					long replyCardCode = ObjHelper.GetRTFs.GetPrimaryDocCardCodeFromJrnByFileName(replyOutId + ".XML", _Ctx.BundledOrgCodes);
					if (replyCardCode > 0)
					{
						// The reply text is stored as Windows-1251 bytes with status
						// dssKvitAcquired. ParseExact uses DateTimeFormat with the current culture
						// and throws when MsgDateTime does not match.
						var replyData = new ReplyData()
						{
							CardCode = replyCardCode,
							FileName = header.GetValue(MailHeader.HeaderKeys.FileName).ToUpper(),
							SendStt = DocSendStt.dssKvitAcquired,
							Comment = "",
							Body = Encoding.GetEncoding(1251).GetBytes(replyText),
							MailHeader = header,
							DateTimeSend = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.MsgDateTime), DateTimeFormat, null),
							ExchangeMsgWay = exchangeMsgWay
						};

						// _replyData is replaced by a list holding only this reply for the
						// duration of EndProcess and restored in finally, so the caller's list is
						// back in place afterwards even if EndProcess throws.
						List<ReplyData> oldReplyData = _replyData;
						try
						{
							_replyData = new List<ReplyData>();
							_replyData.Add(replyData);
							((IMailProcessor)this).EndProcess(mailProto);
						}
						finally
						{
							_replyData = oldReplyData;
						}

						// After the reply is processed, the receiver's DOCID is stored as the
						// card's OUTID.
						ObjHelper.GetReps.UpdateOUTIDByCardCode(replyCardCode, replyDocId);

						if (sdo_ver != null)
							Reps.SetSdoLastVer(replyCardCode, sdo_ver.Value);

						if (mailAnswTransport.IsolatedMessage != null)
							mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;

						result = 0;
					}
					else if (mailAnswTransport.IsolatedMessage != null)
						mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
					return result;
				}

				// Any other .RTFKVT receipt is matched by its own FileName header value to a
				// journal entry of a sent card.
				long updateMsgCardCode = ObjHelper.GetRTFs.GetPrimaryDocCardCodeFromJrnByFileName(header.GetValue(MailHeader.HeaderKeys.FileName), _Ctx.BundledOrgCodes);
				if (updateMsgCardCode > 0)
				{
					// StereotypeHeader and ProcResult default to "0" when absent; a non-numeric
					// value makes Convert.ToInt32 throw.
					int importStatus = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.StereotypeHeader, "0"));
					int pcttype = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.ProcResult, "0"));
					bool canChangeDocState = true;
					DocSendStt oldCardStatus = (DocSendStt)ObjHelper.GetReps.GetDocSendStt(updateMsgCardCode);

					DocSendStt docSendStt;
					// ProcResult 1 gives dssArchived when StereotypeHeader is 1 and dssProcessing
					// otherwise; 2 gives dssReplyOrgSended; 3 and any other value give
					// dssKvitSendError. Example: ProcResult "1", StereotypeHeader "0" gives
					// dssProcessing.
					switch (pcttype)
					{
						case 1:
							docSendStt = importStatus == 1 ? DocSendStt.dssArchived : DocSendStt.dssProcessing;
							break;
						case 2:
							docSendStt = DocSendStt.dssReplyOrgSended;
							break;
						case 3:
							docSendStt = DocSendStt.dssKvitSendError;
							break;
						default:
							docSendStt = DocSendStt.dssKvitSendError;
							break;
					}

					// A card already in any of these four statuses keeps its status whatever this
					// receipt says.
					if (oldCardStatus == DocSendStt.dssKvitAcquired || oldCardStatus == DocSendStt.dssCancelSending || oldCardStatus == DocSendStt.dssKvitRecieverError || oldCardStatus == DocSendStt.vvdDelivered)
					{
						canChangeDocState = false;
					}

					// When the header carries a signature version and the card has one (not -1), a
					// mismatch ignores the receipt with 0 and nothing changes. The isolated result
					// stays Failed. A non-numeric value makes Convert.ToInt64 throw.
					string tempSignVerStr = header.GetValue(MailHeader.HeaderKeys.TempSignVer);
					if (!string.IsNullOrEmpty(tempSignVerStr))
					{
						// перевіряємо чи відповідь стосується поточної версії підпису документа
						long rtfCardVer = ObjHelper.GetReps.GetDocSignVer(updateMsgCardCode);
						if (rtfCardVer != -1 && rtfCardVer != Convert.ToInt64(tempSignVerStr))
						{
							// номер версії підпису документа у відповіді не співпадає з номером версії у документі - відповідь проігноровано
							return 0;
						}
					}

					ReplyData replyData = new ReplyData()
					{
						CardCode = updateMsgCardCode,
						FileName = header.GetValue(MailHeader.HeaderKeys.FileName).ToUpper(),
						Comment = "",
						Body = body,
						MailHeader = header,
						DateTimeSend = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.MsgDateTime), DateTimeFormat, null),
						ExchangeMsgWay = exchangeMsgWay
					};
					if (canChangeDocState)
					{
						// A sender cause of "1" also blocks the status change; the delivery
						// receipt built later in this method adds that value when MAINDOC has
						// ENDPROCESS="1".
						replyData.CanChangeDocState = header.GetValue(MailHeader.HeaderKeys.SenderMsgSpecCause) != "1";
					}
					else
					{
						replyData.CanChangeDocState = false;
					}
					replyData.SendStt = docSendStt;
					// For an imported-status receipt, the card never moves backwards in
					// statSequence. If the current status sits later in the sequence than the new
					// one, the change is blocked. Statuses missing from the sequence (index -1)
					// are not compared. Example: current index 4, new index 2 blocks; current 2,
					// new 4 allows.
					if (importStatus != 0 && replyData.CanChangeDocState)
					{
						int replyDataSttIndexInStat = statSequence.IndexOf(replyData.SendStt);
						int curStatSttIndexInStat = statSequence.IndexOf(oldCardStatus);
						if (curStatSttIndexInStat > -1 && replyDataSttIndexInStat > -1 && curStatSttIndexInStat > replyDataSttIndexInStat)
							replyData.CanChangeDocState = false;
					}
					if(replyData.CanChangeDocState)
					{
						// The status is written here, before EndProcess runs; replyData also
						// carries CanChangeDocState into that call.
						ObjHelper.GetReps.SaveDocSTT(updateMsgCardCode, (int)docSendStt);
					}  
					if (sdo_ver != null)
						Reps.SetSdoLastVer(updateMsgCardCode, sdo_ver.Value);
					// отримали відповідь на перетворений запит - обробляємо її, як і відповідь з р/с
					if (importStatus != 0)
					{
						List<ReplyData> oldReplyData = _replyData;
						try
						{
							_replyData = new List<ReplyData>();
							_replyData.Add(replyData);
							((IMailProcessor)this).EndProcess(mailProto);
						}
						finally
						{
							_replyData = oldReplyData;
						}
					}
					else
					{
						List<ReplyData> oldReplyData = _replyData;
						try
						{
							_replyData = new List<ReplyData>();
							_replyData.Add(replyData);
							((IMailProcessor)this).EndProcess(mailProto);
						}
						finally
						{
							_replyData = oldReplyData;
						}
					}

					if (mailAnswTransport.IsolatedMessage != null)
						mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
				}
				else if (mailAnswTransport.IsolatedMessage != null) 
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
				return 0;
			}

			// Packed receipt. On success it sets result to 0 and falls through to the extension
			// check below, which returns it because the extension is not ".XML".
			if (dataFileExt == ".RTFKVTV2")
			{
				XmlDocument xmlDocProtV2;
				try
				{
					xmlDocProtV2 = XmlUtils.Load(docBody);
				}
				catch
				{
					return result;
				}
				// When RTFKVTPACKED/KVT exists, its base64 content is signed data that
				// ProcessWithUniCrypt unwraps into docBody and the signer certificate list.
				// Without it, the loaded document itself is read as the RTFRPLDOCINC receipt.
				XmlNode xmlKVTV2 = xmlDocProtV2.SelectSingleNode("//RTFKVTPACKED/KVT");
				List<SignImageInfo> signImageInfoList = new List<SignImageInfo>();
				List<UAExtCertInfo> protV2SignCertList = null;
				List<RtfAppendixe> rtfAppendixes = new List<RtfAppendixe>();
				if (xmlKVTV2 != null)
				{
					body = Convert.FromBase64String(xmlKVTV2.InnerText);

					ProcessWithUniCrypt(body, out docBody, out protV2SignCertList, out senderCertInfo);

					// body becomes the header block followed by the signed bytes; this combined
					// buffer is later stored as ReplyData.Body.
					Byte[] headerAndDocBody = header.GetBlock();
					byte[] headerAndDocBodyAndImagesBody = new byte[body.Length + headerAndDocBody.Length];
					headerAndDocBody.CopyTo(headerAndDocBodyAndImagesBody, 0);
					body.CopyTo(headerAndDocBodyAndImagesBody, headerAndDocBody.Length);
					body = headerAndDocBodyAndImagesBody;

					// читаємо додатки
					rtfAppendixes = ReadAppendixes(xmlDocProtV2);

					// зчитуємо зображення
					XmlNodeList protV2ImgNodeList = xmlDocProtV2.SelectNodes("//RTFKVTPACKED/IMAGES/IMAGE");

					if (protV2ImgNodeList != null)
					{
						// Images are paired with certificates from the end of the list backwards.
						// Example: 3 certificates and 2 images pair image 0 with certificate 2 and
						// image 1 with certificate 1.
						int nSignProtV2 = protV2SignCertList.Count - 1;

						foreach (XmlNode protV2ImgNode in protV2ImgNodeList)
						{
							SignImageInfo imgInfo = new SignImageInfo();
							imgInfo.Data = Convert.FromBase64String(protV2ImgNode.InnerText);
							imgInfo.SignState = (DocSignState)Convert.ToInt16(protV2ImgNode.Attributes["STATE"].Value);
							XmlAttribute protV2ImgNodeDRFO = protV2ImgNode.Attributes["DRFO"];
							XmlAttribute protV2ImgNodeSignerName = protV2ImgNode.Attributes["SIGNERNAME"];
							XmlAttribute protV2ImgNodeSignerPosName = protV2ImgNode.Attributes["SIGNERPOSNAME"];

							// Signer attributes on the image take priority, but only when all
							// three are present. Otherwise the paired certificate supplies them,
							// if its Type is -1, 6 or equal to the image's sign state.
							if (protV2ImgNodeDRFO != null && protV2ImgNodeSignerName != null && protV2ImgNodeSignerPosName != null)
							{
								imgInfo.Name = protV2ImgNodeSignerName.Value;
								imgInfo.Drfo = protV2ImgNodeDRFO.Value;
								imgInfo.PosName = protV2ImgNodeSignerPosName.Value;
							}
							else
							{
								// заповнюємо параметри підписанта з сертифікату
								if (protV2SignCertList != null && nSignProtV2 >= 0)
								{
									if (protV2SignCertList[nSignProtV2].Type == -1 || protV2SignCertList[nSignProtV2].Type == 6 || (int)imgInfo.SignState == protV2SignCertList[nSignProtV2].Type)
									{
										imgInfo.Name = protV2SignCertList[nSignProtV2].Name;
										// Falls back to the certificate's EDRPOU when it has no
										// DRFO.
										imgInfo.Drfo = protV2SignCertList[nSignProtV2].DRFO ?? protV2SignCertList[nSignProtV2].EDRPOU;
										imgInfo.PosName = protV2SignCertList[nSignProtV2].Title;
									}
								}
							}
							signImageInfoList.Add(imgInfo);
							// Decremented for every image, including those named from attributes,
							// so the pairing stays positional.
							--nSignProtV2;
						}
					}

				}

				string outId = null;

				// With a KVT node present, the unwrapped docBody replaces xmlDocProtV2. A null
				// docBody or a parse failure returns -1.
				if (xmlKVTV2 != null)
				{
					if (docBody != null)
					{
						try
						{
							xmlDocProtV2 = XmlUtils.Load(docBody);
						}
						catch
						{
							return result;
						}
					}
					else
						return result;
				}

				// The receipt must declare FORMAT NAME "RTFKVTDOCINC" (case-insensitive) and
				// VERSION exactly "1.0"; anything else returns -1, and a missing attribute throws.
				XmlNode docedoNode = xmlDocProtV2.SelectSingleNode("//RTFRPLDOCINC/FORMAT");

				if (docedoNode == null)
					return result;

				string tmpAttrS = docedoNode.Attributes["NAME"].Value.Trim();
				if (string.Compare(tmpAttrS, "RTFKVTDOCINC", true) != 0 || docedoNode.Attributes["VERSION"].Value.Trim() != "1.0")
					return result;

				// The KVT content is base64 XML whose RTF_DOC_RPL children give the sent
				// document's OUTID and the receiver's document id.
				XmlNode docNode = xmlDocProtV2.SelectSingleNode("//RTFRPLDOCINC/KVT");
				Byte[] protV2Buf = Convert.FromBase64String(docNode.InnerText);

				string rcvDocId = null;

				foreach (XmlNode tmpNode in XmlUtils.Load(protV2Buf).SelectSingleNode("//RTF_DOC_RPL").ChildNodes)
				{
					if (tmpNode.NodeType == XmlNodeType.Element)
					{
						switch (tmpNode.Name)
						{
							// A non-integer IMPORT_STATUS aborts with -1.
							case "IMPORT_STATUS":
								int proc_result = 1;
								if (!Int32.TryParse(tmpNode.InnerText, out proc_result))
								{
									return result;
								}
								break;
							case "OUTID":
								outId = tmpNode.InnerText;
								break;
							case "IMAGE":
								if (tmpNode.Attributes == null || tmpNode.Attributes.Count <= 0)
									continue;
								break;
							case "RECEIVER_DOCID":
								rcvDocId = tmpNode.InnerText;
								break;
						}
					}
				}

				// The card is first looked up by GUID, the OUTID without extension.
				// RewriteAttachments receives this lookup's result; the journal lookup by OUTID
				// plus ".XML" is tried only afterwards, when the GUID gave nothing.
				long cardCode = ObjHelper.GetRTFs.GetCardCodeByGuid(System.IO.Path.GetFileNameWithoutExtension(outId), this._Ctx.BundledOrgCodes);

				if (rtfAppendixes.Count > 0)
					// зберегти файли додатків
					RewriteAttachments(rtfAppendixes, cardCode);

				string primaryDocumentFileName = System.IO.Path.GetFileNameWithoutExtension(outId) + ".XML";

				if (cardCode <= 0)
					cardCode = ObjHelper.GetRTFs.GetPrimaryDocCardCodeFromJrnByFileName(primaryDocumentFileName, _Ctx.BundledOrgCodes);

				XmlNode xmlDocBody = xmlDocProtV2.SelectSingleNode("//RTFRPLDOCINC/DOCUMENT");

				// The DOCUMENT node is required; without it the method returns -1 even if a card
				// was found.
				if (xmlDocBody == null)
					return result;

				if (cardCode > 0)
				{
					// Same signature-version guard as in the .RTFKVT branch: a version mismatch
					// ignores the receipt with 0.
					string tempSignVerStr = header.GetValue(MailHeader.HeaderKeys.TempSignVer);

					if (!string.IsNullOrEmpty(tempSignVerStr))
					{
						// перевіряємо чи відповідь стосується поточної версії підпису документа
						long rtfCardVer = ObjHelper.GetReps.GetDocSignVer(cardCode);
						if (rtfCardVer != -1 && rtfCardVer != Convert.ToInt64(tempSignVerStr))
						{
							// номер версії підпису документа у відповіді не співпадає з номером версії у документі - відповідь проігноровано
							return 0;
						}
					}

					// Signature images are saved in one RDIMAGE table with route 1. Signer fields
					// are set only when non-empty, and SIDE only when Side is not negative.
					if (signImageInfoList.Count > 0)
					{
						// зберігаємо зображення
						RTFTmplDS.RDIMAGEDataTable rDImageImportedDataTable = new RTFTmplDS.RDIMAGEDataTable();
						foreach (SignImageInfo imgInfo in signImageInfoList)
						{
							RTFTmplDS.RDIMAGERow rDImageImportedRow = rDImageImportedDataTable.NewRDIMAGERow();
							rDImageImportedRow.CARDCODE = (Int32)cardCode;
							rDImageImportedRow.ROUTE = (Int16)1;
							rDImageImportedRow.SIGNSTATE = (Int16)imgInfo.SignState;
							if (!String.IsNullOrEmpty(imgInfo.Name))
								rDImageImportedRow.SIGNERNAME = imgInfo.Name;
							if (!String.IsNullOrEmpty(imgInfo.Drfo))
								rDImageImportedRow.DRFO = imgInfo.Drfo;
							if (!String.IsNullOrEmpty(imgInfo.PosName))
								rDImageImportedRow.SIGNERPOSNAME = imgInfo.PosName;
							rDImageImportedRow.IMGDATA = imgInfo.Data;
							if ((short)imgInfo.Side > -1)
								rDImageImportedRow.SIDE = (Int16)imgInfo.Side;
							rDImageImportedDataTable.AddRDIMAGERow(rDImageImportedRow);
						}
						ObjHelper.GetRTFs.SaveRDImages(_Ctx.FirmCode, rDImageImportedDataTable);
						rDImageImportedDataTable.Dispose();
						rDImageImportedDataTable = null;
					}

					// The receiver's document id, when sent, becomes the card's out id.
					if (!string.IsNullOrEmpty(rcvDocId))
						ObjHelper.GetRTFs.SetDocOutId(cardCode, rcvDocId);

					if (sdo_ver != null)
						Reps.SetSdoLastVer(cardCode, sdo_ver.Value);

					// A receipt of type RTFKVTV2WITHSIGN marks the card dssKvitAcquired; any other
					// marks it vvdDelivered.
					var replyData = new ReplyData()
					{
						CardCode = cardCode,
						FileName = header.GetValue(MailHeader.HeaderKeys.FileName).ToUpper(),
						SendStt = header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTV2WITHSIGN ? DocSendStt.dssKvitAcquired : DocSendStt.vvdDelivered,
						Comment = "",
						Body = body,
						MailHeader = header,
						DateTimeSend = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.MsgDateTime), DateTimeFormat, null),
						ExchangeMsgWay = exchangeMsgWay
					};

					List<ReplyData> oldReplyData = _replyData;
					try
					{
						_replyData = new List<ReplyData>();
						_replyData.Add(replyData);
						((IMailProcessor)this).EndProcess(mailProto);
					}
					finally
					{
						_replyData = oldReplyData;
					}
					if (mailAnswTransport.IsolatedMessage != null)
						mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
					result = 0;
				}
				else if (mailAnswTransport.IsolatedMessage != null) 
					mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
			}

			// Only .XML data files go on to document import; every other extension returns the
			// current result.
			if (dataFileExt != ".XML")
				return result;

			// Only the default stereotype is imported as a document.
			if (header.HdrStType != MailHeader.StType.StDefault)
				return result;

			XmlDocument xmlDoc;
			try
			{
				xmlDoc = XmlUtils.Load(docBody);
			}
			catch
			{
				return result;
			}

			Byte[] encipherCert = null;
			
			// Two layouts are accepted: a plain DOCUMENT with HEADER, DATA and TEMPLATE, or
			// RTFDOCPACK/MAINDOC wrapping a signed document. When neither is complete, the method
			// returns -1.
			XmlNode headerNode = xmlDoc.SelectSingleNode("//DOCUMENT/HEADER");
			XmlNode dataNode = xmlDoc.SelectSingleNode("//DOCUMENT/DATA");
			XmlNode templateNode = xmlDoc.SelectSingleNode("//DOCUMENT/TEMPLATE");
			XmlNode mainDocNode = xmlDoc.SelectSingleNode("//RTFDOCPACK/MAINDOC");

			// Read later with Boolean.TryParse; a missing attribute or a value other than
			// true/false leaves the template uncompressed.
			XmlNode templateCompressed = xmlDoc.SelectSingleNode("/DOCUMENT/TEMPLATE/@COMPRESSED");

			String firmINN = String.Empty, firmSRPNDS = String.Empty, firmEDRPOU = String.Empty;

			byte[] unpackedDoc = null;
			// Set when the unpacked document uses the ZVIT/ORG/CARD layout with a non-zero RTFDOC
			// attribute. Template extraction and HTML building are then skipped, and the document
			// is imported through ImportUNIXMLDoc.
			bool useRTFOnly = false;
			if (headerNode == null || dataNode == null || templateNode == null)
			{
				if (mainDocNode == null) 
					return result;
			}
			List<RtfAppendixe> rtfAppendixList = new List<RtfAppendixe>();
			List<RepSignImage> repSignatureImageList = new List<RepSignImage>();
			List<UAExtCertInfo> signCertList = null;
			if (mainDocNode != null)
			{
				// зображення підписів, вкладені в пакет
				XmlNodeList imageNodes = xmlDoc.SelectNodes("//RTFDOCPACK/IMAGES/IMAGE");
				if (imageNodes != null)
				{
					foreach (XmlNode imageNode in imageNodes)
					{
						var attrSignState = imageNode.Attributes["SIGNSTATE"].Value;
						XmlAttribute attrDrfo = imageNode.Attributes["DRFO"];
						XmlAttribute attrSignerName = imageNode.Attributes["SIGNERNAME"];
						XmlAttribute attrSignerPosName = imageNode.Attributes["SIGNERPOSNAME"];
						if (!String.IsNullOrEmpty(attrSignState) && !String.IsNullOrEmpty(imageNode.InnerText))
							repSignatureImageList.Add(new RepSignImage
							{
								Data = Convert.FromBase64String(imageNode.InnerText),
								SignState = (DocSignState)Convert.ToInt16(attrSignState),
								SignerDrfo = attrDrfo == null ? null : attrDrfo.Value,
								SignerName = attrSignerName == null ? null : attrSignerName.Value,
								SignerPosName = attrSignerPosName == null ? null : attrSignerPosName.Value
							});
					}
				}
				XmlNodeList protV2AppNodes = xmlDoc.SelectNodes("//RTFDOCPACK/APPENDIXES/APPENDIX");
				if (protV2AppNodes != null)
				{
					// Each appendix needs a FILENAME attribute, base64 data in its first child and
					// a FILESIGN descendant; any failure skips that appendix without notice.
					foreach (XmlNode xmlAppendixe in protV2AppNodes)
					{
						try
						{
							string fileName = xmlAppendixe.Attributes["FILENAME"].Value;
							// The XPath is relative, so it searches only within this appendix.
							XmlNode xmlFileSignatures = xmlAppendixe.SelectSingleNode(".//FILESIGN");
							rtfAppendixList.Add(new RtfAppendixe
							{
								FileName = fileName,
								Data = Convert.FromBase64String(xmlAppendixe.FirstChild.InnerText),
								Sign = new RtfSign(0)
								{ DataWithSign = Convert.FromBase64String(xmlFileSignatures.InnerText) }
							});
						}
						catch
						{
						}
					}
					unpackedDoc = null;
				}

				try
				{
					// The base64 MAINDOC is the signed package; unwrapping yields the inner
					// document and the signer certificates.
					byte[] mainDocUnPacked = Convert.FromBase64String(mainDocNode.InnerText);

					ProcessWithUniCrypt(mainDocUnPacked, out unpackedDoc, out signCertList, out senderCertInfo);

					UAExtCertInfo? senderCert = mailAnswTransport.NonStampSertInfo;

					// Only when the transport has no non-stamp signer yet. The loop has no break,
					// so the last signer whose type (taken from the title when Invalid) is
					// SenderDrfo, ConfirmForwarding or Deputy wins. Example: [Deputy, SenderDrfo]
					// picks SenderDrfo.
					if (!senderCert.HasValue && signCertList != null)
					{
						foreach (var ci in signCertList)
						{
							DocSignState t = (DocSignState)ci.Type;
							if (t == DocSignState.Invalid)
								t = CertUtils.GetIDDCertType(ci.Title, null);
							if (t == DocSignState.SenderDrfo || t == DocSignState.ConfirmForwarding || t == DocSignState.Deputy)
							{
								mailAnswTransport.NonStampSertInfo = ci;
							}
						}
					}

					// body holds the signed package, not the unwrapped document. Prefixed with the
					// header block, it is what the protocol parser, the signature check and
					// SkipTransportable receive later.
					body = mainDocUnPacked;
					if (unpackedDoc == null)
						return result;

					Byte[] headerBlock = header.GetBlock();
					Byte[] finalBody = new Byte[headerBlock.Length + body.Length];

					headerBlock.CopyTo(finalBody, 0);
					body.CopyTo(finalBody, headerBlock.Length);

					body = finalBody;

					// The unwrapped document is parsed again, first for the DOCUMENT layout, then
					// for ZVIT/ORG/CARD, where FIELDS plays the role of the header and DOCUMENT
					// the role of the data.
					xmlDoc = XmlUtils.Load(unpackedDoc);
					headerNode = xmlDoc.SelectSingleNode("//DOCUMENT/HEADER");
					dataNode = xmlDoc.SelectSingleNode("//DOCUMENT/DATA");
					templateNode = xmlDoc.SelectSingleNode("//DOCUMENT/TEMPLATE");
					templateCompressed = xmlDoc.SelectSingleNode("/DOCUMENT/TEMPLATE/@COMPRESSED");

					if (headerNode == null || dataNode == null || templateNode == null)
					{
						headerNode = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD/FIELDS");
						templateNode = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD/TEMPLATE");
						dataNode = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD/DOCUMENT");
						templateCompressed = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD/TEMPLATE/@COMPRESSED");
						XmlNode useRtf = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD/@RTFDOC");
						// RTFDOC "0" rejects the card layout with -1; any other value imports it
						// in RTF-only mode.
						if (useRtf.Value != null && useRtf.Value != "0")
							useRTFOnly = true;
						if (useRtf == null || useRtf.Value == "0")
							return result;
						if (headerNode == null || dataNode == null || templateNode == null)
							return result;
					}
				}
				catch
				{
					return result;
				}
			}

			{
				#region Перевіряємо вхідний документ на приналежність до роботодавця

				// Reads the firm identifiers from DATA rows with TAB 0. They decide which INN and
				// VAT number go to the partner update.
				Dictionary<String, String> elements = new Dictionary<string, string>();
				String[] elementNames = 
			new[] { "FIRM_EDRPOU", "FIRM_INN", "FIRM_SRPNDS", "SIDE_CD_K", "SIDE_CDINDTAXNUM_K", "SIDE_CODENDS_K" };
				foreach (String elementName in elementNames)
				{
					XmlNode element = dataNode.SelectSingleNode(String.Format("ROW[@TAB='0'][@NAME='{0}']/VALUE", elementName));
					if (element != null)
						elements[elementName] = element.InnerText;
				}

				// A DATA without a FIRM_EDRPOU row throws KeyNotFoundException here. When the
				// EDRPOU is not this firm's, INN and VAT come from the FIRM_ rows; otherwise they
				// come from the SIDE_ rows. TryGetValue leaves null for any row that is absent.
				firmEDRPOU = elements["FIRM_EDRPOU"];
				if (firmEDRPOU != _Ctx.FirmEDRPOU)
				{
					elements.TryGetValue("FIRM_INN", out firmINN);
					elements.TryGetValue("FIRM_SRPNDS", out firmSRPNDS);
				}
				else 
				{
					elements.TryGetValue("SIDR_CD_K", out firmEDRPOU);
					elements.TryGetValue("SIDE_CDINDTAXNUM_K", out firmINN);
					elements.TryGetValue("SIDE_CODENDS_K", out firmSRPNDS);
				}

				#endregion

				if (mailAnswTransport.EncipherCert != null)
				{
					// The encipher certificate is used only when its extended info parses with OK.
					// Its data then replaces any sender info from unwrapping.
					if (UniCryptWrapper.UCL_Cert_GetExtStructB(mailAnswTransport.EncipherCert, ref certInfo) == (int)CryptErrors.OK)
					{
						encipherCert = mailAnswTransport.EncipherCert;
						senderCertInfo = certInfo;
					}
					else
					{
						encipherCert = null;
					}
				}

				// Partner data is checked and updated only with both a usable certificate and its
				// parsed info.
				if (encipherCert != null && senderCertInfo.HasValue)
				{
					CheckUpdate.CheckUpdatePartner(_Ctx, header, senderCertInfo.Value, encipherCert, firmINN, firmSRPNDS);
				}

				#region відправка оновленого документа
				// An update of an existing document: the card is found by the DOCID GUID, and
				// nothing is saved when the card has a non-zero FORM.
				if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFDOCUPDATE)
				{
					String docId = xmlDoc.SelectSingleNode("//DOCUMENT/HEADER/DOCID").LastChild.Value;
					long cardCode = ObjHelper.GetRTFs.GetCardCodeByGuid(docId, this._Ctx.BundledOrgCodes);

					RepDS.CARDFULLDataTable card = ObjHelper.GetReps.GetCardByCardId(cardCode, false);

					if (card.Count > 0 && !card[0].IsFORMNull() && card[0].FORM != 0)
						// картка заблокована іншим застосунком, нічого не зберігаємо
						return result;

					if (cardCode > 0)
					{
						RepDS.DOCSIGNDataTable table = ObjHelper.GetReps.GetDocumentSigningData(cardCode, null);

						// Only the first signing-registry row gets the new body, LZMA-unpacked
						// when that succeeds; the same body then goes into ReplyData.
						if (table.Count > 0)
						{
							byte[] dataNew;
							if (ZipPacker.UnpackXmlLZMA(body, out dataNew))
							{
								body = dataNew;
							}

							table[0].SIGNFILE = body;
							ObjHelper.GetReps.SaveDocInSigningReestr(table);
						}


						// An updated document is recorded as vvdDelivered and handled through
						// EndProcess with the same temporary _replyData swap.
						var replyData = new ReplyData()
						{
							CardCode = cardCode,
							FileName = header.GetValue(MailHeader.HeaderKeys.FileName).ToUpper(),
							SendStt = DocSendStt.vvdDelivered,
							Comment = "",
							Body = body,
							MailHeader = header,
							DateTimeSend = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.MsgDateTime), DateTimeFormat, null),
							ExchangeMsgWay = exchangeMsgWay
						};

						if (sdo_ver != null)
							Reps.SetSdoLastVer(cardCode, sdo_ver.Value);
						List<ReplyData> oldReplyData = _replyData;
						try
						{
							_replyData = new List<ReplyData>();
							_replyData.Add(replyData);
							((IMailProcessor)this).EndProcess(mailProto);
						}
						finally
						{
							_replyData = oldReplyData;
						}
						if (mailAnswTransport.IsolatedMessage != null)
							mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
						result = 0;
					}
					else if (mailAnswTransport.IsolatedMessage != null)
						mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
				}
				#endregion
				else
				{
					// The template is the first CDATA child of TEMPLATE; the loop stops once one
					// is found.
					XmlNode templatePartNode = null;
					Boolean checkTemplateCompressed = false;

					#region витягуємо шаблон документа

					if (!useRTFOnly)
					{
						foreach (XmlNode entryNode in templateNode.ChildNodes)
						{
							if (templatePartNode != null)
								break;

							if (entryNode.NodeType == XmlNodeType.CDATA)
								templatePartNode = entryNode;
						}
					}
					#endregion

					Boolean.TryParse((templateCompressed != null) && (templateCompressed.LastChild != null) ? templateCompressed.LastChild.Value : null, out checkTemplateCompressed);

					// The editing type means this document replaces one received earlier with the
					// same DOCID.
					bool isDocReplacement = header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2WITHEDITING;

					IReps docReps = ObjHelper.GetReps;

					String htmlDoc = null;
					if (!useRTFOnly)
					{
						// Wraps the DATA content in a DOCUMENT root as indented Windows-1251 XML,
						// then decodes it back to a string for ImportRTFDocument. WriteRaw copies
						// the inner XML unescaped.
						using (MemoryStream memBuf = new MemoryStream())
						using (XmlTextWriter wr = new XmlTextWriter(memBuf, Encoding.GetEncoding("windows-1251"))
						{ Formatting = Formatting.Indented, Indentation = 2 })
						{
							wr.WriteStartDocument();
							wr.WriteStartElement("DOCUMENT");
							wr.WriteRaw(dataNode.InnerXml);
							wr.WriteEndElement();
							wr.WriteEndDocument();
							wr.Flush();
							wr.Close();
							htmlDoc = Encoding.GetEncoding(1251).GetString(memBuf.ToArray());
						}
					}

					String charCode = String.Empty, docName = String.Empty;
					String templateGuid = null;
					String templateEdrpouOwner = null;
					Dictionary<String, String> documentData = new Dictionary<string, string>();
					// Header fields keyed by element name, where the first occurrence wins. The
					// value is the element's last child value, or empty when the element has no
					// children.
					foreach (XmlNode element in headerNode.ChildNodes)
					{
						if (!documentData.ContainsKey(element.Name))
						{
							var value = String.Empty;
							if (element.LastChild != null)
								value = element.LastChild.Value;
							documentData.Add(element.Name, value);
						}
					}

					String outId;
					long cardCode;
					// Without a CDATA template and outside RTF-only mode, no card is created, but
					// the protocol, journal entry and receipt below are still produced, with card
					// code 0.
					if (templatePartNode != null || useRTFOnly)
					{
						String templateText = templatePartNode != null ? templatePartNode.Value : templateNode.InnerText;
						String docId = String.Empty;
						String outIdVal = String.Empty;
						long replacedCardCode = -1;

						if (documentData.ContainsKey("DOCNAME"))
						{
							docName = documentData["DOCNAME"];
						}

						// The sender's DOCID is looked up as an OUTID in this firm, because each
						// imported card stores the sender's DOCID as its OUTID. A match without
						// editing is a duplicate: Successful, 0. With editing, a header version
						// not above the stored one is ignored. Example: stored 3, header 3
						// ignores; header 4 replaces.
						if (documentData.ContainsKey("DOCID"))
						{
							docId = documentData["DOCID"];
							long outCardCode = ObjHelper.GetRTFs.GetCardCodeByOUTID(docId, this._Ctx.FirmCode);
							if (outCardCode > 0)
							{
								if (isDocReplacement)
								{
									// перевіряємо версію
									long rtfCardVer = docReps.GetDocSignVer(outCardCode);
									string tempSignVerStr = header.GetValue(MailHeader.HeaderKeys.TempSignVer);
									if (!String.IsNullOrEmpty(tempSignVerStr) && (Convert.ToInt64(tempSignVerStr) <= rtfCardVer))
									{
										return 0;
									}
									
									replacedCardCode = outCardCode;
								}
								else
								{
									if (mailAnswTransport.IsolatedMessage != null)
										mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
									return 0;
								}
							}
						}

						if (documentData.ContainsKey("OUTID"))
						{
							outIdVal = documentData["OUTID"];
						}

						if (documentData.ContainsKey("CHARCODE"))
							charCode = documentData["CHARCODE"];

						short sDocType = (short)-1;
						// An absent field keeps -1, but a value that fails to parse becomes 0,
						// since TryParse sets its output to 0 on failure.
						if (documentData.ContainsKey("SDOCTYPE"))
							Int16.TryParse(documentData["SDOCTYPE"].ToString(), out sDocType);

						short pcttype = (short)-1;
						if (documentData.ContainsKey("PCTTYPE"))
							Int16.TryParse(documentData["PCTTYPE"].ToString(), out pcttype);

						// витягуємо ім'я автора шаблона
						String authorName = String.Empty;
						if (documentData.ContainsKey("AUTHORNAME"))
							authorName = documentData["AUTHORNAME"].ToString();

						string templSubDept = null;
						if (documentData.ContainsKey("GRPID"))
							templSubDept = documentData["GRPID"];

						if (documentData.ContainsKey("GLOBALTMPLID"))
							templateGuid = documentData["GLOBALTMPLID"];

						if (documentData.ContainsKey("TMPLEDRPOUOWNER"))
							templateEdrpouOwner = documentData["TMPLEDRPOUOWNER"];
						// An empty GRPID is treated the same as no GRPID.
						if (templSubDept != null && templSubDept.Length == 0)
							templSubDept = null;

						RTFDocCrtParam crtParams = new RTFDocCrtParam();
						crtParams.IDOrg = _Ctx.FirmCode;
						crtParams.OrgEDRPOU = _Ctx.FirmEDRPOU;
						crtParams.CrtUserId = _Ctx.IdUser;
						crtParams.CtrlSum = 1.0d;
						crtParams.CharCode = charCode;
						crtParams.Guid = templateGuid;
						crtParams.GlobalEdrpou = templateEdrpouOwner;
						crtParams.DisableDocNumSetting = true;

						// PARTCODE is mandatory. Its absence, or a non-numeric value, throws out
						// of the method.
						int partCode = -1;
						if (documentData.ContainsKey("PARTCODE"))
						{
							partCode = Convert.ToInt32(documentData["PARTCODE"]);
						}
						else
							throw new Exception("В документі відсутній підрозділ");

						// An existing template found by firm, char code and GUID must belong to
						// the same PARTCODE or the import throws. When none is found,
						// ImportRTFDocument is told to search the template by id.
						var templates = ObjHelper.GetRTFTmpl.GetRTFTemplate(crtParams.IDOrg, crtParams.CharCode, crtParams.Guid);

						bool searchTemplateById = false;
						if (templates.Count > 0)
						{
							if (templates[0].PARTCODE != partCode)
							{
								throw new Exception("Не співпадають значення підрозділів в документі і в базі даних");
							}
						}
						else
						{
							searchTemplateById = true;
						}

						// The replaced card is deleted before the new document is imported; a
						// failure after this point does not restore it.
						if (replacedCardCode > 0)
							docReps.DeleteDocument(replacedCardCode);

						if (checkTemplateCompressed)
						{
							// Unpacks the template text in place through the ref parameter.
							UnCompressTemplate(ref templateText);
						}

						ZDocumentImplData doc = null;
						try
						{
							if (useRTFOnly)
							{
								var iReps = ObjHelper.GetReps;

								string fileName = header.GetValue(MailHeader.HeaderKeys.FileName);

								// RTF-only import from the unwrapped XML. Only the first imported
								// item is used, and no item or a non-positive card code returns
								// -1.
								List<ZDocImpItem> docImpItemList = iReps.ImportUNIXMLDoc(
									fileName,
									unpackedDoc,
									null,
									crtParams.IDOrg,
									false,
									false,
									null,
									crtParams.CrtUserId,
									DocMoveType.RTFVer2,
									false,
									false,
									new List<string>(),
									false,
									TypeImpDup.None,
									-1,
									-1,
									false,
									true,
									templSubDept,
									null,
									false,
									null,
									_Ctx.FirmEDRPOU);
								if (docImpItemList == null || docImpItemList.Count == 0
									|| docImpItemList[0].pImpFilesCardCode <= 0)
								{
									return -1;
								}

								doc = ObjHelper.GetReps.OpenDocument(docImpItemList[0].pImpFilesCardCode, true);
							}
							else
								doc = ObjHelper.GetRtfDoc.ImportRTFDocument(crtParams, templateText, htmlDoc, docName, partCode, sDocType, pcttype, searchTemplateById, templSubDept);
							if (doc == null)
								return -1;

							// The sender's encipher certificate is stored against the new card.
							ObjHelper.DocCryptCert.SaveDocCryptCert(doc.FCardCode, mailAnswTransport.EncipherCert);

							outId = ((DataRow)doc.FCardData)["DOCID"].ToString();
							cardCode = doc.FCardData.CODE;
							// Route rules: with an OUTID from the sender, the route of the card
							// with that GUID is used if it exists, and the template's route is
							// kept otherwise; without an OUTID the route is 1.
							short route = ((ZRTFTemplateImplData)doc.FTmpl).TmplDS.RDCARD[0].ROUTE;
							if (!String.IsNullOrEmpty(outIdVal))
							{
								long cardCodeExists = ObjHelper.GetRTFs.GetCardCodeByGuid(outIdVal, this._Ctx.BundledOrgCodes);
								if (cardCodeExists > 0)
								{
									route = (short)ObjHelper.GetRtfDoc.GetDocRouteByCardCode(cardCodeExists);
								}
							}
							else
								route = 1;

							RTFDocument wrap = (RTFDocument)(object)doc.GetDocumentInstance();
							// Scripting is switched off while OUTID, ROUTE and the template fields
							// are written, and restored in finally whatever happens.
							bool isDocScriptAllowed = wrap.Script.isScriptAllow;
							try
							{
								wrap.Script.isScriptAllow = false;
								// The sender's DOCID becomes this card's OUTID, which is what the
								// duplicate and replacement lookup by DOCID finds next time.
								wrap.SetValue("OUTID", docId);
								wrap.SetValue("ROUTE", route);

								if (doc.FTmpl is ZRTFTemplateImplData)
								{
									((ZRTFTemplateImplData)doc.FTmpl).TmplDS.RDCARD[0].ROUTE = route;
									((ZRTFTemplateImplData)doc.FTmpl).TmplDS.RDCARD[0].PCTPEXCFIO = authorName;
								}

								// оновлення інформації про контрагента з ЄДК
								string firmCode = wrap.GetStringValue("FIRM_EDRPOU");
								string firmName = header.GetValue(MailHeader.HeaderKeys.SenderOrgName, string.Empty);

								// Partner data is refreshed only when the document has a
								// FIRM_EDRPOU and a partner with at least one row exists for it.
								if (!string.IsNullOrEmpty(firmCode))
								{
									List<PartnerInfo> partnerInfoRTFDocuments = PartnerInfoUpdater.GetPartnerInfoForRTFDocs(new List<ZDocumentImplData>() { doc });
									if (partnerInfoRTFDocuments.Count > 0)
									{
										IPartner iPartner = ObjHelper.GetPartner;
										PartnerDS partnerDS = iPartner.GetPartnerDSByEDRPOU(firmCode, firmName,
											_Ctx.FirmCode);

										if (partnerDS != null)
										{
											if (partnerDS.HBPARTNERONE.Count > 0)
											{
												PartnerInfoUpdater.Update(partnerInfoRTFDocuments[0], iPartner, partnerDS, false);
											}
											partnerDS.Dispose();
										}

									}
								}

								// Saved before the card is announced for ERP and before the
								// version counter is written.
								doc.SaveDocument(ObjHelper.GetReps);
								
								mailProto.AddNewDocForERP(cardCode, charCode, doc.FDocumentName);

								if (sdo_ver != null)
									Reps.SetSdoLastVer(cardCode, sdo_ver.Value);
							}
							finally
							{
								wrap.Script.isScriptAllow = isDocScriptAllowed;
							}
						}
						finally
						{
							// The document object is disposed on every path, including the -1
							// returns inside the try.
							if (doc != null)
							{
								doc.Dispose();
								doc = null;
							}
						}

						// встановлюємо відношення версії
						if (!String.IsNullOrEmpty(outIdVal))
						{
							long verCardBeingSubstituted = ObjHelper.GetRTFs.GetCardCodeByGuid(outIdVal, this._Ctx.BundledOrgCodes);
							if (verCardBeingSubstituted > 0)
							{
								ObjHelper.GetRtfDoc.CreateVerRef(verCardBeingSubstituted, cardCode, true);
							}
						}

						// Any non-negative type is registered, including the 0 that an unparsable
						// SDOCTYPE gives.
						if (sDocType > -1)
						{
							AddIncomingToInproc(cardCode, (SDoc)sDocType);
						}

						#region імпортуємо залінковані документи
						// Each LINKS child with HEADER, DATA and TEMPLATE is imported as a linked
						// document. Failures are swallowed, and link rows are collected and saved
						// in one call.
						RTFTmplDS.RDCARDLINKSDataTable rdLinksImportedDataTable = new RTFTmplDS.RDCARDLINKSDataTable();
						XmlNode linksNode = xmlDoc.SelectSingleNode("//DOCUMENT/LINKS");
						if (linksNode != null)
						{
							foreach (XmlNode linkNode in linksNode.ChildNodes)
							{
								XmlNode linkHeaderNode = linkNode.SelectSingleNode("HEADER");
								XmlNode linkDataNode = linkNode.SelectSingleNode("DATA");
								XmlNode linkTemplateNode = linkNode.SelectSingleNode("TEMPLATE");

								if (linkHeaderNode != null && linkDataNode != null && linkTemplateNode != null)
								{
									ZDocumentImplData linkedDoc = null;
									try
									{
										linkedDoc = ImportLinkedDoc(linkHeaderNode, linkDataNode, linkTemplateNode, mailAnswTransport);
										if (linkedDoc == null)
											continue;
										rdLinksImportedDataTable.AddRDCARDLINKSRow(cardCode, linkedDoc.FDocumentName, 0, (int)_Ctx.IdUser,
																		DateTime.Now, "Додаток до договору", null, linkedDoc.FCardData.CODE);
										// Disposed right after its link row is added; the catch
										// disposes it when the import or the row throws.
										linkedDoc.Dispose();
									}
									catch
									{
										if (linkedDoc != null)
										{
											linkedDoc.Dispose();
										}
									}
								}
							}

							// зберігаємо зв'язки документа
							if (rdLinksImportedDataTable.Count > 0)
								ObjHelper.GetRtfDoc.UpdateRTFLinks(rdLinksImportedDataTable);
						}
						#endregion

						// Falls back to the transport's signer list when unwrapping gave no
						// certificates.
						if (signCertList == null || signCertList.Count == 0)
							signCertList = mailAnswTransport.SignCertList;

						#region зберігаємо зображення

						// Images from DOCUMENT/IMAGES are appended to any taken from
						// RTFDOCPACK/IMAGES, and all of them are saved in one call.
						XmlNodeList imagesNodes = xmlDoc.SelectNodes("//DOCUMENT/IMAGES/IMAGE");
						if (imagesNodes != null && imagesNodes.Count > 0)
						{
							foreach (XmlNode imageNode in imagesNodes)
							{
								var attrSignState = imageNode.Attributes["SIGNSTATE"].Value;
								XmlAttribute attrDrfo = imageNode.Attributes["DRFO"];
								XmlAttribute attrSignerName = imageNode.Attributes["SIGNERNAME"];
								XmlAttribute attrSignerPosName = imageNode.Attributes["SIGNERPOSNAME"];
								if (!String.IsNullOrEmpty(attrSignState) && !String.IsNullOrEmpty(imageNode.InnerText))
									repSignatureImageList.Add(new RepSignImage
									{
										Data = Convert.FromBase64String(imageNode.InnerText),
										SignState = (DocSignState)Convert.ToInt16(attrSignState),
										SignerDrfo = attrDrfo == null ? null : attrDrfo.Value,
										SignerName = attrSignerName == null ? null : attrSignerName.Value,
										SignerPosName = attrSignerPosName == null ? null : attrSignerPosName.Value
									});
							}
						}

						ObjHelper.GetReps.SaveDocSignImages(_Ctx.FirmCode, cardCode, repSignatureImageList,
							signCertList,
							false,
							1,
							null);

						UAExtCertInfo? senderCert = mailAnswTransport.NonStampSertInfo;
						// Runs only if no non-stamp signer was chosen before. Here the first
						// signer whose type is neither Invalid nor OrgRep wins, because of the
						// break.
						if (!senderCert.HasValue && mailAnswTransport.SignCertList != null)
						{
							// шукаємо серед підписантів того, чий підпис не є печаткою
							foreach (var ci in mailAnswTransport.SignCertList)
							{
								DocSignState t = (DocSignState)ci.Type;
								if (t == DocSignState.Invalid)
									t = CertUtils.GetIDDCertType(ci.Title, null);

								if (t != DocSignState.Invalid && t != DocSignState.OrgRep)
								{
									mailAnswTransport.NonStampSertInfo = ci;
									break;
								}
							}
						}

						senderCert = mailAnswTransport.NonStampSertInfo;
						// The chosen signer's name is stored as the document's signer.
						if (senderCert != null)
							// в документ додаємо ПІБ відправника, його беремо з підпису
							docReps.SaveDocSigner(cardCode, senderCert.Value.Name);

						#endregion

						#region зберігаємо додатки документа
						{
							IAppendixRD iAppendixRD = DMFEnvironment.GetObject<IAppendixRD>();

							// Appendices read from RTFDOCPACK are attached to the new card.
							foreach (var rtfAppendixe in rtfAppendixList)
							{
								rtfAppendixe.CardCode = cardCode;
								iAppendixRD.AddFile(_Ctx.FirmCode, rtfAppendixe, 0);
							}
						}
						#endregion
					}
					else
					{
						cardCode = 0;
						outId = String.Empty;
						docName = String.Empty;
						charCode = String.Empty;
					}

					// The protocol text is the parsed operation block, plus any signature check
					// result, plus the fixed fields below.
					String docHasBeenImported = DocOpParser.ParseOpBlock(body, _Ctx.SignCheckParams, _Ctx.IdUser, true);

					String signCheckResult = UnwrapUtils.ChekSignBuf(_Ctx, body, DateTime.Now);
					if (!String.IsNullOrEmpty(signCheckResult))
						docHasBeenImported = docHasBeenImported + "\r\n" + signCheckResult;

					docHasBeenImported += "\r\n";

					Dictionary<String, String> defDocItems = new Dictionary<string, string>();

					defDocItems.Add("FIRM_EDRPOU", "ЄДРПОУ");
					defDocItems.Add("FIRM_NAME", "НАЗВА");
					defDocItems.Add("DOCDATE", "ДАТА ВИПИСКИ");
					defDocItems.Add("NUM", "НОМЕР ДОКУМЕНТА");
					defDocItems.Add("DATERCV", "ЧАС ВІДПРАВКИ");

					DateTime dateTimeSend;
					// On a parse failure dateTimeSend stays DateTime.MinValue, so the protocol
					// shows the current time and the journal date is left blank.
					DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.MsgDateTime), DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeSend);

					foreach (KeyValuePair<String, String> item in defDocItems)
					{

						if (item.Key == "DATERCV")
						{
							if (dateTimeSend > DateTime.MinValue)
								docHasBeenImported += String.Format("{0}: {1}\r\n", item.Value, dateTimeSend.ToString("dd.MM.yyyy HH:mm"));
							else
								docHasBeenImported += String.Format("{0}: {1}\r\n", item.Value, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
						}
						else
						{
							// Unlike the ownership check, this lookup has no TAB filter; a missing
							// row prints an empty value.
							XmlNode elem = dataNode.SelectSingleNode(String.Format("ROW[@NAME='{0}']", item.Key));
							String itemData = String.Empty;
							if (elem != null)
							{
								itemData = elem.InnerText;
							}
							docHasBeenImported += String.Format("{0}: {1}\r\n", item.Value, itemData);
						}
					}

					if (header.HdrKvtDocType == MailHeader.KvtDocType.RTFKVTVER2WITHEDITING)
						docHasBeenImported += ZvitSharedResource.DocHasReplaced;

					byte[] docHasBeenImportedBytes = Encoding.GetEncoding("windows-1251").GetBytes(docHasBeenImported);

					// With no card created, outId is empty and the path is just ".XML".
					string pathToReplyDocument = outId + ".XML";
					pathToReplyDocument = pathToReplyDocument.ToUpper();

					byte[] curRTFFileContent = null;
					// SkipTransportable puts the body without its transport wrapper into
					// curRTFFileContent, which is stored in the signing registry under the reply
					// path.
					UniCryptWrapper.SkipTransportable(body, ref curRTFFileContent);
					ObjHelper.GetReps.SetDocumentToSigningReestr(cardCode, curRTFFileContent, pathToReplyDocument, 0);

					string signVerStr = header.GetValue(MailHeader.HeaderKeys.TempSignVer);
					// The stored version is what a later replacement of this document is compared
					// against.
					if (!string.IsNullOrEmpty(signVerStr))
						docReps.SetDocVer(cardCode, Convert.ToInt64(signVerStr));

					PDFExport.ExportDocumentFromMailFilter(_Ctx, cardCode, 0, false);

					// формуємо повідомлення про отримання
					MailHeader mailHeader = new MailHeader(false, gCfg.InteropMode == PrgInteropMode.Full, 1);
					mailHeader.Add(MailHeader.HeaderKeys.FileName, header.GetValue(MailHeader.HeaderKeys.FileName));
					mailHeader.Add(MailHeader.HeaderKeys.AuthorCode, _Ctx.FirmEDRPOU);
					mailHeader.Add(MailHeader.HeaderKeys.SenderOrgEDRPOU, _Ctx.FirmEDRPOU);
					mailHeader.Add(MailHeader.HeaderKeys.AuthorName, _Ctx.FirmName);

					mailHeader.Add(MailHeader.HeaderKeys.SenderOrgRef, header.GetValue(MailHeader.HeaderKeys.DstOrgRef));

					string sendKvtMessageToEDRPOU = header.GetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU);
					// A sender EDRPOU shorter than 8 characters is replaced by the author code.
					if (sendKvtMessageToEDRPOU.Length < 8)
						sendKvtMessageToEDRPOU = header.GetValue(MailHeader.HeaderKeys.AuthorCode);

					mailHeader.HdrKvtDocType = MailHeader.KvtDocType.RTFKVTV2WITHSIGN;
					mailHeader.Add(MailHeader.HeaderKeys.DstOrgEDRPOU, sendKvtMessageToEDRPOU);
					mailHeader.Add(MailHeader.HeaderKeys.DstOrgName, header.GetValue(MailHeader.HeaderKeys.AuthorName));
					mailHeader.Add(MailHeader.HeaderKeys.DstOrgRef, header.GetValue(MailHeader.HeaderKeys.SenderOrgRef));
					mailHeader.Add(MailHeader.HeaderKeys.ProcResult, "1");
					mailHeader.Add(MailHeader.HeaderKeys.StereotypeHeader, "1");

					mailHeader.Add(MailHeader.HeaderKeys.MsgDateTime, DateTime.Now.ToString(DateTimeFormat));
					mailHeader.Add(MailHeader.HeaderKeys.ReceiverFormat, "WIN");
					mailHeader.Add(MailHeader.HeaderKeys.SenderMsgSubject, "Документ доставлений");

					mailHeader.HdrKvtDocType = MailHeader.KvtDocType.VDELIVERYNOTIFICATIONKVT;
					mailHeader.Add(MailHeader.HeaderKeys.TempSignVer, header.GetValue(MailHeader.HeaderKeys.TempSignVer));

					byte[] bodyHeaderNode = mailHeader.GetBlock();

					// The journal entry body is the notification header block followed by the
					// protocol text.
					byte[] buf16 = new byte[docHasBeenImportedBytes.Length + bodyHeaderNode.Length];

					bodyHeaderNode.CopyTo(buf16, 0);
					docHasBeenImportedBytes.CopyTo(buf16, bodyHeaderNode.Length);

					// The journal id returned here becomes result; a positive id is moved into
					// _protData at the end and 0 is returned.
					result = ObjHelper.GetReps.AddCardJournalOperWithSendStt(cardCode,
						pathToReplyDocument,
						OperFileType.QProc,
						DocSendStt.EndDocumentRetrieving,
						dateTimeSend > DateTime.MinValue ? dateTimeSend.ToString("dd.MM.yyyy HH:mm") : "",
						buf16, null, 2, header.GetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU), null, _Ctx.UserLogin, exchangeMsgWay);

					ObjHelper.GetReps.UpdateCardJrnOperPartnerData(result,
						header.GetValue(MailHeader.HeaderKeys.SenderOrgName),
						header.GetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU));

					if (mailAnswTransport.IsolatedMessage != null)
						mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;

					// With ENDPROCESS="1" on MAINDOC, the card is marked vvdProcessed and sender
					// cause "1" is added. Only the rebuilt header block used for the receipt
					// includes it, because the journal entry was already written with the earlier
					// block.
					if (mainDocNode != null && mainDocNode.Attributes["ENDPROCESS"] != null && mainDocNode.Attributes["ENDPROCESS"].Value == "1")
					{
						docReps.SaveDocSTT(cardCode, (int)DocSendStt.vvdProcessed);

						mailHeader.Add(MailHeader.HeaderKeys.SenderMsgSpecCause, "1");

						bodyHeaderNode = mailHeader.GetBlock();
					}
					
					StringBuilder protDocName = new StringBuilder();
					string replaceMtexts = header.GetValue(MailHeader.HeaderKeys.SenderMsgSubject, string.Empty);
					// With no subject in the header, a resource text is used. Send wording is
					// replaced with receive wording, and " from" plus the author is appended when
					// known.
					if (string.IsNullOrEmpty(replaceMtexts))
						replaceMtexts = ZvitSharedResource.RcvDocTxtRplc;
					// вставляємо текст, надісланий з документом, замінюючи слова про відправлення на слова про отримання
					protDocName.Append(replaceMtexts.Replace(ZvitSharedResource.SndTxtRplc, ZvitSharedResource.RcvTxtRplc));
					replaceMtexts = header.GetValue(MailHeader.HeaderKeys.AuthorName, string.Empty);
					if (!String.IsNullOrEmpty(replaceMtexts))
					{
						protDocName.Append(ZvitSharedResource.FromTxtRplc);
						protDocName.Append(replaceMtexts);
					}

					// Only in manual receiving mode is the document marked unread with this text.
					if (!_Ctx.AutoProcMailReceiving)
					{
						ObjHelper.GetReps.MarkDocOpUnreaded(UreadDocType.FromMail, cardCode,
						DocSendStt.EndDocumentRetrieving, protDocName.ToString());
					}

					// квитанція відправнику
					string replyFileName = dataFileNameWithoutExt + ".RTFKVT";
					// The receipt is named after the incoming file with the .RTFKVT extension, so
					// the sender handles it in its .RTFKVT branch. DocKvt1 receives ten arguments
					// in this order.
					string replyText = String.Format(DocResource.DocKvt1,
						header.GetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU),
						header.GetValue(MailHeader.HeaderKeys.AuthorName),
						header.GetValue(MailHeader.HeaderKeys.SenderOrgRef),
						_Ctx.FirmEDRPOU,
						_Ctx.FirmName,
						header.GetValue(MailHeader.HeaderKeys.DstOrgRef),
						DateTime.Now.ToShortDateString(),
						DateTime.Now.ToShortTimeString(),
						charCode,
						docName);

					byte[] replyTextBytes = Encoding.GetEncoding("windows-1251").GetBytes(replyText);
					byte[] bodyBuf = new byte[bodyHeaderNode.Length + replyTextBytes.Length];

					bodyHeaderNode.CopyTo(bodyBuf, 0);
					replyTextBytes.CopyTo(bodyBuf, bodyHeaderNode.Length);

					// Sent to the sender's reference in the HOMEBOX address type, with the new
					// card code.
					mailAnswTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.SenderOrgRef), replyFileName, bodyBuf, MailAddrType.HOMEBOX, false, cardCode);
				}
			}

			// Only a positive value, a journal id from the XML import, is collected; 0 and
			// negative codes are returned unchanged.
			if (result > 0)
			{
				_protData.Add(result);
				result = 0;
			}

			return result;
		}
		#endregion
	}
}
