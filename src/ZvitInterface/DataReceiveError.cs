namespace ZvitInterface
{
	/// <summary>
	/// Result codes of the special operator's server for a direct send; errors have the high bit
	/// set, the FNS limit warnings let the send pass with a warning.
	/// </summary>
	public static class DataReceiveError
	{
		public const int RecpientNoServiceDirect = unchecked((int)0x80000001);
		public const int GovServiceTimeoutOut = unchecked((int)0x80000002);
		public const int GovServiceError = unchecked((int)0x80000003);
		public const int SendResultErrOldVersion = unchecked((int)0x80000004);
		public const int ConnectReturnAction = unchecked((int)0x80000005);
		public const int WarnFNSRejectLimitNameFirmNotFit = unchecked((int)0x80000010);
		public const int WarnFNSRejectLimitSameNameNotFit = unchecked((int)0x80000011);
		public const int WarnFNSRejectLimitItemNotFit = unchecked((int)0x80000012);
		public const int WarnFNSMsgRejectLimitItemNotFit = unchecked((int)0x80000013);
	}
}
