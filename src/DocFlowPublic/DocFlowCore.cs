namespace DocFlowPublic
{
	/// <summary>
	/// Transport header document types (TTransHd.DOC_TYPE) of the document-flow exchange.
	/// </summary>
	public static class DocFlowCore
	{
		/// <summary>A document to the recipient.</summary>
		public const int DOC_TYPE_IN = 1;
		/// <summary>A document to the tax service.</summary>
		public const int DOC_TYPE_DP = 2;
		/// <summary>A receipt (answer) on a document.</summary>
		public const int DOC_TYPE_SERVICE = 3;
		/// <summary>A receipt that asks for a further answer (multi-sided documents).</summary>
		public const int DOC_TYPE_SERVICE_REQUEST = 33;
		/// <summary>A request for the mail waiting on the special-operator server.</summary>
		public const int DOC_TYPE_SO_GETEMAIL = 102;
		/// <summary>A delivery ticket on a received message.</summary>
		public const int DOC_TYPE_TICKET = 103;
		/// <summary>A probe whether direct exchange through the special operator can be used.</summary>
		public const int DOC_TYPE_SO_CANUSE = 104;
		/// <summary>A request for the tickets on a sent document (REQ_DCTP names its type).</summary>
		public const int DOC_TYPE_TICKET_REQ = 106;
		/// <summary>A query to the central reference book of partners, answered at once (TransBlock).</summary>
		public const int DOC_TYPE_EDK_QUERY = 121;
		/// <summary>A query to the register of VAT payers, answered at once (TransBlock).</summary>
		public const int DOC_TYPE_VATREG_QUERY = 122;
	}
}
