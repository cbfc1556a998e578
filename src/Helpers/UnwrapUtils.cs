/*
 * Helpers for unwrapping signed messages and reporting on signatures. SkipSign verifies a
 * signature, returns the signed content and certificate, and derives the signer's tax code from
 * the certificate. SkipZPostTrans cuts a ZPOST header by its stored length, and SkipTimestamp
 * delegates timestamp removal. ChekSignBuf turns a whole-document signature check into a Ukrainian
 * status text.
 */
using System;
using System.Text;
using ZvitInterface.UniCrypt;
using System.Windows.Forms;
using ZvitShared.MessageParsing;

namespace ZvitShared.Helpers
{
    public class UnwrapUtils
    {
        /// <summary>
        /// Same as the full overload, but the parsed certificate structure is discarded.
        /// </summary>
        public static Int32 SkipSign(Byte[] bufIn, out Byte[] bufOut, out string signerInn, out Byte[] signerCert)
        {
            UAExtCertInfo? certInfo = null;
            return SkipSign(bufIn, out bufOut, out signerInn, out signerCert, out certInfo);
        }

        public static Int32 SkipSign(Byte[] bufIn, out Byte[] bufOut, out string signerInn, out Byte[] signerCert, out UAExtCertInfo? certInfo)
        {
            certInfo = null;
            UAExtCertInfo info = new UAExtCertInfo();
            Byte[] bufRet = new Byte[0];
            Int32 signCount;
            // Only this verification result is returned. A failure to parse the certificate leaves
            // signerInn empty but still returns the content and certInfo.
            Int32 lRetValue = UniCryptWrapper.SignCheckValid(bufIn, out bufRet, out signerCert, out signCount);
            Int32 lRetValue1 = -1;
            if (lRetValue == 0)
            {
                lRetValue1 = UniCryptWrapper.UCL_Cert_GetExtStructB(signerCert, ref info);
                if (lRetValue1 == 0)
                {
                    // The tax code falls back to EDRPOU only when DRFO is exactly the empty
                    // string.
                    signerInn = (info.DRFO == string.Empty) ? info.EDRPOU : info.DRFO;
                }
                else
                    signerInn = string.Empty;
                certInfo = info;
                bufOut = bufRet;
            }
            else
            {
                signerInn = string.Empty;
                bufOut = null;
                signerCert = null;
            }
            return lRetValue;
        }


        /// <summary>
        /// Layout: a 19-byte prefix, an Int32 length in machine byte order, skipped bytes, then the
        /// payload. Example: 100 bytes with length 40 gives a 37-byte payload from index 63. A
        /// short buffer or an out-of-range length returns 12.
        /// </summary>
        public static Int32 SkipZPostTrans(Byte[] bufIn, out Byte[] bufOut)
        {
            string lbePostFlag = "ZPOSTTRANSPORTABLE";

            bufOut = null;
            Int32 offset = lbePostFlag.Length + 1;
            if (bufIn.Length < offset + sizeof(Int32))
            {
                return 12;
            }
            Int32 TransportLen = BitConverter.ToInt32(bufIn, offset);
            
            offset += sizeof(Int32);
            if (TransportLen < 0 || TransportLen > bufIn.Length - offset)
            {
                return 12;
            }
            
            bufOut = new Byte[bufIn.Length - offset - TransportLen];
            Array.Copy(bufIn, offset + TransportLen, bufOut, 0, bufIn.Length - offset - TransportLen);
            return 0;
        }



        public static Int32 SkipTimestamp(Byte[] bufIn, out Byte[] bufOut)
        {
            return UniCryptWrapper.Timestamp_RemoveP(bufIn, out bufOut);
        }



        public static string ChekSignBuf(Ctx lx, Byte[] Buf, DateTime date)
        {
            string res = string.Empty;
            VerificationOfSignatures state = VerificationOfSignatures.None;
            System.Text.StringBuilder sbError = new System.Text.StringBuilder();
            DocSignStatusProc.CheckTotalDoc(Buf, date, lx.SignCheckParams, lx.IdUser, out sbError, out state);
            // States not listed here, including None, produce an empty string.
            switch (state)
            {
                case VerificationOfSignatures.SignNotExists:
                    res = "Відсутні підписи на документі";
                    break;
                case VerificationOfSignatures.SignSignCorrect:
                    res = "Підписи на документі вірні";
                    break;
                case VerificationOfSignatures.SignSignBad:
                    res = "Підписи на документі неправильні";
                    break;
                case VerificationOfSignatures.SignErrorOfVerific:
                    res = "Відсутня можливість перевірити підписи на документі";
                    break;
            }
            return res;
        }
    }
}
