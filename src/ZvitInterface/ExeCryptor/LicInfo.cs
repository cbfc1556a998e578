using System;
using System.Collections.Generic;

namespace ZvitInterface.ExeCryptor
{
    /// <summary>
    /// What a licence key grants: its organisation, the corporate keys it covers and the subsystems'
    /// end dates.
    /// </summary>
    [Serializable]
    public class LicInfo
    {
        public string EDRPOU { get; set; }
        /// <summary>The licence is within its dates.</summary>
        public bool IsDateValid { get; set; }
        public List<LicInfo> CorpKeys { get; set; }
        /// <summary>End date of each licensed subsystem.</summary>
        public Dictionary<SubSystems, DateTime> SubSysEndDates { get; set; } = new Dictionary<SubSystems, DateTime>();

        /// <summary>The latest end date of the licensed subsystems among <paramref name="subSystems"/>; DateTime.MinValue: none is licensed.</summary>
        public DateTime GetAssocSubSysEndDate(SubSystems subSystems)
        {
            DateTime end = DateTime.MinValue;
            foreach (var item in SubSysEndDates)
                if ((item.Key & subSystems) != 0 && item.Value > end)
                    end = item.Value;
            return end;
        }
    }
}
