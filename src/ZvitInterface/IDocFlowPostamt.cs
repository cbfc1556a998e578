/*
 * Declares exchange through the postamt. GetIncomingDocs, ReceiveDoc and ConfirmDoc each take a
 * user id and signed id bytes, and the last two are keyed by the same docId string. Send takes an
 * array of documents at once.
 */
namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// The tax service's postamt (document gateway).
	/// </summary>
	public interface IDocFlowPostamt
	{
		void ConfirmDoc(string docId, long idUser, byte[] signedId);
		List<DocPostamtRcvInfo> GetIncomingDocs(long firmCode, string edrpou, string dept, long idUser, byte[] signedId);
		byte[] LoadCertificate(long firmCode);
		byte[] ReceiveDoc(string docId, long idUser, byte[] signedId);
		ProcessResult Send(DocumentInData[] docs, string edrpou, string dept, long idUser, DocumentType docType = default);
	}
}
