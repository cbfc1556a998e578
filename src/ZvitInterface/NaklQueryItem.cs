using System;

namespace ZvitInterface
{
    /// <summary>
    /// A tax invoice named in a query of the tax service.
    /// </summary>
    [Serializable]
    public class NaklQueryItem
    {
        public long NaklCode { get; set; }
        /// <summary>Card of the query; 0: none.</summary>
        public long GovQryCode { get; set; }
        /// <summary>The invoice is named as an addition to the query.</summary>
        public bool IsAddition { get; set; }
    }
}
