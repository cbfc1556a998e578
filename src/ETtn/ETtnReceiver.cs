/*
 * Downloads incoming ETTN documents for one organisation and user. It first registers the
 * receiver, then keeps requesting lists of pending items until a list fails or comes back empty.
 * Each ETTN item is checked for duplicates, downloaded, imported and written to the card journal.
 * Failures and results are logged as text in a MailRcvPrt protocol, and progress is shown through
 * the Ctx for the whole run.
 */
using System;
using System.Linq;
using System.Text;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.ETtn;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.ETtn
{
    public class ETtnReceiver
    {
        private readonly Ctx _Ctx;
        private readonly long _IdOrg;
        private readonly string _OrgEdrpou;
        private readonly long _UserId;

        public ETtnReceiver(Ctx ctx, long idOrg, string orgEdrpou, long userId)
        {
            _Ctx = ctx;
            _IdOrg = idOrg;
            _OrgEdrpou = orgEdrpou;
            _UserId = userId;
        }

        /// <summary>
        /// Collects the protocol itself and shows it through the Ctx once the main overload
        /// returns, whether or not receiving succeeded.
        /// </summary>
        public ETtnCbdCallResult Receive(byte[] signedId, byte[] signedTransHd)
        {
            var printProto = new MailRcvPrt();

            var ret = Receive(signedId, signedTransHd, printProto);

            _Ctx.ShowProtoEx(printProto);

            return ret;
        }

        /// <summary>
        /// The returned object is the registration result. A failed list request copies its Result
        /// and Message into it, but per-item download or import failures only go to rcvPrt and
        /// leave it successful.
        /// </summary>
        public ETtnCbdCallResult Receive(byte[] signedId, byte[] signedTransHd, MailRcvPrt rcvPrt)
        {
            var ettnImpl = DMFEnvironment.GetObject<IETtn>();
            var reps = DMFEnvironment.GetObject<IReps>();

            // Registration must succeed before any list is requested; on failure its result is
            // returned as-is and no progress window is opened.
            var r = ettnImpl.RegisterReciever(_IdOrg, _UserId, signedId, signedTransHd);
            if (!r.Result)
            {
                return r;
            }

            var total = 0;
            var rcvCnt = 0;

            object progress = _Ctx.ShowProgress("Завантаження повідомлень", 1000);
            try
            {
                // Ends only when a list request fails or returns no items, so it relies on
                // GetRcvList eventually returning an empty list.
                while (true)
                {
                    var list = ettnImpl.GetRcvList(_IdOrg, _OrgEdrpou, _UserId, signedTransHd);

                    if (!list.Result)
                    {
                        r.Result = list.Result;
                        r.Message = list.Message;

                        break;
                    }

                    total += list.Items?.Count ?? 0;
                    // The progress maximum is total + 1. For example, after a first list of 3
                    // items the bar runs against 4 while rcvCnt counts from 1 to 3.
                    _Ctx.UpdateProgress(progress, total + 1, rcvCnt);

                    if (list.Items == null || !list.Items.Any())
                    {
                        // The no-messages text is set only when the very first list was empty;
                        // after items were received, an empty list just ends the loop.
                        if (total == 0)
                        {
                            r.Message = "Повідомлення відсутні";
                        }

                        break;
                    }

                    foreach (var listItem in list.Items)
                    {
                        long ettnCardCode = 0;
                        string ettnFileName = string.Empty;

                        ++rcvCnt;

                        _Ctx.UpdateProgress(progress, total + 1, rcvCnt);

                        // Every path for an item, including skips and failures, calls SetCdbCurcor
                        // with the item's Id.
                        if (listItem.ObjectType != "ETTN")
                        {
                            ettnImpl.SetCdbCurcor(_IdOrg, listItem.Id);
                            rcvPrt.AddText("Помилка", "Об'єкт не є ТТН: " + listItem.ObjectType);
                            ettnImpl.SetCdbCurcor(_IdOrg, listItem.Id);

                            continue;
                        }

                        // Documents already stored are skipped without a protocol entry.
                        if (ettnImpl.IsEttnExists(_IdOrg, listItem.ObjectId, listItem.DocumentId, out var prevDesc, out var prevDt))
                        {
                            ettnImpl.SetCdbCurcor(_IdOrg, listItem.Id);

                            continue;
                        }


                        // A zero card code means there is no existing card for this object. In
                        // that case the download and import errors below are not journaled, and
                        // success is reported as a new document.
                        ettnCardCode = ettnImpl.GetExistsCardCode(_IdOrg, listItem.ObjectId) ?? 0;
                        if (ettnCardCode != 0)
                        {
                            var cardInfo = reps.GetDocumentSigningDataWithoutBlob(ettnCardCode);

                            // The journal file name comes from the first signing-data row, or
                            // falls back to the document id plus ".XML".
                            if (cardInfo != null && cardInfo.Count > 0)
                            {
                                ettnFileName = cardInfo[0].FILENAME;
                            }
                            else
                            {
                                ettnFileName = $"{reps.GetDocId(ettnCardCode)}.XML";
                            }
                        }


                        ETtnRcvDoc rcvDoc = ettnImpl.ReceiveDoc(_OrgEdrpou, _UserId, listItem.DocumentId, signedTransHd);

                        // Runs before the download result is checked, so a failed download still
                        // reaches this call.
                        ettnImpl.SetCdbCurcor(_IdOrg, listItem.Id);

                        if (!rcvDoc.Result)
                        {
                            if (ettnCardCode != 0)
                            {
                                reps.AddCardJournalOper(ettnCardCode, ettnFileName, OperFileType.Xml, DocSendStt.ReceiveError,
                                    "", Encoding.UTF8.GetBytes("Помилка завантаження документа: " + rcvDoc.Url +
                                        Environment.NewLine + rcvDoc.Message));
                            }

                            rcvPrt.AddText("Помилка", "Помилка завантаження документа: " + rcvDoc.Url +
                                Environment.NewLine + rcvDoc.Message);

                            continue;
                        }

                        // The import gets ettnCardCode, but the success journal entry below uses
                        // importResult.CardCode.
                        var importResult = ettnImpl.Import(_OrgEdrpou, _IdOrg, _UserId, rcvDoc.Data, listItem.ObjectId, ettnCardCode);

                        if (!importResult.Result)
                        {
                            if (ettnCardCode != 0)
                            {
                                reps.AddCardJournalOper(ettnCardCode, ettnFileName, OperFileType.Xml, DocSendStt.ReceiveError,
                                    "", Encoding.UTF8.GetBytes("Помилка імпорту документа: " + rcvDoc.Url +
                                        Environment.NewLine + importResult.Message));
                            }

                            rcvPrt.AddText("Помилка", "Помилка імпорту документа: " + rcvDoc.Url +
                                Environment.NewLine + importResult.Message);

                            continue;
                        }

                        var evtStt = importResult.EventStt;

                        // A None status from the import is recorded as NotSignedByDriver.
                        if (evtStt == DocSendStt.None)
                            evtStt = DocSendStt.NotSignedByDriver;

                        string fileName;
                        var fileInfo = reps.GetDocumentSigningDataWithoutBlob(importResult.CardCode);

                        if (fileInfo != null && fileInfo.Count > 0)
                        {
                            fileName = fileInfo[0].FILENAME;
                        }
                        else
                        {
                            fileName = $"{reps.GetDocId(importResult.CardCode)}.XML";
                        }


                        // The successful entry stores the raw downloaded bytes rather than an
                        // error text.
                        reps.AddCardJournalOper(importResult.CardCode, fileName, OperFileType.Xml, evtStt,
                            "", rcvDoc.Data);

                        rcvPrt.AddText("Вхідне повідомлення", (ettnCardCode == 0 ? "Новий документ: " : "Документ: ") + importResult.Message + Environment.NewLine + importResult.EventName);
                    }
                }
            }
            finally
            {
                // Hides the progress window even if a service call throws.
                _Ctx.HideProgress(progress);
            }

            return r;
        }
    }
}
