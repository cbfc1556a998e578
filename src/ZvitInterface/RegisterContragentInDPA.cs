using System;

namespace ZvitInterface
{
    /// <summary>
    /// Checking counterparties in the register of VAT payers: the rows asked and the rows answered.
    /// </summary>
    public static class RegisterContragentInDPA
    {
        /// <summary>A counterparty to check: its tax number (INN) and EDRPOU.</summary>
        [Serializable]
        public class RegVATReqRow
        {
            public string INN { get; set; }
            public string EDRPOU { get; set; }
        }

        /// <summary>What the register holds for a checked counterparty.</summary>
        [Serializable]
        public class RegVATActualRow
        {
            public string INN { get; set; }
            public string EDRPOU { get; set; }
            public string Name { get; set; }
            public DateTime dtBeg { get; set; }
            /// <summary>End of the registration; DateTime.MinValue: still registered.</summary>
            public DateTime dtEnd { get; set; }
        }
    }
}
