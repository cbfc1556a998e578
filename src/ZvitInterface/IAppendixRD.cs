/*
 * Declares the store of files attached to document cards. A file is added under an organisation
 * with an optional status (None by default). Files are read by card or by file code, and deleted
 * one at a time or for a whole card.
 */
namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Files appended to documents.
	/// </summary>
	public interface IAppendixRD
	{
		long AddFile(long firmCode, RtfAppendixe appendix, FileStatuses status = FileStatuses.None);
		void DeleteAllApendixes(long cardCode, bool withSigned);
		bool DeleteAppendix(long code);
		IEnumerable<RtfAppendixe> GetAppendixesForDoc(long cardCode);
		/// <summary>
		/// Unlike the overload above, the GetAppendixParam carries the card code together with
		/// flags for loading file contents and signature data.
		/// </summary>
		AppendixeCollection GetAppendixesForDoc(GetAppendixParam param);
		RtfAppendixe GetAppendixForCode(long code);
		long GetAttachmentsSize(long cardCode);
		long GetCardCodeByName(string fileName);
		void UpdateSignFile(RtfSign sign, bool isPdf);
	}
}
