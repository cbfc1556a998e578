using System.Data;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The reference books. Members not written yet are in RefBook.Pending.cs.
	/// </summary>
	public partial class RefBook : IRefBook
	{
		/// <summary>The organisation's department (HBDEPART) with the code.</summary>
		public DataTable GetDictionaryRowHBDEPART(long firmCode, string deptCode)
		{
			return StartupConnect.Db.Select("SELECT * FROM HBDEPART WHERE IDORG = @p0 AND NUM = @p1", firmCode, deptCode);
		}
	}
}
