namespace ZvitInterface.ETtn
{
	using System;

	/// <summary>
	/// The central database of electronic waybills (e-TTN).
	/// </summary>
	public interface IETtn
	{
		long? GetExistsCardCode(long firmCode, long objectId);
		ETtnRcvList GetRcvList(long firmCode, string edrpou, long idUser, byte[] signedTransHd);
		ETtnImportResult Import(string edrpou, long firmCode, long idUser, byte[] data, long objectId, long cardCode);
		bool IsEttnExists(long firmCode, long objectId, long documentId, out string description, out DateTime? date);
		ETtnRcvDoc ReceiveDoc(string edrpou, long idUser, long documentId, byte[] signedTransHd);
		ETtnCbdCallResult RegisterReciever(long firmCode, long idUser, byte[] signedId, byte[] signedTransHd);
		void SetCdbCurcor(long firmCode, long cursor);
	}
}
