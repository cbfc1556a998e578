/*
 * Helpers for bank statements. They collect candidate statement files from an import folder,
 * create a bank-statement RTF document from a template, and build the label texts of a document's
 * appendix tab. CreateBankStatement creates the document through the RTF service, then reopens it
 * through the repository to fill in fields, save it and close it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Document;
using DMF.Document.MetaInfo;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;

namespace ZvitShared.Helpers
{
    public class BankStHelper
    {
        /// <summary>
        /// Semicolon-separated search patterns that FindBankStatements applies one by one; the last
        /// one matches any file whose name starts with @.
        /// </summary>
        public const string FilterCond = "*.txt;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.pdf;@*.*";

        public static string[] FindBankStatements(string impDirName)
        {
            string[] patterns = FilterCond.Split(
                new char[1] { ';' },
                StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>();
            foreach (string searchPattern in patterns)
            {
                // Searches only the top level of the folder. A file can match several patterns:
                // for example, @list.txt matches both *.txt and @*.*. The Contains check keeps
                // each path once, and results stay in pattern order.
                string[] files = Directory.GetFiles(impDirName, searchPattern);
                foreach (string fileName in files)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    if ((fileInfo.Attributes & FileAttributes.Hidden) == 0)
                    {
                        if (!list.Contains(fileName))
                        {
                            list.Add(fileName);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        public static long CreateBankStatement(Ctx ctx, string TemplateCharcode, string TemplateGuid,
            string TemplateOwnerEDRPOU, PartnerInfo pInfo)
        {
            RTFDocCrtParam rTFDocCrtParam = new RTFDocCrtParam();
            rTFDocCrtParam.CharCode = TemplateCharcode;
            rTFDocCrtParam.Guid = TemplateGuid;
            rTFDocCrtParam.GlobalEdrpou = TemplateOwnerEDRPOU;
            rTFDocCrtParam.IDOrg = ctx.FirmCode;
            rTFDocCrtParam.OrgEDRPOU = ctx.FirmEDRPOU;
            rTFDocCrtParam.CrtUserId = ctx.IdUser;
            rTFDocCrtParam._RtfDocPart = RTFDocPart.BankStatement;
            rTFDocCrtParam.GenGUID = true;
            // A result of zero or less is returned as is, without opening anything; a positive
            // value is the id used below to open and close the document.
            long num = ObjHelper.GetRtfDoc.CreateRTFDocument(rTFDocCrtParam, true);
            if (num > 0)
            {
                using (ZDocumentImplData zDocumentImplData = ObjHelper.GetReps.OpenDocument(num, false))
                {
                    RTFDocument rTFDocument = zDocumentImplData.GetDocumentInstance() as RTFDocument;
                    // The checksum is taken from the document as created, before the date and
                    // partner fields below are filled in.
                    zDocumentImplData.FCtrlSum = CRC32VD.ComputeDocumentCheckSum(rTFDocument);
                    PropertyInfo propertyInfoByName = rTFDocument.GetPropertyInfoByName("DOCDATE");
                    // DOCDATE is set to the current time only when the template has that property
                    // and leaves it empty.
                    if (propertyInfoByName != null && rTFDocument.GetValue(propertyInfoByName) == null)
                    {
                        rTFDocument.SetValue(propertyInfoByName, DateTime.Now);
                    }
                    rTFDocument.SetValue("SIDE_EDRPOU_K", pInfo.EDRPOU);
                    rTFDocument.SetValue("SIDE_DEPT_K", pInfo.Dept);
                    // The document's script save runs first; only then is IsNew cleared and the
                    // implementation data written to the repository.
                    rTFDocument.Script.SaveDocument();
                    zDocumentImplData.IsNew = false;
                    zDocumentImplData.SaveDocument(ObjHelper.GetReps);
                    ObjHelper.GetReps.CloseDocument(num);
                }
            }
            return num;
        }

        public static void FillAppendixTabAction(ZDocumentImplData propDocData, long codeAppendix, RTFDocRoute route,
            string AppendixName, out StringBuilder labelSrc, out StringBuilder labelState)
        {
            labelSrc = new StringBuilder();
            labelState = new StringBuilder();
            labelSrc.Append("Файл вкладення");
            labelSrc.Append((!string.IsNullOrEmpty(AppendixName)) ? ": " + AppendixName : string.Empty);
            labelState.Append(DocEditAction.DOT + DocEditAction.AppOpen);
            labelState.Append(DocEditAction.BR + DocEditAction.DOT + DocEditAction.AppSave);
            // Open and save are always listed; delete is added only for a document that is not yet
            // sent, not read-only and opened from the repository route.
            if (propDocData.FDocSendStt == DocSendStt.Unsended && !propDocData.ReadOnly && route == RTFDocRoute.Repository)
            {
                labelState.Append(DocEditAction.BR + DocEditAction.DOT + DocEditAction.AppDel);
            }
        }
    }
}
