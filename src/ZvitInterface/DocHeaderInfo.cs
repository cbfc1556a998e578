using System;
using System.IO;

namespace ZvitInterface
{
    /// <summary>
    /// The form code parts of a reporting file name of the standard pattern
    /// C_REG(2) C_RAJ(2) TIN(10) C_DOC(3) C_DOC_SUB(3) C_DOC_VER(2) C_DOC_STAN(1) C_DOC_TYPE(2) C_DOC_CNT(7)
    /// PERIOD_TYPE(1) PERIOD_MONTH(2) PERIOD_YEAR(4) C_STI_ORIG(4) .XML
    /// </summary>
    [Serializable]
    public class DocHeaderInfo
    {
        private const int FormCodeOffset = 14;

        public string c_doc { get; private set; }
        public string c_doc_sub { get; private set; }
        public string c_doc_ver { get; private set; }

        /// <summary>
        /// Reads the form code of a file name of <paramref name="part"/>; throws FormatException when the name is
        /// shorter than the pattern.
        /// </summary>
        public static DocHeaderInfo ParseFileName(ZFormPart part, string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            if (name.Length < FormCodeOffset + 8)
                throw new FormatException("Not a reporting file name (" + part + "): " + fileName);
            return new DocHeaderInfo
            {
                c_doc = name.Substring(FormCodeOffset, 3),
                c_doc_sub = name.Substring(FormCodeOffset + 3, 3),
                c_doc_ver = name.Substring(FormCodeOffset + 6, 2)
            };
        }
    }
}
