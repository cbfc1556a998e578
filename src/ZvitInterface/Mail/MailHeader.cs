namespace ZvitInterface.Mail
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Runtime.Serialization;
	using System.Text;

	/// <summary>
	/// The header of a mail message: named values written in front of the message body.
	/// A block is the marker "TRANSPORTABLE\0", a 4-byte little-endian length of the header text,
	/// the header text ("KEY=value" lines, CRLF-separated) and then the body.
	/// </summary>
	[Serializable]
	public class MailHeader : ExchangeHeader
	{
		/// <summary>
		/// Names of the header values.
		/// </summary>
		public enum HeaderKeys
		{
			ATTACH_ORIGINAL_BASE_NAME,
			AccFromAddr,
			AccFromCode,
			AccFromName,
			AccToAddr,
			AccToCode,
			AccToName,
			AddHeader_CreateDate,
			AddHeader_StatusText,
			AdditionalType,
			AnswDate,
			AnswSubType,
			AnswType,
			AnswerAdress,
			ApprovaDate,
			AuthorCode,
			AuthorName,
			BASE_DOC_DATE,
			BODY_TYPE,
			CURRENT_ROUTE_STEP,
			CharCode,
			CheckContragent,
			CodeDoc,
			Coding,
			Compression,
			ContactEmail,
			CratedDate,
			Created,
			CurrentPosition,
			DPAAttachmentFN,
			DPA_REGDATE,
			DPA_REGNUM,
			DPA_RNN,
			DPA_STATUS,
			DSO_PrgRole,
			Dept,
			DeptPdr,
			DeptPdrName,
			DeptRepsDRFO,
			DirectRcvAddr,
			DirectSenderAddr,
			DocCode,
			DocDate,
			DocFlag,
			DocFromMailAddress,
			DocFromUserGID,
			DocKind,
			DocName,
			DocNum,
			DocRNN,
			DocRegDate,
			DocRegDateEncoded,
			DocRegNumEncoded,
			DocRoutes,
			DocSectionVer,
			DocSignCntr,
			DocSignVersion,
			DocStatus,
			DocType,
			DocVer,
			DocVersion,
			DpaQueryType,
			Dpa_Value,
			DstOrgEDRPOU,
			DstOrgName,
			DstOrgRef,
			EDRSourceOrg,
			ENCODING,
			ERR_ORG,
			Edrpou,
			EnvelopeType,
			ExcLic1501Flag,
			ExcLicGetTermPfcdFlag,
			ExcLicGetTermPftdFlag,
			ExcLicLicRegNumber,
			ExchTime,
			ExpressNotif,
			FILE_POSITION,
			FP_DEPT,
			FP_POINT,
			FileName,
			FirmCode,
			FormType,
			FromDEPT,
			FromEDRPOU,
			Gateway1,
			Gateway2,
			GovAttachmentFN,
			GovFileName,
			Guid,
			HDR_DepartName,
			HDR_DepartNum,
			HDR_NodeEDRPOU,
			HDR_NodeName,
			HDR_ORGANIZATION_TAX_NUM,
			HDR_OperCode,
			HDR_SMSLength,
			HDR_TaxDocNum,
			HDR_TaxDocTime,
			HDR_TaxDocType,
			HEADER_CHARCODE,
			HEADER_DOC_DATE,
			HEADER_DOC_DEPT,
			HEADER_DOC_EDRPOU,
			HEADER_DOC_NAME,
			HEADER_DOC_NUMBER,
			HEADER_DOC_ROUTE,
			HEADER_GLOBALTMPLID,
			HEADER_KVTTYPE,
			HEADER_PORTAL,
			HEADER_RCV_NAME,
			HEADER_SIDESIGN,
			HEADER_SND_NAME,
			HdrDocCharcode,
			HdrFileName,
			HdrKvtDocType,
			HdrSenderMail,
			HdrSubject,
			Header_ContactEmail,
			Header_ExpressNotify,
			IsAccepted,
			KVT,
			KvtDocType,
			KvtNum,
			Kvtn,
			LB_DEPT,
			LB_EDRPOU,
			LM_DEPT,
			LM_EDRPOU,
			MSGID,
			MailFrom,
			MailTo,
			Mail_Date,
			MaskId,
			MessageSubject,
			Method,
			MsgDateTime,
			Name,
			OGPortalCode,
			OG_ROUTE,
			Ogid,
			OperFormat,
			OrgGOV_ID,
			OrgId,
			OrgName,
			OrigFileName,
			OrigPartnerFileName,
			OwnerEdrpou,
			PARTNERCHECKRESULT,
			POSTQUEUEID,
			PP_DRFO,
			PP_EDRPOU,
			PP_TIME,
			PRG_SDOCSTATUS4Object,
			PROV_FILENAME,
			PortalCode,
			ProcResult,
			ProtocolVersion,
			QueryShkFajl,
			RCVADDITIONALID,
			RCV_DEPT,
			RCV_EDRPOU,
			RENDEREDIDFROM,
			RESP_STATE,
			ROUTEPosition,
			ROUTESTAGECODE,
			R_U,
			RcvAddr,
			RcvMail,
			RcvName,
			RcvOrgName,
			RcvReceipt,
			ReceiverFirm,
			ReceiverFormat,
			RecipientName,
			RecverEDRPOU,
			RenameOrgGOV_ID,
			RenameOrgId,
			RenameOrgName,
			RouteIndex,
			RptRegNum,
			SDoc,
			SIDESIGN,
			SND_DEPT,
			SND_EADDR,
			SND_EDRPOU,
			SND_NAME,
			SND_ORGNAME,
			SRC_DEPT,
			SRC_EDRPOU,
			SUBJECT,
			SendDEPT,
			SendDate,
			SendEDRPOU,
			SendMail,
			SendMain,
			SendOrgName,
			SendPeer,
			SendType,
			SendUnitCode,
			Sender,
			SenderAddr,
			SenderDept,
			SenderFirm,
			SenderIPN,
			SenderMsgSpecCause,
			SenderMsgSubject,
			SenderName,
			SenderOrgName,
			SenderOrgRef,
			Snd_Dept_Name,
			SotaSdoLastVersion,
			SourceData,
			SrcName,
			SrcOrgCode,
			StereotypeHeader,
			Subj,
			SubjectHeader,
			TempSignVer,
			TextPlain,
			Theme,
			Time,
			Title,
			TypeKvtFin,
			UNIVERSAL_TRANSPORT_PROTOCOL,
			URAWSENDER_DEPT,
			URAWSENDER_EDRPOU,
			UseRTF,
			Version,
			WORK_MODE,
			common_Filename,
			common_SenderBDRPOU,
			common_SenderEDRPOU,
			common_SenderEMail,
			common_prev_Exists,
			hkDBID,
			hkDTSend,
			hkFileGUID,
			hkFromMailBox,
			hkFromName,
			hkSWVersion,
			hkSenderSubj,
			hkToEdrpou,
			hkToMailBox,
			hkToName,
			idInnerCode,
			mailMsgSubType,
			mh_FileName,
			mh_FromEMail,
			mh_RecipientHostGovFormat,
			mh_SenderHostGovFormat,
			szFileName,
			szRecver,
			szRecverEDRPOU,
			szSender,
			szSenderIPN,
			szSubject,
			// one field, the sending firm's code: the senders write it as Edrpou and SenderEdrpou, answers and receipts as SenderEdrpou,
			// SenderOrgEDRPOU, PROV_EDRPOU (beside PROV_FILENAME, the FileName) or hkFromEdrpou; the receive takes a message whose
			// header lacks FP_EDRPOU for a bare one, the primary documents' filter reads it as SenderOrgEDRPOU
			FP_EDRPOU = Edrpou,
			SenderEdrpou = Edrpou,
			SenderOrgEDRPOU = Edrpou,
			PROV_EDRPOU = Edrpou,
			hkFromEdrpou = Edrpou,
			// one field each, the receiving firm's code and department: the senders write RCV_EDRPOU and RCV_DEPT, the invoice filter
			// reads Recipient and RecipientDept, its postamt notices write Recepient and RecepientDept
			Recipient = RCV_EDRPOU,
			Recepient = RCV_EDRPOU,
			RecipientDept = RCV_DEPT,
			RecepientDept = RCV_DEPT,
			// one field each, the sender's and the receiver's address: the senders write SenderAddr and RcvAddr, the invoice
			// filter reads them (its delivery receipt's recipient) as SenderDeptName and RecipientDeptName, the sender's as well
			// as ERR_DEPART (its revocation answer's recipient) and szSenderEDRPOU (its universal-XML invoice confirmation's)
			ERR_DEPART = SenderAddr,
			szSenderEDRPOU = SenderAddr,
			SenderDeptName = SenderAddr,
			RecipientDeptName = RcvAddr
		}

		/// <summary>
		/// Status type of a message to the tax service.
		/// </summary>
		public enum StType
		{
			StDefault,
			Good,
			Vid,
			FromSys,
			GOVQuery,
			MailOuterMessage
		}

		/// <summary>
		/// Versions of the header text.
		/// </summary>
		public enum HeaderVersion
		{
			HTX = 1
		}

		/// <summary>Status types matched to the form parts they are sent for.</summary>
		public static readonly Dictionary<StType, ZFormPart> PARTSTTYPE = new Dictionary<StType, ZFormPart>
		{
			{ StType.Good, ZFormPart.MAIN },
			{ StType.GOVQuery, ZFormPart.GOVQRY_PARENT }
		};

		static readonly byte[] Marker = Encoding.GetEncoding(1251).GetBytes("TRANSPORTABLE\0");
		const string VersionLine = "#HTX=";
		const string StTypeKey = "StType";

		bool _Unicode;
		bool _Compatible;
		int _Version;

		public MailHeader() : this(false, false, (int)HeaderVersion.HTX)
		{
		}

		/// <param name="unicode">The header text is written as UTF-8 instead of Windows-1251.</param>
		/// <param name="compatible">No version line is written, for programs that read only the values.</param>
		/// <param name="version">Version of the header text.</param>
		public MailHeader(bool unicode, bool compatible, int version = (int)HeaderVersion.HTX)
		{
			_Unicode = unicode;
			_Compatible = compatible;
			_Version = version;
		}

		public MailHeader(MailHeader other) : base(other)
		{
			_Unicode = other._Unicode;
			_Compatible = other._Compatible;
			_Version = other._Version;
		}

		protected MailHeader(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_Unicode = info.GetBoolean(nameof(_Unicode));
			_Compatible = info.GetBoolean(nameof(_Compatible));
			_Version = info.GetInt32(nameof(_Version));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(_Unicode), _Unicode);
			info.AddValue(nameof(_Compatible), _Compatible);
			info.AddValue(nameof(_Version), _Version);
		}

		public KvtDocType HdrKvtDocType
		{
			get { return TryGetValue(GetHeaderKeyName(HeaderKeys.KVT), out string s) && Enum.TryParse(s, out KvtDocType t) ? t : KvtDocType.Undefined; }
			set { this[GetHeaderKeyName(HeaderKeys.KVT)] = ((int)value).ToString(CultureInfo.InvariantCulture); }
		}

		public StType HdrStType
		{
			get { return TryGetValue(StTypeKey, out string s) && Enum.TryParse(s, out StType t) ? t : StType.StDefault; }
			set { this[StTypeKey] = value.ToString(); }
		}

		/// <summary>The document version kept by the special operator, when the header carries it.</summary>
		public long? SdoDocVer
		{
			get { return long.TryParse(GetValue(HeaderKeys.SotaSdoLastVersion), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : (long?)null; }
		}

		public static string GetHeaderKeyName(HeaderKeys key)
		{
			// one field: the senders write the message's file name as FileName, NaklMailFilter reads it as Name and PROV_FILENAME, RTFDocMailFilter as HdrFileName
			if (key == HeaderKeys.Name || key == HeaderKeys.PROV_FILENAME || key == HeaderKeys.HdrFileName)
				key = HeaderKeys.FileName;
			return key.ToString();
		}

		/// <summary>The value of the key, or an empty string when the header has none.</summary>
		public string GetValue(HeaderKeys key)
		{
			return TryGetValue(GetHeaderKeyName(key), out string s) ? s : string.Empty;
		}

		/// <summary>The value of the key, or defaultValue when the header has none.</summary>
		public string GetValue(HeaderKeys key, string defaultValue)
		{
			return TryGetValue(GetHeaderKeyName(key), out string s) ? s : defaultValue;
		}

		public void SetValue(HeaderKeys key, object value)
		{
			this[GetHeaderKeyName(key)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
		}

		/// <summary>Sets the value of the key; a value already there is replaced.</summary>
		public void Add(HeaderKeys key, object value)
		{
			SetValue(key, value);
		}

		public byte[] GetBlock()
		{
			StringBuilder sb = new StringBuilder();
			if (!_Compatible)
				sb.Append(VersionLine).Append(_Version.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
			foreach (KeyValuePair<string, string> kv in this)
				sb.Append(Escape(kv.Key, true)).Append('=').Append(Escape(kv.Value, false)).Append("\r\n");
			Encoding enc = _Unicode ? new UTF8Encoding(true) : Encoding.GetEncoding(1251);
			byte[] preamble = enc.GetPreamble();
			byte[] text = enc.GetBytes(sb.ToString());
			using (MemoryStream ms = new MemoryStream())
			{
				ms.Write(Marker, 0, Marker.Length);
				ms.Write(BitConverter.GetBytes(preamble.Length + text.Length), 0, 4);
				ms.Write(preamble, 0, preamble.Length);
				ms.Write(text, 0, text.Length);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Reads a header block: the header replaces the values held, and body gets what follows it.
		/// Returns false, with body null, when data is not a header block.
		/// </summary>
		public bool ParseBlock(byte[] data, out byte[] body)
		{
			body = null;
			if (data == null || data.Length < Marker.Length + 4)
				return false;
			for (int i = 0; i < Marker.Length; i++)
				if (data[i] != Marker[i])
					return false;
			int pos = Marker.Length;
			int len = BitConverter.ToInt32(data, pos);
			pos += 4;
			if (len < 0 || len > data.Length - pos)
				return false;
			bool unicode = len >= 3 && data[pos] == 0xEF && data[pos + 1] == 0xBB && data[pos + 2] == 0xBF;
			string text = unicode ? Encoding.UTF8.GetString(data, pos + 3, len - 3) : Encoding.GetEncoding(1251).GetString(data, pos, len);
			Clear();
			_Unicode = unicode;
			_Compatible = true;
			foreach (string line in text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (line.StartsWith(VersionLine, StringComparison.Ordinal))
				{
					_Compatible = false;
					int.TryParse(line.Substring(VersionLine.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out _Version);
					continue;
				}
				int eq = FindSeparator(line);
				if (eq < 0)
				{
					Clear();
					return false;
				}
				this[Unescape(line.Substring(0, eq))] = Unescape(line.Substring(eq + 1));
			}
			body = new byte[data.Length - pos - len];
			Buffer.BlockCopy(data, pos + len, body, 0, body.Length);
			return true;
		}

		static string Escape(string s, bool isKey)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s ?? string.Empty)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '\r': sb.Append("\\r"); break;
					case '\n': sb.Append("\\n"); break;
					case '=' when isKey: sb.Append("\\="); break;
					case '#' when isKey && sb.Length == 0: sb.Append("\\#"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		static int FindSeparator(string line)
		{
			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '\\')
					i++;
				else if (line[i] == '=')
					return i;
			}
			return -1;
		}

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					c = s[++i];
					if (c == 'r')
						c = '\r';
					else if (c == 'n')
						c = '\n';
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
