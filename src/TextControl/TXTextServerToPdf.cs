namespace ZvitShared.TextControl
{
    using System.ComponentModel;
    using System.IO;
    using DMF.Document;
    using TXTextControl;
    using ZvitInterface.RTFDoc;
    using ZvitShared.TextControl;

    /// <summary>
    /// Class for converting text control files to PDF or Image format
    /// </summary>
    public static class TXTextServerToPdf
    {
        /// <summary>
        /// TX file extention
        /// </summary>
        public const string EXT_DOC = ".doc";

        /// <summary>
        /// RTF file extention
        /// </summary>
        public const string EXT_RTF = ".rtf";

        /// <summary>
        /// DOCX file extention
        /// </summary>
        public const string EXT_DOCX = ".docx";

        /// <summary>
        /// PDF file extention
        /// </summary>
        public const string EXT_PDF = ".pdf";

        /// <summary>
        /// TXT file extension
        /// </summary>
        public const string EXT_TXT = ".txt";

        /// <summary>
        /// PNG file extention
        /// </summary>
        public const string EXT_PNG = ".png";

        /// <summary>
        /// JPEG file extention
        /// </summary>
        public const string EXT_JPEG = ".jpeg";

        /// <summary>
        /// JPG file extention
        /// </summary>
        public const string EXT_JPG = ".jpg";

        /// <summary>
        /// Initializes static members of the <see cref="TXTextServerToPdf" /> class.
        /// </summary>
        static TXTextServerToPdf()
        {
            // Copies the license key compiled into this assembly into the current license context,
            // so ServerTextControl can be created at runtime from this assembly. The static
            // constructor runs this once, before the class is first used.
            string license = LicenseManager.CurrentContext.GetSavedLicenseKey(typeof(ServerTextControl), typeof(TXTextServerToPdf).Assembly);

            LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(ServerTextControl), license);
        }

        /// <summary>
        /// Saves to temporary file with specified name
        /// </summary>
        /// <param name="fileData">File data array</param>
        /// <param name="fileName">The file name to save to disk</param>
        /// <returns>File stream object</returns>
        public static FileStream SaveToTemp(byte[] fileData, string fileName)
        {
            string finalName = null;
            string tempFolder = Path.GetTempPath();

            do
            {
                // A random prefix is added to the caller's name, so equal names do not collide;
                // the name is drawn again until no file with it exists.
                finalName = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "_" + fileName);
            }
            while (File.Exists(finalName));

            FileStream stream = new FileStream(finalName, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            if (fileData != null)
            {
                stream.Write(fileData, 0, fileData.Length);
                // The stream is rewound so the caller can read the data it was just given.
                stream.Seek(0L, SeekOrigin.Begin);
            }

            return stream;
        }
    }
}
