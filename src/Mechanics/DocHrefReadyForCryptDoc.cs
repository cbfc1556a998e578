/*
 * Adds sender identifiers to the base ready-for-crypt document. Clone makes a shallow copy, so any
 * reference-type members stay shared with the original.
 */
using ZvitInterface;

namespace ZvitShared.Mechanics
{
    public class DocHrefReadyForCryptDoc : ZvitShared.Helpers.ReadyForCryptDoc
    {
        public string SndEdrpou { get; set; }

        public string SndDept { get; set; }

        public string SndName { get; set; }

        public override object Clone()
        {
            return MemberwiseClone();
        }
    }
}
