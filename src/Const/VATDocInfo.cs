/*
 * Holds the descriptive data for one VAT document form: its type, character code, numeric form
 * code, two captions read from the VATRes resources for the VATRes culture, and an export kind
 * that defaults to None.
 */
using System;
using ZvitInterface;
using ZvitInterface.DocFlow;

namespace ZvitShared.Const
{
    public class VATDocInfo
    {
        public int FormCode;
        public string CharCode;

        public string NavCaption;
        public string FullCaption;

        public VATExportKind ExportKind;
        public VATDocType DocType;

        public VATDocInfo()
        {
            ExportKind = VATExportKind.None;
        }

        public VATDocInfo(VATDocType docType, string charCode)
            : this(docType, charCode, VATExportKind.None)
        {

        }

        public VATDocInfo(VATDocType docType, string charCode, VATExportKind exportKind)
        {
            DocType = docType;
            // Enum.Parse throws when the char code is not a WellKnownFormCodes name or number.
            FormCode = (int)Enum.Parse(typeof(WellKnownFormCodes), charCode);
            CharCode = charCode;
            NavCaption = VATRes.ResourceManager.GetString("S" + charCode, VATRes.Culture);
            // The char code needs at least six characters.
            FullCaption = VATRes.ResourceManager.GetString(charCode.Substring(0, 6), VATRes.Culture);
            ExportKind = exportKind;
        }
    }
}
