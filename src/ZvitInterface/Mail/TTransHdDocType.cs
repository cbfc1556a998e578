namespace ZvitInterface.Mail
{
	/// <summary>
	/// Document types of the transport header (TTransHd.DOC_TYPE) that the server sends as commands.
	/// </summary>
	public enum TTransHdDocType
	{
		CommandOnLicenseActivation = 110
	}
}
