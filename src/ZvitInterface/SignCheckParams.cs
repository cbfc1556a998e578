using System;

namespace ZvitInterface
{
    /// <summary>
    /// How signatures are checked: against revocation lists and / or by OCSP.
    /// </summary>
    [Serializable]
    public class SignCheckParams
    {
        public bool CheckByCRL { get; set; }
        public bool CheckByOCSP { get; set; }
    }
}
