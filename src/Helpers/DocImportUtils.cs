/*
 * Helpers for importing XML documents. ImportXmlDocument hands the work to the reports object, and
 * IsBuffPacked tests a buffer for a packed-XML signature.
 */
using System;
using System.Text;
using ZvitInterface;
using ZvitData;
using DMF.Document;

#pragma warning disable 612

namespace ZvitShared.Helpers
{
    public class DocImportUtils
    {

        /// <param name="IDParent">ID звітної накладної, для нормалізації непов'язаних ДЗП і ДЗП до них</param>
        public static ZDocImpItem ImportXmlDocument(string fileName, byte[] file_body, long org_code, bool update_sys_field, bool check_for_duplicate, ZDocNaklImpInfo nakl_imp_info, long userID, DocMoveType moveType, long? CardCode, bool isBackGround, bool recalcNN, long IDParent, bool ignore_upd_sys_fld = false, EPeriodType? perType = null)
        {
            // The caller's arguments are passed through in order, and the remaining parameters get
            // fixed values, among them NaklCheckDuplicateOptions.NoCheck.
            return ObjHelper.GetReps.ImportXMLDoc(fileName, file_body, Guid.Empty, org_code, update_sys_field, check_for_duplicate, nakl_imp_info, userID, moveType, CardCode, isBackGround, recalcNN, IDParent, ignore_upd_sys_fld, false, true, false, null, false, NaklCheckDuplicateOptions.NoCheck, true, perType, false, null, false);
        }

        /// <summary>
        /// Encodes the signature in code page 1251 and compares it byte by byte with the start of
        /// the buffer. i reaches sign.Length only when every byte matched.
        /// </summary>
        private static bool IsBuffPacked(byte[] file_body)
        {
            byte[] sign = Encoding.GetEncoding(1251).GetBytes("PACKED_XML\0");
            int i = 0;
            for(i = 0; i<sign.Length;i++)
            {
                if (file_body[i] != sign[i])
                    break;
            }

            return i == sign.Length;
        }

    }
}
