using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Look-ups over the cards for the jobs: the last document of a form in a state, today's sent one, the documents to export,
	/// the check of a list of documents before sending, addresses and pictures of persons.
	/// </summary>
	public partial class Reps
	{
		/// <summary>The organisation's last card of the form in one of the states; 0: none.</summary>
		public long GetLastDocumentWithSendStt(long firmCode, long formCode, params DocSendStt[] sendStt)
		{
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0 AND FORM = @p1 AND SENDSTT = ANY(@p2) AND COALESCE(INTRASH, 0) = 0",
				firmCode, formCode, sendStt.Select(s => (int)s).ToArray());
		}

		/// <summary>
		/// The organisation's last card of the form made on the day: its code, when it was last sent (else left as given) and whether
		/// another user holds it open. The card code is left as given when there is none.
		/// </summary>
		public void GetSentDocParams(long firmCode, long formCode, DateTime date, ref long cardCode, ref DateTime sendDate, ref bool sent)
		{
			DataTable t = Db.Select("SELECT C.CODE, C.OPENEDBY, (SELECT MAX(OPERDATE) FROM CARDJOURNALOPER WHERE CARDCODE = C.CODE AND OPERTYPE = @p3) AS SENT FROM CARD C " +
				"WHERE C.IDORG = @p0 AND C.FORM = @p1 AND C.CREATEDATE >= @p2 AND C.CREATEDATE < @p4 AND COALESCE(C.INTRASH, 0) = 0 ORDER BY C.CODE DESC LIMIT 1",
				firmCode, formCode, date.Date, (int)DocSendStt.Sent, date.Date.AddDays(1));
			if (t.Rows.Count == 0)
				return;
			cardCode = Convert.ToInt64(t.Rows[0]["CODE"]);
			if (!t.Rows[0].IsNull("SENT"))
				sendDate = Convert.ToDateTime(t.Rows[0]["SENT"]);
			string holder = t.Rows[0]["OPENEDBY"] as string;
			sent = holder != null && holder != Environment.UserName;
		}

		/// <summary>The organisation's cards of the char codes dated in the period and not exported yet.</summary>
		public List<long> GetCardCodesForAutoProcExportWithBarcode(long firmCode, DateTime dateStart, DateTime dateEnd, List<string> charCodes)
		{
			return Codes("SELECT CODE FROM CARD WHERE IDORG = @p0 AND COALESCE(DOCDATE, CREATEDATE) BETWEEN @p1 AND @p2 AND UPPER(CHARCODE) = ANY(@p3) " +
				"AND EXPORTDATE IS NULL AND COALESCE(INTRASH, 0) = 0 ORDER BY CODE", firmCode, dateStart, dateEnd, charCodes.Select(c => c.ToUpperInvariant()).ToArray());
		}

		/// <summary>The errors of the documents: their stored check errors, and with <paramref name="checkSigns"/> a missing signing.</summary>
		public List<DocErrorInfo> CheckDocumentList(List<long> cardCodes, bool checkSigns)
		{
			var result = new List<DocErrorInfo>();
			foreach (long card in cardCodes)
			{
				string name = Db.Scalar<string>("SELECT FORMNAME FROM CARD WHERE CODE = @p0", card);
				DocErrorInfoList errors;
				LoadDocErrorInfo(card, out errors);
				result.AddRange(errors.Where(e => e.Kind == ErrorInfoKind.Error || e.Kind == ErrorInfoKind.DialectionError)
					.Select(e => new DocErrorInfo { cardCode = card, docName = name, docFieldName = e.filedName, errorMessage = e.errorMessage, line = e.line ?? 0 }));
				if (checkSigns && Db.Scalar<long>("SELECT COUNT(*) FROM DOCSIGN WHERE CARDCODE = @p0 AND SIGNNUM > 0", card) == 0)
					result.Add(new DocErrorInfo { cardCode = card, docName = name, errorMessage = "Документ не підписано" });
			}
			return result;
		}

		/// <summary>Whether the card's file went out to be signed by reference (a link was sent for it).</summary>
		public bool SetToBeSignedByReference(long cardCode)
		{
			return Db.Scalar<long>("SELECT COUNT(*) FROM DOCSIGN WHERE CARDCODE = @p0 AND HREFWASSEND IS NOT NULL", cardCode) > 0;
		}

		/// <summary>The e-mail of the address book's receiver with the code.</summary>
		public string GetRcvEmail(string edrpou)
		{
			return Db.Scalar<string>("SELECT RCVEMAIL FROM ADDRBOOK WHERE CODENDS = @p0 AND COALESCE(RCVEMAIL, '') <> '' ORDER BY CODE LIMIT 1", edrpou);
		}

		/// <summary>The picture of a person's signature (PHYSPERSONS by DRFO).</summary>
		public byte[] GetPhysPersImage(string drfo, long firmCode)
		{
			return Db.Scalar("SELECT IMG FROM PHYSPERSONS WHERE DRFO = @p0 AND IMG IS NOT NULL ORDER BY CODE DESC LIMIT 1", drfo) as byte[];
		}

		/// <summary>The organisation's own details as the editor's partner fields take them (FIRM_NAME, FIRM_EDRPOU, FIRM_INN, DEPT).</summary>
		public DataTable FillSysFields(long firmCode)
		{
			return Db.Select("SELECT NAME AS FIRM_NAME, EDRPOU AS FIRM_EDRPOU, INDTAXNUM AS FIRM_INN, DEPT FROM ORG WHERE CODE = @p0", firmCode);
		}

		/// <summary>Whether the tax invoice is in the unified register (NAKL.INERPN); <paramref name="count"/> its registration number when numeric.</summary>
		public int GetURExtraction(long cardCode, long formCode, bool coveringForm, ref int count)
		{
			DataTable t = Db.Select("SELECT INERPN, REGNUM FROM NAKL WHERE CARDCODE = @p0", cardCode);
			if (t.Rows.Count == 0 || t.Rows[0].IsNull("INERPN"))
				return 0;
			int num;
			if (int.TryParse(t.Rows[0]["REGNUM"] as string, out num))
				count = num;
			return Convert.ToInt32(t.Rows[0]["INERPN"]);
		}

		/// <summary>The most rows a user may ask the register of VAT payers for at once (setting RegsMaxRowsReq; 0: no requests).</summary>
		public int GetRegsMaxRowsReq(long idUser) => Settings.Get("RegsMaxRowsReq", 0);

		/// <summary>Records the document made through the documents' interface with its appendix card (RDAIDOC).</summary>
		public void InsertRDAIDOC(ApiDocumentData data, RtfAppendixe appendix, long cardCode)
		{
			Db.Execute("INSERT INTO RDAIDOC (CARDCODE, APPCODE, ACTORS, ADDDATE) VALUES (@p0, @p1, @p2, @p3)", cardCode, appendix?.Code, data?.Actors?.Count ?? 0, DateTime.Now);
		}
	}
}
