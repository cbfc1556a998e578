using System;
using System.Globalization;
using System.IO;

namespace ZvitInterface.PortableFormatImport
{
    /// <summary>
    /// The parts of a portable-format file name:
    /// EDRPOU_DEPT_YYYYMMDD_GRPID_TYPE.DBF (DEPT may be empty, TYPE is a ContentType name; without it,
    /// as the portable export names its files, EDocs).
    /// </summary>
    [Serializable]
    public class ImportFileNameStruct
    {
        public string EDRPOU { get; private set; }
        public string Dept { get; private set; }
        public DateTime ExpDate { get; private set; }
        public long Grpid { get; private set; }
        public ContentType Type { get; private set; }

        /// <summary>Parses a file name or path; throws FormatException when the name does not follow the pattern.</summary>
        public static ImportFileNameStruct Parse(string fileName)
        {
            string[] parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
            ContentType type = ContentType.EDocs;
            if (parts.Length != 5 && parts.Length != 4 || parts[0].Length == 0
                || !DateTime.TryParseExact(parts[2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expDate)
                || !long.TryParse(parts[3], out long grpId)
                || parts.Length == 5 && !Enum.TryParse(parts[4], true, out type))
                throw new FormatException("Not a portable-format file name: " + fileName);

            return new ImportFileNameStruct { EDRPOU = parts[0], Dept = parts[1], ExpDate = expDate, Grpid = grpId, Type = type };
        }
    }
}
