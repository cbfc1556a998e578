/*
 * Holds Mailer's send-side members. ReSendAllKvt re-sends receipts rebuilt from journal blocks,
 * and PushRTFTemplateToServer signs a card's RTF template and publishes it as a global template.
 * The static helpers find a certificate by serial prefix and build a default transfer header. The
 * recipient classes carry per-recipient send data: SendRecipient identifies a document by
 * signature id, and SendBlockRecipient carries a ready file name and byte block. Both sort by
 * address-book id when both sides have one, otherwise by EDRPOU, with a tie-breaker.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

using DMF.Config;
using DMF.Document;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitInterface.ExeCryptor;
using ZvitInterface.RTFDoc;
using ZvitShared.EDI;

using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using System.Linq;
using System.Text;

using System.Drawing.Imaging;

namespace ZvitShared.Mechanics
{
	public partial class Mailer
    {
		/// <summary>
		/// Goes through the card's journal and re-sends every stored receipt block. The header is
		/// kept, and the data is re-encrypted when organisation encryption keys are given.
		/// Depending on mail settings, the result is written to the outgoing folder or sent by
		/// mail.
		/// </summary>
		public void ReSendAllKvt(long cardCode, byte[] orgEncipherCert, byte[] orgEncipherCertSk, string orgEncipherSkPwd, byte[] rcvCert)
		{
			IGlobalConfig gc = ObjHelper.GetGlobalConfig;
			IReps ireps = DMFEnvironment.GetObject<IReps>();
			IZMail imail = DMFEnvironment.GetObject<IZMail>();

			MailAddrBookDS.MAILSERVERSRow tabMailSettings = GetMailSettings();
			// Without mail server settings nothing is sent and no message is shown.
			if (tabMailSettings == null)
				return;
			MailXchgMode mailXchgMode = MailXchgMode.mxSendMail;
			// Folder mode is chosen only when the folder settings pass CheckMailFoldeSettings and
			// USEFOLDERS equals 1; every other case sends by mail.
			if (tabMailSettings != null && CheckMailFoldeSettings(tabMailSettings))
			{
				if (tabMailSettings.IsUSEFOLDERSNull() || tabMailSettings.USEFOLDERS != 1)
					mailXchgMode = MailXchgMode.mxSendMail;
				else
					mailXchgMode = MailXchgMode.mxWriterFolder;
			}
			else
				mailXchgMode = MailXchgMode.mxSendMail;

			DocJournalDS.CARDJOURNALOPERDataTable jl = ireps.GetCardJournalWithoutDataLite(cardCode);
			bool allkvtSend = false;
			foreach (DocJournalDS.CARDJOURNALOPERRow jr in jl)
			{
				if (jr.IsOPERTYPENull())
					continue;
				// Only journal rows whose OPERTYPE is 6, 7, 8 or 35 are re-sent.
				if (jr.OPERTYPE == 6 || jr.OPERTYPE == 7 || jr.OPERTYPE == 8 || jr.OPERTYPE == 35)
				{
					byte[] block = ireps.GetCardJournalData(jr.CODE);
					if (block != null && block.Length > 0)
					{
						// Формуємо хедер для квитанції
						byte[] fdata;
						byte[] hdr = null;
						MailHeader mh = new MailHeader(false, gc.InteropMode == PrgInteropMode.InteropOK, 1);
						// ParseBlock splits the stored block into the header, held in mh, and the
						// data in fdata. Rows whose block cannot be parsed are skipped.
						if (!mh.ParseBlock(block, out fdata))
							continue;

						string email = mh.GetValue(MailHeader.HeaderKeys.mh_FromEMail);
						string fileName = mh.GetValue(MailHeader.HeaderKeys.mh_FileName);
						// The receipt keeps the original base name with a .KVT extension, for
						// example "ABC.XML" becomes "ABC.KVT".
						fileName = Path.GetFileNameWithoutExtension(fileName) + ".KVT";
						// Шифруємо блок данних
						// на стороні розділювача
						if (orgEncipherCert != null && orgEncipherCertSk != null)
						{
							byte[] encfdata;
							byte[] itemRcvCert = rcvCert;
							string senderHostGovFormat = mh.GetValue(MailHeader.HeaderKeys.mh_SenderHostGovFormat);
							string recipientHostGovFormat = mh.GetValue(MailHeader.HeaderKeys.mh_RecipientHostGovFormat);
							// The receiver certificate is replaced only when both host gov-format
							// headers are present.
							if (!string.IsNullOrEmpty(senderHostGovFormat) && !string.IsNullOrEmpty(recipientHostGovFormat))
							{
								string[] s = senderHostGovFormat.Split('/');
								if (s == null || s.Length == 0)
								{
									s = senderHostGovFormat.Split(':');
								}
								else
								{
									// Only the first segment before '/' is examined. For example
									// "ST:9/X" becomes "ST:9" and splits into "ST" and "9".
									s = s[0].Split(':');
								}
								int snd_gt;
								// "ST" is matched case-insensitively, and the segment must contain
								// exactly one colon with an integer after it.
								if (s != null && s.Length == 2 && s[0].ToUpper() == "ST" && int.TryParse(s[1], out snd_gt)
									&& snd_gt == 9) // Відправляємо з СО
								{
									// Отримувач не СО
									s = recipientHostGovFormat.Split('/');
									string recipientStr;
									if (s == null || s.Length == 0)
									{
										recipientStr = recipientHostGovFormat;
										s = recipientHostGovFormat.Split(':');
									}
									else
									{
										// recipientStr keeps the whole first segment, for example
										// "ST:3", and is passed with the parsed gov type when
										// looking up the gate certificate.
										recipientStr = s[0];
										s = s[0].Split(':');
									}
									int rcv_gt;
									if (s != null && s.Length == 2 && s[0].ToUpper() == "ST" && int.TryParse(s[1], out rcv_gt)
										&& rcv_gt != 9)
									{
										// A non-9 recipient gets its certificate by gov type. This
										// replaces rcvCert for this receipt only.
										itemRcvCert = imail.GetGateCertByGovType(rcv_gt, recipientStr);
									}
								}
							}
							// fdata is replaced only when a certificate is available and
							// CryptEncrypt returns 0; otherwise the receipt data is sent as
							// parsed.
							if (itemRcvCert != null && UniCryptWrapper.CryptEncrypt(fdata, out encfdata,
								itemRcvCert, orgEncipherCert, orgEncipherCertSk, orgEncipherSkPwd) == 0)
							{
								fdata = encfdata;
							}
						}
						// Формуємо хедер для квитанції
						hdr = mh.GetBlock();
						// склеюємо хедер і дані
						block = new byte[hdr.Length + fdata.Length];
						hdr.CopyTo(block, 0);
						fdata.CopyTo(block, hdr.Length);

						// Відправляємо квитанцію
						if (mailXchgMode == MailXchgMode.mxWriterFolder)
						{
							// Folder writes do not change allkvtSend.
							WriteMessageToFolder(fileName, email, block, tabMailSettings.FOLDEROUT, null);
						}
						else
						{
							try
							{
								SendThParams themParams = new SendThParams(gc.CheckWebGtInterval);
								// Sending runs on a worker thread. The UI thread waits in 100 ms
								// Join steps and pumps messages with DoEvents, so the window stays
								// responsive during the send.
								Thread thm = new Thread(new ParameterizedThreadStart(SendThProc));
								themParams.MailIntf = imail;
								themParams.Data = block;
								themParams.EMail = email;
								themParams.FileName = fileName;
								thm.Start(themParams);
								while (!thm.Join(100))
								{
									Application.DoEvents();
								}
								// Each send overwrites allkvtSend, so the final notice depends on
								// the last mail-mode send only.
								if (themParams.Error)
								{
									MsgBox.Show(string.Format(MailResource.ErrSendMail, themParams.ErrMessage), gc.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Error);
									allkvtSend = false;
								}
								else
								{
									allkvtSend = true;
								}
							}
							catch (Exception e)
							{
								MsgBox.Show(string.Format(MailResource.ErrSendMail, e.Message), gc.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Error);
								allkvtSend = false;
							}
						}
					}
				}
			}
			if (allkvtSend)
			{
				MsgBox.Show("Квитанції відправлено");
			}
		}
		// перевіряємо чи враховувати налаштування щодо непередбачених операцій
		public bool UseGuaranteedDelivery()
		{
			// The result is always true.
			bool result = true;
			return result;
		}

		// знаходимо сертифікати за серійнмим номером
		public static CertDS.CERTIFRow GetSertBySerial(CertDS.CERTIFDataTable certTable, string serial)
		{
			// Searches without a purpose filter, accepting certificates for any use.
			return GetSertBySerial(certTable, serial, CertAppointment.both);
		}
		/// <summary>
		/// Returns the first row, in table order, whose serial and the given serial agree
		/// case-insensitively over the shorter of the two lengths. For example "0A1B" matches a row
		/// with serial "0a1b2c" because only 4 characters are compared. Rows with a null serial are
		/// skipped, and null is returned when nothing matches.
		/// </summary>
		public static CertDS.CERTIFRow GetSertBySerial(CertDS.CERTIFDataTable certTable, string serial, CertAppointment app)
		{
			int sernLen = serial.Length;
			CertDS.CERTIFRow result = null;
			foreach (CertDS.CERTIFRow certrow in certTable)
			{
				if (!certrow.IsSERIALNull())
				{
					// With Encryption the row must have FORCRYPT equal to 1; with Sign it must
					// have FORSIGN equal to 1.
					if (app != CertAppointment.both && (app == CertAppointment.Encryption && certrow.FORCRYPT != 1 || app == CertAppointment.Sign && certrow.FORSIGN != 1))
						continue;
					if (String.Compare(serial, 0, certrow.SERIAL, 0, Math.Min(certrow.SERIAL.Length, sernLen), true) == 0)
					{
						result = certrow;
						break;
					}
				}
			}
			return result;
		}
		public static TTransHd GetDefaultTransHd(Ctx context, int docType)
		{
			return GetDefaultTransHd(context.FirmEDRPOU, context.FirmDept, docType);
		}

		/// <summary>
		/// Fills a transfer header from the firm identifiers, the global configuration and the
		/// database id; a null department becomes an empty string and SIDESIGN is always 1.
		/// </summary>
		public static TTransHd GetDefaultTransHd(string firmEDRPOU, string firmDept, int docType)
		{
			IGlobalConfig gc = ObjHelper.GetGlobalConfig;
			ISpecOp spo = ObjHelper.GetSpecOp;
			return new TTransHd()
			{
				DOC_TYPE = docType,
				EDRPOU = firmEDRPOU,
				DEPT = firmDept ?? String.Empty,
				PRG_TYPE = gc.PrgNameForSpecOp,
				PRG_VER = gc.VersionRaw,
				SDO_EDRPOU = gc.SDOCertInn,
				DBID = spo.GetDbId(),
				SIDESIGN = 1
			};
		}

		/// <summary>
		/// Publishes the card's local RTF template as a global template signed with the
		/// organisation key. It acts only when the item has a GUID, has no owner EDRPOU, and its
		/// template is not published yet but exists locally. Failures are logged and never thrown
		/// to the caller.
		/// </summary>
		public static void PushRTFTemplateToServer(ISendRecipient docItem, long cardcode, SendContext _SendContext)
		{
			IGlobalConfig gc = ObjHelper.GetGlobalConfig;
			// Portal builds never publish templates.
			if (gc.PrgSubType == GlobalCfgPrgSubType.Portal)
			{
				return;
			}
			try
			{
				if (!string.IsNullOrWhiteSpace(docItem.GUID)
					&& string.IsNullOrWhiteSpace(docItem.OWNEREDRPOU)
					&& ObjHelper.GetRTFTmpl.CheckIfTemplatePublished(docItem.GUID) == null
					&& ObjHelper.GetRTFTmpl.CheckIfTemplateExistsByGUID(docItem.GUID))
				{
					ZvitData.RTFTmplDS.RDCARDDataTable tabCardTempl = ObjHelper.GetRTFs.GetRTFTemplate(cardcode);

					if (tabCardTempl != null && tabCardTempl.Count > 0)
					{
						GlobalTemplateItem gti = new GlobalTemplateItem(docItem.GUID)
						{
							Charcode = docItem.CharCode,
							EDRPOU = _SendContext.Ctx.FirmEDRPOU,
							Doctype = (int)tabCardTempl[0].SDOCTYPE,
							Name = docItem.DocName,
							Access = (int)RTFAccessType.ReadWriteUpdatePub,
							ModDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day),
							Published = 1
						};
						string errorStr = string.Empty;
						GlobalTemplateOperations operation = GlobalTemplateOperations.InsertExclusive;
						// Зчитуємо інформацію про шаблон з бази (оновлення)
						ZvitData.RTFTmplDS.RDTEMPLATEDataTable tabTplItem = ObjHelper.GetRTFs.GetRTFTemplate(gti.Charcode, gti.EDRPOU, false);
						// Access starts as ReadWriteUpdatePub and is lowered to ReadWriteUpdate
						// when the stored template row has that access.
						if (tabTplItem.Count > 0 && tabTplItem[0].GB_ACCESS == (int)RTFAccessType.ReadWriteUpdate)
						{
							gti.Access = (int)RTFAccessType.ReadWriteUpdate;
						}
						ZvitData.RTFTmplDS.RDTEMPLATEDataTable tabTplName = ObjHelper.GetRTFs.GetRTFTemplate(null, -1, gti.Guid);
						// A non-null name stored for this GUID overrides the document name.
						if (tabTplName.Count > 0 && !tabTplName[0].IsNAMENull())
						{
							gti.Name = tabTplName[0].NAME;
						}
						byte[] zippedRtf = (byte[])tabCardTempl[0].DATA;
						byte[] rtf = ZipPacker.UnpackRawLZMA(zippedRtf);
						// The stored template is LZMA-packed, and its bytes are read and written
						// back as code page 1251 text. The owner and access attributes are written
						// into the RTF before it is signed.
						RTFDocument rtfDoc = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(rtf));
						rtfDoc.SetAttribute("doc_owneredrpou", _SendContext.Ctx.FirmEDRPOU);
						rtfDoc.SetAttribute("doc_gbaccess", gti.Access.ToString());
						rtf = Encoding.GetEncoding(1251).GetBytes(rtfDoc.ToBinaryString());
						// TEMPLATE is always signed; the XSD and PDF blocks are added only when
						// they exist.
						Dictionary<string, byte[]> blocks1 = new Dictionary<string, byte[]> { { "TEMPLATE", rtf } };

						gti.RtfBlob = rtf;
						gti.XsdBlob = ObjHelper.GetRTFs.GetRTFXSDByGuid(docItem.GUID);
						gti.PdfBlob = ObjHelper.GetRTFs.GetRTFPDFByGuid(docItem.GUID);
						if (gti.XsdBlob != null)
						{
							blocks1.Add("TEMPLATEXSD", gti.XsdBlob);
						}
						if (gti.PdfBlob != null)
						{
							blocks1.Add("TEMPLATEPDF", gti.PdfBlob);
						}
						Dictionary<string, byte[]> signs = new Dictionary<string, byte[]>();
						int code = -1;
						foreach (KeyValuePair<string, byte[]> pair in blocks1)
						{
							byte[] _sign;
							code = UniCryptWrapper.MakeSign(pair.Value, out _sign, _SendContext.OrgCertSk.Sk,
									_SendContext.OrgCertSk.Token, _SendContext.OrgCertSk.Cert,
									_SendContext.OrgCertSk.Pwd, gc.InteropMode);
							// Signing stops at the first non-zero code, and the template is then
							// not published.
							if (code != 0)
							{
								break;
							}
							signs.Add(pair.Key, _sign);
						}
						if (code == 0)
						{
							// The group name falls back to the organisation's short name, and then
							// to the firm EDRPOU, when empty.
							string wgrp = ObjHelper.GetRTFTmpl.GetGroupName(_SendContext.Ctx.FirmEDRPOU);
							if (string.IsNullOrEmpty(wgrp))
							{
								wgrp = ObjHelper.GetOrg.GetOrgShortName(_SendContext.Ctx.FirmCode);
								if (string.IsNullOrEmpty(wgrp))
								{
									wgrp = _SendContext.Ctx.FirmEDRPOU;
								}
							}
							ObjHelper.GetRTFTmpl
								.PublishGlobalTemplate(_SendContext.Ctx.IdUser,
													   wgrp,
													   operation, gti, signs, false, ref errorStr);
							// Publishing reports errors through errorStr; they are only logged.
							if (!string.IsNullOrEmpty(errorStr))
							{
								Logger.LogError("Mailer.PushRTFTemplateToServer1", errorStr);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("Mailer.PushRTFTemplateToServer2", ex);
			}
		}//PushRTFTemplateToServer

		/// <summary>
		/// Holds in one object the organisation key, receive protocol, exchange mode, message
		/// files, mail settings, sync events, stop check, thread number and target subsystems.
		/// </summary>
		private class RcvProcProcMsgParams
		{
			public CertSk OrgCertSk;
			public ZvitShared.MailFiltering.IMailReceivePrt rcvPrt;
			public RcvThParams rcvThParams;
			public ZvitInterface.MailXchgMode mailXchgMode;
			public bool isBackground;
			public RcvThParams thPrms;
			public List<ZMailFile> msgFiles;
			public MailAddrBookDS.MAILSERVERSRow mailSettings;
			public UpdateRcvProcCounterDelegate updDelegate;
			public Dictionary<string, ManualResetEvent> SyncEvents;
			public ManualResetEvent ProcSyncEvent;
			public CheckStopReceiveDelegate StopImmediately;
			public int ThreadNum;
			public ZvitInterface.MessageTargetSubsystem SubSystems;
		}

		internal class RcvMailThParams
		{
			public bool DelayRefreshing;
			public bool RcvCancel;
			public bool AutoRcv;
		}

		private delegate void UpdateRcvProcCounterDelegate();

		/// <summary>
		/// Explicit values start at -1 for SendNo and 0 for SendOk, and the rest count on: SendErr
		/// is 1, and so on up to SendNoCiferCert at 8.
		/// </summary>
		public enum SendResult
		{
			SendNo = -1,
			SendOk = 0,
			SendErr,
			SendOKMail,
			SendOKSODirect,		// Відправка через СО (прямий зв'язок)
			SendErrDuplicate,	// Однакові повідомлення
			SendOKPostamt,
			SendErrOldVersion,
			NeedSendHref,		// Відправка URL документа
			SendNoCiferCert,	// Для одержувача не задано сертифікат для шифрування
		}

		/// <summary>
		/// Identifies a recipient either by EDRPOU or by address-book id. The EDRPOU constructors
		/// leave AddrBookId null, and the address-book constructors set EDRPOU to an empty string.
		/// KvtNum defaults to -1.
		/// </summary>
		public class SendRecipient : IComparable, ISendRecipient
		{
			public long DocSignId;
			public string EDRPOU;
			public long? AddrBookId;
			public string AnswerID;
			public string Dept;
			public int KvtNum;
			public DocSendStt SendStt;
			public bool NotUseOrgCertSign;

			public string eMail;
			public string fileName;
			public byte[] msgBlock;
			public bool DelayedSending;

			public ExchangeMsgWay MsgWay;

			public String DocName { get; set; }

			public String DocNum { get; set; }

			public DateTime? DocDate { get; set; }

			public bool Multisided { get; set; }

			/// <summary>
			/// -1 is the initial position.
			/// </summary>
			public Int32 CurrentPosition { get; set; } = -1;

			public long DocVer = -1;

			public Int16 SDoc { get; set; }

			public String PortalCode { get; set; }

			public String CharCode { get; set; }

			public String GUID { get; set; }

			public String OWNEREDRPOU { get; set; }

			public Boolean ExpressNotif { get; set; }

			public String ContactEmail { get; set; }

			public SendRecipient()
			{
				AddrBookId = null;
				KvtNum = -1;
			}

			public SendRecipient(long docSignId, string edrpou)
				: this(docSignId, edrpou, null, -1)
			{
			}

			public SendRecipient(long docSignId, long addrBookId)
				: this(docSignId, addrBookId, null, -1)
			{
			}

			public SendRecipient(long docSignId, string edrpou, string answId)
				: this(docSignId, edrpou, answId, -1)
			{
			}

			public SendRecipient(long docSignId, long addrBookId, string answId)
				: this(docSignId, addrBookId, answId, -1)
			{
			}

			public SendRecipient(long docSignId, string edrpou, string answId, int kvtNum)
			{
				DocSignId = docSignId;
				EDRPOU = edrpou;
				AddrBookId = null;
				AnswerID = answId;
				KvtNum = kvtNum;
			}

			public SendRecipient(long docSignId, long addrBookId, string answId, int kvtNum)
			{
				DocSignId = docSignId;
				EDRPOU = string.Empty;
				AddrBookId = addrBookId;
				AnswerID = answId;
				KvtNum = kvtNum;
			}

			/// <summary>
			/// obj must be a SendRecipient. When both sides have an address-book id, the result is
			/// their difference cast to int, for example 5 and 3 give 2. Otherwise the EDRPOU
			/// strings are compared. Ties are broken by the sign of the DocSignId difference.
			/// </summary>
			public int CompareTo(object obj)
			{
				SendRecipient r = obj as SendRecipient;
				int result = string.Compare(EDRPOU, r.EDRPOU);
				if (AddrBookId.HasValue && r.AddrBookId.HasValue)
				{
					result = (int)(AddrBookId - r.AddrBookId);
				}
				else
				{
					result = string.Compare(EDRPOU, r.EDRPOU);
				}
				if (result == 0)
				{
					result = Math.Sign(DocSignId - r.DocSignId);
				}
				return result;
			}

			public string ErrorMessage { get; set; }

			public string WarnMessage { get; set; }

			public string DocUrl { get; set; }

			public List<SpecOpWebDocContact> DocSendContacts { get; set; }

			public bool OnlyHref { get; set; }

			public int SendMain { get; set; }

		}

		public delegate bool SendMessageDelegate(SendResult sendResult);

		// зберігаємо інформацію про відправлення
		public class SendRecipientList : List<SendRecipient>
		{
			/// <summary>
			/// Static, so one handler is shared by every list instance.
			/// </summary>
			public static SendMessageDelegate SendMessageHandler;
		}

		// Для кожного одержувача кінцевий результат
		public class SendResultList : Dictionary<long, SendResult>
		{
		}

		/// <summary>
		/// Carries a ready file name and data block for one recipient. It is identified by EDRPOU
		/// or address-book id in the same way as SendRecipient. KvtNum, CurrentPosition, DocVer and
		/// PartnerCheckResult all start at -1.
		/// </summary>
		public class SendBlockRecipient : IComparable, ISendRecipient
		{
			public string FileName;
			public byte[] Block;
			public string EDRPOU;
			public long? AddrBookId;
			public string AnswerID;
			public int KvtNum;
			public string Dept;
			public long CardCode;
			public ExchangeMsgWay MsgWay;

			public String DocName { get; set; }

			public String DocNum { get; set; }

			public DateTime? DocDate { get; set; }

			public Int32 CurrentPosition { get; set; } = -1;

			public Int64 DocVer = -1;

			public Int32 PartnerCheckResult = -1;

			public Int16 SDoc { get; set; }

			public String CharCode { get; set; }

			public String GUID { get; set; }

			public String OWNEREDRPOU { get; set; }

			public Boolean ExpressNotif { get; set; }// Видправити експрес-оповіщення

			public String ContactEmail { get; set; }

			public String DocEdrpou { get; set; }

			public String DocDept { get; set; }

			public long OptDocSignId;

			public String PortalCode { get; set; }

			public bool Multisided { get; set; }

			public string PartnerName { get; set; }

			public SendBlockRecipientList Sides { get; set; }

			public int? RouteStage;

			private string _SpecOpFileName = null;
			/// <summary>
			/// Returns the value set here when it is non-empty, and otherwise falls back to
			/// FileName.
			/// </summary>
			public string SpecOpFilename
			{
				get
				{
					if (!String.IsNullOrEmpty(_SpecOpFileName))
					{
						return _SpecOpFileName;
					}
					return FileName;
				}
				set
				{
					_SpecOpFileName = value;
				}
			}

			public string GovFileName;

			public string OrigPartnerFileName;

			public bool SendMessageAgain;

			/// <summary>
			/// cs_Length is the starting status before any send result is recorded.
			/// </summary>
			public DocSendStt SendStt = DocSendStt.cs_Length;

			/// <summary>
			/// Defaults to true.
			/// </summary>
			public bool CryptEMail = true;

			public bool UsePostamt;

			public SendBlockRecipient()
			{
				AddrBookId = null;
				KvtNum = -1;
			}

			public SendBlockRecipient(string fileName, byte[] block, string edrpou)
				: this(fileName, block, edrpou, null, -1)
			{
			}

			public SendBlockRecipient(string fileName, byte[] block, long addrBookId)
				: this(fileName, block, addrBookId, null, -1)
			{
			}

			public SendBlockRecipient(string fileName, byte[] block, string edrpou, string answId)
				: this(fileName, block, edrpou, answId, -1)
			{
			}

			public SendBlockRecipient(string fileName, byte[] block, long addrBookId, string answId)
				: this(fileName, block, addrBookId, answId, -1)
			{
			}

			public SendBlockRecipient(string fileName, byte[] block, string edrpou, string answId, int kvtNum)
			{
				FileName = fileName;
				Block = block;
				EDRPOU = edrpou;
				AddrBookId = null;
				AnswerID = answId;
				KvtNum = kvtNum;
			}

			public SendBlockRecipient(string fileName, byte[] block, long addrBookId, string answId, int kvtNum)
			{
				FileName = fileName;
				Block = block;
				EDRPOU = string.Empty;
				AddrBookId = addrBookId;
				AnswerID = answId;
				KvtNum = kvtNum;
			}

			public string ErrorMessage { get; set; }

			public string WarnMessage { get; set; }

			public string DocUrl { get; set; }

			public List<SpecOpWebDocContact> DocSendContacts { get; set; }

			public bool OnlyHref { get; set; }

			public int SendMain { get; set; }

			/// <summary>
			/// obj must be a SendBlockRecipient. Ordering uses address-book ids when both are set,
			/// otherwise EDRPOU. Ties are broken by FileName, which must be non-null.
			/// </summary>
			public int CompareTo(object obj)
			{
				SendBlockRecipient r = obj as SendBlockRecipient;
				int result = string.Compare(EDRPOU, r.EDRPOU);
				if (AddrBookId.HasValue && r.AddrBookId.HasValue)
				{
					result = (int)(AddrBookId - r.AddrBookId);
				}
				else
				{
					result = string.Compare(EDRPOU, r.EDRPOU);
				}
				if (result == 0)
				{
					result = FileName.CompareTo(r.FileName);
				}
				return result;
			}
		}

		// зберігаємо інформацію про відправлення
		public class SendBlockRecipientList : List<SendBlockRecipient>
		{
			/// <summary>
			/// Static, so one handler is shared by every list instance.
			/// </summary>
			public static SendMessageDelegate SendMessageHandler;
		}

		// Для кожного одержувача кінцевий результат
		public class SendBlockResultList : Dictionary<string, SendResult>
		{
		}
	}
}
