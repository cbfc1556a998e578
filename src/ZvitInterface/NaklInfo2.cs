using System;

namespace ZvitInterface
{
    /// <summary>
    /// Properties of a tax invoice that decide what may be done with it.
    /// </summary>
    [Serializable]
    public class NaklInfo2
    {
        /// <summary>Status of sending to the tax service (a NaklStatus value).</summary>
        public int SendDPA { get; set; }
        /// <summary>Status of sending to the partner (a NaklStatus value).</summary>
        public int SendPerson { get; set; }
        public IgnoreRouteType IgnoreRoute { get; set; }
        /// <summary>The invoice is registered by the buyer.</summary>
        public bool RegisteringByBuyer { get; set; }
        /// <summary>An adjustment (appendix 2) that lowers the sums.</summary>
        public bool MinusDod2 { get; set; }
    }
}
