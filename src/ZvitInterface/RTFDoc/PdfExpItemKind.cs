namespace ZvitInterface.RTFDoc
{
	/// <summary>What an exported PDF file holds.</summary>
	public enum PdfExpItemKind
	{
		Invoice,
		InvoiceWithAppendix,
		Appendix,
		Document,
		KVT
	}
}
