using System;

namespace ZvitInterface.ExeCryptor
{
    /// <summary>
    /// A partner organisation of a financial-statements (IFRS) licence: its EDRPOU, licence key and kind.
    /// </summary>
    [Serializable]
    public class PartnerIfrsInfo
    {
        public string PtnEdrpou { get; set; }
        public string EdrpouChild { get; set; }
        public string License { get; set; }
        /// <summary>A WhatOrg value.</summary>
        public int OrgType { get; set; }
    }
}
