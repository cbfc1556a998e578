/*
 * Declares the archive's lookups, each by card code: appendices, journal operations, images and
 * the document's path, the last with an out found flag.
 */
namespace ZvitInterface.Archive
{
	using System.Collections.Generic;
	using ZvitData;

	/// <summary>
	/// Documents moved to the archive.
	/// </summary>
	public interface IArchive
	{
		string pathConn { get; set; }
		IEnumerable<RtfAppendixe> GetAppendixes(long cardCode, bool withData);
		DocJournalDS.CARDJOURNALOPERDataTable GetCardJournalOper(long cardCode, bool withData);
		SignImagesDS.CARDSIGNIMGDataTable GetDocImages(long cardCode);
		RTFTmplDS.RDIMAGEDataTable GetDocImagesPD(long cardCode);
		string GetPathforDoc(long cardCode, out bool found);
	}
}
