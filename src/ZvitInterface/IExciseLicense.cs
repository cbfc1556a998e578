/*
 * Declares writes of registration data onto an excise licence card identified by cardCode.
 * SaveRegInfoWithNoDpaRegTime is SaveRegInfo without the registration time, and SaveSndDate
 * accepts a null receive date.
 */
namespace ZvitInterface
{
	using System;

	/// <summary>
	/// Registration data of excise licence requests.
	/// </summary>
	public interface IExciseLicense
	{
		void SaveRcvDate(long cardCode, DateTime date);
		void SaveRegInfo(long cardCode, string regNumber, DateTime regTime, int exNum);
		void SaveRegInfoWithNoDpaRegTime(long cardCode, string regNumber, int exNum);
		void SaveRegNumber(long cardCode, string regNumber, string licNumber);
		void SaveSndDate(long cardCode, DateTime? rcvDate, DateTime sndDate);
		long SelectParentForJF1403501(long cardCode);
	}
}
