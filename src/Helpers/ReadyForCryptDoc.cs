/*
 * Holds outgoing documents that are waiting to be encrypted and sent, together with the steps to
 * run once a send result is known. ReadyForCryptDocList.Add builds and queues each entry, and the
 * Find methods locate entries again by file name or card code. GetSpecOpBlock turns one entry into
 * a TTransHd header plus payload and passes both to SpecOpLikeHandler.MakeBlock. After sending,
 * ReadyForCryptDoc.Complete applies status and journal updates when the send succeeded, then
 * always hands off to ContinuationProps.Complete, which dispatches on Type. DeleteOutdated drops
 * entries whose creation time is older than a given timeout.
 */
using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitInterface.Mail;
using ZvitInterface.DocFlowPostamtSupport;
using ZvitInterface.RTFDoc;
using DMF.Config;
using ZvitShared.Mechanics;
using ZvitShared.Services;
using ZvitShared.MailFiltering;
using ZvitShared.MailFiltering.Filters;

namespace ZvitShared.Helpers
{
    /// <summary>
    /// Plain holder for three values in public fields, with no behaviour of its own.
    /// </summary>
    public class Tuple3<T1, T2, T3>
    {
        public T1 Val1;
        public T2 Val2;
        public T3 Val3;
    }

    /// <summary>
    /// Plain holder for four values in public fields, with no behaviour of its own.
    /// </summary>
    public class Tuple4<T1, T2, T3, T4>
    {
        public T1 Val1;
        public T2 Val2;
        public T3 Val3;
        public T4 Val4;
    }

    /// <summary>
    /// One queued outgoing document. Clone is a shallow MemberwiseClone, so a clone shares Data,
    /// Header, the lists and the same ContinuationProps instance with the original.
    /// </summary>
    public class ReadyForCryptDoc : ICloneable
    {
        /// <summary>
        /// Key for the repository lookups in GetSpecOpBlock, for the status and journal writes in
        /// Complete, and for FindByCardCode. None of the Add overloads set it, so the caller
        /// assigns it after adding.
        /// </summary>
        public long CardCode;
        /// <summary>
        /// Payload for the block. When UsePostamt is set, GetSpecOpBlock first tries to LZMA-unpack
        /// it.
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// GetSpecOpBlock reads this header without a null check at the Method test and for
        /// DOC_TYPE 1, so it must be set before a block is built.
        /// </summary>
        public MailHeader Header;

        public List<byte[]> RcpCertList;


        public string FileName;

        /// <summary>
        /// Becomes the header FILENAME only for answer types (DOC_TYPE other than 1), and only when
        /// it is non-empty; otherwise FileName is used.
        /// </summary>
        public string SpecOpFileName;

        /// <summary>
        /// A non-empty value makes the document an answer (DOC_TYPE 3 or 33) even when FinalAnsw is
        /// false.
        /// </summary>
        public string AnswerId;

        public bool UsePostamt;


        public string RcvEDRPOU;

        public string RcvDept;

        /// <summary>
        /// Filter for the Find methods. A query for SpecOpXchg also matches entries stored as
        /// SpecOpWebXchg.
        /// </summary>
        public MailAddrType AddrType;

        public bool UseCades;

        /// <summary>
        /// Sets ANSW_STT to 1 and forces an answer DOC_TYPE in GetSpecOpBlock.
        /// </summary>
        public bool FinalAnsw;

        /// <summary>
        /// Backed by a field that starts as a fresh instance, so it is non-null unless a caller
        /// assigns null.
        /// </summary>
        public ContinuationProps ContinuationProps
        {
            get
            {
                return _ContinuationProps;
            }

            set
            {
                _ContinuationProps = value;
            }
        }


        public string PortalCode;

        public string CharCode;

        public string GUID;

        

        /// <summary>
        /// Set once, to local time, in the constructor. DeleteOutdated compares it with its
        /// local-time cutoff.
        /// </summary>
        private DateTime _CrtDate;

        public DateTime CrtDate
        {
            get { return _CrtDate; }
        }


        /// <summary>
        /// Starts as Ok and is changed only by the Add overload that takes a checkPartnerResult.
        /// </summary>
        public PartnerCheckDocResult CheckPartnerResult = PartnerCheckDocResult.Ok;


        #region NEW_EXCHANGE_PARAMS

        private ContinuationProps _ContinuationProps = new ContinuationProps();

        /// <summary>
        /// Written to the header as dd.MM.yyyy when present. When it is null, the header's DocDate
        /// is left as TTransHd initialises it.
        /// </summary>
        public DateTime? DocDate;
        public string DocNum;
        public string DocName;
        public bool ExpressNotif;
        public string ContactEmail;
        public bool Multisided;
        /// <summary>
        /// Overrides ANSW_STT to 2 whatever FinalAnsw says.
        /// </summary>
        public bool PassForward;
        public string SdoPrgType;
        public string SdoPrgVer;
        /// <summary>
        /// Turns on the VER_DATA and DBID lookups in GetSpecOpBlock.
        /// </summary>
        public bool NewSdoXchg;
        public bool OnlyHref;
        /// <summary>
        /// Passed to ContinuationProps.Complete, where only the SendRtfDoc branch uses it.
        /// </summary>
        public List<SpecOpWebDocContact> Contacts;

        #endregion



        /// <summary>
        /// The creation time is stamped here, so a clone keeps the original's CrtDate rather than
        /// getting a new one.
        /// </summary>
        public ReadyForCryptDoc()
        {
            _CrtDate = DateTime.Now;
        }


        /// <summary>
        /// Leaves sdoDocVer and sdoDbId null, so NewSdoXchg documents always look both values up.
        /// </summary>
        public byte[] GetSpecOpBlock(Ctx context)
        {
            return GetSpecOpBlock(context.FirmEDRPOU, context.FirmDept, context.FirmName, context.IdUser, context.DemoMode, context.ProcPtaxMessages);
        }

        /// <summary>
        /// Fills a TTransHd from this document, the firm arguments and the global config, prepares
        /// the payload, and returns the block that MakeBlock writes to res. It has a side effect:
        /// when CharCode is empty, it stores the looked-up value on this document.
        /// </summary>
        public byte[] GetSpecOpBlock(string firmEDRPOU, string firmDept, string firmName, long idUser, bool demoMode, bool procPtaxMessages, long? sdoDocVer = null, long? sdoDbId = null)
        {
            ZvitInterface.IGlobalConfig globalConfig = ZvitInterface.ObjHelper.GetGlobalConfig;

            TTransHd tHd = new TTransHd();

            byte[] res;


            IReps reps = DMFEnvironment.GetObject<IReps>();


            tHd.EDRPOU = firmEDRPOU;

            // Nullable strings are turned into empty strings before they go into the header.
            // RCV_EDRPOU is the exception and is copied as it is.
            tHd.DEPT = firmDept ?? string.Empty;

            tHd.RCV_EDRPOU = RcvEDRPOU;

            tHd.RCV_DEPT = RcvDept ?? string.Empty;

            tHd.ANSWERID = AnswerId ?? string.Empty;

            // ANSW_STT is 0 for a normal send and 1 for a final answer. The PassForward check that
            // follows may replace either value with 2.
            tHd.ANSW_STT = (short)(FinalAnsw ? 1 : 0);


            if (PassForward)
            {
                tHd.ANSW_STT = 2;
            }



            tHd.SDO_EDRPOU = globalConfig.SDOCertInn;


            // The document's own program type and version win only when they are non-empty;
            // otherwise the global config supplies them.
            tHd.PRG_TYPE = string.IsNullOrEmpty(this.SdoPrgType) ? globalConfig.PrgNameForSpecOp : this.SdoPrgType;
            
            tHd.PRG_VER = string.IsNullOrEmpty(this.SdoPrgVer) ? globalConfig.VersionRaw.ToString() : this.SdoPrgVer;



            tHd.PortalCode = PortalCode ?? string.Empty;

            tHd.CharCode = CharCode ?? string.Empty;

            tHd.GUID = GUID ?? string.Empty;

            tHd.DocName = DocName ?? string.Empty;

            tHd.DocNum = DocNum ?? string.Empty;
            if (DocDate != null)
            {
                tHd.DocDate = ((DateTime)DocDate).ToString("dd.MM.yyyy");
            }

            // ExpressNotify is set only when ExpressNotif is true. When it is false, the field
            // keeps the TTransHd default.
            if (ExpressNotif)
            {
                tHd.ExpressNotify = "1";
            }

            tHd.ContactEmail = ContactEmail ?? string.Empty;

            // Picks the document type. For example, FinalAnsw false with an empty AnswerId gives
            // DOC_TYPE 1 and IS_EDI 1; a non-empty AnswerId with Multisided true gives 33, and
            // with Multisided false gives 3.
            if (FinalAnsw || 
                !string.IsNullOrEmpty(AnswerId))
            {
                tHd.DOC_TYPE = Multisided ? 33 : 3;
            }
            else
            {
                tHd.DOC_TYPE = 1;
                tHd.IS_EDI = 1;
            }



            // Type 1 takes both names from the mail header and type 3 takes only the sender from
            // firmName. Type 33 matches no case, so SND_NAME and RCV_NAME stay unset.
            switch (tHd.DOC_TYPE)
            {
                case 1:
                    tHd.SND_NAME = Header.GetValue(MailHeader.HeaderKeys.MailFrom);
                    tHd.RCV_NAME = Header.GetValue(MailHeader.HeaderKeys.MailTo);
                    break;
                case 3:
                    tHd.SND_NAME = firmName;
                    break;
            }


            if (tHd.DOC_TYPE == 1)
            {
                tHd.FILENAME = FileName;
            }
            else
            {
                if (string.IsNullOrEmpty(SpecOpFileName))
                {
                    tHd.FILENAME = FileName;
                }
                else
                {
                    tHd.FILENAME = SpecOpFileName;
                }
            }


            // SUBJECT is left unset when there is no header.
            if (Header != null)
            {
                tHd.SUBJECT = Header.GetValue(MailHeader.HeaderKeys.SUBJECT);
            }


            // CharCode is filled from the repository and stored back on this document. The
            // looked-up value is also copied into the header.
            if (string.IsNullOrEmpty(CharCode))
            {
                CharCode = reps.GetCHARCODEByCardCodeWithRtfs(CardCode);
                tHd.CharCode = CharCode ?? string.Empty;
            }

            // An explicit argument skips the lookup. Passing 0 (or getting 0 or null back from the
            // lookup) leaves VER_DATA or DBID unset, because only positive values are written.
            if (NewSdoXchg)
            {
                if (sdoDocVer == null)
                {
                    sdoDocVer = reps.GetSdoLastVer(CardCode);
                }

                if (sdoDocVer != null && sdoDocVer > 0)
                {
                    tHd.VER_DATA = sdoDocVer;
                }

                if (sdoDbId == null)
                {
                    // The database id comes from the SpecOp service, not from the repository.
                    sdoDbId = ZvitInterface.ObjHelper.GetSpecOp.GetDbId();
                }

                if (sdoDbId != null && sdoDbId > 0)
                {
                    tHd.DBID = (long)sdoDbId;
                }
            }

            if (OnlyHref)
            {
                tHd.ONLYHREF = 1;
            }            

            // outBuff starts as the raw Data. If unpacking fails, it is reset to Data, because the
            // out parameter may have been overwritten with something else.
            byte[] outBuff = Data;
            if (UsePostamt && !ZvitInterface.UniCrypt.ZipPacker.UnpackXmlLZMA(Data, out outBuff))
            {
                outBuff = Data;
            }


            // When the header carries a Method value, the serialized header block is placed in
            // front of the payload, so the receiver gets both in one buffer.
            if (!string.IsNullOrEmpty(Header.GetValue(MailHeader.HeaderKeys.Method)))
            {
                outBuff = ZDocImpItem.ConcatenateBlocks(new[] { Header.GetBlock(), outBuff });
            }


            // MakeBlock builds the final block into res from the user, mode flags, header and
            // payload. The null arguments are left unused by this call.
            SpecOpLikeHandler.MakeBlock(idUser, demoMode, procPtaxMessages, tHd, null, null, null, null, outBuff, null, out res);


            return res;
        }


        /// <summary>
        /// Runs the after-send steps and returns the protocol messages produced. Status writes and
        /// journal entries happen only on success, but ContinuationProps.Complete is called on
        /// every outcome and receives arg, so it can handle failures itself.
        /// </summary>
        public SendProto Complete(Ctx ctx, ContinuationProps.Arg arg, string docUrl = null)
        {
            SendProto proto = new SendProto();


            // Both results must be success. Because Arg couples the two setters, setting either
            // one to success normally makes both succeed.
            if (arg.SendResult == Mailer.SendResult.SendOk && arg.SwinedResult == ProcessResult.Ok)
            {
                if (_ContinuationProps.SetSendStt != null)
                {
                    ObjHelper.GetReps.SaveDocSTT(CardCode, (int)_ContinuationProps.SetSendStt);
                }


                // The DPA and partner status updates call the same method with the same card code.
                // When both are set, the partner status is written second.
                if (_ContinuationProps.SetNaklStatusDPA != null)
                {
                    ObjHelper.GetNakl.SetNaklSendStatus(CardCode, null, (NaklStatus)_ContinuationProps.SetNaklStatusDPA);
                }

                if (_ContinuationProps.SetNaklStatusPartner != null)
                {
                    ObjHelper.GetNakl.SetNaklSendStatus(CardCode, null, (NaklStatus)_ContinuationProps.SetNaklStatusPartner);
                }


                // Each queued operation becomes one journal entry. The entries share FileName,
                // ReceiverEdrpou, MsgWay and ClientIp from the continuation props and take the
                // login from ctx.
                foreach (var operation in _ContinuationProps.Operations)
                {
                    ObjHelper.GetReps.AddCardJournalOper(CardCode, _ContinuationProps.FileName, operation.FileType, operation.OperType, "", operation.Data, null, (int)operation.RcvType, _ContinuationProps.ReceiverEdrpou, null, ctx.UserLogin, _ContinuationProps.MsgWay, null, null, _ContinuationProps.ClientIp);
                }
            }

            // Passes null for prt. Contacts, docUrl and OnlyHref reach only the SendRtfDoc branch.
            _ContinuationProps.Complete(CardCode, proto, arg, ctx, null, Contacts, docUrl, OnlyHref);


            return proto;
        }

        #region Члены IClonable

        /// <summary>
        /// Shallow copy: reference fields point to the same objects, including the
        /// ContinuationProps instance that Complete reads.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        #endregion

    }


    /// <summary>
    /// Describes what to do once a send result arrives. Type chooses the handler in Complete and
    /// the other fields are its inputs. The Set* fields and Operations are applied by
    /// ReadyForCryptDoc.Complete, and only on success.
    /// </summary>
    public class ContinuationProps
    {
        /// <summary>
        /// A journal entry to record after a successful send. It is read-only once constructed.
        /// </summary>
        public class Operation
        {
            public byte[] Data
            {
                get
                {
                    return _Data;
                }
            }

            public DocSendStt OperType
            {
                get
                {
                    return _OperType;
                }
            }

            public MailAddrType? RcvType
            {
                get
                {
                    return _RcvType;
                }
            }

            public string CertSerial
            {
                get
                {
                    return _CertSerial;
                }
            }

            public OperFileType FileType
            {
                get
                {
                    return _FileType;
                }
            }


            public Operation(byte[] data, DocSendStt operType, MailAddrType? rcvType, string certSerial, OperFileType fileType)
            {
                _Data = data;
                _OperType = operType;
                _RcvType = rcvType;
                _CertSerial = certSerial;
                _FileType = fileType;
            }


            private byte[] _Data;
            private DocSendStt _OperType;
            private MailAddrType? _RcvType;
            private string _CertSerial;
            private OperFileType _FileType;
        }

        /// <summary>
        /// Carries two send results that are linked: setting either one to success also sets the
        /// other to success.
        /// </summary>
        public class Arg
        {
            public Mailer.SendResult SendResult
            {
                get
                {
                    return _SendResult;
                }
                set
                {
                    // Assigning SendOk also sets SwinedResult to Ok through its setter. A failure
                    // value changes only this field. For example, SendResult = SendOk followed by
                    // SwinedResult = Error leaves SendOk plus Error, and the success check in
                    // ReadyForCryptDoc.Complete then fails.
                    if (value == Mailer.SendResult.SendOk)
                    {
                        SwinedResult = ProcessResult.Ok;
                    }
                    _SendResult = value;
                }
            }

            public ProcessResult SwinedResult
            {
                get
                {
                    return _SwinedResult;
                }
                set
                {
                    // Mirror of the SendResult setter. It writes the backing field directly, so
                    // there is no back-and-forth between the two setters.
                    if (value == ProcessResult.Ok)
                    {
                        _SendResult = Mailer.SendResult.SendOk;
                    }
                    _SwinedResult = value;
                }
            }

            Mailer.SendResult _SendResult;
            ProcessResult _SwinedResult;
        }


        public ContinualtionType Type;

        /// <summary>
        /// The SpecOp, Swined and RTF reply branches cast this to a non-nullable value, so it must
        /// have a value for those Types. Otherwise the cast throws InvalidOperationException.
        /// </summary>
        public DocSendStt? SendStt;

        public NaklStatus? NaklStatusPartner;

        public NaklStatus? NaklStatusDPA;

        public string ReceiverEdrpou;

        public string ReceiverDept;

        public string FileName;

        public string ErrorMessage;

        public long DocSignCode;

        public ExchangeMsgWay MsgWay;

        public bool Unprocessable;

        public EPeriodType PerType;

        public DateTime PerDate;

        public string CharCode;

        public string DocName;

        public bool IsBackground;

        public IgnoreRouteType IgnoreRoute;

        public MailAddrBookDS.MAILSERVERSRow MailSettings;

        public bool BuildRplProto;

        public bool DisableJournal;

        public bool IsAutoRpl;

        public byte[] Block;

        public bool Imported;

        public string SysMessage;

        public bool Duplicate;

        /// <summary>
        /// Status to save for CardCode after a successful send. When null, no status is saved.
        /// </summary>
        public DocSendStt? SetSendStt;

        public NaklStatus? SetNaklStatusPartner;

        public NaklStatus? SetNaklStatusDPA;

        /// <summary>
        /// Starts empty, so the foreach in ReadyForCryptDoc.Complete does nothing unless entries
        /// are added.
        /// </summary>
        public List<Operation> Operations = new List<Operation>();

        public List<long> Additions1;

        public MailHeader Header;

        public string WarnMessage;

        public string ClientIp;

        /// <summary>
        /// Routes the send outcome to the handler chosen by Type, passing the fields each handler
        /// needs. A Type that matches no case does nothing.
        /// </summary>
        public void Complete(long cardCode, SendProto proto, Arg arg, Ctx ctx, IMailReceivePrt prt = null, List<SpecOpWebDocContact> contacts = null, string docUrl = null, bool onlyHref = false)
        {
            switch (Type)
            {
                // None records nothing beyond the common steps in ReadyForCryptDoc.Complete.
                case ContinualtionType.None:
                    break;
                // The government-send handler receives both the DPA and the partner status, along
                // with the period and routing data.
                case ContinualtionType.SendDPA:
                    {
                        var manager = new NaklManagerShared(ctx);
                        manager.ProcessSendGOVResult(
                            proto,
                            arg.SendResult,
                            PerType,
                            PerDate,
                            CharCode,
                            cardCode,
                            DocName,
                            IsBackground,
                            NaklStatusDPA,
                            NaklStatusPartner,
                            ErrorMessage,
                            IgnoreRoute,
                            MailSettings);
                    }
                    break;
                case ContinualtionType.SendNaklPartner:
                    {
                        var manager = new NaklManagerShared(ctx);
                        manager.ProcessSendPartnerResult(
                            proto,
                            arg.SendResult,
                            ErrorMessage,
                            WarnMessage,
                            cardCode,
                            ReceiverEdrpou,
                            ReceiverDept,
                            FileName,
                            MsgWay,
                            Block,
                            NaklStatusDPA,
                            NaklStatusPartner,
                            Additions1,
                            IsBackground,
                            PerType,
                            PerDate,
                            DocName,
                            CharCode,
                            ClientIp);
                    }
                    break;
                case ContinualtionType.SendNaklSpecOpRpl:
                    {

                        // Static handler for replies routed across SDO. It receives the Header
                        // stored on these props, not the document's header, and prt is null when
                        // called from ReadyForCryptDoc.Complete.
                        NaklMailFilter.ProcessSendPartnerAcrossSDOResult(
                            ctx,
                            proto,
                            arg.SendResult,
                            BuildRplProto,
                            DisableJournal,
                            IsAutoRpl,
                            MsgWay,
                            cardCode,
                            Header,
                            Block,
                            (DocSendStt)SendStt,
                            Imported,
                            ReceiverEdrpou,
                            ReceiverDept,
                            FileName,
                            ErrorMessage,
                            SysMessage,
                            prt,
                            Duplicate,
                            ClientIp);
                    }
                    break;
                case ContinualtionType.SendNaklSwinedRpl:
                    {

                        // The Swined branch is given arg.SwinedResult where the other branches use
                        // arg.SendResult.
                        NaklMailFilter.ProcessSendPartnerAcrossSwinedResult(
                            ctx,
                            proto,
                            cardCode,
                            FileName,
                            (DocSendStt)SendStt,
                            DisableJournal,
                            Block,
                            arg.SwinedResult,
                            prt,
                            SysMessage,
                            Duplicate,
                            BuildRplProto,
                            IsAutoRpl,
                            ClientIp);
                    }
                    break;
                case ContinualtionType.SendRtfDoc:
                    {
                        var manager = new RtfDocManagerShared(ctx);
                        manager.ProcessSendResult(
                            arg.SendResult,
                            cardCode,
                            proto,
                            ErrorMessage,
                            WarnMessage,
                            FileName,
                            ReceiverEdrpou,
                            ReceiverDept,
                            DocSignCode,
                            MsgWay,
                            Unprocessable,
                            ClientIp,
                            docUrl,
                            contacts,
                            onlyHref);
                    }
                    break;
                case ContinualtionType.SendRtfRpl:
                    {
                        var manager = new RtfRpl(ctx);
                        // When BuildRplProto is false, null is passed instead of proto, so this
                        // branch adds no messages to the returned protocol.
                        manager.ProcessSendPartnerResult(
                            BuildRplProto ? proto : null,
                            arg.SendResult,
                            cardCode,
                            Block,
                            FileName,
                            (DocSendStt)SendStt,
                            ReceiverEdrpou,
                            ReceiverDept,
                            ClientIp,
                            String.Empty);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Класс для хранения документов, к-рые еще не были зашифрованы.
    /// </summary>
    public class ReadyForCryptDocList : System.Collections.Generic.List<ReadyForCryptDoc>
    {
        /// <summary>
        /// Completes every queued entry as a success and merges their protocols in list order. It
        /// does not remove entries from the list.
        /// </summary>
        public SendProto CompleteAllSucceeded(Ctx ctx)
        {
            SendProto proto = new SendProto();


            foreach (ReadyForCryptDoc r in this)
            {
                // Setting either result to success would already set both through the coupled
                // setters.
                proto.AddRange(r.Complete(ctx, new ContinuationProps.Arg() { SendResult = Mailer.SendResult.SendOk, SwinedResult = ProcessResult.Ok }));
            }


            return proto;
        }

        /// <summary>
        /// Удалить устаревшие документы. Если документу приходит пора, а шифрования не происходит, он считается зависшим и удаляется.
        /// </summary>
        /// <param name="timeoutMinutes">Время задержки для устаревших документов, минуты.</param>
        public void DeleteOutdated(int timeoutMinutes)
        {
            // Cutoff time for DeleteOutdated. For example, a 30-minute timeout at 12:00 gives
            // 11:30, so an entry created at 11:29 is removed and one created at 11:30 is kept. A
            // timeout of 0 removes anything created before now.
            DateTime dt = DateTime.Now.AddMinutes(-timeoutMinutes);

            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (this[i].CrtDate < dt)
                {
                    this.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Builds an entry from the arguments and the recipient's fields, appends it, and returns
        /// it. sendRecipient must be non-null. OnlyHref and CheckPartnerResult keep their defaults,
        /// and CardCode is not set.
        /// </summary>
        public ReadyForCryptDoc Add(byte[] data, MailHeader header, List<byte[]> certList, string edrpou, string dept, string fileName, string specOpFileName, string answerId, bool usePostamt,
            MailAddrType addrType, bool useCades, bool isFinalAnsw, ISendRecipient sendRecipient, bool multisided, bool passforward, List<SpecOpWebDocContact> contacts)
        {

            ReadyForCryptDoc res = new ReadyForCryptDoc()
            {
                Data = data,
                Header = header,
                RcpCertList = certList,
                RcvEDRPOU = edrpou,
                RcvDept = dept,
                FileName = fileName,
                SpecOpFileName = specOpFileName,
                AnswerId = answerId,
                UsePostamt = usePostamt,
                AddrType = addrType,
                UseCades = useCades,
                FinalAnsw = isFinalAnsw,
                PortalCode = sendRecipient.PortalCode,
                CharCode = sendRecipient.CharCode,
                GUID = sendRecipient.GUID,
                DocDate = sendRecipient.DocDate,
                DocNum = sendRecipient.DocNum,
                DocName = sendRecipient.DocName,
                ExpressNotif = sendRecipient.ExpressNotif,
                ContactEmail = sendRecipient.ContactEmail,
                Multisided = multisided,
                PassForward = passforward,
                Contacts = contacts
            };
            // Resolves to List.Add(T) because the argument counts differ, so this is not a
            // recursive call.
            this.Add(res);
            return res;
        }



        /// <summary>
        /// Same as the first overload, but it also sets OnlyHref and CheckPartnerResult.
        /// </summary>
        public ReadyForCryptDoc Add(byte[] data, MailHeader header, List<byte[]> certList, string edrpou, string dept, string fileName, string specOpFileName, string answerId, bool usePostamt,
            MailAddrType addrType, bool useCades, bool isFinalAnsw, ISendRecipient sendRecipient, 
            bool multisided, bool passforward, bool onlyHref, PartnerCheckDocResult checkPartnerResult, List<SpecOpWebDocContact> contacts)
        {

            ReadyForCryptDoc res = new ReadyForCryptDoc()
            {
                Data = data,
                Header = header,
                RcpCertList = certList,
                RcvEDRPOU = edrpou,
                RcvDept = dept,
                FileName = fileName,
                SpecOpFileName = specOpFileName,
                AnswerId = answerId,
                UsePostamt = usePostamt,
                AddrType = addrType,
                UseCades = useCades,
                FinalAnsw = isFinalAnsw,
                PortalCode = sendRecipient.PortalCode,
                CharCode = sendRecipient.CharCode,
                GUID = sendRecipient.GUID,
                DocDate = sendRecipient.DocDate,
                DocNum = sendRecipient.DocNum,
                DocName = sendRecipient.DocName,
                ExpressNotif = sendRecipient.ExpressNotif,
                ContactEmail = sendRecipient.ContactEmail,
                Multisided = multisided,
                PassForward = passforward,
                OnlyHref = onlyHref,
                Contacts = contacts,
                CheckPartnerResult = checkPartnerResult
            };
            this.Add(res);
            return res;
        }


        /// <summary>
        /// Takes no recipient object, so CharCode, GUID and the other new-exchange fields stay null
        /// or default. CharCode is then looked up later by GetSpecOpBlock.
        /// </summary>
        public ReadyForCryptDoc Add(byte[] data, MailHeader header, List<byte[]> certList, string edrpou, string dept, string fileName, string specOpFileName, string answerId, bool usePostamt,
            MailAddrType addrType, bool useCades, bool isFinalAnsw, string portalCode)
        {

            ReadyForCryptDoc res = new ReadyForCryptDoc()
            {
                Data = data,
                Header = header,
                RcpCertList = certList,
                RcvEDRPOU = edrpou,
                RcvDept = dept,
                FileName = fileName,
                SpecOpFileName = specOpFileName,
                AnswerId = answerId,
                UsePostamt = usePostamt,
                AddrType = addrType,
                UseCades = useCades,
                FinalAnsw = isFinalAnsw,
                PortalCode = portalCode
            };
            this.Add(res);
            return res;
        }


        /// <summary>
        /// Scans from the end, so it returns the most recently added match, or null when there is
        /// none. The comparison is ordinal and case-sensitive, and a null fileName matches an entry
        /// whose FileName is null.
        /// </summary>
        public ReadyForCryptDoc FindByFileName(string fileName, MailAddrType addrType)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                var item = this[i];
                // The address-type match works in one direction only: a SpecOpXchg query accepts
                // SpecOpWebXchg entries, but a SpecOpWebXchg query does not accept SpecOpXchg
                // entries.
                if (item.AddrType == addrType ||
                    (addrType == MailAddrType.SpecOpXchg &&
                    item.AddrType == MailAddrType.SpecOpWebXchg))
                {
                    if (String.CompareOrdinal(item.FileName, fileName) == 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns a new list that holds the same entry objects in reverse insertion order. It is
        /// empty, never null, when nothing matches.
        /// </summary>
        public ReadyForCryptDocList FindMultiByFileName(string fileName, MailAddrType addrType)
        {
            ReadyForCryptDocList res = new ReadyForCryptDocList();
            for (int i = this.Count - 1; i >= 0; i--)
            {
                var item = this[i];
                if (item.AddrType == addrType ||
                    (addrType == MailAddrType.SpecOpXchg &&
                    item.AddrType == MailAddrType.SpecOpWebXchg))
                {
                    if (String.CompareOrdinal(item.FileName, fileName) == 0)
                    {
                        res.Add(item);
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// Same scan as FindByFileName, but matching on CardCode, so the newest entry with that
        /// code wins.
        /// </summary>
        public ReadyForCryptDoc FindByCardCode(long cardCode, MailAddrType addrType)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                var item = this[i];
                if (item.AddrType == addrType ||
                    (addrType == MailAddrType.SpecOpXchg &&
                    item.AddrType == MailAddrType.SpecOpWebXchg))
                {
                    if (item.CardCode == cardCode)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every entry with this card code into a new list, newest first, using the same
        /// address-type rule as the other finders.
        /// </summary>
        public ReadyForCryptDocList FindMultiByCardCode(long cardCode, MailAddrType addrType)
        {
            ReadyForCryptDocList res = new ReadyForCryptDocList();
            for (int i = this.Count - 1; i >= 0; i--)
            {
                var item = this[i];
                if (item.AddrType == addrType ||
                    (addrType == MailAddrType.SpecOpXchg &&
                    item.AddrType == MailAddrType.SpecOpWebXchg))
                {
                    if (item.CardCode == cardCode)
                    {
                        res.Add(item);
                    }
                }
            }
            return res;
        }
    }
}
