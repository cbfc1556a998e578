/*
 * Declares reconciliation of an organisation's documents over a single date or a date range. Each
 * call takes the boolean flags erpn and dpa, and three of the four calls also take smkor.
 */
namespace ZvitInterface
{
	using System;
	using System.Data;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Comparison of the organisation's documents with the tax service's register.
	/// </summary>
	public interface IComparison
	{
		DataTable GetRegStatCountersDetail(long firmCode, DateTime dateBeg, DateTime dateEnd, bool erpn, bool dpa, bool smkor);
		void UpdateCHKBYDATE(long firmCode, DateTime date, bool erpn, bool dpa, RTFDocRoute route, bool smkor);
		void UpdateCHKBYLIST(long firmCode, DateTime date, bool erpn, bool dpa, RTFDocRoute route);
		void UpdateDocRegCounter(long firmCode, DateTime dateBeg, DateTime dateEnd, bool erpn, bool dpa, bool smkor, long counter);
	}
}
