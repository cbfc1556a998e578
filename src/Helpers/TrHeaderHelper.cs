/*
 * Builds a default transport header for a document type. The firm EDRPOU and department come from
 * the context, and the program name, raw version and SDO certificate INN come from the global
 * config. A null or empty department is stored as an empty string.
 */
using System;
using ZvitInterface.Mail;
using ZvitInterface;


namespace ZvitShared.Helpers
{
    public class TrHeaderHelper
    {
        public static TTransHd GetDefaultTransHd(int docType, Ctx lx)
        {
            IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
            return new TTransHd()
            {
                DOC_TYPE = docType,
                EDRPOU = lx.FirmEDRPOU,
                DEPT = String.IsNullOrEmpty(lx.FirmDept) ? String.Empty : lx.FirmDept,
                PRG_TYPE = cfg.PrgNameForSpecOp,
                PRG_VER = cfg.VersionRaw,
                SDO_EDRPOU = cfg.SDOCertInn,
            };
        }
    }
}
