namespace ZvitShared.EDI
{
	/// <summary>Kinds of EDI exchange documents, as the transport header's requested type (REQ_DCTP) names them.</summary>
	public enum EDIDocumentType
	{
		Request = 1,
		Status = 2,
		Answer = 3,
		LicenseRequest = 4
	}
}
