using ZvitBankDInterface;

namespace ZvitServer
{
	/// <summary>
	/// The directory of errors that the tax service reports on messages about opening and closing bank
	/// accounts (ACCERRDICT: code, name).
	/// </summary>
	public class AccOpenClose : IAccOpenClose
	{
		/// <summary>The error's name; empty for a code the directory lacks.</summary>
		public string GetErrorName(string errorCode)
		{
			return StartupConnect.Db.Scalar<string>("SELECT NAME FROM ACCERRDICT WHERE CODE = @p0", errorCode) ?? string.Empty;
		}
	}
}
