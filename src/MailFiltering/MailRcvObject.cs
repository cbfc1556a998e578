#region Using directives

using System;
using System.Collections.Generic;
using System.Text;
using DMF.Config;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering.Filters;
using ZvitInterface.Mail;
using DbDocTypes = ZvitInterface.DbDocType.DbDocTypes;
using ZvitInterface.RTFDoc;
using ZvitInterface.Doc;
using ZvitData;
using ZvitInterface.UniCrypt;
using ZvitShared.Mechanics;
using ZvitShared.Services;

#endregion Using directives

namespace ZvitShared.MailFiltering
{
	//------------------------------------
	/*

	 В этом файле расположены классы и структуры для обработки входящей
	 корреспонденции Почтовой Системы

	 */

	[Serializable]
	public class MailAnswKvtData
	{
		/// <summary>
		/// Адрес для отправки сообщения. Объязательный параметр.
		/// </summary>
		public string EMail { get; set; }

		/// <summary>
		/// Имя файла данных
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// Данные
		/// </summary>
		public byte[] Data { get; set; }

		/// <summary>
		/// Тема сообщения
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Тип отправки (способ отправки)
		/// </summary>
		public MailAddrType AddrType { get; set; }

		// дополнительные поля

		public bool Multisided { get; set; }

		/// <summary>
		/// Код карточки для обработки сообщений в процессоре фильтров
		/// </summary>
		public long CardCode { get; set; }

		/// <summary>
		/// Режим отвправки
		/// </summary>
		public DocSendStt? SendStt { get; set; }
		public string Rcv_Edrpou { get; set; }
		public string Rcv_Dept { get; set; }

	}

	[Serializable]
	public class MailRcvPrtCertItem
	{
		public UACertInfo CertInfo { get; set; }

		public List<ZMailFile> Files { get; } = new List<ZMailFile>();

		//--------------------------------------

		public string Text
		{
			// An empty string is returned for this one certificate code, matched against either
			// EDRPOU or DRFO, so the caller shows no certificate block.
			get
			{
				//Дали вказівку не показувати сертифікат ЦСК для авторизації в ПРРО, Zvit-908
				if (String.Compare(CertInfo.EDRPOU, "39121103") == 0 ||
					String.Compare(CertInfo.DRFO, "39121103") == 0
					)
					return string.Empty;

				StringBuilder sb = new StringBuilder();

				sb.AppendLine("СЕРТИФІКАТ:");
				// The type line is gated on Name, not Type, so a certificate without an owner name
				// also has no type line.
				if (!string.IsNullOrEmpty(this.CertInfo.Name))
				{
					sb.AppendFormat("   Тип: {0}\n", CertUtils.TypeToStr(this.CertInfo.Type, DocSigner.UnknCertType));
				}
				if (!string.IsNullOrEmpty(this.CertInfo.Name))
				{
					sb.AppendFormat("   Власник сертифікату: {0}\n", this.CertInfo.Name);
				}
				if (!string.IsNullOrEmpty(this.CertInfo.Issuer))
				{
					sb.AppendFormat("   Виданий: {0}\n", this.CertInfo.Issuer);
				}
				DateTime dtBeg = this.CertInfo.GetDateBeg, dtEnd = this.CertInfo.GetDateEnd;
				// START_UNIX_DATE means the date is not set; the line is left out when the date
				// part equals it.
				if (dtBeg.Date != CertUtils.START_UNIX_DATE)
				{
					sb.AppendFormat("   Початок дії: {0}\n",
						(dtBeg != CertUtils.START_UNIX_DATE ? dtBeg.ToString("dd.MM.yyyy HH:mm") : string.Empty));
				}
				if (dtEnd.Date != CertUtils.START_UNIX_DATE)
				{
					sb.AppendFormat("   Закінчення дії: {0}\n",
						(dtEnd != CertUtils.START_UNIX_DATE ? dtEnd.ToString("dd.MM.yyyy HH:mm") : string.Empty));
				}
				if (!string.IsNullOrEmpty(this.CertInfo.SN))
				{
					sb.AppendFormat("   Серійний номер: {0}\n", this.CertInfo.SN);
				}

				return sb.ToString();
			}
		}
	}

	//------------------------------------------------------------------------
	/// <summary>
	/// Методы для отдельной обработки полученных сообщений
	/// </summary>
	public class IsolatedProcessing
	{
		public class Message
		{
			/// <summary>
			/// Тело полученного сообщения
			/// </summary>
			public byte[] Body;

			/// <summary>
			/// Хидер полученного сообщения (если разбор успешен)
			/// </summary>
			public MailHeader Header;

			public TTransHd? SpecOpHeader;

			/// <summary>
			/// Тип обработки полученного сообщения (полная, неполная (парковка) или вообще невозможна)
			/// </summary>
			public RcvMethod Method;

			public byte[] SenderEncipherCert;

			/// <summary>
			/// Список сообщений для отправки адресату-отправителю на основе входящего,
			/// которые могут содержать ответные файлы
			/// </summary>
			public List<Response> Responses = null;

			/// <summary>
			/// Имя прйла полученного сообщения, присвоенное в порядке регистрации поступивших сообщений
			/// </summary>
			public string FileName;

			public MessageProcessResult Result;

			public List<Error> ErrorProto;

			public Mailer.SendBlockRecipient BlockRecipient;

			/// <summary>
			/// Добавить ответное сообщение-реакцию на входящее в список для отсылки
			/// </summary>
			/// <param name="resp"></param>
			public void AddResponse(Response resp)
			{
				// The list is created on first use, so Responses stays null for a message with no
				// replies; readers must check for null.
				if (this.Responses == null)
				{
					this.Responses = new List<Response>();
				}

				this.Responses.Add(resp);
			}


			public void AddError(ErrorKind kind, string errMessage)
			{
				// Same lazy creation as Responses; ErrorProto is null until the first error.
				if (this.ErrorProto == null)
				{
					this.ErrorProto = new List<Error>();
				}

				this.ErrorProto.Add(new Error(kind, errMessage));
			}
		}

		//-------------------------------------
		/// <summary>
		/// Описатель оределяющий получателя отправляемого
		/// сообщения ответного характера
		/// </summary>
		public class Response
		{
			// для последующий отправки

			public RcvMethod ReceiverType = RcvMethod.Unknown;
			public byte[] Message = null;
			public bool SignWithEncipherCert = false;

			// параметры для формирования отправляемого сообщения

			public MailHeader Header = null;
			public byte[] ReceiverEncipherCert = null;
			public TTransHd? SpecOpHeader = null;

			// --

			public Mailer.SendRecipient Recipient = null;
			public Mailer.SendBlockRecipient BlockRecipient = null;

			public int PostamtTask;

			/// <summary>
			/// Код карточки квитанции связанной с текущим ответом
			/// </summary>
			public long CardCode
			{
				get; set;
			}

			/// <summary>
			/// Заметка для достпвки ПРРО кбо регистрации
			/// </summary>
			public ContinuationProps ContinuationProps { get; set; }

			/// <summary>
			/// Завершающая обработка после отправки. Специализированные реализации для конкретных типов документов.
			/// </summary>
			public void Complete(SendProto sendProto, ContinuationProps.Arg arg, Ctx ctx, IMailReceivePrt prt)
			{
				if (ContinuationProps != null)
				{
					ContinuationProps.Complete(CardCode, sendProto, arg, ctx, prt);
				}
			}

			//-------------------------------------
			/// <summary>
			/// Подготовить сообщение для отправки адресату
			/// </summary>
			/// <returns>Бинарный пакет с сообщением</returns>
			public byte[] GetBlock(Ctx context)
			{
				IGlobalConfig gacGlobalCfg = ObjHelper.GetGlobalConfig;
				// The prepared Message takes priority; the block from BlockRecipient is used only
				// when Message is null.
				byte[] bytes = Message;

				if (bytes == null && BlockRecipient != null)
				{
					bytes = BlockRecipient.Block;
				}

				byte[] uncompressed;

				// Only for this receiver type is the payload unpacked from LZMA. If unpacking
				// fails, the original bytes are kept.
				if (ReceiverType == RcvMethod.PrivateSpecialOpeningExpLike &&
					ZipPacker.UnpackXmlLZMA(bytes, out uncompressed))
				{
					bytes = uncompressed;
				}

				// В бинарные данные нужно дописать файловый заголовок

				if (Header != null)
				{
					// The file header must carry a file name. Without one, the name comes from
					// BlockRecipient, and with no BlockRecipient it throws.
					if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.FileName)))
					{
						// Если файловый заголовок отсутствует -- используем значения из блока для
						// формирования правильного файлового заголовка

						if (BlockRecipient == null)
						{
							throw new Exception("Cannot determine the filename");
						}
						else
						{
							// Если заголовок доступен только для чтения -- необходимо скопировать содержимое
							// в новый экземпляр.
							MailHeader newHeader = new MailHeader();
							// Keys are copied into a new MailHeader so the name can be added even
							// when the original header is read-only.
							foreach (KeyValuePair<string, string> item in Header)
							{
								newHeader[item.Key] = item.Value;
							}

							newHeader.Add(MailHeader.HeaderKeys.FileName, BlockRecipient.FileName);
							Header = newHeader;
						}
					}
					// The mail header goes in front of the payload, and the special header later
					// wraps the result, so the order header→payload→spec-op is fixed.
					bytes = ZDocImpItem.ConcatenateBlocks(Header.GetBlock(), bytes);
				}

				// A portal transport header is built only when none was given. Header is
				// dereferenced here, so this path needs a non-null Header.
				if (SpecOpHeader == null &&
					ReceiverType == RcvMethod.UsedSpecialOpeningPortal)
				{
					TTransHd th = new TTransHd();
					th.EDRPOU = context.FirmEDRPOU;
					th.DEPT = context.FirmDept ?? string.Empty;
					th.RCV_EDRPOU = Header.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU);
					th.RCV_DEPT = Header.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
					th.FILENAME = Header.GetValue(MailHeader.HeaderKeys.FileName);
					th.ANSWERID = string.Empty;

					if (BlockRecipient != null)
					{
						if (!string.IsNullOrEmpty(BlockRecipient.SpecOpFilename))
						{
							th.FILENAME = BlockRecipient.SpecOpFilename;
						}

						th.ANSWERID = BlockRecipient.AnswerID ?? string.Empty;

						if (BlockRecipient.AddrBookId > 0)
						{
							// Parent EDRPOU and department from the address book override the
							// header values, but only when present and non-empty.
							MailAddrBookDS.ADDRBOOKRow r = ObjHelper.GetIMail.GetAddrByCode(BlockRecipient.AddrBookId.Value)[0];

							if (!r.IsRCVPARENTNull() && !string.IsNullOrEmpty(r.RCVPARENT))
							{
								th.RCV_EDRPOU = r.RCVPARENT;
							}

							if (!r.IsRCVDEPTNull() && !string.IsNullOrEmpty(r.RCVDEPT))
							{
								th.RCV_DEPT = r.RCVDEPT;
							}
						}

						if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.FileName)) && !string.IsNullOrEmpty(BlockRecipient.FileName))
						{
							Header.Add(MailHeader.HeaderKeys.FileName, BlockRecipient.FileName);
						}
					}

					th.ANSW_STT = Header.GetValue(MailHeader.HeaderKeys.Kvtn) == "1" ? (short)1 : (short)0;
					th.SDO_EDRPOU = gacGlobalCfg.SDOCertInn;
					th.PRG_TYPE = gacGlobalCfg.PrgNameForSpecOp;
					th.PRG_VER = gacGlobalCfg.VersionRaw.ToString();

					// Receipt flag "1" or a non-empty answer id makes this a receipt (DOC_TYPE 3);
					// otherwise it is a document (DOC_TYPE 1) flagged as EDI.
					if (th.ANSW_STT == 1 || !string.IsNullOrEmpty(th.ANSWERID))
					{
						th.DOC_TYPE = 3; //EDI_DTTRKVT
					}
					else
					{
						th.DOC_TYPE = 1; // EDI_DTTR
						th.IS_EDI = 1;
					}

					th.PortalCode = Header.GetValue(MailHeader.HeaderKeys.PortalCode);

					if (context.NewSdoXchg)
					{
						long nActVer = ObjHelper.GetReps.GetSdoLastVer(CardCode);
						// VER_DATA is set only for a positive last version; otherwise the field
						// keeps its default.
						if (nActVer > 0)
						{
							th.VER_DATA = nActVer;
						}
					}

					// Если хедер не был заполнен данными пополняем его
					if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.SenderEdrpou)))
					{
						Header.Add(MailHeader.HeaderKeys.SenderEdrpou, th.EDRPOU);
						Header.Add(MailHeader.HeaderKeys.FromEDRPOU, th.EDRPOU);
					}

					if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.SenderDept)))
					{
						Header.Add(MailHeader.HeaderKeys.SenderDept, th.DEPT);
						Header.Add(MailHeader.HeaderKeys.FromDEPT, th.DEPT);
					}

					if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU)))
					{
						Header.Add(MailHeader.HeaderKeys.RCV_EDRPOU, th.RCV_EDRPOU);
					}

					if (string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.RCV_DEPT)))
					{
						Header.Add(MailHeader.HeaderKeys.RCV_DEPT, th.RCV_DEPT);
					}

					if (Header != null)
					{
						th.SUBJECT = Header.GetValue(MailHeader.HeaderKeys.Subj);
					}

					this.SpecOpHeader = th;
				}

				// В бинарные данные нужно дописать специализированный заголовок

				if (SpecOpHeader != null)
				{
					// MakeBlock returns 0 on success. On any other code the packet is dropped and
					// the bytes go out without the special header.
					if (SpecOpLikeHandler.MakeBlock(context.IdUser, context.DemoMode, context.ProcPtaxMessages,
						SpecOpHeader.Value, null, null, null, null,
						bytes, null, out byte[] packet) == 0)
					{
						bytes = packet;
					}
				}

				return bytes;
			}
			//--
		}

		public class Error
		{
			public ErrorKind Kind;
			public string Message;

			public Error(ErrorKind kind, string msg)
			{
				Kind = kind;
				Message = msg;
			}
		}

		public enum ErrorKind
		{
			Internal,
			Regular
		}

		public enum MessageProcessResult
		{
			Successful,
			Unprocessable,
			Failed,
			Duplicate,
			CouldntAttach,
			WrongReceiver,
			NotParsed,
			DocumentLocked
		}

		// Controller ====

		Ctx _Ctx;
		List<Message> _Messages;
		int _ProcCnt;

		public List<Message> Messages => this._Messages;

		public int ProcCnt { get => this._ProcCnt; set { this._ProcCnt = value; } }

		public bool StopProcessing { get; set; }

		//--

		public IsolatedProcessing(Ctx context)
		{
			this._Ctx = context;
			this._ProcCnt = 0;
		}

		public void ProcessMessages(List<Message> messages, IMailReceivePrt proto)
		{
			this._Messages = messages;

			Mailer mm = new Mailer(this._Ctx);
			mm.ProcessIsolatedMessages(this, proto);
		}
	}
}
