/*
 * Writes exported document bytes to disk and classifies document types. One path copies a
 * temporary stream held by the progress object into a named file and then deletes that temporary
 * copy. The other path files raw bytes under a per-day folder, optionally split by document kind,
 * and picks a free name so an existing export is never overwritten.
 */
using DMF.Config;
using System;
using System.IO;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitShared.Helpers
{
    public class ExportUtils
    {
        /// <summary>
        /// The whole temporary stream is read into memory before writing. The finally block deletes
        /// the temporary file even when creating or writing the file fails, as long as the id is
        /// not empty.
        /// </summary>
        public static void ExportXml(Guid fileStreamId, string dir, string filename)
        {
            var progress = DMFEnvironment.GetObject<IProgress>();
            try
            {
                using (var fs = new FileStream(Path.Combine(dir, filename), FileMode.Create, FileAccess.Write))
                {
                    var byteArray = progress.ReadTempFileStream(fileStreamId);
                    fs.Write(byteArray, 0, byteArray.Length);
                }
            }
            finally
            {
                if (fileStreamId != Guid.Empty)
                {
                    progress.DeleteTempFile(fileStreamId);
                }
            }
        }

        public static string ExportXml(byte[] docBody, PrimaryDocInfoMin docInfo, string dir, string filename)
        {
            var num = 1;
            // The target is dir\dd.MM.yyyy, with one more subfolder for the two kinds checked
            // below; other kinds land directly in the date folder.
            var fileFolder = Path.Combine(dir, DateTime.Today.ToString("dd.MM.yyyy"));
            if (docInfo.ExpKind == PrimaryDocKind.PN)
            {
                fileFolder = Path.Combine(fileFolder, "ПН"); ;
            }
            else if (docInfo.ExpKind == PrimaryDocKind.RK)
            {
                fileFolder = Path.Combine(fileFolder, "РК");
            }

            if (!Directory.Exists(fileFolder))
            {
                Directory.CreateDirectory(fileFolder);
            }

            var fullFileName = Path.Combine(fileFolder, filename);

            var fileExist = File.Exists(fullFileName);
            string pureFileName = null;
            string extension = null;
            if (fileExist)
            {
                pureFileName = Path.GetFileNameWithoutExtension(filename);
                extension = Path.GetExtension(filename);
            }

            // On a name clash a counter suffix is tried upward: with report.xml taken,
            // report(1).xml is tried, then report(2).xml, until a name is free.
            while (fileExist)
            {
                fullFileName = Path.Combine(fileFolder, $"{pureFileName}({num++}){extension}");
                fileExist = File.Exists(fullFileName);
            }

            File.WriteAllBytes(fullFileName, docBody);

            return fullFileName;
        }
        
        public static bool IsCoveringSDocType(SDoc sDocType)
        {
            // True for exactly these six SDoc values and false for any other.
            if (sDocType == SDoc.PriceUpJson || sDocType == SDoc.PriceDownJson ||
                sDocType == SDoc.AvailabilityDeclarationXML || sDocType == SDoc.AvailabilityDeclarationJson ||
                sDocType == SDoc.NakladanaXml || sDocType == SDoc.JsonNakladna)
            {
                return true;
            }

            return false;
        }
    }
}
