/*
 * Maps a document's signing position to the send state recorded after that signing, as extension
 * methods on DocSignState. The reply mapping is built on top of the first one, so a change to the
 * first changes both.
 */
namespace ZvitInterface.RTFDoc
{
	/// <summary>
	/// States of free-form documents.
	/// </summary>
	public static class RDUtils
	{
		/// <summary>The send state a document gets once signed in the given position.</summary>
		public static DocSendStt GetSendSttForSignState(this DocSignState signState)
		{
			// Positions without a case of their own fall to Signed.
			switch (signState)
			{
				case DocSignState.Accountant:
					return DocSendStt.BuhSignManual;
				case DocSignState.Director:
					return DocSendStt.DMSignManual;
				case DocSignState.Stamp:
					return DocSendStt.StampSignManual;
				case DocSignState.Agree:
				case DocSignState.MakeAgree:
				case DocSignState.Visa:
				case DocSignState.SignedApproved:
				case DocSignState.ApprovedBySignaturyMan:
				case DocSignState.ApprovedBySignatoryAndFormerHead:
					return DocSendStt.Approved;
				case DocSignState.Confirmation:
				case DocSignState.ConfirmForwarding:
					return DocSendStt.Confirmation;
				case DocSignState.UserRead:
				case DocSignState.View:
				case DocSignState.Viewer:
					return DocSendStt.CH_READ_OK;
				case DocSignState.PrepArch:
					return DocSendStt.Archived;
				default:
					return DocSendStt.Signed;
			}
		}

		/// <summary>The send state of a reply signed in the given position.</summary>
		public static DocSendStt GetRplSendSttForSignState(this DocSignState signState)
		{
			// Translates the first mapping's result: Visa gives Approved, then HrefApproved;
			// PrepArch gives Archived, which has no case here and becomes SignedByPartner.
			switch (signState.GetSendSttForSignState())
			{
				case DocSendStt.Approved:
					return DocSendStt.HrefApproved;
				case DocSendStt.Confirmation:
					return DocSendStt.Received_ConfirmationOfRcpt;
				case DocSendStt.CH_READ_OK:
					return DocSendStt.CH_READ_OK;
				default:
					return DocSendStt.SignedByPartner;
			}
		}
	}
}
