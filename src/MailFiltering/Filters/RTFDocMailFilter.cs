/*
 * Turns signed documents and document status records into mail content for the mail-processing
 * chain. ProcessWithUniCrypt strips and checks signatures, returning the payload plus certificate
 * extension data per signer, and falls back to the raw bytes when parsing throws. MakeMailProto
 * writes one captioned text entry per document status record into a receive log. Init must run
 * first so that the shared context and the exchange flag are set.
 */
using System;
using System.Collections.Generic;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class RTFDocMailFilter : IMailProcessor
    {
        private Ctx _Ctx;

        /// <summary>
        /// Fourteen digits with no separators: four-digit year, then month, day, hour, minute and
        /// second.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMddHHmmss";

        public void Init(Ctx context)
        {
            _Ctx = context;
            _NewSdoXchg = true;
        }
        
        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor) {}

        
        /// <summary>
        /// Orders replies by send time, then by the numeric value of SendStt; for equal times with
        /// statuses 1 and 3 the result is -2, so x sorts first.
        /// </summary>
        private static int CompareRplData(ReplyData x, ReplyData y)
        {
            if (x.DateTimeSend < y.DateTimeSend) return -1;
            if (x.DateTimeSend > y.DateTimeSend) return 1;
            
            return (int) x.SendStt - (int) y.SendStt;
        }

        private bool _NewSdoXchg;
        
        public int ProcessWithUniCrypt(byte[] docBodyWithSigns, out byte[] docData)
        {
            // Discards the certificate details and keeps only the payload and the signer count.
            return ProcessWithUniCrypt(docBodyWithSigns, out docData, out _, out _);
        }
        
        public int ProcessWithUniCrypt(byte[] docBodyWithSigns, out byte[] docData,
                                       out List<UAExtCertInfo> certInfoList,
                                       out UAExtCertInfo? firstCertExtInfo)
        {
            IGlobalConfig config = ObjHelper.GetGlobalConfig;
            certInfoList = new List<UAExtCertInfo>();
            firstCertExtInfo = null;
            
            OpInfo opInfo;
            try {
                // Test signing keys are accepted only when the interop mode is TestTesers.
                docData = DocOpParser.ParseOpBlockValidateSigners(docBodyWithSigns,
                                                                  config.InteropMode == PrgInteropMode.TestTesers,
                                                                  out opInfo, true, false);
            } catch(Exception ex) {
                Logger.LogError($"Помилка під час обробки вхідних документів: {ex.Message}");
                opInfo = null;
                // On failure the input bytes are passed on unchanged, opInfo stays null and the
                // method reports zero signers.
                docData = docBodyWithSigns;
            }
            
            UAExtCertInfo certExtInfo = default;
            if(opInfo != null && opInfo.Signers != null) {
                foreach (OpSigner opSigner in opInfo.Signers) {
                    if(opSigner.Cert != null &&
                       UniCryptWrapper.UCL_Cert_GetExtStructB(opSigner.Cert, ref certExtInfo) == 0) {
                        if(firstCertExtInfo == null) firstCertExtInfo = certExtInfo;
                        certInfoList.Add(certExtInfo);
                    }
                }
                return opInfo.Signers.Count;
            }
            return 0;
        }

        //-----------------------------------------------
        public static void MakeMailProto(List<RTFDocInfoMin> docsInfo, IMailReceivePrt rcvPrt)
        {
            foreach (RTFDocInfoMin info in docsInfo) {
                // Records with any status other than the three handled below show a dash.
                string s_stt = "-";
                                                
                if(info.PrnQryStt == PrnQryStt.Delivered) s_stt = RTFDocRes.PQSttDelivered;
                else if(info.PrnQryStt == PrnQryStt.InProcess) s_stt = RTFDocRes.PQSttInproc;
                else if(info.PrnQryStt == PrnQryStt.WaitingForDoc) s_stt = RTFDocRes.PQSttWaitForDoc;

                string mailText =
                    string.Format(RTFDocRes.PQMailText,
                                  info.CharCode, 
                                  info.DocName, 
                                  info.DocNum,  
                                  info.DocDate?.ToString("dd.MM.yyyy"),                                  
                                  info.FirmEdrpou,
                                  info.FirmName, 
                                  s_stt.ToUpper());
                rcvPrt.AddText(RTFDocRes.PQMailCapt, mailText);
            }
        }
    }
}
