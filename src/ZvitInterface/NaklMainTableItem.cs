using System;

namespace ZvitInterface
{
    /// <summary>
    /// A tax invoice as a row of the invoice journal: card, form, period, both parties, sums and statuses.
    /// </summary>
    [Serializable]
    public class NaklMainTableItem
    {
        public long CardCode { get; set; }
        public long FormCode { get; set; }
        public string CHARCODE { get; set; }
        public string DocName { get; set; }
        public DateTime? DocDate { get; set; }
        public DateTime PERDATE { get; set; }
        public EPeriodType PERTYPE { get; set; }
        /// <summary>0: an issued invoice, otherwise a received one.</summary>
        public int NAKL_TYPE { get; set; }
        public NaklMoveType NaklType { get; set; }
        public NaklProcSpeciality ProcType { get; set; }
        public int NAKL_N2_12 { get; set; }
        public int? N12 { get; set; }

        public string FirmEdrpou { get; set; }
        public string FirmIPN { get; set; }
        public string FirmName { get; set; }
        public string DEPT_POK { get; set; }
        public string PartnerEdrpou { get; set; }
        public string PartnerIpn { get; set; }
        public string PartnerName { get; set; }
        public string PartnerDept { get; set; }
        public string ResolvedPartnerEdrpou { get; set; }
        public string Addr { get; set; }
        public string Phone { get; set; }
        public string ResponsiblePerson { get; set; }

        public decimal DocSum { get; set; }
        public decimal DocSumPdv { get; set; }
        public double A6_7 { get; set; }
        public double A6_8 { get; set; }
        public double A7_7 { get; set; }
        public double A7_8 { get; set; }

        public DocSendStt SendStt { get; set; }
        public DocStatus Status { get; set; }
        /// <summary>Status of sending to the tax service (a NaklStatus value).</summary>
        public int? SEND_DPA { get; set; }
        /// <summary>Status of sending to the partner (a NaklStatus value).</summary>
        public int? SEND_PERSON { get; set; }
        /// <summary>Registration flag in the register of tax invoices (ERPN); 0: not set.</summary>
        public int ErpnFlg { get; set; }
        public int SendMain { get; set; }
        public MailAddrType Sender { get; set; }
        public IgnoreRouteType IgnoreRoute { get; set; }
        public PartnerCheckDocResult CheckPartnerResult { get; set; }
        public PartnerCheckDocResult PartnerCheckDocResultCur { get; set; }
        public RefBookUpdateError Error { get; set; }
        /// <summary>The responsible person's signature check failed.</summary>
        public bool RPError { get; set; }
    }
}
