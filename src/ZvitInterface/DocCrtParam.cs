using System;

namespace ZvitInterface
{
    /// <summary>
    /// What a new report card is created with: organisation, user, form and period.
    /// </summary>
    [Serializable]
    public class DocCrtParam
    {
        public long IDOrg { get; set; }
        public string OrgEDRPOU { get; set; }
        public long CrtUserId { get; set; }
        public long FormCode { get; set; }
        public DateTime PerDate { get; set; }
        public EPeriodType PerType { get; set; }
        public DocMoveType MoveType { get; set; }
    }
}
