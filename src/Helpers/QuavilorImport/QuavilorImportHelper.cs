/*
 * Turns Quavilor invoice and protocol files into trees of complex import items and then imports
 * them. The positions of each main file are matched against documents in a repository, and the
 * matched documents become its dependent items; a file with any unmatched position is dropped with
 * a text error. ImportDoc then loads the source of every node, creates the RTF document, moves the
 * main file to SuccessFiles and marks dependents archived. The repositories list is indexed by
 * depth, with entry 0 serving the root's direct dependents, so it needs an entry for every level
 * below the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZvitInterface;
using ZvitInterface.CustomImport;
using ZvitInterface.CustomImport.Quavilor;
using static ZvitInterface.ObjHelper;
using ZvitInterface.RTFDoc;

namespace ZvitShared.Helpers.QuavilorImport
{
    public static class QuavilorImportHelper
    {
        public const string ARCHIVEDFOLDERNAME = "ArchiveOrders";

        /// <summary>
        /// Returns false if loading any node's source fails or if the RTF import fails. The RTF
        /// import message is appended to importProto whether that import succeeds or not.
        /// </summary>
        public static bool ImportDoc(ZQuavilorComplexImportedItem quavilorComp, Ctx _Ctx,
            StringBuilder importProto, string mainFolderName, List<QuavilorRepository> repositories)
        {

            // Passing -1 keeps the root out of the archive check, so depth-one items use
            // repositories[0].
            bool Result = ImportComplexDocument(quavilorComp, _Ctx.IsLocal, importProto, repositories, -1);

            if (Result)
            {
                RTFDocCrtParam Params = new RTFDocCrtParam();

                Params.IDOrg = _Ctx.FirmCode;
                Params.CrtUserId = _Ctx.IdUser;
                Params.OrgEDRPOU = _Ctx.FirmEDRPOU;

                // Types other than invoice and protocol leave CharCode unset.
                if (quavilorComp.Type == CustomImportType.QuavilorInvoice)
                {
                    Params.CharCode = "SM_VN";
                    Params.GlobalEdrpou = "36048094";
                }
                else if (quavilorComp.Type == CustomImportType.QuavilorProcotol)
                {
                    Params.CharCode = "SM_PR";
                }

                string msg = string.Empty;

                Result = GetRTFs.ImportCommonItem(quavilorComp, Params, _Ctx.IsLocal, quavilorComp.Type, ref msg);

                importProto.AppendLine(msg);

                if (Result)
                {
                    // The file is moved and its dependents archived only after a successful RTF
                    // import; a failed file stays in its folder.
                    HelperImport.MoveFileToFolder(quavilorComp.OriginalFileName, Path.Combine(mainFolderName, "SuccessFiles"));

                    SetToArchive(quavilorComp, repositories, 0);
                }
            }


            return Result;
        }

        /// <summary>
        /// Walks dependents depth first. It calls SetToArchived only for items not already
        /// archived, but still descends into their own dependents.
        /// </summary>
        private static void SetToArchive(ZQuavilorComplexImportedItem quavilorComp,
    List<QuavilorRepository> repositories, int currentRepository)
        {
            foreach (ZQuavilorComplexImportedItem depItem in quavilorComp.DependentItems)
            {
                if (!depItem.IsArchived)
                {
                    repositories[currentRepository].SetToArchived(depItem.OriginalFileName, depItem.Num);
                }

                if (depItem.DependentItems.Count > 0)
                {
                    SetToArchive(depItem, repositories, currentRepository + 1);
                }
            }
        }

        /// <summary>
        /// Loads the source of each item recursively. A failure on this item or on any of its
        /// dependents returns false and stops the import.
        /// </summary>
        private static bool ImportComplexDocument(ZQuavilorComplexImportedItem quavilorComp, bool isLocal,
            StringBuilder importProto, List<QuavilorRepository> repositories, int currentRepository)
        {

            if (!HelperImport.GetFileSourceComplexItem(quavilorComp, isLocal, importProto))
            {
                return false;
            }

            // An item already archived keeps that flag; otherwise it is flagged when its
            // repository reports it as pending for archive.
            if (currentRepository > -1 && !quavilorComp.IsArchived)
            {
                quavilorComp.IsArchived = repositories[currentRepository].PendingToArchive(quavilorComp.OriginalFileName);
            }

            foreach (ZQuavilorComplexImportedItem depItem in quavilorComp.DependentItems)
            {
                // Recursion raises the repository index by one per level.
                if (!ImportComplexDocument(depItem, isLocal, importProto, repositories, currentRepository + 1))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each file name becomes a QuavilorLightInvoice matched against billRepository. Invoices
        /// that fail matching are left out, and their messages are collected in errors.
        /// </summary>
        public static List<ZQuavilorComplexImportedItem> LoadInvoicesPortion(QuavilorRepository billRepository,
    List<string> invoiceFileNames, out List<string> errors)
        {
            var invoices = new List<QuavilorLightInvoice>();
            foreach (string file in invoiceFileNames)
            {
                invoices.Add(new QuavilorLightInvoice(file));
            }

            List<ZQuavilorComplexImportedItem> sanitizedDocs = new List<ZQuavilorComplexImportedItem>();

            errors = new List<string>();

            foreach (QuavilorLightInvoice invoice in invoices)
            {
                ZQuavilorComplexImportedItem doc = ProcessDocument(invoice, billRepository, errors);

                if (doc != null)
                {
                    sanitizedDocs.Add(doc);
                }
            }

            return sanitizedDocs;
        }

        /// <summary>
        /// Only files that are a main protocol are kept, and each is matched against
        /// billRepository. Every dependent is then looked up again by its Num, and the first bill
        /// found is matched against protocolRepository. That bill's rows and dependents replace the
        /// dependent's own, giving a three-level tree.
        /// </summary>
        public static List<ZQuavilorComplexImportedItem> LoadProtocolPortion(QuavilorRepository billRepository,
    QuavilorRepository protocolRepository, List<string> protocolFileNames, out List<string> errors)
        {
            var protocols = new List<QuavilorLightProtocol>();
            foreach (string file in protocolFileNames)
            {
                var protocol = new QuavilorLightProtocol(file, false);
                if (protocol.MainProtocol)
                {
                    protocols.Add(protocol);
                }
            }

            List<ZQuavilorComplexImportedItem> sanitizedDocs = new List<ZQuavilorComplexImportedItem>();

            errors = new List<string>();

            foreach (QuavilorLightProtocol protocol in protocols)
            {
                ZQuavilorComplexImportedItem doc = ProcessDocument(protocol, billRepository, errors);

                if (doc != null)
                {
                    bool errFlag = false;

                    foreach (var item in doc.DependentItems)
                    {
                        var bills = billRepository.GetDocuments(item.Num);
                        // If no bill has that number, the whole protocol is dropped without adding
                        // to errors; a failed nested match does add its message.
                        if (bills.Count == 0)
                        {
                            errFlag = true;
                            break;
                        }

                        var billDoc = ProcessDocument(bills[0], protocolRepository, errors);
                        if (billDoc == null)
                        {
                            errFlag = true;
                            break;
                        }

                        item.MainRows = billDoc.MainRows;
                        item.DependentItems = billDoc.DependentItems;
                    }

                    if (!errFlag)
                    {
                        sanitizedDocs.Add(doc);
                    }

                }
            }

            return sanitizedDocs;
        }



        /// <summary>
        /// Each PosNumList value holds a bill number at index 0 and a position inside that bill at
        /// index 1. The entry is matched to the first document with that number whose PosList
        /// contains the position.
        /// </summary>
        private static ZQuavilorComplexImportedItem ProcessDocument(QuavilorLightDoc mainDocument,
    QuavilorRepository repository, List<string> errors)
        {
            Dictionary<string, QuavilorRowsInfo> GlobMainRows = new Dictionary<string, QuavilorRowsInfo>();
            Dictionary<string, ZQuavilorComplexImportedItem> DependentItems = new Dictionary<string, ZQuavilorComplexImportedItem>();
            Dictionary<string, string> NotFound = new Dictionary<string, string>();

            foreach (var pos in mainDocument.PosNumList)
            {
                var billNum = pos.Value[0];
                var docPos = pos.Value[1];
                var docs = repository.GetDocuments(billNum);

                bool flag = false;

                if (docs.Count > 0)
                {
                    foreach (var doc in docs)
                    {
                        if (doc.PosList.Contains(docPos))
                        {
                            if (!GlobMainRows.ContainsKey(pos.Key))
                            {
                                GlobMainRows.Add(pos.Key,
                                    new QuavilorRowsInfo() { FileName = doc.FileName, Pos = docPos });
                                flag = true;

                                // Dependents are keyed by file name, so several positions in the
                                // same bill yield a single dependent item.
                                if (!DependentItems.ContainsKey(doc.FileName))
                                {
                                    DependentItems.Add(doc.FileName, new ZQuavilorComplexImportedItem()
                                    { OriginalFileName = doc.FileName, IsArchived = doc.IsArchived || repository.PendingToArchive(doc.FileName), Num = doc.Num, Type = repository.Type });
                                }
                            }
                            break;
                        }
                    }
                }

                if (!flag)
                {
                    NotFound.Add(pos.Key, billNum);
                }
            }

            // Every position must match. For example, 5 positions with 4 found gives "should be 5,
            // found 4", a line per unmatched position with its bill number, and null.
            if (GlobMainRows.Count != mainDocument.PosNumList.Count)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(
                    $"Файл: {mainDocument.FileName}" +
                    $"{Environment.NewLine}" +
                    $"Помилка: Не знайдено всіх рахунків до накладної.");

                sb.AppendLine($"Повинно бути: {mainDocument.PosNumList.Count}, знайдено: {GlobMainRows.Count}. ");

                foreach (var err in NotFound)
                {
                    sb.AppendLine($"Позиція: {err.Key} Номер рахунку: {err.Value}");
                }

                errors.Add(sb.ToString());

                return null;
            }

            var quavilorComp = new ZQuavilorComplexImportedItem()
            {
                OriginalFileName = mainDocument.FileName,
                MainRows = GlobMainRows
            };

            // Other document kinds leave Type at its default.
            if (mainDocument is QuavilorLightInvoice)
            {
                quavilorComp.Type = CustomImportType.QuavilorInvoice;
            }
            else if (mainDocument is QuavilorLightProtocol protocol && protocol.MainProtocol)
            {
                quavilorComp.Type = CustomImportType.QuavilorProcotol;
            }


            // The root's dependents come out in the dictionary's enumeration order.
            foreach (var item in DependentItems)
            {
                quavilorComp.DependentItems.Add(item.Value);
            }

            return quavilorComp;
        }


    }
}
