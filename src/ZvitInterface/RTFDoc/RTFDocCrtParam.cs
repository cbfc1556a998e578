using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// What a new RTF document is created with: organisation, user, template and its owner, period and
    /// the creation steps.
    /// </summary>
    [Serializable]
    public class RTFDocCrtParam
    {
        /// <summary>Organisations whose templates are the program's own (global) ones.</summary>
        public static readonly List<string> USCOrgEdrpou = new List<string> { "36048094" };

        public long IDOrg { get; set; }
        public string OrgEDRPOU { get; set; }
        public long CrtUserId { get; set; }
        public string CharCode { get; set; }
        /// <summary>GUID of the template.</summary>
        public string Guid { get; set; }
        /// <summary>EDRPOU of the template's owner.</summary>
        public string GlobalEdrpou { get; set; }
        public bool IsUserTmpl { get; set; }
        /// <summary>Give the new document a GUID of its own.</summary>
        public bool GenGUID { get; set; }
        public bool DisableDocNumSetting { get; set; }
        public DateTime PerDate { get; set; }
        public double CtrlSum { get; set; }
        public RTFDocPart _RtfDocPart { get; set; }
    }
}
