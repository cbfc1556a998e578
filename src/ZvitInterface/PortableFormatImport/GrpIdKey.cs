using System;

namespace ZvitInterface.PortableFormatImport
{
    /// <summary>
    /// Files of a portable-format import that belong together: the same organisation, export date and group.
    /// </summary>
    [Serializable]
    public class GrpIdKey
    {
        public string FirmEdrpou { get; set; }
        public string FirmDept { get; set; }
        public DateTime ExpDate { get; set; }
        public long GrpId { get; set; }

        public override bool Equals(object obj)
        {
            return obj is GrpIdKey other && FirmEdrpou == other.FirmEdrpou && FirmDept == other.FirmDept
                && ExpDate == other.ExpDate && GrpId == other.GrpId;
        }

        public override int GetHashCode()
        {
            return (FirmEdrpou ?? string.Empty).GetHashCode() ^ (FirmDept ?? string.Empty).GetHashCode() ^ ExpDate.GetHashCode() ^ GrpId.GetHashCode();
        }
    }
}
