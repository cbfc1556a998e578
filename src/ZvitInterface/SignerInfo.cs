namespace ZvitInterface
{
	/// <summary>
	/// A document whose signer is checked: its card, form and the person named in it as responsible.
	/// </summary>
	public class SignerInfo
	{
		public SignerInfo(NaklMainTableItem item) : this(item.CardCode, item.FormCode, item.ResponsiblePerson)
		{
		}

		public SignerInfo(long cardCode, long formCode, string responsiblePerson)
		{
			CardCode = cardCode;
			FormCode = formCode;
			ResponsiblePerson = responsiblePerson ?? string.Empty;
		}

		public long CardCode { get; }
		public long FormCode { get; }
		public string ResponsiblePerson { get; }
	}
}
