/*
 * Defines a pluggable mail processor. It receives a context, begin and end calls with a receive
 * protocol, and each message with its raw and document bodies plus an answer transport. It also
 * receives an after-send notice and the full list of processors.
 */
using System.Collections.Generic;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.Helpers;

namespace ZvitShared.MailFiltering
{
    public interface IMailProcessor
    {
        void Init(Ctx context);
        void BeginProcess(IMailReceivePrt mailProto);
        void EndProcess(IMailReceivePrt mailProto);
        long ProcessMessage(ZMailFile mf, string dataFileName, ExchangeMsgWay exchangeMsgWay, MailHeader header, byte[] body, byte[] docBody, IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage);
        void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg);
        void SetListMailProcessor(List<IMailProcessor> ListMailProcessor);
    }
}
