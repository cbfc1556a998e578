/*
 * Builds and reads the signed, optionally encrypted transport blocks exchanged with the SDO
 * server, and runs direct exchange through an ISpecOp service. To build a block, the code checks
 * the header fields and writes them as CRLF-separated KEY=value lines. It packs them behind a
 * fixed marker and a length field, then signs the result and encrypts it if a recipient
 * certificate is given. Parsing works the other way: it peels signature, encryption, timestamp and
 * base64 header layers in whatever order they appear. Instance methods take user, firm and flags
 * from the context to probe whether direct exchange works, receive messages and answer them with
 * tickets, and send blocks directly or by mail. Receive2 keeps a document-version baseline between
 * rounds, read and written through ISpecOp.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface.Utl;
using static ZvitInterface.ObjHelper;
using ZvitShared.Helpers;
using DMF.Config;
using ZvitShared.Mechanics;
using System.Net;
using System.Net.NetworkInformation;
using DocFlowPublic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Data;
using System.IO;
using ZvitData;

namespace ZvitShared.Services
{
    /// <summary>
    /// Static members build and parse blocks and hold no state. Instance members read the context
    /// given to the constructor. Init and Dispose have empty bodies, so an instance has nothing to
    /// release beyond that context reference.
    /// </summary>
    public class SpecOpLikeHandler : IDisposable
    {
        // Разделитель строк
        protected static readonly String cZPTRANS_HD_DLM = "\r\n";

        /// <summary>
        /// Marker written at offset 0 of every block built by ZP_UCL_MakeBlock. Encoded in code
        /// page 1251 it takes 18 bytes, and a zero byte follows it.
        /// </summary>
        protected static readonly String cZPTRANS_HD_SIGN = "ZPOSTTRANSPORTABLE";

        // Максимальное количество сообщений
        // в одном пакете SpecOp.SendAllTickets
        protected static int SEND_ALL_MSG_PER_PACKAGE = 20;

        /// <summary>
        /// Контекст
        /// </summary>
        private Ctx _Ctx;


        /// <summary>
        /// The context is kept as given and read later by CanUseSpecOp, MakeSoBlock,
        /// MakeSoAnswBlock, Receive2 and Send. The static block methods never use it.
        /// </summary>
        public SpecOpLikeHandler(Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// Сформировать блок из заголовка, цифровой подписи и данных
        /// </summary>
        /// <param name="idUser">ID пользователя</param>
        /// <param name="demoMode">Демо режим.</param>      
        /// <param name="pTransHead">Заголовок.</param>
        /// <param name="pSignCert">Сертификат для подписи.</param>
        /// <param name="pSk">Секретный ключ для подписи</param>
        /// <param name="pPwd">Пароль к секретному ключу для подписи</param>
        /// <param name="pEncipherCert">Сертификат для шифрования.</param>
        /// <param name="pData">Данные, которые нужно зашифровать.</param>      
        /// <param name="pPostCert">Сертификат шифрования для заголовка.</param>
        /// <param name="pBlock">Результат. Созданный блок.</param>
        /// <returns>
        /// </returns>
        private static TZpBlockResult ZP_UCL_MakeBlock(
            long idUser,
            bool demoMode,
            ZvitInterface.Mail.TTransHd pTransHead,
            byte[] pSignCert, byte[] pSk, UADongleId pToken, string pPwd,
            byte[] pEncipherCert, byte[] pSkEncipher, string pPwdEnicpher,
            byte[] pData,
            byte[] pPostCert,
            out byte[] pBlock)
        {
            // Collects the header as lines of the form KEY=value followed by CRLF, for example
            // "DOC_TYPE=…\r\nFILENAME=a.xml\r\nEDRPOU=…\r\n", in the fixed key order written
            // below.
            var ss = new System.Text.StringBuilder();

            IGlobalConfig igc = GetGlobalConfig;


            // pBlock is assigned only at the very end, so it stays null on every failure return,
            // including the early validation returns and a failed signature or encryption.
            pBlock = null;
            if (string.IsNullOrEmpty(pTransHead.EDRPOU))
            {
                return TZpBlockResult.ZPBR_NOEDRPOU;
            }
            // An empty FILENAME is accepted only for document types 100, 102, 103, 106 and 112.
            // Any other type without a file name is refused before anything is written.
            if (string.IsNullOrEmpty(pTransHead.FILENAME) && pTransHead.DOC_TYPE != 100 && pTransHead.DOC_TYPE != 102 && pTransHead.DOC_TYPE != 103 && pTransHead.DOC_TYPE != 106 && pTransHead.DOC_TYPE != 112)
            {
                return TZpBlockResult.ZPBR_NOFILENAME;
            }
            // Incoming, service and DP documents, and type 112, must name a recipient code. A
            // service document must also carry ANSWERID, and a ticket request must carry a nonzero
            // REQ_DCTP.
            if (pTransHead.DOC_TYPE == DocFlowCore.DOC_TYPE_IN || pTransHead.DOC_TYPE == DocFlowCore.DOC_TYPE_SERVICE || pTransHead.DOC_TYPE == DocFlowCore.DOC_TYPE_DP || pTransHead.DOC_TYPE == 112)
            {
                if (string.IsNullOrEmpty(pTransHead.RCV_EDRPOU))
                {
                    return TZpBlockResult.ZPBR_NORCVEDRPOU;
                }
            }
            if (pTransHead.DOC_TYPE == DocFlowCore.DOC_TYPE_SERVICE)
            { 
                if (string.IsNullOrEmpty(pTransHead.ANSWERID))
                {
                    return TZpBlockResult.ZPBR_NOANSWERID;
                }
            }
            if (pTransHead.DOC_TYPE == DocFlowCore.DOC_TYPE_TICKET_REQ && pTransHead.REQ_DCTP == 0)
            {
                return TZpBlockResult.ZPBR_NOREQDCTP;
            }

             // DOC_TYPE and FILENAME are always written, FILENAME with an empty value when it is
             // absent. Every other key is written only when its string is non-empty or its number
             // is nonzero, so a zero number and a missing one look the same to the reader of the
             // header.
             ss.Append("DOC_TYPE=");
            ss.Append(pTransHead.DOC_TYPE.ToString());
            ss.Append(cZPTRANS_HD_DLM);

            ss.Append("FILENAME=");
            // Each string value has runs of CR and LF removed before it is appended, so a value
            // cannot start an extra header line. For example, "a\r\nb" becomes "ab".
            if (!String.IsNullOrEmpty(pTransHead.FILENAME))
                ss.Append(Regex.Replace(pTransHead.FILENAME, @"[\r\n]+", ""));
            ss.Append(cZPTRANS_HD_DLM);

            if (!String.IsNullOrEmpty(pTransHead.ANSWERID))
            {
                ss.Append("ANSWERID=");
                ss.Append(Regex.Replace(pTransHead.ANSWERID, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            ss.Append("EDRPOU=");
            ss.Append(Regex.Replace(pTransHead.EDRPOU, @"[\r\n]+", ""));
            ss.Append(cZPTRANS_HD_DLM);

            if (!String.IsNullOrEmpty(pTransHead.DEPT))
            {
                ss.Append("DEPT=");
                ss.Append(Regex.Replace(pTransHead.DEPT, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.RCV_EDRPOU))
            {
                ss.Append("RCV_EDRPOU=");
                ss.Append(Regex.Replace(pTransHead.RCV_EDRPOU, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.RCV_DEPT))
            {
                ss.Append("RCV_DEPT=");
                ss.Append(Regex.Replace(pTransHead.RCV_DEPT, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.RCV_NAME))
            {
                ss.Append("RCV_NAME=");
                ss.Append(Regex.Replace(pTransHead.RCV_NAME, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.SND_NAME))
            {
                ss.Append("SND_NAME=");
                ss.Append(Regex.Replace(pTransHead.SND_NAME, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            // Numeric fields are appended through their default string form, and only when
            // nonzero.
            if (pTransHead.REQ_DCTP != 0)
            {
                ss.Append("REQ_DCTP=");
                ss.Append(pTransHead.REQ_DCTP.ToString());
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (pTransHead.ANSW_STT != 0)
            {
                ss.Append("ANSW_STT=");
                ss.Append(pTransHead.ANSW_STT);
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.SUBJECT))
            {
                ss.Append("SUBJECT=");
                ss.Append(Regex.Replace(pTransHead.SUBJECT, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            // DATE_BEG holds an OLE Automation date (days as a double). The int cast drops the
            // fraction, so any value below 1.0 counts as unset. The escaped dots in the format
            // give a literal "dd.MM.yyyy" whatever the current culture's date separator is.
            if ((int)pTransHead.DATE_BEG != 0)
            {
                var bgDt = DateTime.FromOADate(pTransHead.DATE_BEG);
                ss.Append("DATE_BEG=");
                ss.Append(bgDt.ToString("dd\\.MM\\.yyyy"));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!String.IsNullOrEmpty(pTransHead.KVRTIM))
            {
                ss.Append("KVRTIM=");
                ss.Append(Regex.Replace(pTransHead.KVRTIM, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.KVSTIM))
            {
                ss.Append("KVSTIM=");
                ss.Append(Regex.Replace(pTransHead.KVSTIM, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            // Same rule as DATE_BEG: the int cast decides whether the date is present, and the
            // escaped dots fix the separator.
            if ((int)pTransHead.DATE_END != 0)
            {
                var endDt = DateTime.FromOADate(pTransHead.DATE_END);
                ss.Append("DATE_END=");
                ss.Append(endDt.ToString("dd\\.MM\\.yyyy"));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (pTransHead.RESULT != 0)
            {
                ss.Append("RESULT=");
                ss.Append(pTransHead.RESULT.ToString());
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.SDO_EDRPOU))
            {
                ss.Append("SDO_EDRPOU=");
                ss.Append(Regex.Replace(pTransHead.SDO_EDRPOU, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.PRG_TYPE))
            {
                ss.Append("PRG_TYPE=");
                ss.Append(Regex.Replace(pTransHead.PRG_TYPE, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.PRG_VER))
            {
                ss.Append("PRG_VER=");
                ss.Append(Regex.Replace(pTransHead.PRG_VER, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            // DEMO_MODE is written only for document type 100, as 1 or 0 from demoMode. demoMode
            // has no other effect in this method.
            if (pTransHead.DOC_TYPE == 100)
            {
                ss.Append(string.Format("DEMO_MODE={0}", demoMode ? "1" : "0"));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.PortalCode))
            {
                ss.Append("PORTAL=");
                ss.Append(Regex.Replace(pTransHead.PortalCode, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.CharCode))
            {
                ss.Append("CHARCODE=");
                ss.Append(Regex.Replace(pTransHead.CharCode, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.GUID))
            {
                ss.Append("GLOBALTMPLID=");
                ss.Append(Regex.Replace(pTransHead.GUID, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DocDate))
            {
                ss.Append("DOC_DATE=");
                ss.Append(Regex.Replace(pTransHead.DocDate, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DocName))
            {
                ss.Append("DOC_NAME=");
                ss.Append(Regex.Replace(pTransHead.DocName, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DocNum))
            {
                ss.Append("DOC_NUMBER=");
                ss.Append(Regex.Replace(pTransHead.DocNum, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DocEdrpou))
            {
                ss.Append("DOC_EDRPOU=");
                ss.Append(Regex.Replace(pTransHead.DocEdrpou, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DocDept))
            {
                ss.Append("DOC_DEPT=");
                ss.Append(Regex.Replace(pTransHead.DocDept, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.DOCROUTE))
            {
                ss.Append("DOCROUTE=");
                ss.Append(Regex.Replace(pTransHead.DOCROUTE, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.ExpressNotify))
            {
                ss.Append("EXPRESS_NOTIF=");
                ss.Append(Regex.Replace(pTransHead.ExpressNotify, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (!string.IsNullOrEmpty(pTransHead.ContactEmail))
            {
                ss.Append("CONTACT_EMAIL=");
                ss.Append(Regex.Replace(pTransHead.ContactEmail, @"[\r\n]+", ""));
                ss.Append(cZPTRANS_HD_DLM);
            }

            // DBID follows the nonzero rule. VER_DATA instead is written whenever it has a value,
            // so 0 and -1 are sent too; Receive2 relies on this to send -1.
            if (pTransHead.DBID != 0)
            {
                ss.Append("DBID=");
                ss.Append(pTransHead.DBID);
                ss.Append(cZPTRANS_HD_DLM);
            }

            if (pTransHead.VER_DATA.HasValue)
            {
                ss.Append("VER_DATA=");
                ss.Append(pTransHead.VER_DATA.Value);
                ss.Append(cZPTRANS_HD_DLM);
            }
            if (pTransHead.ONLYHREF != 0)
            {
                ss.Append("ONLYHREF=");
                ss.Append(pTransHead.ONLYHREF);
                ss.Append(cZPTRANS_HD_DLM);
            }
            // SIDESIGN is written with the delimiter in one formatted string, in the same
            // KEY=value line form as the other keys.
            if (pTransHead.SIDESIGN != 0)
            {
                ss.Append(string.Format("SIDESIGN={0}{1}", (object)pTransHead.SIDESIGN, (object)cZPTRANS_HD_DLM));
            }
            // The marker and the header text are both encoded with Windows code page 1251. The
            // header text goes through TTransHd.SendPrepare before encoding.
            byte[] tmpBuf = System.Text.Encoding.GetEncoding(1251).GetBytes(cZPTRANS_HD_SIGN);
            byte[] preBuf = System.Text.Encoding.GetEncoding(1251).GetBytes(TTransHd.SendPrepare(ss.ToString()));


            // Layout: marker, zero byte, 4-byte length, header, zero byte, data. Example: a
            // 100-byte header and 50 data bytes give 18+1+4+100+1+50 = 174 bytes. The length field
            // holds 101, and the data starts at offset 124.
            byte[] outP = new byte[tmpBuf.Length + 1 + 4 + preBuf.Length + 1 + (pData == null ? 0 : pData.Length)];
            tmpBuf.CopyTo(outP, 0);
            outP[tmpBuf.Length] = 0;
            // The length counts the header plus its terminating zero. BitConverter writes it in
            // the platform's byte order.
            BitConverter.GetBytes(preBuf.Length + 1).CopyTo(outP, tmpBuf.Length + 1);
            preBuf.CopyTo(outP, tmpBuf.Length + 1 + 4);


            outP[tmpBuf.Length] = 0;
            // The terminator after the header is never written explicitly. It stays zero because
            // new arrays are zero-filled, and any data starts right after it.
            if (pData != null)
            {
                pData.CopyTo(outP, tmpBuf.Length + 1 + 4 + preBuf.Length + 1);
            }

            byte[] outSb;
            // A software key is used when both the key and the certificate are non-empty.
            // Otherwise a token is used if one is given together with a non-empty certificate.
            // With neither, the block goes out unsigned. The token overload still receives pSk,
            // which is null or empty on that path.
            if (pSk != null && pSk.Length != 0 && pSignCert != null && pSignCert.Length != 0)
            {
                if (UniCryptWrapper.MakeSign(outP, out outSb, pSk, pSignCert, pPwd, false, idUser, true, false, igc.InteropMode) != 0)
                {
                    return TZpBlockResult.ZPBR_SINGERR;
                }
                outP = outSb;
            }

            else if (pToken != null && pSignCert != null && pSignCert.Length != 0)
            {
                if (UniCryptWrapper.MakeSign(outP, out outSb, pSk, pToken, pSignCert, pPwd, igc.InteropMode) != 0)
                {
                    return TZpBlockResult.ZPBR_SINGERR;
                }
                outP = outSb;
            }


            // Encryption happens after signing, so the signed envelope ends up inside the
            // encrypted one, and ZP_UCL_ParseBlock meets the layers in reverse. pPostCert is the
            // recipient certificate. The sender's encryption certificate, key and password are
            // passed as given and are null when the shorter MakeBlock overload was used.
            if (pPostCert != null && pPostCert.Length > 0)
            {
                if (UniCryptWrapper.CryptEncrypt(outP, out outSb, pPostCert, pEncipherCert, pSkEncipher, pPwdEnicpher) != 0)
                {
                    return TZpBlockResult.ZPBR_CRYPTERR;
                }
                outP = outSb;
            }

            pBlock = outP;
            return TZpBlockResult.ZPBR_OK;
        }


        /// <summary>
        /// Сформировать блок из заголовка, цифровой подписи и данных
        /// </summary>
        /// <param name="idUser">ID пользователя</param>
        /// <param name="demoMode">Демо режим.</param>
        /// <param name="pTransHead">Заголовок.</param>
        /// <param name="pCert">Сертификат для подписи.</param>
        /// <param name="pSk">Секретный ключ для подписи</param>
        /// <param name="pPwd">Пароль к секретному ключу для подписи</param>
        /// <param name="pData">Данные, которые нужно зашифровать.</param>
        /// <param name="pPostCert">Сертификат шифрования для заголовка.</param>
        /// <param name="pOutBlock">Результат. Созданный блок.</param>
        /// <returns></returns>
        public static TZpBlockResult MakeBlock(long idUser, bool demoMode, bool procPtaxMessages,
            ZvitInterface.Mail.TTransHd pTransHead,
            byte[] pCert, byte[] pSk, UADongleId pToken, string pPwd,
            byte[] pData,
            byte[] pPostCert,
            out byte[] pOutBlock)
        {
            // Convenience overload with no sender encryption key material. Encryption still
            // happens if pPostCert is non-empty.
            return MakeBlock(idUser, demoMode, procPtaxMessages, pTransHead, pCert, pSk, pToken, pPwd, null, null, null, pData, pPostCert, out pOutBlock);
        }

        public static TZpBlockResult MakeBlock(long idUser, bool demoMode, bool procPtaxMessages,
           ZvitInterface.Mail.TTransHd pTransHead,
           byte[] pCert, byte[] pSk, UADongleId pToken, string pPwd,
           byte[] pEnciphCert, byte[] pEnciphSk, string pEnciphPwd,
           byte[] pData,
           byte[] pPostCert,
           out byte[] pOutBlock)
        {
            // GET_MSGTYPE is stamped on the header object before the build, whether or not the
            // build succeeds: 0 when procPtaxMessages is set, 2 otherwise.
            pTransHead.GET_MSGTYPE = procPtaxMessages ? 0 : 2;

            TZpBlockResult rc = ZP_UCL_MakeBlock(idUser, demoMode, pTransHead, pCert, pSk, pToken, pPwd, pEnciphCert, pEnciphSk, pEnciphPwd, pData, pPostCert, out pOutBlock);
            if (rc != TZpBlockResult.ZPBR_OK)
            {
                // Repeats the null guarantee on the output for every non-OK result, whatever path
                // ZP_UCL_MakeBlock took.
                pOutBlock = null;
            }
            return rc;
        }

        /// <summary>
        /// Signs the user identifier that ISpecOp.MakeUserId builds from the firm code and
        /// department. The result is used as the identity blob for SendBlock, ReceiveAll and
        /// SendAllTickets. It returns null when signing fails. When spOp is null, an instance is
        /// taken from the environment.
        /// </summary>
        public static byte[] MakeSignedId(string firmEdrpou, string firmDept, byte[] pCert,  byte[] pSk, UADongleId pToken, string pPwd, ZvitInterface.ISpecOp spOp)
        {
            if (spOp == null)
                spOp = DMFEnvironment.GetObject<ISpecOp>();

            byte[] outP;

            if (UniCryptWrapper.MakeSign(spOp.MakeUserId(firmEdrpou, firmDept), out outP, pSk, pToken, pCert, pPwd, GetGlobalConfig.InteropMode) != 0)
                return null;
            return outP;
        }

        /// <summary>
        /// Получить сертификат из огибающей
        /// </summary>
        /// <param name="pInBuf">Буфер для проверки</param>
        /// <param name="pOutBuf">Результат.Буфер после проверки</param>
        /// <param name="pCertBuf">Результат. сертификат из подписи</param>
        /// <returns>Код ошибки</returns>
        private static int UCL_GetCertForDecrypt(
            byte[] pInBuf, out byte[] pOutBuf, out byte[] pCertBuf)
        {
            // Unwraps a signed buffer and keeps the result only when the inner content is one of
            // the two encrypted kinds. It returns 1 for null, empty or unsigned input, and the
            // SignCheckValid code when verification fails.
            pOutBuf = null;
            pCertBuf = null;
            int nRes;

            int nLevel = 0;
            if (pInBuf == null || pInBuf.Length == 0)
                return 1;

            //проверить, что огибающая
            if (UniCryptWrapper.Buffer_GetType(pInBuf) != USCBuffType.UAKI_BT_SIGNED)
            {
                return 1;
            }
            //распаковать
            nRes = UniCryptWrapper.SignCheckValid(pInBuf, out pOutBuf, out pCertBuf, out nLevel);
            if (nRes != 0)
            {
                return nRes;
            }
            //проверить тип
            USCBuffType bt = UniCryptWrapper.Buffer_GetType(pOutBuf);
            // For an inner type other than the two encrypted kinds, both outputs are cleared, but
            // nRes is 0 at this point. A caller therefore sees success with null buffers and must
            // check the outputs, not only the code.
            switch (bt)
            {
                case USCBuffType.UAKI_BT_ENCRYPTED_PB:
                case USCBuffType.UAKI_BT_CADES_ENV_ENCRYPTED:
                    break;                
                default:                    
                    pOutBuf = null;
                    pCertBuf = null;
                    return nRes;
            }
            return nRes;
        }

        /// <summary>
        /// Обработать блок
        /// </summary>
        /// <param name="pBlock">Блок</param>
        /// <param name="pTransHead">Заголовок</param>
        /// <param name="pData">Данные</param>
        /// <param name="pCert">Сертификат для расшифровывания</param>
        /// <param name="pSk">Ключ для расшифровывания</param>
        /// <param name="pPwd">Парол для расшифровывания</param>
        /// <param name="pTimeStamp">Метка времени</param>
        /// <returns>Код ошибки</returns>
        public static TZpBlockResult ZP_UCL_ParseBlock(
            byte[] pBlock,
            ref ZvitInterface.Mail.TTransHd pTransHead,
            byte[] pCert, byte[] pSk, string pPwd,
            out byte[] pData, out DateTime pTimeStamp)
        {            
            // The outputs start as null and DateTime.MinValue. The timestamp keeps MinValue when
            // no timestamp layer is met.
            pData = null;
            pTimeStamp = DateTime.MinValue;

            // The caller's header is cleared first, so values left from earlier use cannot survive
            // into this parse.
            pTransHead.Clear();
            USCBuffType bt;
            bool bIsTransHead = false;

            byte[] outBuf = null, sig = null;          

            // Holds the signer certificate taken from a signature layer and hands it to the later
            // decrypt calls. It stays default if no signature precedes them.
            byte[] cert = default;
            // Each pass asks for the type of the current pBlock and replaces pBlock with the
            // unwrapped content. The loop ends when the type is undefined or not one handled
            // below. Example: encrypted, then signed, then header. The block is decrypted, then
            // verified (recording the certificate), then the header is parsed, and the loop
            // continues on whatever remains.
            for (bt = UniCryptWrapper.Buffer_GetType(pBlock); bt != USCBuffType.UAKI_BT_INT_UNDEF; bt = UniCryptWrapper.Buffer_GetType(pBlock))
            {
                bool bNeedBreak = false;
                int rc = 0;
                byte[] outBlk = default;
                switch (bt)
                {
                    case USCBuffType.UAKI_BT_SIGNED:
                        // Remembers the signed envelope itself. If the loop stops right after this
                        // layer is unwrapped, or after a following timestamp, pData returns the
                        // envelope rather than its inner content. The decrypt and header cases
                        // reset outBuf, so only a signature met last has this effect.
                        outBuf = pBlock;
                        rc = UniCryptWrapper.SignCheckValid(pBlock, ref outBlk, ref cert);
                        if (rc == 0)
                        {
                            pBlock = outBlk;
                        }
                        break;

                    case USCBuffType.UAKI_BT_ENCRYPTED_PB:
                        outBuf = null;
                        rc = UniCryptWrapper.CryptDecrypt(pBlock, ref outBlk, pCert, pSk, pPwd,cert);
                        if (rc == 0)
                        {
                            pBlock = outBlk;
                        }
                        break;

                    case USCBuffType.UAKI_BT_CADES_ENV_ENCRYPTED:                       
                        outBuf = null;
                        rc = UniCryptWrapper.CadesDecrypt(pBlock, ref outBlk, ref cert, pSk, pPwd,pCert);
                        if (rc == 0)
                        {
                            pBlock = outBlk;
                        }
                        break;

                    // Removing a timestamp does not reset outBuf, so a signed layer seen just
                    // before it still decides pData.
                    case USCBuffType.UAKI_BT_TIMESTAMP:
                        rc = UniCryptWrapper.Timestamp_RemoveP(pBlock, out outBlk, out pTimeStamp);
                        if (rc == 0)
                        {
                            pBlock = outBlk;
                        }
                        break;

                    case USCBuffType.UAKI_BT_INT_BASE64:
                        outBuf = null;
                        // Only the first header layer fills the caller's header and marks the
                        // block as transportable. Any later header layer is parsed into a
                        // temporary header, and only its RESULT value is copied over.
                        if (bIsTransHead)
                        {
                            ZvitInterface.Mail.TTransHd pTransHead1 = new ZvitInterface.Mail.TTransHd();
                            if (!pTransHead1.ParseBlock(pBlock, out outBlk))
                                rc = -1;
                            else
                            { 
                                pBlock = outBlk;
                                pTransHead.RESULT = pTransHead1.RESULT;
                            }
                            
                        }
                        else
                        {
                            if (!pTransHead.ParseBlock(pBlock, out outBlk))
                                rc = -1;
                            else
                            {
                                bIsTransHead = true;
                                pBlock = outBlk;
                            }

                        }
                        outBuf = null;
                        break;

                    default:
                        bNeedBreak = true;
                        break;
                }

                // Any failing step, including a header that does not parse, ends the parse with
                // ZPBR_CRYPTERR. pData stays null and the header may be partly filled.
                if (rc != 0)
                {

                    return TZpBlockResult.ZPBR_CRYPTERR; ;
                }

                if (bNeedBreak)
                    break;
            }

            // pData is the remembered signed envelope when one was last seen, otherwise the
            // innermost content reached.
            pData = outBuf == null ? pBlock : outBuf;        

            // Without a header layer the result is ZPBR_NOTRANSPORTABLE, although pData and the
            // timestamp are still filled.
            if (bIsTransHead == false)
            {
                return TZpBlockResult.ZPBR_NOTRANSPORTABLE;
            }

            return TZpBlockResult.ZPBR_OK;
        }


        /// <summary>
        /// Обработать блок
        /// </summary>
        /// <param name="pBlock">Блок</param>
        /// <param name="pTransHead">Заголовок</param>
        /// <param name="pCert">Сертификат для расшифровывания</param>
        /// <param name="pSk">Ключ для расшифровывания</param>
        /// <param name="pPwd">Парол для расшифровывания</param>
        /// <param name="pDataBlock">Результат. Data из блока</param>
        /// <param name="pTimeStamp">Результат. Штамп времени из блока</param>
        /// <returns>0 - ОК, !=0 - ошибка</returns>
        public static int ParseBlock(byte[] pBlock, out ZvitInterface.Mail.TTransHd pTransHead,
            byte[] pCert, byte[] pSk, string pPwd,
            out byte[] pDataBlock, out DateTime pTimeStamp)
        {
            // Gives the caller a fresh header instance and returns the block result converted to
            // int.
            pTransHead = new ZvitInterface.Mail.TTransHd();

            return (int)ZP_UCL_ParseBlock(pBlock, ref pTransHead, pCert, pSk, pPwd, out pDataBlock, out pTimeStamp);
        }

        public static int ParseBlock(byte[] pBlock, out TTransHd pTransHead,
           byte[] pCert, byte[] pSk, string pPwd,
           out byte[] pDataBlock)
        {            
            // Same parse with the timestamp discarded.
            return ParseBlock(pBlock, out pTransHead, pCert, pSk, pPwd, out pDataBlock, out _);
        }

        #region I Disp


        public virtual void Init()
        {
        }

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Formats the hash as lowercase hex, two characters per byte. For example, byte 0x0A
        /// becomes "0a", so an N-byte hash gives 2N characters.
        /// </summary>
        private static string GetMd5Hash(byte[] input)
        {
            byte[] hashBytes = ZvitMD5.ComputeHash(input);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same check with the error kind and message discarded.
        /// </summary>
        public virtual SpecOpUse CanUseSpecOp(ZvitInterface.MailAddrType addrType)
        {
            SDOConnectErrKind errKind;
            string errMessage;

            return CanUseSpecOp(addrType, out errKind, out errMessage);
        }

        /// <summary>
        /// Возможность работы со спецконтролерами
        /// </summary>
        /// <param name="addrType">Тип адреса</param>
        public SpecOpUse CanUseSpecOp(ZvitInterface.MailAddrType addrType, out SDOConnectErrKind errKind, out string errMessage)
        {
            IGlobalConfig igc = GetGlobalConfig;

            errKind = SDOConnectErrKind.ErrUnknown;
            errMessage = null;

            // If the SDO address does not answer a ping, mail is chosen at once. No block is sent,
            // and errKind stays ErrUnknown.
            if (!DMFEnvironment.GetObject<ISpecOp>().Ping(_Ctx.IdUser, igc.SDOAddr))      
                return SpecOpUse.YesUseMail;

            var ttHd = Mailer.GetDefaultTransHd(_Ctx, DocFlowCore.DOC_TYPE_SO_CANUSE);
          
            // The probe header gets a new GUID as its file name. The block is built without keys
            // or a recipient certificate, so it is neither signed nor encrypted.
            ttHd.FILENAME = Guid.NewGuid().ToString();

            byte[] msgbuf;
            var rcm = MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages, ttHd, null, null, null, null, null, null, out msgbuf);
            if (rcm != TZpBlockResult.ZPBR_OK)
            {
                Logger.LogError("SpecOpHandler.CanUseSpecOp", "Ошибка формирования блока: " + rcm.ToString());
                errKind = SDOConnectErrKind.ErrUniCryptMakeBlockError;
                return SpecOpUse.NoUseMail;
            }

            // This instance comes from the provider, not from the one used for the ping. It is the
            // one released before returning.
            var specOp = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISpecOp)) as ISpecOp;

            string errInfo;

            // reth is the status code that drives the choice below. errInfo is free text that may
            // embed an error marker.
            var reth = specOp.SendBlock(_Ctx.IdUser, igc.SDOAddr, specOp.MakeUserId(_Ctx.FirmEDRPOU, _Ctx.FirmDept), msgbuf, out errInfo);
            // Matches a marker like "[[TypeName::Message]]". Neither part may contain ']'.
            Regex errRegEx = new Regex(@"\[\[[^\]]+::[^\]]+\]\]");

            if (errInfo != null)
            {
                var matches = errRegEx.Match(errInfo);
                string resMatch = null;
                string[] parts = null;                
                if (matches.Groups.Count > 0 && matches.Groups[0].Captures.Count > 0)                
                {
                    resMatch = matches.Groups[0].Captures[0].Value;
                    // Strips the two brackets at each end. For example,
                    // "[[System.Net.WebException::timeout]]" becomes
                    // "System.Net.WebException::timeout", which then splits into the type name and
                    // "timeout".
                    resMatch = resMatch.Substring(2, resMatch.Length - 4);
                    parts = resMatch.Split(new[] { "::" }, System.StringSplitOptions.RemoveEmptyEntries);

                    // Any marker with at least two parts sets errMessage from the second part.
                    // Only a WebException type name changes errKind, so other types keep
                    // ErrUnknown with a message. If the message itself contains "::", only the
                    // text before it is kept.
                    if (parts != null && parts.Length > 1)
                    {
                        if (parts[0].Equals(typeof(System.Net.WebException).FullName))
                            errKind = SDOConnectErrKind.ErrWebException;
                        errMessage = parts[1];
                        Logger.LogError("SpecOpHandler.CanUseSpecOp", errInfo);
                    }
                       

                    errInfo = errRegEx.Replace(errInfo, "");
                }
            }

            var res = SpecOpUse.YesUseDirect;

            // Проверка на идентификацию контроллера с сервером СДО
            if (addrType != MailAddrType.SpecOpCompact)
            {
                // Only for address types other than SpecOpCompact: a top byte of 0x83 with low
                // word 38 means no mail fallback. Example: reth 0x83000026 has top byte 0x83 and
                // low word 0x26 = 38, which gives NoUseMail.
                if ((reth & 0xFF000000L) == 0x83000000L &&
                    (reth & 0xFFFF) == 38)
                {
                    res = SpecOpUse.NoUseMail;
                }
            }

            // Контроллер зарегистрирован через XFD
            //  RegisterWithUserResult = 0x80000000            
            if ((reth & 0x80000000) != 0 &&
                // Внутренняя ошибка аутентификации
                (reth & 0xFF000000L) != 0x83000000L)
            {
                // Checked after the rule above and overriding it. Any code with the high bit set
                // and a top byte other than 0x83 selects mail. Example: 0x80000000 gives
                // YesUseMail, while 0x83000026 keeps its earlier result. A code of 0 stays
                // YesUseDirect.
                res = SpecOpUse.YesUseMail;
            }

            if (res == SpecOpUse.YesUseDirect)
            {
              // The database id is checked against the SDO address only when direct exchange was
              // chosen.
              specOp.CheckDbId(_Ctx.IdUser, igc.SDOAddr);                 
            }

            specOp.Release();


            return res;
        }
        

        /// <summary>
        /// Создать блок для прямого взаимодействия
        /// </summary>
        /// <param name="rcvEdrpou">ЕДРОПУ получателя</param>
        /// <param name="fileName">Имя файла</param>
        /// <param name="msgType">Тип сообщения</param>
        /// <param name="orgKeyInfo">Ключ для подписи</param>
        /// <param name="data">Данные подписи</param>
        /// <param name="AddrType">Тип адреса получателя</param>
        /// <param name="hdr">Заголовок письма</param>
        /// <param name="outBlock">Блок</param>
        /// <returns></returns>
        public bool MakeSoBlock(string rcvEdrpou, string rcvDept, string fileName, long? sdoDocVer, int msgType, CertSk orgKeyInfo, byte[] data, ZvitInterface.MailAddrType AddrType, ZvitInterface.Mail.MailHeader hdr,
            bool onlyHref, out byte[] outBlock)
        {
            // Builds an outgoing document header from the context defaults and the mail header
            // values, then passes it to MakeBlock with optional signing and no encryption.
            var ttHd = Mailer.GetDefaultTransHd(_Ctx, msgType);

            var specOp = DMFEnvironment.GetObject<ISpecOp>();

            ttHd.RCV_EDRPOU = rcvEdrpou;
            // A null department becomes an empty string, so no RCV_DEPT key is written for it.
            ttHd.RCV_DEPT = rcvDept ?? String.Empty;
            ttHd.FILENAME = fileName;
            ttHd.PortalCode = hdr.GetValue(MailHeader.HeaderKeys.HEADER_PORTAL);
            ttHd.CharCode = hdr.GetValue(MailHeader.HeaderKeys.HEADER_CHARCODE);
            ttHd.DocDate = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_DATE);
            ttHd.DocNum = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_NUMBER);
            ttHd.DocName = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_NAME);
            ttHd.ExpressNotify = hdr.GetValue(MailHeader.HeaderKeys.Header_ExpressNotify);
            ttHd.ContactEmail = hdr.GetValue(MailHeader.HeaderKeys.Header_ContactEmail);
            ttHd.GUID = hdr.GetValue(MailHeader.HeaderKeys.HEADER_GLOBALTMPLID);            

            // VER_DATA is set only under the newer exchange mode. Otherwise it keeps whatever
            // value GetDefaultTransHd gave it.
            if (_Ctx.NewSdoXchg)
            {
                ttHd.VER_DATA = sdoDocVer;
            }

            // Incoming documents carry both sender and recipient names. Service documents carry
            // only the sender name.
            if (msgType == DocFlowCore.DOC_TYPE_IN)
            {
                ttHd.SND_NAME = hdr.GetValue(MailHeader.HeaderKeys.HEADER_SND_NAME);
                ttHd.RCV_NAME = hdr.GetValue(MailHeader.HeaderKeys.HEADER_RCV_NAME);
            }
            if (msgType == DocFlowCore.DOC_TYPE_SERVICE)
            {
                ttHd.SND_NAME = hdr.GetValue(MailHeader.HeaderKeys.HEADER_SND_NAME);
            }

            // Для спецконтроллера необходимо иное направление запроса
            if (AddrType == MailAddrType.SpecOp)
            {
                // IS_EDI is set only for the SpecOp address type.
                ttHd.IS_EDI = 1;
            }
            if (onlyHref)
            {
                ttHd.ONLYHREF = 1;
            };
            int sd;
            // SIDESIGN is copied only when the header value parses as an integer. For example, "2"
            // gives 2, while a missing or non-numeric value leaves the default.
            if (Int32.TryParse(hdr.GetValue(MailHeader.HeaderKeys.HEADER_SIDESIGN), out sd))
            {
                ttHd.SIDESIGN = sd;
            }

            // A null orgKeyInfo gives null certificate, key and token, so the block goes out
            // unsigned. It returns false whenever ZP_UCL_MakeBlock refuses the header, for example
            // an incoming document with an empty rcvEdrpou.
            if (MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages, ttHd, orgKeyInfo?.Cert, orgKeyInfo?.Sk, orgKeyInfo?.Token, orgKeyInfo?.Pwd, 
                data, null, out outBlock) != TZpBlockResult.ZPBR_OK)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Создать блок для прямого взаимодействия
        /// </summary>
        /// <param name="rcvEdrpou">ЕДРОПУ получателя</param>
        /// <param name="rcvDept">Отдел получателя</param>
        /// <param name="fileName">Имя файла</param>
        /// <param name="answId">ID ответа</param>
        /// <param name="finalAnsw">True если последний ответ</param>
        /// <param name="orgKeyInfo">Ключ для подписи</param>
        /// <param name="data">Данные подписи</param>
        /// <param name="addrType">Тип адреса получателя</param>
        /// <param name="hdr">Заголовок письма</param>
        /// <param name="outBlock">Блок</param>
        /// <returns></returns>
        public bool MakeSoAnswBlock(string rcvEdrpou, string rcvDept, string fileName, 
            string answId, bool finalAnsw, long? sdoDocVer, CertSk orgKeyInfo, byte[] data, ZvitInterface.MailAddrType addrType, 
            ZvitInterface.Mail.MailHeader hdr, out byte[] outBlock, string subject, 
            bool multisided, long cardCode)
        {
            // Multi-sided documents use the service-request type, and others use the plain service
            // type, which ZP_UCL_MakeBlock accepts only with a non-empty ANSWERID and recipient
            // code.
            var ttHd = Mailer.GetDefaultTransHd(_Ctx, multisided ? DocFlowCore.DOC_TYPE_SERVICE_REQUEST : DocFlowCore.DOC_TYPE_SERVICE);
            var operations = ObjHelper.GetReps.GetMinCardJournal(cardCode);
            var specOp = DMFEnvironment.GetObject<ISpecOp>();

            ttHd.RCV_EDRPOU = rcvEdrpou;
            ttHd.RCV_DEPT = rcvDept ?? String.Empty;
            ttHd.FILENAME = fileName;

            ttHd.ANSWERID = answId;
            // ANSW_STT is decided in steps, and later steps override earlier ones. The base is 1
            // for a final answer and 0 otherwise. A multi-sided document replaces it with 1 when
            // the matching side has Index 1 and 2 otherwise. It is forced to 2 when the mail
            // header has no document route. Example: multi-sided, side Index 1, no route gives 2.
            ttHd.ANSW_STT = (short)(finalAnsw ? 1 : 0);

            if (multisided)
            {
                var sides = ObjHelper.GetRTFs.GetSidesFromDocument(cardCode);
                var sd = sides.FirstOrDefault(s => s.SideEDRPOU == rcvEdrpou && s.SideDept == ttHd.RCV_DEPT);
                ttHd.ANSW_STT = (short)(sd.Index == 1 ? 1 : 2);
            }

            if (subject != null)
                ttHd.SUBJECT = subject;

            if (multisided && string.IsNullOrEmpty(hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_ROUTE)))
            {
                ttHd.ANSW_STT = 2;
            }

            // The sender name is added only when the header's type is DOC_TYPE_SERVICE.
            if (ttHd.DOC_TYPE == DocFlowCore.DOC_TYPE_SERVICE)
            {
                ttHd.SND_NAME = hdr.GetValue(MailHeader.HeaderKeys.HEADER_SND_NAME);
            }
          

            ttHd.PortalCode = hdr.GetValue(MailHeader.HeaderKeys.HEADER_PORTAL);
            ttHd.CharCode = hdr.GetValue(MailHeader.HeaderKeys.HEADER_CHARCODE);
            ttHd.GUID = hdr.GetValue(MailHeader.HeaderKeys.HEADER_GLOBALTMPLID);
            ttHd.DocDate = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_DATE);
            ttHd.DocNum = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_NUMBER);
            ttHd.DocName = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_NAME);
            ttHd.DocEdrpou = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_EDRPOU);
            ttHd.DocDept = hdr.GetValue(MailHeader.HeaderKeys.HEADER_DOC_DEPT);
            ttHd.ExpressNotify = hdr.GetValue(MailHeader.HeaderKeys.Header_ExpressNotify);
            ttHd.ContactEmail = hdr.GetValue(MailHeader.HeaderKeys.Header_ContactEmail);
            ttHd.KvtType = hdr.GetValue(MailHeader.HeaderKeys.HEADER_KVTTYPE);

            if (operations != null && operations.Count > 0)
            {
                foreach (var op in operations)
                {
                    // The first journal entry with operation type 184 sets ONLYHREF, and the
                    // search stops there.
                    if (op.OPERTYPE == 184)
                    {
                        ttHd.ONLYHREF = 1;
                        break;
                    }
                }
            }

            if (_Ctx.NewSdoXchg)
            {
                ttHd.VER_DATA = sdoDocVer;
            }

            // orgKeyInfo is dereferenced directly here, so unlike in MakeSoBlock it must not be
            // null.
            if (MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages, ttHd, 
                  orgKeyInfo.Cert, orgKeyInfo.Sk, orgKeyInfo.Token, orgKeyInfo.Pwd,
                data, null, out outBlock) != TZpBlockResult.ZPBR_OK)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Прием заявок и квитанций через специальные контроллеры
        /// </summary>        
        /// <param name="rcvParams">Параметры</param>
        /// <param name="method">Способ приема</param>
        public void Receive2(SpecOpRcvParams rcvParams, RcvMethod method)
        {
            IGlobalConfig igc = GetGlobalConfig;            
            byte[] inbuf;

            bool mustRepeat = true;
            bool brk = false;

                    
            // The stored version baseline for the firm. It is sent with each request when needed
            // and written back after successful rounds.
            long baseline = rcvParams.SpecOp.GetDocLastVer(_Ctx.FirmCode);
            // The signed identity is made once and reused for ReceiveAll and SendAllTickets in
            // every round.
            byte[] idBlob = MakeSignedId(_Ctx.FirmEDRPOU, _Ctx.FirmDept,
                rcvParams.OrgCertSk.Cert, rcvParams.OrgCertSk.Sk, rcvParams.OrgCertSk.Token, rcvParams.OrgCertSk.Pwd,
                rcvParams.SpecOp);
          
            // Computed once before the loop. If the stored baseline is 0, every request sends
            // VER_DATA = -1, even after ReceiveAll returns a nonzero baseline.
            bool needGetExtRows = (baseline != 0 && _Ctx.NewSdoXchg );

            // A round repeats only when the previous one parsed at least one message (brk reset to
            // false), ReceiveAll asked for a repeat, and no stop was requested.
            while (!brk && mustRepeat && !(rcvParams.NeedStopImmediately != null && rcvParams.NeedStopImmediately.Invoke()))
            {
                var ttHd = Mailer.GetDefaultTransHd(_Ctx, DocFlowCore.DOC_TYPE_SO_GETEMAIL);
                List<SpecOpMessage> resList=null;

                List<SpecOpMessage> tickets = new List<SpecOpMessage>();

                // Assumes this round ends the loop unless a message parses successfully below.
                brk = true;
                if (needGetExtRows)
                {
                    ttHd.VER_DATA = baseline;
                }
                else
                {
                    ttHd.VER_DATA = -1;
                }

                // The receive request is built unsigned and unencrypted. A build failure returns
                // without saving the baseline.
                if (MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages, ttHd, null, null, null, null,
                    null,
                    null, out inbuf) != TZpBlockResult.ZPBR_OK)
                {
                    return;
                }
                try
                {
                    long newBaseLine;
                    resList = rcvParams.SpecOp.ReceiveAll(igc.SDOAddr, _Ctx.FirmEDRPOU, _Ctx.FirmDept, _Ctx.IdUser, 
                        idBlob, method, inbuf, out mustRepeat, out newBaseLine);
                    
                    // A nonzero baseline from the server replaces the local one. It is saved only
                    // at the points below.
                    if (newBaseLine != 0)
                        baseline = newBaseLine;
                }
                catch (Exception e)
                {           
                    // For an HTTP protocol error, the numeric status code is logged with the
                    // exception. Any other exception is logged as is.
                    if (e is WebException webEx && webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response is HttpWebResponse httpResponse)
                        Logger.LogException("SpecOpHandler.Receive2", webEx,
                            $"HTTP ResponseHttpCode: {(int)(webEx.Response as HttpWebResponse).StatusCode}");
                    else
                        Logger.LogException("SpecOpHandler.Receive2", e);
                    // Leaves the loop after the failure, without saving the baseline and without
                    // sending tickets.
                    break;
                }

                // An empty or missing reply ends receiving. The baseline is saved first when it is
                // positive.
                if (resList == null || resList.Count == 0)
                {
                    if(baseline > 0)
                        rcvParams.SpecOp.SetDocLastVer(_Ctx.FirmCode, baseline);
                    return;
                }


                //Обработать принятые письма
                foreach (var m in resList)
                {
                    ttHd = new TTransHd();
                    byte[] unprotectedData;
                    // A message whose transport header does not parse stops the whole receive at
                    // once. Tickets built so far in this round are not sent, and the baseline is
                    // not saved.
                    if (ttHd.ParseBlock(m.Body, out unprotectedData))
                    {
                        brk = false;
                        // Each parsed message is answered with a ticket. Its header copies the
                        // file name, answer id and SDO code from the message and names this firm
                        // as recipient.
                        var newTh = Mailer.GetDefaultTransHd(_Ctx, DocFlowCore.DOC_TYPE_TICKET);
                        {
                            // То, что взяли из кавычек ответа
                            newTh.FILENAME = ttHd.FILENAME;

                            // ID ответа                        
                            newTh.ANSWERID = ttHd.ANSWERID;

                            // Основные параметры
                            newTh.RCV_EDRPOU = _Ctx.FirmEDRPOU;

                            // Адрес через спец-сервер
                            newTh.SDO_EDRPOU = ttHd.SDO_EDRPOU;

                            // Формирование блока с квитанцией
                            char ch = '\0';
                            // ch is the last character of the sender code, replaced by '0' when it
                            // is not a digit, and left as '\0' when the code is empty. For
                            // example, "12345678" gives '8' and "1234567X" gives '0'.
                            if (!string.IsNullOrEmpty(ttHd.EDRPOU))
                            {
                                int edrpInd = ttHd.EDRPOU.Length - 1;
                                ch = ttHd.EDRPOU[edrpInd];
                                if (!char.IsDigit(ch))
                                {
                                    ch = '0';
                                }
                            }


                            // The ticket is signed with the organisation key and carries no data.
                            // A build failure returns immediately.
                            if (MakeBlock(_Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages,
                                newTh,
                                rcvParams.OrgCertSk.Cert, rcvParams.OrgCertSk.Sk, rcvParams.OrgCertSk.Token, rcvParams.OrgCertSk.Pwd,
                                null, null, out byte[] tempId) != TZpBlockResult.ZPBR_OK)
                            {
                                return;
                            }
                        
                            string ticketFName;
                            // With an answer id, the ticket name is the file name without
                            // directory or extension plus "_" and the id, for example "report.xml"
                            // with "A1" gives "report_A1". Otherwise the file name is used as is.
                            if (!String.IsNullOrEmpty(ttHd.ANSWERID))
                                ticketFName = Path.GetFileNameWithoutExtension(ttHd.FILENAME) + "_" + ttHd.ANSWERID;
                            else
                                ticketFName = ttHd.FILENAME;

                            // The ticket is queued first. The message is then saved with its body
                            // exactly as received.
                            tickets.Add(new SpecOpMessage { Body = tempId, FileName = ticketFName });
                           

                            // Сохраняем письмо - получатели используют входящие из реестра
                            rcvParams.SpecOp.SaveIncoming(m.FileName, ch, method, _Ctx.FirmEDRPOU, _Ctx.FirmDept, m.Body);

                        }
                    }
                    else
                    {
                        return;
                    }
                }


                // Tickets go out in batches of SEND_ALL_MSG_PER_PACKAGE. Example with 20 and 45
                // tickets: indices 0–19, then 20–39, then 40–44. Any nonzero batch result logs a
                // warning and returns without saving the baseline.
                if (tickets.Count > 0)
                {
                    // Отправляем квитанции                    
                    for (int i = 0; i < tickets.Count; i += SEND_ALL_MSG_PER_PACKAGE)
                    {
                        var curList = new List<SpecOpMessage>();

                        int upTo = i + SEND_ALL_MSG_PER_PACKAGE;
                        if (upTo > tickets.Count)
                            upTo = tickets.Count;

                        for (int j = i; j < upTo; j++ )                                                         
                            curList.Add(tickets[j]);

                        int rc = rcvParams.SpecOp.SendAllTickets(igc.SDOAddr, idBlob, curList, _Ctx.IdUser);
                        if (rc != 0)
                        {
                            Logger.LogWarning("SpecOpHandler.Receive2", "Send all tickets " + rc.ToString());
                            return;
                        }
                    }
                }

                // After every ticket batch has been sent, the baseline is saved before the next
                // round, so a later failure does not lose this round's progress.
                if(baseline > 0)
                {
                    rcvParams.SpecOp.SetDocLastVer(_Ctx.FirmCode, baseline);
                }
            }
        }

        public bool Send(ZvitInterface.ISpecOp spOpIntf, SpecOpUse use, ZvitInterface.IZMail mailIntf, string fileName,
            byte[] pCert, byte[] pSk, UADongleId pToken, string pPwd, byte[] buf, ZvitInterface.MailAddrType addrType)
        {
            IGlobalConfig igc = GetGlobalConfig;

            int code = 0;

            bool result = true;

            // Direct sending uses the caller's ISpecOp when one is given. It resolves and releases
            // its own only when none is given, so the caller keeps ownership of what it passed in.
            if (use == SpecOpUse.YesUseDirect)
            {
                ISpecOp soIntf;
                if (spOpIntf == null)
                    soIntf = DMFEnvironment.GetObject<ISpecOp>();
                else soIntf = spOpIntf;
                try
                {
                    // The signed identity is built again on each call with the given key or token.
                    code = soIntf.SendBlock(_Ctx.IdUser, igc.SDOAddr, MakeSignedId(_Ctx.FirmEDRPOU, _Ctx.FirmDept, pCert, pSk, pToken, pPwd, soIntf), buf, out _);
                    if (code != 0)
                    {
                        result = false;
                        Logger.LogError("SpecOpHandler.Send", "Оправка квитанции на СДО отменена, ошибка отправки по прямому соединению 0x" + code.ToString("X"));
                    }
                }
                finally
                {
                    if (spOpIntf == null)
                        soIntf.Release();
                }
            }

            // Mail is used when direct sending was not chosen, or when it returned a nonzero code.
            // After a failed direct send, result stays false even if the mail send that follows
            // succeeds.
            if (use != SpecOpUse.YesUseDirect || code != 0)
            {
                try
                {
                    // The mail parameters take the SDO e-mail address and the check interval from
                    // the global configuration.
                    SendThParams param = new SendThParams(igc.CheckWebGtInterval);
                    param.MailIntf = mailIntf;
                    param.Data = buf;
                    param.EMail = igc.SDOEMail;
                    param.FileName = fileName;
                    Mailer mailer = new Mailer(_Ctx);
                    // When this thread runs a Windows Forms message loop, the mail is sent on a
                    // worker thread. This thread waits in 100 ms steps and pumps messages between
                    // them, so the window keeps responding. Otherwise the mail is sent on this
                    // thread.
                    if (System.Windows.Forms.Application.MessageLoop)
                    {
                        System.Threading.Thread myThread = new System.Threading.Thread(mailer.SendThProc);
                        myThread.Start(param);
                        while (!myThread.Join(100))
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                    else
                    {
                        mailer.SendThProc(param);
                    }
                }
                catch (Exception e)
                {
                    // An exception thrown on this thread, either while setting up the send or
                    // during an inline send, marks the result false and is logged.
                    result = false;
                    Logger.LogException("SpecOpHandler.Send", e, "Отправка квитанции на СДО отменена");
                }
            }

            return result;
        }
        }
    }
