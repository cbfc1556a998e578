/*
 * Builds the transport header blocks used in ETTN exchange. Both methods fill the certificate and
 * program fields from the global config. The send header picks sender and receiver codes by route
 * stage, while the receive header names only the firm.
 */
using System.Text;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.ETtn;
using ZvitInterface.Mail;

namespace ZvitShared.ETtn
{
    public static class EttnXchgHeader
    {
        public static byte[] MakeSendDocHeader(ZvitInterface.DocSendStt sendStt, ZvitInterface.DocSendStt flowStt, string fileName,
            string firmEdrpou, string n14, string edrPok)
        {
            var hdr = new TTransHd();

            var cfg = DMFEnvironment.GetObject<IGlobalConfig>();

            var route = new ETtnRoute(sendStt, flowStt);

            hdr.FILENAME = fileName;
            hdr.SDO_EDRPOU = cfg.SDOCertInn;
            hdr.PRG_TYPE = cfg.PrgNameForSpecOp;
            hdr.PRG_VER = cfg.VersionRaw;

            // For example, SendTenFromPok uses n14 as the sender and edrPok as the receiver;
            // Unknown leaves both codes unset.
            switch (route.CurrentStage)
            {
                case ETtnRouteKind.SendTenToPok:
                case ETtnRouteKind.SendTenToDriver:
                    hdr.EDRPOU = firmEdrpou;
                    hdr.RCV_EDRPOU = n14;

                    break;

                case ETtnRouteKind.SendTenFromPok:
                    hdr.EDRPOU = n14;
                    hdr.RCV_EDRPOU = edrPok;

                    break;

                case ETtnRouteKind.SendTenFromDriver:
                    hdr.EDRPOU = edrPok;
                    hdr.RCV_EDRPOU = n14;

                    break;

                case ETtnRouteKind.Unknown:
                default:
                    break;
            }

            return hdr.MakeBlock();
        }

        /// <summary>
        /// id holds the UTF-8 bytes of the firm code; the header gets no FILENAME and no receiver
        /// code.
        /// </summary>
        public static void MakeRcvDocHeader(string firmEdrpou, out byte[] id, out byte[] hd)
        {
            var hdr = new TTransHd();

            var cfg = DMFEnvironment.GetObject<IGlobalConfig>();

            hdr.SDO_EDRPOU = cfg.SDOCertInn;
            hdr.PRG_TYPE = cfg.PrgNameForSpecOp;
            hdr.PRG_VER = cfg.VersionRaw;

            hdr.EDRPOU = firmEdrpou;

            hd = hdr.MakeBlock();
            id = Encoding.UTF8.GetBytes(firmEdrpou);
        }
    }
}
