using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.EDI;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics
{
	/// <summary>
	/// Replies (approval, rejection, receipt) on received primary RTF documents: builds the reply,
	/// signs it as the sending side, sends it to the document's counterparty and journals the result.
	/// </summary>
	public class RtfRpl
	{
		private readonly Ctx _Ctx;

		public RtfRpl(Ctx ctx)
		{
			_Ctx = ctx;
		}

		/// <summary>
		/// One reply per document for the given status. A pending (not yet sent) reply of the card is
		/// reused when useUncompleted is set; otherwise a new one is built with the comment as its
		/// text. The counterparty of each document is added to partners. show1CWarning tells that the
		/// program works with 1C, which learns of the replies only from the statuses.
		/// </summary>
		public List<UncompletedReply> GetReplies(DocSendStt sendStt, List<long> cardCodes, List<PartnerInfo> partners, string comment,
			SendProto proto, bool isBackground, bool useUncompleted, out bool show1CWarning)
		{
			var result = new List<UncompletedReply>();
			show1CWarning = false;
			if (cardCodes == null)
				return result;
			IReps reps = ObjHelper.GetReps;
			IRTFs rtfs = ObjHelper.GetRTFs;
			OperFileType fileType = IsRefusal(sendStt) ? OperFileType.RTFRefuse : OperFileType.RTFReply;
			foreach (long cardCode in cardCodes)
			{
				UncompletedReply reply = useUncompleted ? rtfs.GetUncompletedReply(cardCode, fileType) : null;
				try
				{
					using (ZDocumentImplData doc = reps.OpenDocument(cardCode, false))
					{
						var pi = new PartnerInfo();
						pi.CardCode = cardCode;
						pi.GetInfoFromRTFDoc(doc, pi);
						partners?.Add(pi);
						if (reply == null)
						{
							string fileName = GetDocFileName(reps, cardCode);
							reply = new UncompletedReply
							{
								CardCode = cardCode,
								FileType = fileType,
								SendStt = sendStt,
								FileName = fileName,
								SignNum = 0,
								Body = BuildReplyBody(fileName, sendStt, comment)
							};
						}
					}
					reply.Sides = rtfs.GetSidesFromDocument(cardCode);
				}
				catch (Exception ex)
				{
					Logger.LogException("RtfRpl.GetReplies", ex, cardCode.ToString());
					reply = reply ?? new UncompletedReply { CardCode = cardCode, FileType = fileType, SendStt = sendStt };
					reply.HasReplyError = true;
					reply.ErrorText = ex.Message;
					ReportError(proto, cardCode, ex.Message, isBackground);
				}
				result.Add(reply);
			}
			show1CWarning = result.Count > 0 && ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.OneC;
			return result;
		}

		public bool SendRTFRpl(List<long> cardCodes, DocSendStt sendStt, string comment, SendProto proto)
		{
			return SendRTFRpl(cardCodes, sendStt, comment, true, proto, out _);
		}

		/// <summary>
		/// Builds, signs and sends the replies. Without a crypto transaction of the caller
		/// (cryptTrans) signing runs in its own. With deferred encryption the send is finished later
		/// through ProcessSendPartnerResult. Returns true when every reply went out.
		/// </summary>
		public bool SendRTFRpl(List<long> cardCodes, DocSendStt sendStt, string comment, bool buildProto, SendProto proto,
			out Dictionary<long, Mailer.SendResult> results, bool isBackground = false, bool useUncompleted = false,
			bool disableJournal = false, bool isAutoRpl = false, Guid? cryptTrans = null, bool unprocessable = false,
			SignerChecker signerChecker = null)
		{
			results = new Dictionary<long, Mailer.SendResult>();
			SendProto errProto = buildProto ? proto : null;
			List<UncompletedReply> replies = GetReplies(sendStt, cardCodes, null, comment, errProto, isBackground, useUncompleted, out _)
				.Where(r => !r.HasReplyError).ToList();
			foreach (long cardCode in cardCodes)
				results[cardCode] = Mailer.SendResult.SendErr;
			if (replies.Count == 0)
				return false;

			var signErrors = new StringBuilder();
			bool signed;
			if (cryptTrans == null)
				_Ctx.BeginCryptoTrans();
			try
			{
				var signer = new Signer(_Ctx, ZFormPartSubSys.All, signErrors, true, unprocessable, signerChecker);
				signed = signer.SignReplies(replies, SubSystems.RTFView);
			}
			finally
			{
				if (cryptTrans == null)
					_Ctx.EndCryptoTrans();
			}
			if (signErrors.Length > 0)
				ReportError(errProto, 0, signErrors.ToString(), isBackground);
			if (!signed)
				return false;
			SignHelper.SaveSignedReplies(replies);

			bool allSent = true;
			foreach (UncompletedReply reply in replies)
			{
				Mailer.SendResult res = SendReply(reply, sendStt, errProto, isBackground || isAutoRpl, disableJournal);
				results[reply.CardCode] = res;
				allSent &= IsSent(res);
			}
			return allSent;
		}

		/// <summary>
		/// Finishes a sent reply: journals it on the card and moves the card to the reply's status;
		/// a failed send goes to the protocol. Returns whether the reply went out.
		/// </summary>
		public bool ProcessSendPartnerResult(SendProto proto, Mailer.SendResult result, long cardCode, byte[] block, string fileName,
			DocSendStt sendStt, string edrpou, string dept, string clientIp, string errorMessage)
		{
			if (!IsSent(result))
			{
				string message = string.IsNullOrEmpty(errorMessage) ? "Відповідь на документ не надіслано: " + result : errorMessage;
				proto?.Add(new SendMessageProtoItem(cardCode) { Message = message, Failed = true });
				return false;
			}
			IReps reps = ObjHelper.GetReps;
			string remark = "Відповідь надіслано " + edrpou + (string.IsNullOrEmpty(dept) ? string.Empty : "/" + dept)
				+ (string.IsNullOrEmpty(clientIp) ? string.Empty : ", IP: " + clientIp);
			reps.AddCardJournalOper(cardCode, fileName, IsRefusal(sendStt) ? OperFileType.RTFRefuse : OperFileType.RTFReply, sendStt, remark, block);
			reps.SaveDocKvtStt(cardCode, sendStt);
			reps.SaveDocSTT(cardCode, (int)sendStt);
			proto?.Add(new SendMessageProtoItem(cardCode) { Message = remark, Failed = false });
			return true;
		}

		/// <summary>Sends the reply giving the status <paramref name="sendStt"/>; signing left the signer's state in reply.SendStt.</summary>
		private Mailer.SendResult SendReply(UncompletedReply reply, DocSendStt sendStt, SendProto proto, bool hideMessages, bool disableJournal)
		{
			var pi = new PartnerInfo();
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(reply.CardCode, false))
				pi.GetInfoFromRTFDoc(doc, pi);
			if (string.IsNullOrEmpty(pi.EDRPOU))
			{
				ReportError(proto, reply.CardCode, "Не визначено контрагента документа", hideMessages);
				return Mailer.SendResult.SendErr;
			}

			var header = new MailHeader(false, ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.OneC, 1);
			header.Add(MailHeader.HeaderKeys.common_SenderEDRPOU, _Ctx.FirmEDRPOU);
			header.Add(MailHeader.HeaderKeys.common_SenderBDRPOU, _Ctx.FirmDept);
			header.Add(MailHeader.HeaderKeys.common_Filename, reply.FileName);
			header.HdrKvtDocType = MailHeader.KvtDocType.KvtRpl;
			var msg = new EDIMessage(new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT) { Body = reply.Body });
			byte[] block = ZDocImpItem.ConcatenateBlocks(new byte[][] { header.GetBlock(), msg.ToBlock() });

			string sendFileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
			var recipients = new Mailer.SendBlockRecipientList();
			recipients.Add(new Mailer.SendBlockRecipient(sendFileName, block, pi.EDRPOU) { Dept = pi.Dept, CardCode = reply.CardCode });
			// To the counterparty's address book entry, which the send finds by EDRPOU without asking the user.
			var parms = new SendParams(recipients, MailAddrType.TaxNetForPartner)
			{
				RcvId = pi.EDRPOU,
				SoEnabled = true,
				HideMsgBoxes = hideMessages,
				UseCadesCrypt = true
			};
			Mailer.SendBlockResultList sent = new Mailer(_Ctx).SendBlock(parms);
			Mailer.SendResult res = sent != null && sent.TryGetValue(sendFileName, out Mailer.SendResult r) ? r : Mailer.SendResult.SendErr;

			ReadyForCryptDoc readyDoc = _Ctx.CollectReadyForCryptBlocks ? _Ctx.ReadyForCryptDocs.FindByFileName(sendFileName, MailAddrType.TaxNetForPartner) : null;
			if (readyDoc != null)
			{
				readyDoc.CardCode = reply.CardCode;
				readyDoc.ContinuationProps.Type = ContinualtionType.SendRtfRpl;
				readyDoc.ContinuationProps.FileName = reply.FileName;
				readyDoc.ContinuationProps.Block = reply.Body;
				readyDoc.ContinuationProps.SendStt = sendStt;
				readyDoc.ContinuationProps.ReceiverEdrpou = pi.EDRPOU;
				readyDoc.ContinuationProps.ReceiverDept = pi.Dept;
				readyDoc.ContinuationProps.BuildRplProto = proto != null;
				readyDoc.ContinuationProps.DisableJournal = disableJournal;
				return res;
			}
			if (disableJournal)
				return res;
			ProcessSendPartnerResult(proto, res, reply.CardCode, reply.Body, reply.FileName, sendStt, pi.EDRPOU, pi.Dept, Ctx.GetMachineIP(), null);
			return res;
		}

		private static byte[] BuildReplyBody(string fileName, DocSendStt sendStt, string comment)
		{
			bool refusal = IsRefusal(sendStt);
			string text = refusal ? "Документ відхилено." : sendStt == DocSendStt.Imported_Wait ? "Документ отримано." : "Документ прийнято.";
			if (!string.IsNullOrWhiteSpace(comment))
				text += Environment.NewLine + (refusal ? "Причина: " : string.Empty) + comment.Trim();
			var rpl = new EDILikeRpl
			{
				FileName = fileName,
				Status = refusal ? "R" : sendStt == DocSendStt.Imported_Wait ? "D" : "A",
				RplMessage = text,
				CreateDate = DateTime.Now
			};
			return rpl.ToArray();
		}

		private static bool IsRefusal(DocSendStt sendStt)
		{
			return sendStt == DocSendStt.Reject || sendStt == DocSendStt.StoreRefused || sendStt == DocSendStt.ReturnSended;
		}

		private static bool IsSent(Mailer.SendResult res)
		{
			return res == Mailer.SendResult.SendOk || res == Mailer.SendResult.SendOKMail || res == Mailer.SendResult.SendOKSODirect
				|| res == Mailer.SendResult.SendOKPostamt;
		}

		private static string GetDocFileName(IReps reps, long cardCode)
		{
			RepDS.DOCSIGNDataTable signs = reps.GetDocumentSigningData(cardCode);
			return signs != null && signs.Count > 0 ? signs[0].FILENAME : cardCode + ".XML";
		}

		private static void ReportError(SendProto proto, long cardCode, string message, bool isBackground)
		{
			if (proto != null)
				proto.Add(new SendMessageProtoItem(cardCode) { Message = message, Failed = true });
			else if (!isBackground)
				MsgBox.Show(message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			else
				Logger.LogError("RtfRpl", message);
		}
	}
}
