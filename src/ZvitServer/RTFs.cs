/*
 * Reads and updates the document data of cards through the shared database: CARD and RDCARD
 * lookups by card code, file name, GUID or out id, the route, type and position values of a card's
 * RDCARD row, its signature images and its links. Readers of a single value take the card's RDCARD
 * row with the lowest CODE, but UpdateRDCARDField writes every RDCARD row of the card. Lookups
 * that several cards can match return the highest card code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents: the RTF document data of a card (RDCARD) and its links (RDCARDLINKS).
	/// </summary>
	public partial class RTFs : IRTFs
	{
		/// <summary>
		/// Every query of the partial class, in all its files, goes through this one connection.
		/// </summary>
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>Threads of the automatic processing per processor (setting AutoprocThrdCnt).</summary>
		public int GetAutoprocThrdCnt() => Math.Max(1, Settings.Get("AutoprocThrdCnt", 1));

		/// <summary>The form's name with the document's number and date, as the journal shows a document.</summary>
		public string GetDocName(long cardCode)
		{
			// The values come back in the order of the names asked for, so the indexes below
			// follow that array.
			object[] v = Reps.Fields("CARD", cardCode, new[] { "FORMNAME", "DOCNUM", "DOCDATE" });
			string name = v[0] as string;
			// Number and date are each appended only when present; a card with form name "Акт" and
			// number 15 gives "Акт № 15" followed by the date as dd.MM.yyyy.
			if (v[1] != null)
				name += " № " + v[1];
			if (v[2] != null)
				name += " " + ((DateTime)v[2]).ToString("dd.MM.yyyy");
			return name;
		}

		public string GetDocNameOnly(long cardCode) => Db.Scalar<string>("SELECT FORMNAME FROM CARD WHERE CODE = @p0", cardCode);

		public string GetCharcodeByCardcode(long cardCode) => ObjHelper.GetReps.GetCHARCODEByCardCodeWithRtfs(cardCode);

		public long GeCardcodeByFilename(string fileName, long firmCode)
		{
			// The file name is compared ignoring case, and of several matching cards the newest
			// (highest code) wins.
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE UPPER(FILENAME) = UPPER(@p0) AND IDORG = @p1", fileName, firmCode);
		}

		public long GetCardCodeByGuid(string guid, List<long> orgCodes)
		{
			// A card is matched by its RDCARD template GUID or its own DOCID, within any of the
			// given organisations.
			return Db.Scalar<long>("SELECT MAX(C.CODE) FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE (UPPER(R.GUID) = UPPER(@p0) OR UPPER(C.DOCID) = UPPER(@p0)) AND C.IDORG = ANY(@p1)",
				guid, orgCodes.ToArray());
		}

		public long GetCardCodeByOUTID(string outId, long firmCode)
		{
			return Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE DOC_OUTID = @p0 AND IDORG = @p1", outId, firmCode);
		}

		public void SetDocOutId(long cardCode, string outId) => ObjHelper.GetReps.UpdateOUTIDByCardCode(cardCode, outId);

		public void GetShortPartnerInfo(long cardCode, out string edrpou, out string name)
		{
			object[] v = Reps.Fields("CARD", cardCode, new[] { "PEDRPOU", "PNAME" });
			edrpou = v[0] as string;
			name = v[1] as string;
		}

		public RTFDocRoute GetDocRoute(long cardCode) => (RTFDocRoute)Db.Scalar<int>("SELECT ROUTE FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		public RTFDocRoute GetDocRouteByCardCode(long cardCode) => GetDocRoute(cardCode);

		public SDoc GetSDocType(long cardCode) => (SDoc)Db.Scalar<int>("SELECT SDOCTYPE FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		/// <summary>The position of the side whose turn it is on the document's route.</summary>
		public int GetCurrentPosition(long cardCode) => Db.Scalar<int>("SELECT ROUTEPOSITION FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		public void UpdateCurrentPosition(long cardCode, int position) => UpdateRDCARDField(cardCode, "ROUTEPOSITION", position);

		public RTFTmplDS.RDCARDDataTable GetRTFTemplate(long cardCode)
		{
			return Db.Fill(new RTFTmplDS.RDCARDDataTable(), "SELECT * FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE", cardCode);
		}

		public Dictionary<string, object> GetRDCardFieldsData(long cardCode, params string[] fields)
		{
			// Only the card's first RDCARD row (lowest CODE) is read.
			long code = Db.Scalar<long>("SELECT MIN(CODE) FROM RDCARD WHERE CARDCODE = @p0", cardCode);
			object[] values = Reps.Fields("RDCARD", code, fields);
			// Each name is paired with the value at its index; a name given twice makes
			// ToDictionary throw.
			return fields.Select((f, i) => new { f, v = values[i] }).ToDictionary(x => x.f, x => x.v);
		}

		public void UpdateRDCARDField(long cardCode, string field, object value)
		{
			// The field name is spliced into the statement text, so only names found among
			// RDCARD's columns get that far; any other throws ArgumentException.
			if (!Db.Columns("RDCARD").Contains(field))
				throw new ArgumentException("RDCARD has no column " + field, nameof(field));
			// DBNull is passed as null, and the update reaches every RDCARD row of the card.
			Db.Execute("UPDATE RDCARD SET " + field + " = @p1 WHERE CARDCODE = @p0", cardCode, value == DBNull.Value ? null : value);
		}

		public RTFTmplDS.RDIMAGEDataTable GetDocImages(long cardCode)
		{
			return Db.Fill(new RTFTmplDS.RDIMAGEDataTable(), "SELECT * FROM RDIMAGE WHERE CARDCODE = @p0 ORDER BY CODE", cardCode);
		}

		public void SaveRDImages(long cardCode, RTFTmplDS.RDIMAGEDataTable images)
		{
			// Only newly added rows are bound to the card; rows loaded earlier keep their own
			// CARDCODE.
			foreach (DataRow row in images.Rows)
				if (row.RowState == DataRowState.Added)
					row["CARDCODE"] = cardCode;
			Db.Save(images, "RDIMAGE");
		}

		public void AddRdcardLink(long cardCode, long linkedCardCode)
		{
			Db.Execute("INSERT INTO RDCARDLINKS (CARDCODE, LINKCARDCODE, MODDATE) VALUES (@p0, @p1, @p2)", cardCode, linkedCardCode, DateTime.Now);
		}

		/// <summary>
		/// Links each card to the contract it is made under: to the organisation's stored contract document
		/// of that number and date when there is one, and in any case under the contract's name and number.
		/// </summary>
		public void LinkDockPackages(long firmCode, Dictionary<DocLinkItem, List<long>> links, long idUser)
		{
			foreach (KeyValuePair<DocLinkItem, List<long>> link in links)
			{
				// The contract is the organisation's lowest-coded card with that number and date.
				long contract = Db.Scalar<long>("SELECT MIN(CODE) FROM CARD WHERE IDORG = @p0 AND DOCNUM = @p1 AND DOCDATE = @p2", firmCode, link.Key.DogNum, link.Key.DogDate);
				// Distinct links a card listed twice only once; LINKCARDCODE is set only for a
				// positive contract code, else null, while the contract's name and number are
				// stored either way.
				foreach (long card in link.Value.Distinct())
					Db.Execute("INSERT INTO RDCARDLINKS (CARDCODE, NAME, NOTES, IDUSER, MODDATE, LINKCARDCODE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
						card, link.Key.DogName, link.Key.DogNum, (int)idUser, DateTime.Now, contract > 0 ? (object)contract : null);
			}
		}
	}
}
