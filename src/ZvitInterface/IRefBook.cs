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
	}
}
