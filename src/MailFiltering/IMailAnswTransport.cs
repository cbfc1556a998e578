/*
 * Describes a transport for sending answer receipts by mail. It exposes certificate data, a
 * string-keyed table of ManualResetEvent handles, and a pair of calls that wait on and complete
 * processing for a file name.
 */
using System.Collections.Generic;
using System.Threading;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;

namespace ZvitShared.MailFiltering
{
    public interface IMailAnswTransport
    {
        CertSk OrgEncipherCertSk { get; }
        UAExtCertInfo? NonStampSertInfo { get; set; }
        byte[] EncipherCert { get; }
        /// <summary>
        /// Each overload adds parameters to the one before, and the MailAnswKvtData overload takes
        /// a single data object instead.
        /// </summary>
        void SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType, bool multisided, long cardCode);
        void SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType, bool multisided, long cardCode, string subject);
        void SendAnswKvt(string email, string fileName, byte[] data, MailAddrType addrType, bool multisided, long cardCode, string subject, DocSendStt? sendStt, string rcv_edrpou, string rcv_dept);
        void SendAnswKvt(MailAnswKvtData data);
        /// <summary>
        /// A ManualResetEvent, once set, releases every waiting thread until it is reset.
        /// </summary>
        Dictionary<string, ManualResetEvent> SyncEvents { get; }
        void WaitMessageProcessed(string fileName);
        void MessageProcessingCompleted(string fileName);
        List<UAExtCertInfo> SignCertList { get; }
        IsolatedProcessing.Message IsolatedMessage { get; }
        TTransHd? SoHeader { get; }
    }
}
