/*
 * An exception with a formatted message that also carries the firm code and user id it concerns,
 * both set only by the constructor.
 */
using System;

namespace ZvitShared.Helpers
{
    [Serializable]
    public class MissingSignCertificateException : FormattedException
    {
        public long FirmCode { get; }
        public long IdUser { get; }

        public MissingSignCertificateException(string message, long firmCode, long idUser, params object[] prm) : base(message, prm)
        {
            FirmCode = firmCode;
            IdUser = idUser;
        }
    }
}
