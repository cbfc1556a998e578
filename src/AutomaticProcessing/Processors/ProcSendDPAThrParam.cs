/*
 * Carries the documents, mail server row and DontChangeStatuses flag for a sending thread, beside
 * the base parameter fields.
 */
namespace ZvitShared.AutomaticProcessing.Processors {
    internal class ProcSendDPAThrParam : ProcSendThrParamBase {
        public ZvitInterface.RTFDoc.PrimaryDocInfoList Docs;
        public ZvitData.MailAddrBookDS.MAILSERVERSRow MailSettings { get; set; }
        public bool DontChangeStatuses { get; set; }
    }
}
