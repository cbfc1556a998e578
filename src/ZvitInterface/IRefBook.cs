namespace ZvitInterface
{
	using System.Collections.Generic;
	using System.Data;

	/// <summary>
	/// Reference books of the organisation.
	/// </summary>
	public interface IRefBook
	{
		string GetDictCaptionByName(string tableName);
		DataTable GetDictionaryRowHBDEPART(long firmCode, string deptCode);
		Dictionary<string, string> GetDictParamByCode(int dicId);
		/// <summary>The records of the reference book with the number (an organisation's own book: the organisation's), the table named by its name; null when it is unknown.</summary>
		DataTable GetDictionaryRows(int dicId, long firmCode);
	}
}
