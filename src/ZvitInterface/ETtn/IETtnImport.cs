namespace ZvitInterface.ETtn
{
	using System;

	/// <summary>
	/// The program's own side of receiving e-TTN: the documents of the central database kept as the
	/// organisation's cards, one card an object (waybill).
	/// </summary>
	public interface IETtnImport
	{
		long? GetExistsCardCode(long firmCode, long objectId);
		ETtnImportResult Import(string edrpou, long firmCode, long idUser, byte[] data, long objectId, long cardCode);
		bool IsEttnExists(long firmCode, long objectId, long documentId, out string description, out DateTime? date);
	}
}
