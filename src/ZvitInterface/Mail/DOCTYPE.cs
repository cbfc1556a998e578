namespace ZvitInterface.Mail
{
	/// <summary>Transport document types (TTransHd.DOC_TYPE) of the taxpayer card.</summary>
	public enum DOCTYPE
	{
		ZPND_PAYER_INFO = 119,
		ZPND_PAYER_INFO_PARTRST = 120
	}
}
