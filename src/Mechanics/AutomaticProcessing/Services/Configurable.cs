/*
 * Reports whether the organisation's existing detached context holds any cached keys; if no
 * context exists, it reports false.
 */
using System;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    internal class Configurable : MarshalByRefObject, IConfigurable
    {
        public bool AreKeysUploaded(long idOrg)
        {
            CtxDetached ctx = CtxDetached.GetExistingInstance(idOrg);
            return ctx != null && ctx.KeysCache.Count > 0;
        }
    }
}
