using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface.DocFlow;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// A primary (RTF) document as the sending and automatic-processing code sees it: card, template,
    /// counterparty, statuses, route position and the contacts its link goes to.
    /// </summary>
    [Serializable]
    public class PrimaryDocInfo : ZvitShared.Mechanics.ISendRecipient
    {
        public long Code { get; set; }
        public long FormCode { get; set; }
        public string CharCode { get; set; }
        public string GUID { get; set; }
        public string DocName { get; set; }
        public string FullName { get; set; }
        public string DocNum { get; set; }
        public DateTime? DocDate { get; set; }
        public string DocId { get; set; }
        public string OutId { get; set; }
        public string GrpId { get; set; }
        /// <summary>Kind of special document (an SDoc value).</summary>
        public short SDoc { get; set; }
        public string OWNEREDRPOU { get; set; }
        public RTFDocRoute RtfRoute { get; set; }
        public bool HasInternalData { get; set; }

        public string Edrpou { get; set; }
        public string Dept { get; set; }
        public string INN { get; set; }
        public string DocPtnName { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string ContactEmail { get; set; }

        public DocSendStt SendStt { get; set; }
        public NaklStatus? SendDPAStatus { get; set; }
        public NaklProcSpeciality ProcSpec { get; set; }
        public NaklStatus? SendPersonStatus { get; set; }
        public DFXchgCode? XChgCode { get; set; }
        public PartnerCheckDocResult CheckPartnerResult { get; set; }
        public RepDS.DOCSIGNDataTable DocSignTable { get; set; }
        public string ErrorText { get; set; }

        /// <summary>Position of the own side in the route; -1: the document has no route.</summary>
        public int CurrentPosition { get; set; } = -1;
        public bool Multisided { get; set; }
        /// <summary>2: an incoming document is sent back to its side.</summary>
        public int SideSign { get; set; }
        public bool OnlyHref { get; set; }
        public bool ExpressNotif { get; set; }
        public string DocUrl { get; set; }
        public List<SpecOpWebDocContact> DocSendContacts { get; set; }
        public string PortalCode { get; set; }
        public int SendMain { get; set; }
        public string WarnMessage { get; set; }

        /// <summary>The counterparty of the document.</summary>
        public PartnerInfo GetPartnerInfo()
        {
            var info = new PartnerInfo(Edrpou, INN)
            {
                Dept = Dept,
                CardCode = Code,
                FormCode = FormCode,
                DocDate = DocDate,
                OnlyHref = OnlyHref,
                DocCheckResult = CheckPartnerResult
            };
            if (DocPtnName != null)
                info[PartnerField.Name] = DocPtnName;
            if (Address != null)
                info[PartnerField.Address] = Address;
            if (Phone != null)
                info[PartnerField.Phone] = Phone;
            return info;
        }
    }
}
