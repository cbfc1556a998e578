namespace ZvitBankDInterface
{
	/// <summary>
	/// Messages about opening and closing bank accounts.
	/// </summary>
	public interface IAccOpenClose
	{
		string GetErrorName(string errorCode);
	}
}
