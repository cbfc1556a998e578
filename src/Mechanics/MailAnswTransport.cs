/*
 * Sends response data for an incoming message back through the channel that message came in on,
 * and keeps threads from processing the same block at once. One instance holds the incoming
 * message's context: the operator header, exchange mode, enciphering certificate, isolated message
 * and the caller's block-event dictionary. SendAnswKvt may wrap the data with MakeBlock using that
 * header. It then queues the result on the isolated message, writes it to an exchange folder,
 * sends it through the operator interface, or mails it on a worker thread. WaitMessageProcessed
 * and MessageProcessingCompleted are meant to be called as a pair around the work on one block id.
 * SendingMsgCounters counts sent messages and reports progress through an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Config;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Services;
using ZvitShared.GUIDispatchers;

namespace ZvitShared.Mechanics
{
    using DMF.Config;
    using MailFiltering;
    using static MailFiltering.IsolatedProcessing;

    /// <summary>
    /// Holds everything about one incoming message that a response needs. The constructor sets all
    /// the state, except NonStampSertInfo, which has a setter, and the header SUBJECT, which
    /// SendAnswKvt overwrites.
    /// </summary>
    class MailAnswTransport : IMailAnswTransport
    {
        private IZMail _MailIntf;
        private SpecOpUse _SoUse;
        private string _SoAddr;
        private string _SoEmail;
        private ISpecOp _OpIntf;
        private TTransHd _SoHeader;
        private bool _FromSO;
        private CertSk _OrgEncipherCertSk;
        private byte[] _EncipherSenderCert;
        private MailXchgMode _MailXchgMode;
        private string _XchgFolderOut;
        private UAExtCertInfo? _NonStampSertInfo;
        /// <summary>
        /// Maps a block id to the event of the thread that currently holds that block. The
        /// dictionary comes from the caller and is only touched under a lock on the
        /// MailAnswTransport type, so transports on different threads can share it.
        /// </summary>
        private Dictionary<string, System.Threading.ManualResetEvent> _SyncEvents;
        /// <summary>
        /// This thread's own event, registered when it claims a block. When it is null,
        /// WaitMessageProcessed and MessageProcessingCompleted both return at once.
        /// </summary>
        private System.Threading.ManualResetEvent _ThreadSyncEvent;
        private List<UAExtCertInfo> _SignCertList;
        private bool _IsBackground;
        private Ctx _Ctx;

        private MailFiltering.IsolatedProcessing.Message _IsolatedMessage;
        public MailFiltering.IsolatedProcessing.Message IsolatedMessage
        {
            get
            {
                return _IsolatedMessage;
            }
        }
        private bool IsBackground
        {
            get
            {
                return _IsBackground;
            }
        }

        /// <summary>
        /// Stores the arguments as given, without validation or copying. Passing a null
        /// threadSyncEvent turns off block synchronisation for this instance.
        /// </summary>
        public MailAnswTransport(Ctx context, IZMail mailIntf, SpecOpUse sdoUse, string soAddr, string soEmail,
            ISpecOp opIntf, TTransHd hd, bool fromSO, CertSk orgEnciptherCert, byte[] encipherCert,
            MailXchgMode mailXchgMode, string xchgFolderOut,
            UAExtCertInfo? nonStampCertInfo,
            Dictionary<string, System.Threading.ManualResetEvent> syncEvents, System.Threading.ManualResetEvent threadSyncEvent,
            List<UAExtCertInfo> signCertList, bool isBackground, MailFiltering.IsolatedProcessing.Message isolatedMessage)
        {
            _Ctx = context;
            _MailIntf = mailIntf;
            _SoUse = sdoUse;
            _SoAddr = soAddr;
            _SoEmail = soEmail;
            _OpIntf = opIntf;
            _SoHeader = hd;
            _FromSO = fromSO;
            _OrgEncipherCertSk = orgEnciptherCert;
            _EncipherSenderCert = encipherCert;
            _MailXchgMode = mailXchgMode;
            _XchgFolderOut = xchgFolderOut;
            _NonStampSertInfo = nonStampCertInfo;
            _SyncEvents = syncEvents;
            _ThreadSyncEvent = threadSyncEvent;
            _SignCertList = signCertList;
            _IsBackground = isBackground;
            _IsolatedMessage = isolatedMessage;
        }

        public byte[] EncipherCert
        {
            get { return _EncipherSenderCert; }
        }
        public CertSk OrgEncipherCertSk
        {
            get { return _OrgEncipherCertSk; }
        }

        public Dictionary<string, ManualResetEvent> SyncEvents
        {
            get
            {
                return _SyncEvents;
            }
        }

        /// <summary>
        /// Returns null when fromSO was false, so callers can tell whether the stored header
        /// belongs to the incoming message.
        /// </summary>
        public TTransHd? SoHeader
        {
            get
            {
                if (!_FromSO)
                    return null;
                TTransHd result = _SoHeader;
                return result;
            }
        }

        /// <summary>
        /// Reads FILENAME whatever fromSO is. SendAnswKvt treats an empty FILENAME as no operator
        /// header and sends the data without MakeBlock.
        /// </summary>
        public string SpecOpFileName
        {
            get
            {
                return _SoHeader.FILENAME;
            }
        }

        /// <summary>
        /// Claims blockId for the calling thread, under a lock shared by all instances. If no event
        /// is registered for the id, the thread's own event is added and reset, and the loop ends
        /// because TryGetValue left mre null. Otherwise the thread waits on the owner's event and
        /// tries again. Example: thread A claims "B1"; thread B finds A's event and blocks until A
        /// calls MessageProcessingCompleted("B1"), then loops and registers its own event. Every
        /// successful claim needs a matching completion call, or later callers for that id never
        /// wake.
        /// </summary>
        public void WaitMessageProcessed(string blockId)
        {
            if (_ThreadSyncEvent == null)
                return;

            ManualResetEvent mre = null;

            do
            {
                lock (typeof(MailAnswTransport))
                {
                    if (!_SyncEvents.TryGetValue(blockId, out mre))
                    {
                        _SyncEvents.Add(blockId, _ThreadSyncEvent);
                        // Reset leaves the event unsignalled, so threads that find it later block
                        // until completion sets it.
                        _ThreadSyncEvent.Reset();
                    }
                }

                if (mre != null)
                {
                    // The wait happens outside the lock so that the owner can enter
                    // MessageProcessingCompleted and set the event.
                    mre.WaitOne();
                }
            } while (mre != null);
        }

        /// <summary>
        /// Releases blockId by removing its entry and setting the event, which wakes every thread
        /// waiting on it. The woken threads re-run the claim loop, and the first to take the lock
        /// becomes the new owner. An id that is not registered is ignored.
        /// </summary>
        public void MessageProcessingCompleted(string blockId)
        {
            if (_ThreadSyncEvent == null)
                return;
            lock (typeof(MailAnswTransport))
            {
                ManualResetEvent mre;
                if (_SyncEvents.TryGetValue(blockId, out mre))
                {
                    _SyncEvents.Remove(blockId);
                    mre.Set();
                }
            }
        }

        public UAExtCertInfo? NonStampSertInfo
        {
            get { return _NonStampSertInfo; }
            set { _NonStampSertInfo = value; }
        }

        public List<UAExtCertInfo> SignCertList
        {
            get
            {
                return _SignCertList;
            }
        }

        //
        // IMailAnswTransport members
        //

        void IMailAnswTransport.SendAnswKvt(MailAnswKvtData data)
        {
            (this as IMailAnswTransport).SendAnswKvt(
                data.EMail, data.FileName, data.Data, data.AddrType,
                data.Multisided, data.CardCode,
                data.Subject, data.SendStt, data.Rcv_Edrpou, data.Rcv_Dept);
        }

        /// <summary>
        /// Forwards with no subject, send status or receiver override. In the full overload, the
        /// receiver EDRPOU and DEPT then fall back to the incoming header's values.
        /// </summary>
        void IMailAnswTransport.SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType,
                                            bool multisided, long cardCode)
        {
            (this as IMailAnswTransport).SendAnswKvt(
                email, fileName, data, addrType, multisided,
                cardCode, null, null, null, null);
        }

        void IMailAnswTransport.SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType,
                                            bool multisided, long cardCode, string subject)
        {
            (this as IMailAnswTransport).SendAnswKvt(
                email, fileName, data, addrType, multisided,
                cardCode, subject, null, null, null);
        }

        /// <summary>
        /// Builds outData and sends it by exactly one route. Failure handling differs by route: a
        /// MakeBlock failure throws, and operator-interface exceptions are logged and rethrown.
        /// Operator error codes and mail-thread failures are only shown in a message box or logged.
        /// </summary>
        void IMailAnswTransport.SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType,
            bool multisided, long cardCode, string subject, DocSendStt? sendStt, string rcv_edrpou, string rcv_dept)
        {
            DMF.Config.DMFEnvironment.GetObject<ISpecOp>();
            byte[] outData;
            string resMessage;
            IReps reps = DMF.Config.DMFEnvironment.GetObject<IReps>();
            IGlobalConfig gCfg = ObjHelper.GetGlobalConfig;

            // The subject argument replaces the stored header's SUBJECT even when it is null, and
            // the change remains visible later through SoHeader.
            _SoHeader.SUBJECT = subject;

            // Last stored version for the card. A value of 0 or less means VER_DATA is not set and
            // the missing-version logging below does not run.
            long verData = reps.GetSdoLastVer(cardCode);

            // The data is wrapped only when the operator is used for mail and the incoming header
            // names a file; otherwise the raw data goes out unchanged.
            if (_SoUse != SpecOpUse.NoUseMail && !String.IsNullOrEmpty(_SoHeader.FILENAME))
            {
                // Document type 33 is used for multisided exchanges and 3 otherwise.
                TTransHd hd = Mailer.GetDefaultTransHd(_Ctx, multisided ? 33 : 3);
                // When REQ_DCTP is 1 or the exchange is multisided, the receiver is the rcv_edrpou
                // argument, or the incoming EDRPOU if that is null; otherwise it is the incoming
                // RCV_EDRPOU. Example: REQ_DCTP 0 and not multisided gives the header's RCV_EDRPOU
                // and ignores the argument. DEPT below follows the same rule.
                hd.RCV_EDRPOU = _SoHeader.REQ_DCTP == 1 || multisided ? rcv_edrpou ?? _SoHeader.EDRPOU : _SoHeader.RCV_EDRPOU;
                hd.RCV_DEPT = _SoHeader.REQ_DCTP == 1 || multisided ? rcv_dept ?? _SoHeader.DEPT : _SoHeader.RCV_DEPT;
                hd.FILENAME = _SoHeader.FILENAME;
                // ANSWERID carries the response file name while FILENAME keeps the incoming one,
                // so the header holds both.
                hd.ANSWERID = fileName;
                hd.ANSW_STT = 1;
                hd.SUBJECT = _SoHeader.SUBJECT;
                hd.PortalCode = _SoHeader.PortalCode;
                if (verData > 0 && _Ctx.NewSdoXchg)
                    hd.VER_DATA = verData;

                // With no subject from either the argument or the header, the value is taken from
                // a SUBJECT= line inside the response data.
                if (String.IsNullOrEmpty(hd.SUBJECT))
                {
                    string s = GetHeaderValueByName("SUBJECT", data);
                    if (s != null)
                        hd.SUBJECT = s;
                }

                // The sender name is read from the data only when the header's DOC_TYPE is 3.
                if (hd.DOC_TYPE == 3)
                {
                    string s = GetHeaderValueByName("SND_NAME", data);
                    if (s != null)
                        hd.SND_NAME = s;
                }

                // In isolated processing, the raw data and prepared header are queued on the
                // isolated message and the method returns, so MakeBlock and every delivery route
                // below are skipped.
                if (_IsolatedMessage != null)
                {
                    _IsolatedMessage.AddResponse(
                        new MailFiltering.IsolatedProcessing.Response()
                        {
                            Message = data,
                            SpecOpHeader = hd,
                            ReceiverType = RcvMethod.SpecOp,
                            CardCode = cardCode
                        }
                    );
                    return;
                }
                else
                {
                    // Any non-zero MakeBlock result aborts the send with an exception.
                    if (SpecOpLikeHandler.MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages, hd,
                                      ((CertInfo)_OrgEncipherCertSk).Cert, _OrgEncipherCertSk.Sk, _OrgEncipherCertSk.Token,
                                      _OrgEncipherCertSk.Pwd, data, null, out outData) != 0)
                        throw new Exception("MakeBlock fail");
                }
            }
            else
                outData = data;

            // Exchange-folder mode only writes a file. The recipient is the operator email when
            // the operator interface is used directly or the operator header applies; otherwise it
            // is the email argument.
            if (_MailXchgMode == MailXchgMode.ExchgFolder)
            {
                string rId;
                if (_SoUse == SpecOpUse.YesUseDirect && _OpIntf != null)
                    rId = _SoEmail;
                else if (!String.IsNullOrEmpty(_SoHeader.FILENAME) && _SoUse != SpecOpUse.NoUseMail)
                    rId = _SoEmail;
                else
                    rId = email;

                Mailer.WriteMessageToFolder(fileName, rId, outData, _XchgFolderOut, null);
            }
            else
            {
                if (_SoUse == SpecOpUse.YesUseDirect && _OpIntf != null)
                {
                    int intRes = 0;
                    long sV = 0;
                    try
                    {
                        // Sends the block with a signed id of the firm. sV receives a version
                        // value, which is stored for the card below.
                        intRes = _OpIntf.SendBlockVer(_Ctx.IdUser, _SoAddr,
                            SpecOpLikeHandler.MakeSignedId(_Ctx.FirmEDRPOU, _Ctx.FirmDept,
                                                           ((CertInfo)_OrgEncipherCertSk).Cert, _OrgEncipherCertSk.Sk,
                                                           _OrgEncipherCertSk.Token, _OrgEncipherCertSk.Pwd,
                                                           _OpIntf),
                        outData,
                        out resMessage, out sV);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("MailAnswTransport.SendAnswKvt", ex);
                        throw;
                    }
                    finally
                    {
                        // Runs even when SendBlockVer throws. It logs when a version was expected
                        // (verData > 0, NewSdoXchg set and cardCode > 0) but sV came back as 0.
                        if (verData > 0 && _Ctx.NewSdoXchg && sV == 0 && cardCode > 0)
                            Logger.LogError("MailAnswTransport.SendAnswKvt", "Not SetSdoLastVer");
                    }

                    // This one result code counts as success for card-bound messages whose send
                    // status is null, Corrected or SendErr. For any other status it stays an
                    // error, and resMessage is replaced with a resource text.
                    if (intRes == unchecked((int)0x83000050))
                    {
                        if (cardCode > 0 && (sendStt == null 
                                                || sendStt.Value == DocSendStt.Corrected 
                                                || sendStt.Value == DocSendStt.SendErr))
                            intRes = 0;
                        else
                            resMessage = RTFDocRes.RTFRplResErrOldVer;
                    }

                    // Any result with the top bit set is an error, because intRes widens to long
                    // with sign extension and so every negative int matches. 0x83000050 is
                    // negative as an int, so it lands here unless it was reset to 0 above.
                    if ((intRes & 0x80000000L) != 0)
                    {
                        if (!_IsBackground)
                            MsgBox.Show(String.Format(MailResource.ErrSendMail, resMessage), gCfg.PrgName,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        else
                            Logger.LogError("MailAnswTransport.SendAnswKvt", String.Format(MailResource.ErrSendMail, resMessage));
                    }
                    else if (sV != 0 && cardCode > 0)
                    {
                        // Storing the returned version lets the next send for this card put it
                        // into VER_DATA through GetSdoLastVer.
                        reps.SetSdoLastVer(cardCode, sV);
                    }
                    else if (verData > 0 && _Ctx.NewSdoXchg && sV == 0 && cardCode > 0)
                    {
                        Logger.LogError("MailAnswTransport.SendAnswKvt", "Not SetSdoLastVer");
                    }
                }
                else
                {
                    // An isolated message seen here means the wrap branch did not run, because
                    // that branch returns, so data equals outData. The response is queued instead
                    // of mailed, and the receiver type comes from addrType.
                    if (_IsolatedMessage != null)
                    {
                        _IsolatedMessage.AddResponse(
                            new MailFiltering.IsolatedProcessing.Response()
                            {
                                Message = data,
                                Recipient = new Mailer.SendRecipient() { eMail = email, fileName = fileName },
                                ReceiverType = (addrType == MailAddrType.OrgMail) ? RcvMethod.Mail : RcvMethod.SpecOp,
                                CardCode = cardCode
                            }
                        );
                    }
                    else
                    {
                        try
                        {
                            int? interval = gCfg.CheckWebGtInterval;
                            // The web-gate interval defaults to 0 when it is not configured.
                            SendThParams tp = new SendThParams(interval.HasValue ? interval.Value : 0);
                            // Sending runs on a separate Mailer thread, while this thread polls
                            // Join every 100 ms and calls DoEvents so that the UI keeps processing
                            // messages. Results come back in tp.Error and tp.ErrMessage.
                            System.Threading.Thread t = new System.Threading.Thread(new Mailer(_Ctx).SendThProc);
                            tp.MailIntf = _MailIntf;
                            tp.Data = outData;
                            // Same recipient rule as the folder route, minus the direct-interface
                            // case, which never reaches this branch.
                            if (!String.IsNullOrEmpty(_SoHeader.FILENAME) && _SoUse != SpecOpUse.NoUseMail)
                                tp.EMail = _SoEmail;
                            else
                                tp.EMail = email;
                            tp.FileName = fileName;
                            t.Start(tp);
                            while (!t.Join(100))
                                _Ctx.DoEvents();
                            if (tp.Error)
                            {
                                if (!_IsBackground)
                                    MsgBox.Show(String.Format(MailResource.ErrSendMail, tp.ErrMessage),
                                        gCfg.PrgName,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                else
                                    Logger.LogError("MailAnswTransport.SendAnswKvt", tp.ErrMessage);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures on this route, including thread start errors, are reported
                            // but not rethrown, unlike the direct operator route.
                            if (!_IsBackground)
                                MsgBox.Show(String.Format(MailResource.ErrSendMail, ex.Message),
                                    gCfg.PrgName,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                            else
                                Logger.LogException("MailAnswTransport.SendAnswKvt", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the data as Windows-1251 and splits it on CRLF, dropping empty lines. It returns
        /// the text between the first and second '=' of the last line starting with name, so
        /// "SUBJECT=abc" gives "abc". Returns null when no line matches. Any exception, such as a
        /// matching line without '=', is swallowed and the value found before it is returned.
        /// </summary>
        private string GetHeaderValueByName(string name, byte[] data)
        {
            string res = null;

            try
            {
                Encoding codePage = Encoding.GetEncoding("Windows-1251");
                string[] org = codePage.GetString(data).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in org)
                {
                    if (s.StartsWith(name))
                    {
                        res = s.Split('=')[1];
                    }
                }
            }
            catch { }

            return res;
        }
    }

    /// <summary>
    /// Счетчики отправленых сообщений.
    /// </summary>
    public class SendingMsgCounters
    {
        /// <summary>
        /// Событие отправки сообщения
        /// </summary>
        /// <param name="allCnt">Количество отправляемых сообщений</param>
        /// <param name="curMsg">Текущий номер сообщения. Если curMsg == 0 то процедура отправки заврешена.</param>
        public delegate void MessageSendHandler(int allCnt, int curMsg);
        /// <summary>
        /// Raised from Inc with the total count and the current count.
        /// </summary>
        public event MessageSendHandler MessageSent;

        int _CurMsg = 0;

        /// <summary>
        /// Количество отправляемых сообщений
        /// </summary>
        public int AllMsgCnt { get; set; }

        /// <summary>
        /// Инкерментировать CurMsg и вызвать событие MessageSent
        /// </summary>
        public void Inc()
        {
            // Interlocked.Increment keeps increments from several threads from being lost; the
            // handler runs only when one is subscribed.
            System.Threading.Interlocked.Increment(ref _CurMsg);
            if (MessageSent != null)
                MessageSent(AllMsgCnt, _CurMsg);
        }
    }
}
