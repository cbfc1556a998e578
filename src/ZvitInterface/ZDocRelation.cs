namespace ZvitInterface
{
	/// <summary>How a block sent through the special operator relates to the document flow (its transport document type).</summary>
	public enum ZDocRelation
	{
		/// <summary>A document that expects receipts.</summary>
		Response_KVDT = 1,
		/// <summary>A document sent without receipts.</summary>
		None_Attachment = 2,
		/// <summary>A request for a partner's certificate.</summary>
		LoadCert = 112
	}
}
