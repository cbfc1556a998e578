using System;
using System.Data;
using System.Linq;
using ZvitData;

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

		/// <summary>Saves the rows; the code of the first row (a new one gets its code here).</summary>
		public long SaveDocSignRow(RepDS.DOCSIGNDataTable table)
		{
			Db.Save(table, "DOCSIGN");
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
			}
			return rows.Count > 0;
		}
	}
}
