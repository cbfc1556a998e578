using System;
using System.Data;
using System.Linq;
using DMF.Storage.SQLKeeper;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Registration data of the organisation's excise licence requests (EXCLIC, one row a card): the tax service's
	/// registration number and time, the extract number, the licence number, when sent and when answered.
	/// A value given as null keeps what is stored.
	/// </summary>
	public class ExciseLicense : IExciseLicense
	{
		private static SQLKeeper Db => StartupConnect.Db;

		private static void Save(long cardCode, string column, object value)
		{
			Db.Execute("INSERT INTO EXCLIC (CARDCODE, " + column + ") VALUES (@p0, @p1) ON CONFLICT (CARDCODE) DO UPDATE SET " + column + " = COALESCE(@p1, EXCLIC." + column + ")", cardCode, value);
		}

		public void SaveRcvDate(long cardCode, DateTime date) => Save(cardCode, "RCVDATE", date);

		public void SaveRegInfo(long cardCode, string regNumber, DateTime regTime, int exNum)
		{
			SaveRegInfoWithNoDpaRegTime(cardCode, regNumber, exNum);
			Save(cardCode, "DPAREGTIME", regTime);
		}

		public void SaveRegInfoWithNoDpaRegTime(long cardCode, string regNumber, int exNum)
		{
			Save(cardCode, "REGNUMBER", regNumber);
			Save(cardCode, "EXNUM", exNum);
		}

		public void SaveRegNumber(long cardCode, string regNumber, string licNumber)
		{
			Save(cardCode, "REGNUMBER", regNumber);
			Save(cardCode, "LICNUMBER", licNumber);
		}

		public void SaveSndDate(long cardCode, DateTime? rcvDate, DateTime sndDate)
		{
			Save(cardCode, "SNDDATE", sndDate);
			Save(cardCode, "RCVDATE", rcvDate);
		}

		/// <summary>
		/// The request an extract from the licence register (J/F1403501) answers: the organisation's licence
		/// request sent last that no document answers yet; 0 when there is none.
		/// </summary>
		public long SelectParentForJF1403501(long cardCode)
		{
			return Db.Select("SELECT C.CODE, C.CHARCODE FROM CARD C JOIN EXCLIC E ON E.CARDCODE = C.CODE WHERE C.IDORG = (SELECT IDORG FROM CARD WHERE CODE = @p0) " +
				"AND C.CODE <> @p0 AND E.SNDDATE IS NOT NULL AND COALESCE(C.INTRASH, 0) = 0 AND NOT EXISTS (SELECT 1 FROM CARD A WHERE A.IDPARENT = C.CODE) ORDER BY E.SNDDATE DESC", cardCode)
				.Rows.Cast<DataRow>().Where(r => (r["CHARCODE"] as string).IsExicseLicenseRequestForm() || (r["CHARCODE"] as string).IsExciseLicenseFuelRequestForm())
				.Select(r => Convert.ToInt64(r["CODE"])).FirstOrDefault();
		}
	}
}
