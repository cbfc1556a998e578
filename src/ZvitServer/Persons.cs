using System.Data;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The organisations' natural persons (PHYSPERSONS, by their tax number DRFO) and the signing matrix: the
	/// signature sets (SIGNSETTINGS) that list a person among their signers.
	/// </summary>
	public class Persons : IPersons
	{
		public PersonDS.PHYSPERSONSDataTable GetPersonByINNAndIDORG(long firmCode, string inn)
		{
			return StartupConnect.Db.Fill(new PersonDS.PHYSPERSONSDataTable(), "SELECT * FROM PHYSPERSONS WHERE IDORG = @p0 AND DRFO = @p1 ORDER BY CODE", firmCode, inn);
		}

		/// <summary>The organisation's signature sets that name the person: the set's state and name, the person's DRFO, name (SIGNERNAME) and e-mail.</summary>
		public DataTable GetPersonsSignDrfoMatrix(long firmCode, string drfo)
		{
			return StartupConnect.Db.Select("SELECT S.SIGNSTATE, S.NAME, @p1::VARCHAR AS DRFO, P.NAME AS SIGNERNAME, P.EMAIL FROM SIGNSETTINGS S " +
				"LEFT JOIN PHYSPERSONS P ON P.IDORG = S.IDORG AND P.DRFO = @p1 WHERE S.IDORG = @p0 AND @p1 = ANY(STRING_TO_ARRAY(REPLACE(S.SIGNERS, ' ', ''), ',')) " +
				"ORDER BY S.POS, S.CODE", firmCode, drfo);
		}
	}
}
