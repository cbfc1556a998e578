using System.Collections.Generic;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Archive;

namespace ZvitServer
{
	/// <summary>
	/// Archived documents. An archived card stays in the database with its images, files and journal; the card
	/// history (CARDHISTORY) names the archive it belongs to, which the readers open (pathConn) before reading.
	/// </summary>
	public class Archive : IArchive
	{
		/// <summary>The archive opened last (GetPathforDoc of its document).</summary>
		public string pathConn { get; set; }

		/// <summary>The archive of the card; <paramref name="found"/> false when the card is not archived.</summary>
		public string GetPathforDoc(long cardCode, out bool found)
		{
			System.Data.DataTable t = StartupConnect.Db.Select("SELECT ARCH_IDENT FROM CARDHISTORY WHERE CARDCODE = @p0", cardCode);
			found = t.Rows.Count > 0;
			return found ? t.Rows[0]["ARCH_IDENT"] as string : null;
		}

		public IEnumerable<RtfAppendixe> GetAppendixes(long cardCode, bool withData) =>
			DMFEnvironment.GetObject<IAppendixRD>().GetAppendixesForDoc(new GetAppendixParam(cardCode) { WithData = withData, WithSignData = withData });

		public DocJournalDS.CARDJOURNALOPERDataTable GetCardJournalOper(long cardCode, bool withData) => ObjHelper.GetReps.GetDocFileJournal(cardCode, withData).CARDJOURNALOPER;

		public SignImagesDS.CARDSIGNIMGDataTable GetDocImages(long cardCode) => ObjHelper.GetReps.GetSignImages(cardCode);

		public RTFTmplDS.RDIMAGEDataTable GetDocImagesPD(long cardCode) => ObjHelper.GetRTFs.GetDocImages(cardCode);
	}
}
