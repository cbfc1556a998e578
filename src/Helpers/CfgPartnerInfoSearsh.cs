/*
 * Keeps the context passed to its constructor, and its partner-property download ignores the given
 * codes and returns a new empty list.
 */
using System.Collections.Generic;
using ZvitInterface;
using DMF.Config;

namespace ZvitShared.Helpers
{
    public class CfgPartnerInfoSearsh
    {
        private Ctx _Ctx;

        public CfgPartnerInfoSearsh(Ctx context)
        {
            _Ctx = context;
        }

        public List<Dictionary<string, string>> DownloadPartnerProp(List<string> lstEDRPOU)
        {
            return new List<Dictionary<string, string>>();
        }
    }
}
