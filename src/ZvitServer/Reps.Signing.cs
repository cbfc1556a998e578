using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DMF.Document;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// The signing register of the documents (DOCSIGN): the signed files of a card, one row each.
	/// </summary>
	public partial class Reps
	{
		private const string SignLite = "CODE, CARDCODE, STATE, FILENAME, SIGNTYPE, GOVFILENM, SIGNNUM, FILETYPE, TSPOCSP, HREFWASSEND";

		/// <summary>The row <paramref name="docSignCode"/> when given, else the card's rows in order.</summary>
		private static RepDS.DOCSIGNDataTable Signs(bool withData, long? cardCode, long? docSignCode)
		{
			return Db.Fill(new RepDS.DOCSIGNDataTable(), "SELECT " + SignLite + (withData ? ", SIGNFILE" : "") +
				" FROM DOCSIGN WHERE (@p1::BIGINT IS NOT NULL AND CODE = @p1) OR (@p1::BIGINT IS NULL AND CARDCODE = @p0) ORDER BY CODE", cardCode, docSignCode);
		}

		public RepDS.DOCSIGNDataTable GetDocumentSigningData(long? cardCode, long? docSignCode = null) => Signs(true, cardCode, docSignCode);

		public RepDS.DOCSIGNDataTable GetDocumentSigningData(long? cardCode, long docSignCode, ref byte[] data)
		{
			RepDS.DOCSIGNDataTable table = Signs(true, cardCode, docSignCode);
			data = table.Count > 0 && !table[0].IsNull("SIGNFILE") ? table[0].SIGNFILE : null;
			return table;
		}

		public RepDS.DOCSIGNDataTable GetDocumentSigningDataWithoutBlob(long cardCode) => Signs(false, cardCode, null);

		public RepDS.DOCSIGNDataTable GetDocSignRowWithOutData(long? cardCode, long? docSignCode = null) => Signs(false, cardCode, docSignCode);

		/// <summary>The signed file of the row <paramref name="docSignCode"/>, else the card's last one; null when none.</summary>
		public byte[] GetDocumentSigningBlob(long? cardCode, long? docSignCode = null)
		{
			return Db.Scalar("SELECT SIGNFILE FROM DOCSIGN WHERE (@p1::BIGINT IS NOT NULL AND CODE = @p1) OR (@p1::BIGINT IS NULL AND CARDCODE = @p0) ORDER BY CODE DESC LIMIT 1",
				cardCode, docSignCode) as byte[];
		}

		/// <summary>Saves the rows, their cards taking the signing position they reached; the code of the first row (a new one gets its code here).</summary>
		public long SaveDocSignRow(RepDS.DOCSIGNDataTable table)
		{
			Db.Save(table, "DOCSIGN");
			foreach (RepDS.DOCSIGNRow row in table)
				Db.Execute("UPDATE CARD SET SIGNNUM = @p1 WHERE CODE = @p0", row["CARDCODE"], row["SIGNNUM"]);
			return table.Count > 0 ? table[0].CODE : 0;
		}

		public void SaveDocInSigningReestr(RepDS.DOCSIGNDataTable table) => Db.Save(table, "DOCSIGN");

		public long GetCardCodeFromDocSign(long docSignCode) => Db.Scalar<long>("SELECT CARDCODE FROM DOCSIGN WHERE CODE = @p0", docSignCode);

		/// <summary>Removes the row <paramref name="docSignCode"/>, or all of the card's; with the journal, also the operations on their files.</summary>
		public bool DeleteDocSign(long? docSignCode = null, long? cardcode = null, bool withJournal = false)
		{
			RepDS.DOCSIGNDataTable rows = Signs(false, cardcode, docSignCode);
			foreach (RepDS.DOCSIGNRow row in rows.Rows.Cast<RepDS.DOCSIGNRow>())
			{
				if (withJournal && !row.IsNull("FILENAME"))
					Db.Execute("DELETE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND UPPER(FILENAME) = UPPER(@p1)", row.CARDCODE, row.FILENAME);
				Db.Execute("DELETE FROM DOCSIGN WHERE CODE = @p0", row.CODE);
				KeepSignNum(row.CARDCODE);
			}
			return rows.Count > 0;
		}

		/// <summary>The card takes the signing position its rows reached; 0 when it has none left.</summary>
		private static void KeepSignNum(long cardCode) => Db.Execute("UPDATE CARD SET SIGNNUM = (SELECT COALESCE(MAX(SIGNNUM), 0) FROM DOCSIGN WHERE CARDCODE = @p0) WHERE CODE = @p0", cardCode);

		/// <summary>
		/// Puts the card's file into the register to be signed: a row of the same file name is started anew, another
		/// one is added (with <paramref name="firstSign"/> the card's earlier rows are removed first). The row, with its file.
		/// </summary>
		public RepDS.DOCSIGNDataTable SetDocumentToSigningReestr(long cardCode, byte[] data, string fileName, bool? firstSign = null, string origFileName = null)
		{
			if (firstSign == true)
				Db.Execute("DELETE FROM DOCSIGN WHERE CARDCODE = @p0", cardCode);
			return ToSign(cardCode, data, fileName, 0, origFileName);
		}

		public RepDS.DOCSIGNDataTable SetDocumentToSigningReestr(long cardCode, byte[] data, string fileName, int signNum) => ToSign(cardCode, data, fileName, signNum, null);

		private static RepDS.DOCSIGNDataTable ToSign(long cardCode, byte[] data, string fileName, int signNum, string govFileName)
		{
			long code = Db.Scalar<long>("SELECT MAX(CODE) FROM DOCSIGN WHERE CARDCODE = @p0 AND UPPER(FILENAME) = UPPER(@p1)", cardCode, fileName);
			if (code == 0)
			{
				code = Db.NextId("DOCSIGN");
				Db.Execute("INSERT INTO DOCSIGN (CODE, CARDCODE, FILENAME) VALUES (@p0, @p1, @p2)", code, cardCode, fileName);
			}
			Db.Execute("UPDATE DOCSIGN SET SIGNFILE = @p1, STATE = @p2, SIGNNUM = @p3, GOVFILENM = COALESCE(@p4, GOVFILENM), FILETYPE = @p5, SIGNDATE = NULL WHERE CODE = @p0",
				code, data, (int)DocSendStt.NotSigned, signNum, govFileName, (int)OperFileType.Document);
			Db.Execute("UPDATE CARD SET SIGNNUM = @p1 WHERE CODE = @p0", cardCode, signNum);
			return Signs(true, null, code);
		}

		public void SetDocumentToSigningReestrEx(long cardCode, bool @override, out List<ExpItemInfo> items, out RepDS.DOCSIGNDataTable table, out bool noSign, out List<ExportZDocXMLValidationException> exceptions)
		{
			items = null;
			table = null;
			exceptions = null;
			bool first = false;
			XMLServerExportStreams streams = default(XMLServerExportStreams);
			SetDocumentToSigningReestrEx(cardCode, null, @override, ref items, ref table, ref first, ref exceptions, true, ref streams, null);
			noSign = table == null || table.Count == 0;
		}

		/// <summary>
		/// Exports the card's file and registers it to be signed; the card's rows already there are kept unless
		/// <paramref name="override"/>. A file that does not pass the check is given back in the exceptions, unregistered.
		/// </summary>
		public void SetDocumentToSigningReestrEx(long cardCode, string fileName, bool @override, ref List<ExpItemInfo> items, ref RepDS.DOCSIGNDataTable table, ref bool is1stSign, ref List<ExportZDocXMLValidationException> exceptions, bool validate, ref XMLServerExportStreams streams, DocAttributes attributes)
		{
			items = new List<ExpItemInfo>();
			exceptions = new List<ExportZDocXMLValidationException>();
			ZDocExpItem exp = ExportItem(cardCode);
			if (exp == null)
				return;
			if (exp.ValidationException != null)
			{
				exceptions.Add(exp.ValidationException);
				return;
			}
			RepDS.DOCSIGNDataTable existing = Signs(true, cardCode, null);
			is1stSign = existing.Count == 0;
			if (!@override && existing.Count > 0)
			{
				table = existing;
				items.Add(new ExpItemInfo { FileName = existing[0].FILENAME, Data = existing[0].IsNull("SIGNFILE") ? exp.FileBody : existing[0].SIGNFILE });
				return;
			}
			table = SetDocumentToSigningReestr(cardCode, exp.FileBody, fileName ?? exp.FileName, @override, exp.FileName);
			items.Add(new ExpItemInfo { FileName = table[0].FILENAME, Data = exp.FileBody });
		}

		public void DeleteFromDocSigningReestr(long docSignCode, long? cardCode) => KeepSignNum(Db.Scalar<long>("DELETE FROM DOCSIGN WHERE CODE = @p0 RETURNING CARDCODE", docSignCode));

		/// <summary>Removes the card's rows of the file type; <see cref="OperFileType.None"/> removes all of them.</summary>
		public void DeleteFromDocSigningReestr(long cardCode, OperFileType fileType)
		{
			Db.Execute("DELETE FROM DOCSIGN WHERE CARDCODE = @p0 AND (@p1 = 0 OR FILETYPE = @p1)", cardCode, (int)fileType);
			KeepSignNum(cardCode);
		}

		private static readonly int[] SignOpers = new[] { DocSendStt.Signed, DocSendStt.SignStart, DocSendStt.SignedForSend, DocSendStt.SignedNotDelivered, DocSendStt.SignedForSend2,
			DocSendStt.SnSign, DocSendStt.DMSignManual, DocSendStt.BuhSignManual, DocSendStt.StampSignManual }.Select(s => (int)s).ToArray();

		/// <summary>Removes the card's signing operations from its journal.</summary>
		public void DeleteFromCardJournalAllSign(long cardCode) => Db.Execute("DELETE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = ANY(@p1)", cardCode, SignOpers);

		/// <summary>Removes the signing operations on the card's replies from its journal.</summary>
		public void DeleteFromCardJournalAllRplSignOpers(long cardCode)
		{
			Db.Execute("DELETE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = ANY(@p1) AND FILETYPE IN (@p2, @p3)", cardCode, SignOpers, (int)OperFileType.Reply, (int)OperFileType.RTFReply);
		}

		/// <summary>The signing rows of the card the stored file belongs to.</summary>
		public RepDS.DOCSIGNDataTable GetDocumentSigningDataFromArchive(byte[] archive, long cardCode) => Signs(true, cardCode, null);

		/// <summary>The part (FORMS.PART) of the form of the row's card.</summary>
		public int GetPartByDocSign(long docSignCode)
		{
			return Db.Scalar<int>("SELECT F.PART FROM DOCSIGN S JOIN CARD C ON C.CODE = S.CARDCODE JOIN FORMS F ON F.CODE = C.FORM WHERE S.CODE = @p0", docSignCode);
		}

		public int GetFormPrtGrpByDocSign(long docSignCode) => GetPartByDocSign(docSignCode);

		#region Portions (PACKETDOCSIGN: the parts a large signed file is sent in)

		/// <summary>The portion <paramref name="portionCode"/> of the card, with its data.</summary>
		public RepDS.PACKETDOCSIGNDataTable GetPacketDocSign(long? cardCode, long portionCode, ref byte[] data)
		{
			var t = Db.Fill(new RepDS.PACKETDOCSIGNDataTable(), "SELECT CODE, DATA, FILENAME, STATE FROM PACKETDOCSIGN WHERE CODE = @p0 AND (@p1::BIGINT IS NULL OR CARDCODE = @p1)", portionCode, cardCode);
			data = t.Count > 0 && !t[0].IsNull("DATA") ? t[0].DATA : null;
			return t;
		}

		public List<long> GetPortionCodeList(long cardCode)
		{
			return Db.Select("SELECT CODE FROM PACKETDOCSIGN WHERE CARDCODE = @p0 ORDER BY PORTIONCODE, CODE", cardCode).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();
		}

		/// <summary>Sets the state of the portion <paramref name="cardCode"/> (a portion's code), or of the portions of the file.</summary>
		public void SetPortionSendStt(long? cardCode, string fileName, DocSendStt sendStt)
		{
			Db.Execute("UPDATE PACKETDOCSIGN SET STATE = @p2 WHERE (@p0::BIGINT IS NOT NULL AND CODE = @p0) OR (@p0::BIGINT IS NULL AND UPPER(FILENAME) = UPPER(@p1))", cardCode, fileName, (int)sendStt);
		}

		#endregion

		#region Signing queue

		public SignInfo[] GetDocSignInfoQueue(long cardCode, long firmCode, RTFDocumentSignersSide side)
		{
			bool fromTemplate;
			return GetDocSignInfoQueue(cardCode, firmCode, true, side, out fromTemplate);
		}

		public SignInfo[] GetDocSignInfoQueue(long cardCode, long firmCode, RTFDocumentSignersSide side, ref bool fromTemplate)
		{
			bool template;
			SignInfo[] queue = GetDocSignInfoQueue(cardCode, firmCode, true, side, out template);
			fromTemplate = template;
			return queue;
		}

		private static readonly RTFDocumentSignersSide[] ReceivingSides = { RTFDocumentSignersSide.Recipient, RTFDocumentSignersSide.Rhs, RTFDocumentSignersSide.IN_SIDE, RTFDocumentSignersSide.Management };

		/// <summary>
		/// Who signs the card, in order. The receiving side of a primary document whose template names its signatures
		/// (doc_signqueue_rcv) signs as the template says, the signers left to be chosen (<paramref name="fromTemplate"/>);
		/// otherwise the organisation's sign settings of the document's subsystem and route give the queue.
		/// </summary>
		public SignInfo[] GetDocSignInfoQueue(long cardCode, long firmCode, bool external, RTFDocumentSignersSide side, out bool fromTemplate)
		{
			fromTemplate = false;
			DataTable rd = Db.Select("SELECT R.SDOCTYPE, R.ROUTE, C.DOCDATA FROM RDCARD R JOIN CARD C ON C.CODE = R.CARDCODE WHERE R.CARDCODE = @p0 ORDER BY R.CODE LIMIT 1", cardCode);
			bool receiving = ReceivingSides.Contains(side);
			ZFormPartSubSys subSys;
			int route;
			if (rd.Rows.Count > 0)
			{
				if (receiving && !rd.Rows[0].IsNull("DOCDATA"))
				{
					Queue<int> states = RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString((byte[])rd.Rows[0]["DOCDATA"])).SignQueueListReciever;
					if (states.Count > 0)
					{
						fromTemplate = true;
						return states.Select(s => new SignInfo((DocSignState)s)).ToArray();
					}
				}
				subSys = ((SDoc)(rd.Rows[0].IsNull("SDOCTYPE") ? 0 : Convert.ToInt32(rd.Rows[0]["SDOCTYPE"]))).GetFormPartForSDocType();
				route = receiving ? (int)RTFDocRoute.Incoming : rd.Rows[0].IsNull("ROUTE") ? 0 : Convert.ToInt32(rd.Rows[0]["ROUTE"]);
			}
			else
			{
				long form = Db.Scalar<long>("SELECT FORM FROM CARD WHERE CODE = @p0", cardCode);
				SDoc sDoc = form.GetSDocTypeByFormCode();
				subSys = sDoc != SDoc.None ? sDoc.GetFormPartForSDocType() : NaklFunction.isRequestGovQryMainTypes(form) || NaklFunction.IsAnswerGovQryMainTypes(form, null) ? ZFormPartSubSys.NaklGovQry : ZFormPartSubSys.Akcept;
				route = 0;
			}
			return Db.Select("SELECT SIGNSTATE, SIGNERS, NAME, SENDEMAIL, DISABLEAUTOPROC, SAVENEXTSTT FROM SIGNSETTINGS WHERE IDORG = @p0 AND SUBSYS = @p1 AND ROUTE IN (0, @p2) ORDER BY POS, CODE",
				firmCode, (int)subSys, route).Rows.Cast<DataRow>().Select(r => new SignInfo((DocSignState)Convert.ToInt32(r["SIGNSTATE"]), r.IsNull("SIGNERS") ? new string[0] : ((string)r["SIGNERS"]).Split(','))
				{
					Name = r["NAME"] as string,
					SendEmail = !r.IsNull("SENDEMAIL") && Convert.ToInt32(r["SENDEMAIL"]) != 0,
					DisableAutoProc = !r.IsNull("DISABLEAUTOPROC") && Convert.ToInt32(r["DISABLEAUTOPROC"]) != 0,
					SaveNextStt = !r.IsNull("SAVENEXTSTT") && Convert.ToInt32(r["SAVENEXTSTT"]) != 0
				}).ToArray();
		}

		/// <summary>The name of the set of signatures of the subsystem: the names its sign settings give, else the subsystem's.</summary>
		public string GetSignsName(int subSystem)
		{
			string names = Db.Scalar<string>("SELECT STRING_AGG(DISTINCT NAME, ', ') FROM SIGNSETTINGS WHERE SUBSYS = @p0 AND NAME IS NOT NULL", subSystem);
			return string.IsNullOrEmpty(names) ? ((ZFormPartSubSys)subSystem).ToString() : names;
		}

		#endregion
	}
}
