/*
 * Reads and writes the transport header that comes before the data in a block exchanged with the
 * special operator's server, and keeps it as a flat set of fields. MakeBlock turns the fields into
 * text through GetValues, which pairs each field with its wire key and text form and leaves out
 * most fields that are unset. ParseBlock splits the text back into lines and passes each key to
 * SetValue, which converts it into its field. GetValues and SetValue must use the same key
 * strings, since a field spelt differently in one of them is lost on a round trip. Numbers and
 * dates are written with the invariant culture, so the text does not depend on the machine's
 * culture.
 */
namespace ZvitInterface.Mail
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;

	/// <summary>
	/// The transport header of a block exchanged with the special operator's server.
	/// A block is the marker "ZPOSTTRANSPORTABLE", a zero byte, a 4-byte little-endian length
	/// (header text plus one terminating byte), the header text as Windows-1251 "KEY=value" lines
	/// separated by CRLF, the terminating zero byte and then the data.
	/// </summary>
	[Serializable]
	public struct TTransHd
	{
		/// <summary>
		/// Its 18 Windows-1251 bytes and the zero byte after them place the length field at offset
		/// 19.
		/// </summary>
		const string Sign = "ZPOSTTRANSPORTABLE";
		const string Dlm = "\r\n";
		/// <summary>
		/// The dots are escaped so they stay literal under any culture; the format holds no time,
		/// so DATE_BEG and DATE_END lose their time of day on a round trip.
		/// </summary>
		const string DateFormat = "dd\\.MM\\.yyyy";

		/// <summary>
		/// Written even when zero, unlike the other integers, so a default header still has one
		/// line; DOCTYPE lists values for it.
		/// </summary>
		public int DOC_TYPE;
		public string FILENAME;
		public string ANSWERID;
		public string EDRPOU;
		public string DEPT;
		public string RCV_EDRPOU;
		public string RCV_DEPT;
		public string RCV_NAME;
		public string SND_NAME;
		/// <summary>
		/// Read back through an int cast to byte, so only values 0 to 255 come back unchanged.
		/// </summary>
		public byte REQ_DCTP;
		public int ANSW_STT;
		public string SUBJECT;
		/// <summary>OLE automation date; zero when not set.</summary>
		public double DATE_BEG;
		public double DATE_END;
		public string KVRTIM;
		public string KVSTIM;
		public int RESULT;
		public string RESADD;
		public string SDO_EDRPOU;
		public string PRG_TYPE;
		public string PRG_VER;
		/// <summary>
		/// Its wire key is PORTAL. In the same way, GUID goes out as GLOBALTMPLID and
		/// TMPLOWNEREDRPOU as TMPLEDRPOUOWNER.
		/// </summary>
		public string PortalCode;
		public string CharCode;
		public string GUID;
		public string DocDate;
		public string DocName;
		public string DocNum;
		public string DocEdrpou;
		public string DocDept;
		public string DOCROUTE;
		public string ExpressNotify;
		public string ContactEmail;
		/// <summary>
		/// Written only when it has a value other than zero, so zero reads back as null; VER_DATA
		/// is written whenever it has a value, zero included.
		/// </summary>
		public long? DBID;
		public long? VER_DATA;
		public int ONLYHREF;
		public int SIDESIGN;
		public int GET_MSGTYPE;
		public int IS_EDI;
		public string KvtType;
		/// <summary>
		/// Sent as its int value and left out at zero; it is read back with a plain cast, so bits
		/// that RcvStatusFlags does not name are kept.
		/// </summary>
		public RcvStatusFlags RCV_STATUS;
		/// <summary>A document template, base64 or plain text.</summary>
		public string TEMPLATE;
		public string TMPLNAME;
		public string TMPLCOMPANYNAME;
		public string TMPLOWNEREDRPOU;
		public int TMPLSDOCTYPE;
		public int TMPLGB_ACCESS;
		/// <summary>
		/// Sent in the sortable "s" form and left out at default(DateTime); text that fails to
		/// parse reads back as DateTime.MinValue.
		/// </summary>
		public DateTime TMPLMODDATE;
		/// <summary>
		/// Sent as "1" only when true; any other text reads back as false.
		/// </summary>
		public bool TMPLARCH;

		public void Clear()
		{
			// Every field goes back to its default: strings and nullables become null, numbers
			// zero, the date DateTime.MinValue and the bool false.
			this = default(TTransHd);
		}

		/// <summary>
		/// Brings header text into the form sent: every line break becomes CRLF and the text ends with one.
		/// </summary>
		public static string SendPrepare(string text)
		{
			// CRLF and a lone CR first become LF, and then each LF becomes CRLF, so a CRLF never
			// turns into two breaks; for example "A=1\rB=2" becomes "A=1\r\nB=2".
			string s = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Dlm);
			// Null or empty text stays empty and gets no trailing break.
			return s.Length == 0 || s.EndsWith(Dlm, StringComparison.Ordinal) ? s : s + Dlm;
		}

		/// <summary>The header alone as a block, with no data after it.</summary>
		public byte[] MakeBlock()
		{
			StringBuilder sb = new StringBuilder();
			// Empty values are skipped. Line breaks are removed from values, since ParseBlock
			// splits on CRLF and a break inside a value would start a false line.
			foreach (KeyValuePair<string, string> kv in GetValues())
				if (!string.IsNullOrEmpty(kv.Value))
					sb.Append(kv.Key).Append('=').Append(kv.Value.Replace("\r", string.Empty).Replace("\n", string.Empty)).Append(Dlm);
			Encoding enc = Encoding.GetEncoding(1251);
			byte[] sign = enc.GetBytes(Sign);
			// With every field at its default, the text is just "DOC_TYPE=0" and CRLF, which is 12
			// bytes.
			byte[] hd = enc.GetBytes(SendPrepare(sb.ToString()));
			using (MemoryStream ms = new MemoryStream())
			{
				ms.Write(sign, 0, sign.Length);
				ms.WriteByte(0);
				// The length counts the zero written below, so 12 bytes of text give 13, and the
				// block is 18 + 1 + 4 + 12 + 1 = 36 bytes.
				ms.Write(BitConverter.GetBytes(hd.Length + 1), 0, 4);
				ms.Write(hd, 0, hd.Length);
				ms.WriteByte(0);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Reads the header from a block into this structure (fields the block lacks are cleared)
		/// and gives the data that follows it. Returns false when the block has no transport header.
		/// </summary>
		public bool ParseBlock(byte[] block, out byte[] data)
		{
			data = null;
			Encoding enc = Encoding.GetEncoding(1251);
			byte[] sign = enc.GetBytes(Sign);
			// Only the marker's bytes are compared below; the zero byte after it is skipped over.
			int pos = sign.Length + 1;
			// At least 23 bytes are needed to reach the end of the length field.
			if (block == null || block.Length < pos + 4)
				return false;
			for (int i = 0; i < sign.Length; i++)
				if (block[i] != sign[i])
					return false;
			int len = BitConverter.ToInt32(block, pos);
			pos += 4;
			// These checks come before Clear, so a rejected block leaves the fields as they were.
			if (len < 1 || len > block.Length - pos)
				return false;
			// The terminator is cut off by len - 1, and TrimEnd drops any further trailing zeros.
			string text = enc.GetString(block, pos, len - 1).TrimEnd('\0');
			// A key the block lacks therefore leaves its field at its default instead of the
			// previous value.
			Clear();
			// Empty lines are dropped. A line without '=', or one that starts with '=', is
			// ignored. The key is trimmed but the value is not, and a repeated key keeps its last
			// value.
			foreach (string line in text.Split(new[] { Dlm }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					SetValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1));
			}
			// The data starts right after the terminator; a block that holds only a header gives
			// an empty array, not null.
			data = new byte[block.Length - pos - len];
			Buffer.BlockCopy(block, pos + len, data, 0, data.Length);
			return true;
		}

		IEnumerable<KeyValuePair<string, string>> GetValues()
		{
			yield return Pair("DOC_TYPE", DOC_TYPE.ToString(CultureInfo.InvariantCulture));
			yield return Pair("FILENAME", FILENAME);
			yield return Pair("ANSWERID", ANSWERID);
			yield return Pair("EDRPOU", EDRPOU);
			yield return Pair("DEPT", DEPT);
			yield return Pair("RCV_EDRPOU", RCV_EDRPOU);
			yield return Pair("RCV_DEPT", RCV_DEPT);
			yield return Pair("RCV_NAME", RCV_NAME);
			yield return Pair("SND_NAME", SND_NAME);
			yield return Pair("REQ_DCTP", Num(REQ_DCTP));
			yield return Pair("ANSW_STT", Num(ANSW_STT));
			yield return Pair("SUBJECT", SUBJECT);
			yield return Pair("DATE_BEG", OADate(DATE_BEG));
			yield return Pair("KVRTIM", KVRTIM);
			yield return Pair("KVSTIM", KVSTIM);
			yield return Pair("DATE_END", OADate(DATE_END));
			yield return Pair("RESULT", Num(RESULT));
			yield return Pair("RESADD", RESADD);
			yield return Pair("SDO_EDRPOU", SDO_EDRPOU);
			yield return Pair("PRG_TYPE", PRG_TYPE);
			yield return Pair("PRG_VER", PRG_VER);
			yield return Pair("PORTAL", PortalCode);
			yield return Pair("CHARCODE", CharCode);
			yield return Pair("GLOBALTMPLID", GUID);
			yield return Pair("DOC_DATE", DocDate);
			yield return Pair("DOC_NAME", DocName);
			yield return Pair("DOC_NUMBER", DocNum);
			yield return Pair("DOC_EDRPOU", DocEdrpou);
			yield return Pair("DOC_DEPT", DocDept);
			yield return Pair("DOCROUTE", DOCROUTE);
			yield return Pair("EXPRESS_NOTIF", ExpressNotify);
			yield return Pair("CONTACT_EMAIL", ContactEmail);
			yield return Pair("DBID", DBID.HasValue && DBID.Value != 0 ? DBID.Value.ToString(CultureInfo.InvariantCulture) : null);
			yield return Pair("VER_DATA", VER_DATA?.ToString(CultureInfo.InvariantCulture));
			yield return Pair("ONLYHREF", Num(ONLYHREF));
			yield return Pair("SIDESIGN", Num(SIDESIGN));
			yield return Pair("GET_MSGTYPE", Num(GET_MSGTYPE));
			yield return Pair("IS_EDI", Num(IS_EDI));
			yield return Pair("KVTTYPE", KvtType);
			yield return Pair("RCV_STATUS", Num((int)RCV_STATUS));
			yield return Pair("TEMPLATE", TEMPLATE);
			yield return Pair("TMPLNAME", TMPLNAME);
			yield return Pair("TMPLCOMPANYNAME", TMPLCOMPANYNAME);
			yield return Pair("TMPLEDRPOUOWNER", TMPLOWNEREDRPOU);
			yield return Pair("TMPLSDOCTYPE", Num(TMPLSDOCTYPE));
			yield return Pair("TMPLGB_ACCESS", Num(TMPLGB_ACCESS));
			yield return Pair("TMPLMODDATE", TMPLMODDATE == default(DateTime) ? null : TMPLMODDATE.ToString("s", CultureInfo.InvariantCulture));
			yield return Pair("TMPLARCH", TMPLARCH ? "1" : null);
		}

		/// <summary>
		/// Unknown keys fall through the switch and are dropped. Numbers that fail to parse become
		/// zero, or null for DBID and VER_DATA.
		/// </summary>
		void SetValue(string key, string value)
		{
			switch (key)
			{
				case "DOC_TYPE": DOC_TYPE = ToInt(value); break;
				case "FILENAME": FILENAME = value; break;
				case "ANSWERID": ANSWERID = value; break;
				case "EDRPOU": EDRPOU = value; break;
				case "DEPT": DEPT = value; break;
				case "RCV_EDRPOU": RCV_EDRPOU = value; break;
				case "RCV_DEPT": RCV_DEPT = value; break;
				case "RCV_NAME": RCV_NAME = value; break;
				case "SND_NAME": SND_NAME = value; break;
				case "REQ_DCTP": REQ_DCTP = (byte)ToInt(value); break;
				case "ANSW_STT": ANSW_STT = ToInt(value); break;
				case "SUBJECT": SUBJECT = value; break;
				case "DATE_BEG": DATE_BEG = FromDate(value); break;
				case "KVRTIM": KVRTIM = value; break;
				case "KVSTIM": KVSTIM = value; break;
				case "DATE_END": DATE_END = FromDate(value); break;
				case "RESULT": RESULT = ToInt(value); break;
				case "RESADD": RESADD = value; break;
				case "SDO_EDRPOU": SDO_EDRPOU = value; break;
				case "PRG_TYPE": PRG_TYPE = value; break;
				case "PRG_VER": PRG_VER = value; break;
				case "PORTAL": PortalCode = value; break;
				case "CHARCODE": CharCode = value; break;
				case "GLOBALTMPLID": GUID = value; break;
				case "DOC_DATE": DocDate = value; break;
				case "DOC_NAME": DocName = value; break;
				case "DOC_NUMBER": DocNum = value; break;
				case "DOC_EDRPOU": DocEdrpou = value; break;
				case "DOC_DEPT": DocDept = value; break;
				case "DOCROUTE": DOCROUTE = value; break;
				case "EXPRESS_NOTIF": ExpressNotify = value; break;
				case "CONTACT_EMAIL": ContactEmail = value; break;
				case "DBID": DBID = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long db) ? db : (long?)null; break;
				case "VER_DATA": VER_DATA = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ver) ? ver : (long?)null; break;
				case "ONLYHREF": ONLYHREF = ToInt(value); break;
				case "SIDESIGN": SIDESIGN = ToInt(value); break;
				case "GET_MSGTYPE": GET_MSGTYPE = ToInt(value); break;
				case "IS_EDI": IS_EDI = ToInt(value); break;
				case "KVTTYPE": KvtType = value; break;
				case "RCV_STATUS": RCV_STATUS = (RcvStatusFlags)ToInt(value); break;
				case "TEMPLATE": TEMPLATE = value; break;
				case "TMPLNAME": TMPLNAME = value; break;
				case "TMPLCOMPANYNAME": TMPLCOMPANYNAME = value; break;
				case "TMPLEDRPOUOWNER": TMPLOWNEREDRPOU = value; break;
				case "TMPLSDOCTYPE": TMPLSDOCTYPE = ToInt(value); break;
				case "TMPLGB_ACCESS": TMPLGB_ACCESS = ToInt(value); break;
				case "TMPLMODDATE": DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out TMPLMODDATE); break;
				case "TMPLARCH": TMPLARCH = value == "1"; break;
			}
		}

		static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

		/// <summary>
		/// Zero maps to null, which makes MakeBlock leave the key out; on reading, Clear restores
		/// the zero.
		/// </summary>
		static string Num(int value) => value == 0 ? null : value.ToString(CultureInfo.InvariantCulture);

		/// <summary>
		/// Only the whole part is tested, so 0.5 counts as unset and is dropped.
		/// </summary>
		static string OADate(double value) => (int)value == 0 ? null : DateTime.FromOADate(value).ToString(DateFormat, CultureInfo.InvariantCulture);

		/// <summary>
		/// Text that is not an invariant integer, null included, gives 0.
		/// </summary>
		static int ToInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

		/// <summary>
		/// Only the exact day.month.year form parses; anything else, including text with a time,
		/// gives 0, the unset date.
		/// </summary>
		static double FromDate(string value) =>
			DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.ToOADate() : 0;
	}
}
