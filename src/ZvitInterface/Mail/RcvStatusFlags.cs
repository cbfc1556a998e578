namespace ZvitInterface.Mail
{
	using System;

	/// <summary>
	/// Flags the special operator's server sets on a received block (TTransHd.RCV_STATUS).
	/// </summary>
	[Flags]
	public enum RcvStatusFlags
	{
		LicDemo = 1
	}
}
