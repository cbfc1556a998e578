namespace ZvitInterface.ETtn
{
	/// <summary>
	/// The central database of electronic waybills (e-TTN): the receiver's registration, the list of objects
	/// addressed to it (read from a cursor the program keeps) and their documents; the program's own import of
	/// them is IETtnImport.
	/// </summary>
	public interface IETtn : IETtnImport
	{
		ETtnRcvList GetRcvList(long firmCode, string edrpou, long idUser, byte[] signedTransHd);
		ETtnRcvDoc ReceiveDoc(string edrpou, long idUser, long documentId, byte[] signedTransHd);
		ETtnCbdCallResult RegisterReciever(long firmCode, long idUser, byte[] signedId, byte[] signedTransHd);
		void SetCdbCurcor(long firmCode, long cursor);
	}
}
