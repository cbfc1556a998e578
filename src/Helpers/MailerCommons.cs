/*
 * Looks up the current firm's certificate table for a document sign level. GetOrgCertBySignLevel
 * looks for signing certificates (CertAppointment.Asymetric) and GetOrgCertBySignLevelForEncipher
 * looks for encryption certificates (Assymetric_For_Crypt). Both take the certificate service from
 * ObjHelper.GetCert and branch on sign_level to choose whose identifier goes in the owner slot:
 * the director's INN, the bookkeeper's INN, the firm EDRPOU, or nothing. The two methods accept
 * different sets of levels. ImpotentKey exists only in the signing variant, and RequestFromBureau
 * and ResponsibleAgentKK exist only in the encryption variant. A level a method does not list
 * makes it return null, so callers must handle a null table.
 */
using static ZvitData.CertDS;
using ZvitInterface;

namespace ZvitShared.Helpers
{
    public class MailerCommons
    {
        //получаем сертификат организации со статусом "головной бухгалтер"
        public static CERTIFDataTable GetOrgCertBySignLevel(Ctx lx, DocSignState sign_level, bool checkForDateEnd)
        {
            ICert cert = ObjHelper.GetCert;

            // The branches are exclusive and checked in order, so exactly one lookup runs per
            // call, or none when the level is not listed.
            if (sign_level == DocSignState.None)
            {
                // For None the director's INN is the owner and the numeric value of the level is
                // passed as the level filter.
                return cert.GetCertReestr(lx.DirINN, lx.FirmEDRPOU, (int)sign_level, checkForDateEnd, CertAppointment.Asymetric);
            }
            else if (sign_level == DocSignState.BookKeeper)
            {
                // For BookKeeper the owner is the bookkeeper's INN from the context instead of the
                // director's.
                return cert.GetCertReestr(lx.BuhINN, lx.FirmEDRPOU, (int)sign_level, checkForDateEnd, CertAppointment.Asymetric);
            }
            else if (sign_level == DocSignState.ResponsibleAgent)
            {
                // For ResponsibleAgent the firm EDRPOU fills both the owner and the firm argument,
                // so the certificate is looked up as belonging to the organisation itself.
                return cert.GetCertReestr(lx.FirmEDRPOU, lx.FirmEDRPOU, (int)sign_level, checkForDateEnd, CertAppointment.Asymetric);
            }
            //для UcrypSign находим ближайший сертификат организации
            else if (sign_level == DocSignState.UcrypSign)
            {
                // UcrypSign uses the GetSertReestr overload keyed only by the firm EDRPOU, with no
                // sign level and no appointment argument.
                return cert.GetSertReestr(lx.FirmEDRPOU, true, checkForDateEnd);
            }
            else if (sign_level == DocSignState.SymmetricKey)
            {
                // This overload takes a literal 2 and the appointment, but not checkForDateEnd, so
                // the caller's date flag has no effect for SymmetricKey.
                var certs = cert.GetSertReestr(2, lx.FirmEDRPOU, CertAppointment.Asymetric);

                // The overload returns a dataset rather than a table, so its CERTIF table is
                // returned to match the other branches.
                return certs.CERTIF;
            }
            else if (sign_level == DocSignState.SenderReg)
            {
                //В принципе выбор определенного сертификата может быть и не нужен, т.к. он должен быть один полюбому...
                return cert.GetRegistratorSertReestr(-1, checkForDateEnd, CertAppointment.Asymetric);
            }
            else if (sign_level == DocSignState.ImpotentKey)
            {
                // Passes the same arguments as ResponsibleAgent and differs only in the level
                // value sent.
                return cert.GetCertReestr(lx.FirmEDRPOU, lx.FirmEDRPOU, (int)sign_level, checkForDateEnd, CertAppointment.Asymetric);
            }
            else return null;
        }

        //получаем сертификат организации со статусом "головной бухгалтер" для шифрования.
        public static CERTIFDataTable GetOrgCertBySignLevelForEncipher(Ctx lx, DocSignState sign_level, bool checkForDateEnd)
        {
            ICert cert = ObjHelper.GetCert;

            // The branches follow GetOrgCertBySignLevel but filter on the encryption appointment.
            if (sign_level == DocSignState.None)
            {
                // The conditional cast gives null only when sign_level equals DocSignState.Any;
                // otherwise the integer value of the level is passed.
                return cert.GetCertReestr(lx.DirINN, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.BookKeeper)
            {
                return cert.GetCertReestr(lx.BuhINN, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.ResponsibleAgent)
            {
                return cert.GetCertReestr(lx.FirmEDRPOU, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            //для UcrypSign находим ближайший сертификат организации
            else if (sign_level == DocSignState.UcrypSign)
            {
                // UcrypSign passes neither an owner nor a level, so only the firm EDRPOU, the date
                // flag and the appointment narrow the search.
                return cert.GetCertReestr(null, lx.FirmEDRPOU, default(int?), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.SymmetricKey)
            {
                // SymmetricKey passes true in place of checkForDateEnd, so the caller's flag is
                // ignored here.
                return cert.GetCertReestr(null, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), true, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.SenderReg)
            {
                //В принципе выбор определенного сертификата может быть и не нужен, т.к. он должен быть один полюбому...
                return cert.GetRegistratorSertReestr(-1, checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.RequestFromBureau)
            {
                // RequestFromBureau passes no owner and filters by firm and level only.
                return cert.GetCertReestr(null, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else if (sign_level == DocSignState.ResponsibleAgentKK)
            {
                // Passes the firm EDRPOU as both owner and firm, as the ResponsibleAgent branch
                // does.
                return cert.GetCertReestr(lx.FirmEDRPOU, lx.FirmEDRPOU, (int?)(sign_level != DocSignState.Any ? (int)sign_level : (int?)null), checkForDateEnd, CertAppointment.Assymetric_For_Crypt);
            }
            else return null;
        }

    }
}
