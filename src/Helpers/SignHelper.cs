/*
 * Signs documents and attachments through UniCryptWrapper, and builds or reads the DOCSIGN rows
 * that the signing registry works with. Interactive signing runs on a pool thread while the UI
 * thread keeps pumping messages, and numeric return codes are turned into messages for the user or
 * the protocol. Other helpers check the signatures recorded in a journal entry and collect
 * signature images and appendixes. They also choose the signer certificate from a list by type and
 * by EDRPOU or DRFO. Everything goes through the shared ObjHelper and DMFEnvironment data layers
 * and holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DMF.Config;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ZvitData;
using static ZvitData.RepDS;
using static ZvitData.RTFTmplDS;
using ZvitInterface;
using MessageParsingData = ZvitInterface.MessageParsingData;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.Mechanics;
using ZvitShared.Properties;
using static ZvitInterface.DocSignState;
using ZvitInterface.Utl;
using ZvitShared.MessageParsing;

namespace ZvitShared.Helpers
{
    public class SignHelper
    {
        /// <summary>
        /// Packs the arguments into MakeSignParams and runs MakeSignTh, showing a wait indicator in
        /// some cases. It returns prms.Ret, which is 0 on success. A TSP connection error can also
        /// come back as 0 when it is configured to be ignored, and OutBuf then holds whatever
        /// prms.OutBuf contains.
        /// </summary>
        public static int MakeSignWithTSP(Ctx ctx, byte[] InBuf, out byte[] OutBuf,
            byte[] SKBuf, UADongleId token, byte[] CertBuf,
            string Pwd, bool ignoreTSPError, ZFormPart part, 
            bool ignoreTSP, bool isCertReq, long idOrg, SubSystems subSys, 
            bool isFreeForm = false, bool useCadesSign = false, bool forResponse = false, bool isBackground = false, bool forceTSP = false, StringBuilder protoBuilder = null)
        {
            MakeSignParams prms = new MakeSignParams();
            prms.InBuf = InBuf;
            prms.SKBuf = SKBuf;
            prms.Token = token;
            prms.CertBuf = CertBuf;
            prms.Pwd = Pwd;
            prms.ignoreTSP = ignoreTSP;
            prms.isCertReq = isCertReq;
            prms.formPart = part;
            prms.IDOrg = ctx.FirmCode;
            prms.SubSys = subSys;
            prms.isFreeForm = isFreeForm;
            prms.UseCadesSign = useCadesSign;
            prms.Ctx = ctx;
            prms.ForResponse = forResponse;

            // Without CAdES, TSP is forced unless the global config says to ignore government TSP
            // errors for this user. With CAdES, the caller's forceTSP decides.
            if (!useCadesSign)
            {
                IGlobalConfig config = DMFEnvironment.GetObject<IGlobalConfig>();
                prms.forseTSP = !config.GovIgnoreTspError(ctx.IdUser);
            }
            else
            {
                prms.forseTSP = forceTSP;
            }

            object state = null;
            string lastDepositoryError = null;

            // The wait indicator is shown only while a WinForms message loop runs and a network or
            // token operation is expected. That means CAdES with OCSP/TSP on, non-CAdES with
            // government TSP on, or any hardware token.
            if (Application.MessageLoop && ((useCadesSign && ctx.UseOCSP_TSP)
                || (!useCadesSign && ctx.UseGovTSP) || token != null))
            {
                state = ctx.ShowWait(ZvitInterface.Doc.DocEdit.WaitSignDoc);
            }

            {
                if (state != null)
                {
                    try
                    {
                        // Signing runs on a pool thread so the UI stays responsive. Any exception
                        // is captured and the event is always set in finally, so the wait loop
                        // below cannot hang.
                        AutoResetEvent ev = new AutoResetEvent(false);
                        Exception workerError = null;
                        if (ThreadPool.QueueUserWorkItem((o) =>
                        {
                            try
                            {
                                MakeSignTh(o);
                                // The depository error text is read straight after signing, on the
                                // same thread that signed.
                                lastDepositoryError = UniCryptDepository.LastErrorStr;
                            }
                            catch (Exception ex)
                            {
                                workerError = ex;
                            }
                            finally
                            {
                                ev.Set();
                            }
                        }, prms))
                        {
                            // Pumps UI messages every 100 ms until the worker signals completion.
                            while (!ev.WaitOne(100))
                            {
                                Application.DoEvents();
                            }

                            if (workerError != null)
                            {
                                // Re-raises a worker exception, such as TokenNotPresentException,
                                // on the calling thread after the wait indicator is hidden by the
                                // finally block.
                                throw workerError;
                            }
                        }
                        else
                        {
                            // QueueUserWorkItem returned false, so the signing is done
                            // synchronously instead.
                            MakeSignTh(prms);
                            lastDepositoryError = UniCryptDepository.LastErrorStr;
                        }
                    }
                    finally
                    {
                        ctx.HideWait(state);
                    }
                }
                else
                {
                    MakeSignTh(prms);
                    lastDepositoryError = UniCryptDepository.LastErrorStr;
                }
            }

            OutBuf = prms.OutBuf;

            // Error codes are matched in order: TSP connection errors, then 101, then any code
            // with bit 8192 set, then 15. Any other non-zero code is returned without a message.
            if (prms.Ret != 0)
            {
                var message = "";
                if (UniCryptWrapper.IsTSPConnectError(prms.Ret))
                {
                    if (!useCadesSign)
                    {
                        // Without CAdES, the caller's ignoreTSPError is replaced by the per-user
                        // config value, so only CAdES signing honours the argument.
                        ignoreTSPError = DMFEnvironment.GetObject<IGlobalConfig>().GovIgnoreTspError(ctx.IdUser);
                    }

                    if (ignoreTSPError)
                    {
                        return 0;
                    }

                    if (useCadesSign)
                    {
                        message = Resources.CadesTSPOCSPError;
                    }
                    else
                    {
                        message = Resources.GovTSPError;
                    }

                    // In background mode the message goes to protoBuilder instead of a dialog box,
                    // so background callers are expected to supply a builder.
                    if (isBackground)
                    {
                        protoBuilder.AppendLine();
                        protoBuilder.AppendLine(message);
                    }
                    else
                    {
                        MsgBox.Show(message, MessageBoxIcon.Error);
                    }
                }
                else if (prms.Ret == 101)
                {
                    message = "Підпис документа скасовано. Сертифікат не пройшов перевірку по OCSP-протоколу.";
                    if (isBackground)
                    {
                        protoBuilder.AppendLine();
                        protoBuilder.AppendLine(message);
                    }
                    else
                    {
                        MsgBox.Show(message, MessageBoxIcon.Error);
                    }
                }
                else if ((prms.Ret & 8192) == 8192)
                {
                    message = "Підпис документа скасовано. " + lastDepositoryError;
                    if (isBackground)
                    {
                        protoBuilder.AppendLine();
                        protoBuilder.AppendLine(message);
                    }
                    else
                    {
                        MsgBox.Show(message, MessageBoxIcon.Error);
                    }
                }
                else if (prms.Ret == 15)
                {
                    message = "Підпис документа скасовано. " + lastDepositoryError;
                    if (isBackground)
                    {
                        protoBuilder.AppendLine();
                        protoBuilder.AppendLine(message);
                    }
                    else
                    {
                        MsgBox.Show(message, MessageBoxIcon.Error);
                    }
                }
            }

            return prms.Ret;
        }

        /// <summary>
        /// Worker body that does the actual signing and stores the result code and signed buffer
        /// back into the MakeSignParams passed as object.
        /// </summary>
        static void MakeSignTh(object p)
        {
            IGlobalConfig config = ObjHelper.GetGlobalConfig;

            MakeSignParams prms = p as MakeSignParams;

            bool useGovSign = false;

            // Government signing is forced in DPS interop mode and for free-form documents,
            // responses and the TztReportNakl subsystem. Otherwise the subsystem check below
            // decides, but only for a positive organisation code.
            if (config.InteropMode == PrgInteropMode.DPS || prms.isFreeForm || prms.ForResponse || prms.SubSys ==
                SubSystems.TztReportNakl)
            {
                useGovSign = true;
            }

            if (!useGovSign && prms.IDOrg > 0)
            {
                useGovSign = IDDSubSys.Check(prms.IDOrg, prms.SubSys, config.InteropMode == PrgInteropMode.DPS);
            }

            // Per-thread crypto initialisation that is paired with Crypt_ThrdTerm at the end,
            // because the signing may run on a pool thread.
            UniCryptWrapper.Crypt_ThrdInit();

            try
            {
                bool useTSPOCSP;
                // For CAdES, forced TSP wins. Otherwise OCSP/TSP is used only when it is not
                // ignored and the context enables it. Without CAdES, only the context's government
                // TSP flag counts.
                if (prms.UseCadesSign)
                {
                    if (prms.forseTSP)
                    {
                        useTSPOCSP = true;
                    }
                    else
                    {
                        useTSPOCSP = !prms.ignoreTSP && prms.Ctx.UseOCSP_TSP;
                    }
                }
                else
                {
                    useTSPOCSP = prms.Ctx.UseGovTSP;
                }

                if (prms.InBuf != null)
                {
                    // If the input is an LZMA-packed XML, the unpacked bytes are signed instead.
                    // Input that fails to unpack is signed as it is.
                    if (ZipPacker.UnpackXmlLZMA(prms.InBuf, out var unpackBuf))
                    {
                        prms.InBuf = unpackBuf;
                    }
                }

                // A hardware token uses the token overload. Otherwise the key buffer overload
                // fills OutBuf by ref.
                if (prms.Token != null)
                {
                    prms.Ret = UniCryptWrapper.MakeSign(prms.InBuf, out prms.OutBuf,
                        prms.SKBuf, prms.Token, prms.CertBuf,
                        prms.Pwd, useTSPOCSP, prms.Ctx.IdUser,
                        useGovSign, prms.isCertReq, prms.UseCadesSign, config.InteropMode, prms.forseTSP);
                }
                else
                {
                    prms.Ret = UniCryptWrapper.MakeSign(prms.InBuf, ref prms.OutBuf,
                        prms.SKBuf, prms.CertBuf,
                        prms.Pwd, useTSPOCSP, prms.Ctx.IdUser,
                        useGovSign, prms.isCertReq, prms.UseCadesSign, config.InteropMode, prms.forseTSP);
                }
            }
            catch (TokenNotPresentException)
            {
                throw new TokenNotPresentException();
            }
            catch
            {
                prms.Ret = 12;
            }

            UniCryptWrapper.Crypt_ThrdTerm();
        }

        /// <summary>
        /// Runs ChekSignJournal on a new thread and does not wait for it. Exceptions are caught
        /// there, so the caller gets no result or error.
        /// </summary>
        public static void ChekSignJournalThread(Ctx lx, long journal_code)
        {
            System.Threading.Thread th = new System.Threading.Thread(() =>
            {
                try
                {
                    ChekSignJournal(lx, journal_code);
                }
                catch
                {

                }
            });
            th.Start();
        }

        /// <summary>
        /// Verifies the signatures of one journal entry and stores the check protocol in it. It
        /// returns 0 when the entry is missing, has KVTNUM 1, has no DATAFILE, has an operation
        /// type other than 14, 186 or 15, or when the check itself fails.
        /// </summary>
        public static VerificationOfSignatures ChekSignJournal(Ctx lx, long journal_code)
        {
            VerificationOfSignatures res = 0;

            DocJournalDS.CARDJOURNALOPERDataTable dt = ObjHelper.GetReps.GetCardJournalByCode(journal_code);
            if (dt.Rows.Count == 0)
            {
                return res;
            }

            DocJournalDS.CARDJOURNALOPERRow r = dt.Rows[0] as DocJournalDS.CARDJOURNALOPERRow;
            if (r == null)
            {
                return res;
            }

            if (!r.IsKVTNUMNull() && r.KVTNUM == 1)
            {
                return res;
            }

            if (r.IsDATAFILENull())
            {
                return res;
            }

            if (r.IsOPERTYPENull() || (r.OPERTYPE != 14 && r.OPERTYPE != 186 && r.OPERTYPE != 15))
            {
                return res;
            }

            StringBuilder sb = new StringBuilder();
            SignCheckParams prm = new SignCheckParams();
            // CRL and OCSP lookups are turned off, so the check uses only the signature data and
            // the operation date.
            prm.CheckByCRL = false;
            prm.CheckByOCSP = false;

            if (DocSignStatusProc.CheckTotalDoc(r.DATAFILE, r.OPERDATE, prm, lx.IdUser, out sb, out res))
            {
                // On success the protocol text is written as UTF-8 into TEXTFILE and the journal
                // table is saved. The verification result comes from CheckTotalDoc.
                r.TEXTFILE = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                ObjHelper.GetReps.SaveCardJournal(dt);
            }
            else
            {
                return 0;
            }
            return res;

        }

        public static long GetCardCodeByFileName(string fileName)
        {
            return DMFEnvironment.GetObject<IAppendixRD>().GetCardCodeByName(fileName);
        }

        /// <summary>
        /// Collects the signature images of a document. Images with ROUTE 2 are always taken, and
        /// all images are taken in the special format.
        /// </summary>
        public static List<SignImageInfo> CollectDocImages(long cardCode, int routePosition)
        {
            RDIMAGEDataTable dt = DMFEnvironment.GetObject<IRTFs>()
                .GetDocImages(cardCode);

            List<SignImageInfo> images = new List<SignImageInfo>();
            // The special format needs a route position of 0 or more and a SIDE on every row. For
            // example, with routePosition 0, a single row with a null SIDE turns it off, so only
            // ROUTE 2 rows are returned.
            bool specFormat = routePosition > -1 && !dt.Any(row => row.IsSIDENull());
            foreach (RDIMAGERow row in dt)
            {
                if (row.ROUTE == 2 || specFormat)
                {
                    images.Add(new SignImageInfo()
                    {
                        Data = row.IMGDATA,
                        SignState = (DocSignState) row.SIGNSTATE,
                        PosName = row["SIGNERPOSNAME"].ToString(),
                        Drfo = row["DRFO"].ToString(),
                        Name = row["SIGNERNAME"].ToString(),
                        Side = !row.IsSIDENull() ? row.SIDE : -1
                    });
                }

            }
            return images;
        }

        public static List<RtfAppendixe> GetAppendixesDataByDoc(long CardCode)
        {
            return DMFEnvironment.GetObject<IAppendixRD>().GetAppendixesForDoc(CardCode).ToList();
        }

        /// <summary>
        /// Two signatures are treated as the same when their CertCode values match. No other field
        /// is compared.
        /// </summary>
        public static bool ContainsSign(List<DoneSignInfo> infoList, DoneSignInfo signInfo)
        {
            foreach (DoneSignInfo certInfo in infoList)
            {
                if (certInfo.CertCode == signInfo.CertCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Signs every appendix of the card and saves the results, with the OCSP/TSP requirement
        /// read from the document's first signature row. It returns false when there is nothing to
        /// sign or when signing fails.
        /// </summary>
        public static bool SignAttachments(Ctx context,
            long cardCode,
            List<DoneSignInfo> signInfoList,
            StringBuilder signProto)
        {
            return SignAttachments(context, cardCode, signInfoList, null, true, null, signProto, out _) != null;
        }

        /// <summary>
        /// Подписание списка приложений, заявок, ...
        /// </summary>
        /// <param name="context">Контекст приложения</param>
        /// <param name="cardCode">Код классификатора документа, к которому относятся приложения</param>
        /// <param name="signInfoList">Список параметров подписания</param>
        /// <param name="appendixies">Список приложений, которые необходимо подписать</param>
        /// <param name="saveSigned">Признак сохранения подписанных документов в реестре</param>
        /// <param name="requiredOCSPTSP">Признак проверки результата подписания на OCSP/TSP</param>
        /// <param name="signProto">Буфер, в который пишется протокол ошибок</param>
        /// <param name="signRes">Код ошиби подписания приложений</param>
        /// <returns>Список подписанных приложений</returns>
        public static IEnumerable<RtfAppendixe> SignAttachments(Ctx context,
            long cardCode,
            List<DoneSignInfo> signInfoList,
            IEnumerable<RtfAppendixe> appendixies,
            bool saveSigned,
            bool? requiredOCSPTSP,
            StringBuilder signProto,
            out int signRes)
        {
            {
                signRes = 0;
                IGlobalConfig config = ObjHelper.GetGlobalConfig;
                IAppendixRD appDataLayer = DMFEnvironment.GetObject<IAppendixRD>();
                bool useGovTSP = context.UseOCSP_TSP;

                // With no explicit requirement, it is taken from the TSPOCSP flag of the first
                // stored signature and stays false when there is none. In either case a
                // requirement also turns on OCSP/TSP use on top of the context setting.
                if (!requiredOCSPTSP.HasValue)
                {
                    requiredOCSPTSP = false;
                    using (var signs = ObjHelper.GetReps.GetDocSignRowWithOutData(cardCode))
                    {
                        if (signs != null && signs.Count > 0)
                        {
                            DOCSIGNRow row = signs[0];
                            requiredOCSPTSP = (!row.IsTSPOCSPNull() && row.TSPOCSP == 1);

                            useGovTSP |= requiredOCSPTSP.Value;
                        }
                    }
                }

                else
                {
                    useGovTSP |= requiredOCSPTSP.Value;
                }

                // если явно не определен список документо, к которым необходимо позаписывать подписные файлы
                // то формируем его из всех документов, относящихся к branch'у документа, выбранному в настоящий момент
                if (appendixies == null)
                {
                    // Loads the appendixes with their data and existing signatures, but without
                    // unsigned sign data.
                    appendixies = appDataLayer.GetAppendixesForDoc(new GetAppendixParam(cardCode) {WithData = true, WithSignData = true, WithUnsignedSignData = false});
                }

                if (!appendixies.Any())
                {
                    // An empty appendix list is reported as null, the same as a failure, so
                    // callers cannot tell the two apart.
                    return null;
                }

                foreach (RtfAppendixe fileInfo in appendixies)
                {
                    // Files with neither plain data nor previously signed data are skipped.
                    if (!(fileInfo.Data?.Any() ?? false)
                        && !(fileInfo.Sign?.DataWithSign.Any() ?? false))
                    {
                        continue;
                    }

                    // Signers are applied one after another. After the first signer, fileInfo.Sign
                    // is set, so each later certificate signs the output of the previous one.
                    foreach (DoneSignInfo certInfo in signInfoList)
                    {
                        byte[] bufToSign = fileInfo.Sign != null
                            ? fileInfo.Sign.DataWithSign
                            : fileInfo.Data;

                        // Always signs as CAdES. requiredOCSPTSP has a value by this point, so the
                        // fallback to true is never taken.
                        signRes = UniCryptWrapper.MakeSign(bufToSign,
                            out var outBuf,
                            certInfo.CertSk.Sk,
                            certInfo.CertSk.Token,
                            certInfo.CertSk.Cert,
                            certInfo.CertSk.Pwd,
                            useGovTSP,
                            context.IdUser,
                            null,
                            false,
                            true,
                            config.InteropMode,
                            requiredOCSPTSP ?? true);

                        // The first failure stops the whole batch and returns null. Earlier files
                        // may already have been saved. The message is appended to signProto, when
                        // one is given, without a line break.
                        if (signRes != 0)
                        {
                            string m = null;
                            if (UniCryptWrapper.IsTSPConnectError(signRes))
                            {
                                m = Resources.CadesTSPOCSPError;
                            }
                            else if (signRes == 101)
                            {
                                m = "Підпис документа скасовано. Сертифікат не пройшов перевірку по OCSP-протоколу.";
                            }
                            else
                            {
                                m = "Підпис документа скасовано.";
                            }

                            if (signProto != null)
                            {
                                signProto.Append(m);
                            }

                            return null;
                        }

                        fileInfo.Sign = new RtfSign(fileInfo.Code)
                        {
                            DataWithSign = outBuf
                        };
                    }

                    // The signed file is saved only when saving is requested and at least one
                    // signer ran.
                    if (saveSigned && signInfoList.Count > 0)
                    {
                        appDataLayer.UpdateSignFile(fileInfo.Sign, fileInfo.IsPDF);
                    }
                }

                return appendixies;

            }
        }

        /// <summary>
        /// Looks up the document's form code and delegates to the two-argument overload.
        /// </summary>
        public static DOCSIGNDataTable SetReceivedDocumentForSign(long cardCode)
        {
            var formCode = ObjHelper.GetReps.GetFormCodeByCardCode(cardCode);
            return SetReceivedDocumentForSign(cardCode, formCode);
        }

        /// <summary>
        /// Returns the signing rows for a received document, creating them from the journal when
        /// none exist yet. It returns null when nothing can be built or when existing signatures
        /// were just removed.
        /// </summary>
        public static DOCSIGNDataTable SetReceivedDocumentForSign(long cardCode, long formCode)
        {
            IReps repsLayer = ObjHelper.GetReps;

            DOCSIGNDataTable signsDT = ObjHelper.GetReps.GetDocumentSigningData(cardCode);

            if (signsDT != null && signsDT.Count > 0)
            {
                // When the document status is 54 and deleting the first signature succeeds, all
                // signature entries are cleared from the journal and null is returned. Otherwise
                // the existing rows are returned unchanged.
                if ((int) repsLayer.GetDocSTT(cardCode) == 54)
                {
                    if (repsLayer.DeleteDocSign((long) signsDT[0].CODE, null, true))
                    {
                        repsLayer.DeleteFromCardJournalAllSign(cardCode);
                        return null;
                    }
                }
                return signsDT;
            }

            // Without a journal operation of type 14 there is no received data to build from.
            DataRow[] cjRows = repsLayer.GetCardJournalWithoutDataLite(cardCode).Select($"OPERTYPE = {14}");
            if (cjRows.Length == 0)
            {
                return null;
            }

            if (NaklFunction.IsD2Form(formCode) || NaklFunction.IsExciseForm(formCode))
            {
                NaklProcSpeciality nakSpec = ObjHelper.GetNakl.GetProcSpeciality(cardCode);
                // Only Customs or TaxNot D2 and excise documents are built, from the signed text
                // sent to DPA. Other D2 or excise documents fall through to null.
                if ((nakSpec == NaklProcSpeciality.Customs || nakSpec == NaklProcSpeciality.TaxNot) &&
                    NaklManagerShared.GetIncSignedD2SendDPAData(cardCode, formCode,
                        Convert.ToInt64(cjRows[0]["CODE"]), out string fileNameDPA, out byte[] signedTextD2DPA))
                {
                    signsDT = new DOCSIGNDataTable();
                    // The row is created with code -1, and the document status is set to 12 right
                    // after it is saved.
                    signsDT.AddDOCSIGNRow(-1, cardCode, 12, fileNameDPA, signedTextD2DPA, 0, fileNameDPA, 0, 0, 0,
                        null);

                    long code = repsLayer.SaveDocSignRow(signsDT);
                    repsLayer.SaveDocSTT(cardCode, 12);
                    // Copies the code from the database into the row and then accepts changes, so
                    // the returned table has no pending changes.
                    signsDT[0].CODE = code;
                    ((DataTable) signsDT).AcceptChanges();
                    return signsDT;
                }
            }

            else if (formCode == 0L)
            {
                MailHeader mailHeader = new MailHeader();
                byte[] syncData = repsLayer.GetCardJournalData(Convert.ToInt64(cjRows[0]["CODE"]));
                // If the journal data has a mail header, only the body after it is registered for
                // signing. Otherwise the raw data is used.
                if (mailHeader.ParseBlock(syncData, out byte[] body))
                {
                    syncData = body;
                }

                signsDT = repsLayer.SetDocumentToSigningReestr(cardCode, syncData,
                    cjRows[0]["FILENAME"].ToString(), false);

                return signsDT;
            }

            return null;
        }

        /// <summary>
        /// Returns the stored signing rows, or builds a single in-memory row from the type 14
        /// journal data with CODE -1. That row is never saved, and null is returned when no such
        /// journal operation exists.
        /// </summary>
        public static DOCSIGNDataTable GetSignedDocument(long cardCode)
        {
            DOCSIGNDataTable dt = ObjHelper.GetReps.GetDocumentSigningData(cardCode);

            if (dt != null && dt.Count > 0)
            {
                return dt;
            }

            IReps reps = ObjHelper.GetReps;

            DataRow[] cjRows = reps.GetCardJournalWithoutDataLite(cardCode).Select("OPERTYPE=14");
            if (cjRows.Length == 0)
            {
                return null;
            }

            byte[] syncData = reps.GetCardJournalData(Convert.ToInt64(cjRows[0]["CODE"]));

            MailHeader mailHeader = new MailHeader();

            if (mailHeader.ParseBlock(syncData, out byte[] body))
            {
                syncData = body;
            }

            DOCSIGNDataTable dt2 = new DOCSIGNDataTable();
            DOCSIGNRow row = dt2.NewDOCSIGNRow();
            row.SIGNFILE = syncData;
            row.FILENAME = cjRows[0]["FILENAME"].ToString();
            row.SIGNNUM = 0;
            row.STATE = 0;
            row.CARDCODE = cardCode;
            row.CODE = -1;
            dt2.AddDOCSIGNRow(row);

            return dt2;
        }

        /// <summary>
        /// Stores each reply that has no error and skips the rest. For replies of type Reply, it
        /// also removes the card's reply-signature operations from the journal.
        /// </summary>
        public static void SaveSignedReplies(IEnumerable<UncompletedReply> url)
        {
            IRTFs rtfLayer = ObjHelper.GetRTFs;
            foreach (UncompletedReply reply in url)
            {
                if (!reply.HasReplyError)
                {
                    rtfLayer.AddUncompletedReply(reply);
                    if (reply.FileType == OperFileType.Reply)
                    {
                        ObjHelper.GetReps.DeleteFromCardJournalAllRplSignOpers(reply.CardCode);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the contents of the first entry in the zip archive, or the input array itself
        /// when the archive has no entries.
        /// </summary>
        public static byte[] GetFirstDocFromPRZ(byte[] arc)
        {
            byte[] docData = arc;
            using (MemoryStream ms = new MemoryStream(arc))
            {
                using (ZipInputStream zis = new ZipInputStream(ms))
                {
                    if (zis.GetNextEntry() != null)
                    {
                        byte[] buf = new byte[4096];
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            StreamUtils.Copy(zis, ms2, buf);
                            docData = ms2.ToArray();
                        }
                    }
                }
            }

            return docData;
        }

        /// <summary>
        /// Builds one unsaved DOCSIGN row, with CODE -1, for a document received by mail. SIGNNUM
        /// ends up as the number of certificates and STATE is derived from the certificates and the
        /// sign settings.
        /// </summary>
        public static DOCSIGNDataTable CreateDocSignFromMail(long idOrg,
            long cardCode,
            string fileName,
            SDoc sDocType,
            byte[] body,
            List<ZvitInterface.UniCrypt.UAExtCertInfo> certInfoList)
        {
            DOCSIGNDataTable signs = new DOCSIGNDataTable();
            DOCSIGNRow signRow = signs.NewDOCSIGNRow();
            signRow.CODE = -1;
            signRow.CARDCODE = cardCode;
            signRow.SIGNNUM = 0;
            signRow.FILENAME = fileName;
            signRow.SIGNFILE = body;
            signRow.SIGNTYPE = 0;
            signRow.FILETYPE = 0;
            signRow.TSPOCSP = 0;
            signRow.SIGNNUM = certInfoList?.Count ?? 0;
            if (certInfoList == null || certInfoList.Count == 0)
            {
                // No certificates gives state 12. An undefined document type, or no sign settings
                // for its form part, gives state 3.
                signRow.STATE = 12;
            }
            else if (sDocType == SDoc.undefined)
            {
                signRow.STATE = 3;
            }
            else
            {
                ZFormPartSubSys formPart = SignSettHelper.GetFormPartForSDocType(sDocType);
                SignInfo[] signInfoList = ObjHelper.SignSettings.GetSignInfoList(idOrg, formPart);
                if ((signInfoList?.Length ?? 0) < 1)
                {
                    signRow.STATE = 3;
                }
                else
                {
                    // Each step overwrites STATE, so only the last pair counts. For example, with
                    // 3 settings and 2 certificates the state comes from settings[1].
                    for (int i = 0; i < signInfoList.Length && i < certInfoList.Count; i++)
                    {
                        signRow.STATE = (int) ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(signInfoList[i].SignState);
                    }
                }
            }

            signs.AddDOCSIGNRow(signRow);

            return signs;
        }

        /// <summary>
        /// Returns the first certificate whose type is ss1, ss2 or ss5, and null if there is none.
        /// An undefined type is derived from the title. When firmEdrpou is given, the certificate's
        /// EDRPOU must also match it, or its DRFO if the EDRPOU is empty, ignoring case.
        /// </summary>
        public static UAExtCertInfo? GetDocSignerCert(List<UAExtCertInfo> certInfoList, string firmEdrpou)
        {
            if (certInfoList == null)
            {
                return null;
            }

            foreach (UAExtCertInfo certInfo in certInfoList)
            {
                var signState = (DocSignState) certInfo.Type;
                if (signState == DocSignState.ssUndefined)
                {
                    signState = CertUtils.GetIDDCertType(certInfo.Title);
                }

                if (signState == ss1 || signState == ss2 || signState == ss5)
                {
                    if (!String.IsNullOrEmpty(firmEdrpou))
                    {
                        // либо ЕДРПОУ, либо ДРФО
                        if (String.Compare(firmEdrpou,
                                String.IsNullOrEmpty(certInfo.EDRPOU) ? certInfo.DRFO : certInfo.EDRPOU,
                                StringComparison.CurrentCultureIgnoreCase) != 0)
                        {
                            continue;
                        }
                    }

                    return certInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Same selection as the UAExtCertInfo overload, but it reads the parsed signer's SignState
        /// directly.
        /// </summary>
        public static MessageParsingData.OpSigner GetDocSignerCert(List<MessageParsingData.OpSigner> certInfoList,
            string firmEdrpou)
        {
            if (certInfoList == null)
            {
                return null;
            }

            foreach (MessageParsingData.OpSigner certInfo in certInfoList)
            {
                var signState = certInfo.SignState;
                if (signState == DocSignState.ssUndefined)
                {
                    signState = CertUtils.GetIDDCertType(certInfo.Title);
                }

                if (signState == ss1 || signState == ss2 || signState == ss5)
                {
                    if (!String.IsNullOrEmpty(firmEdrpou))
                    {
                        if (String.Compare(firmEdrpou,
                                String.IsNullOrEmpty(certInfo.EDRPOU) ? certInfo.DRFO : certInfo.EDRPOU,
                                StringComparison.CurrentCultureIgnoreCase) != 0)
                        {
                            continue;
                        }
                    }

                    return certInfo;
                }
            }

            return null;
        }
    }
}
