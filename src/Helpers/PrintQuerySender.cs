/*
 * Builds an XML print-status query for a set of documents, signs it, and sends it either straight
 * to the SDO service or by mail, then parses the reply into document records. A constructor loads
 * the document list from ObjHelper.GetRTFs. SendQuery writes the GETDOCPRINT request in code page
 * 1251, prefixes it with a transport header, signs the whole block with a key found through the
 * certificate registry and key cache, and picks the channel from SendContext. Only the direct
 * channel gets a reply at once: its transport prefix is stripped and the body goes to
 * ProcessResponse, whose records are exposed as RetDocInfo. Status records which outcome was
 * reached, while several early failures return false and leave it unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using DmInit = DMF.Config.DMFEnvironment;
using ZvitShared.Mechanics;


namespace ZvitShared.Helpers {
   public class PrintQuerySender {
      /// <summary>
      /// Only the length of this marker is used: with its trailing NUL it is 19 characters, the
      /// number of leading bytes of a direct reply read before the offset field.
      /// </summary>
      private const string zPOSTTRANSPORTABLE = "ZPOSTTRANSPORTABLE\0";
      PQSendStatus _Status = PQSendStatus.NotSent;

      List<RTFDocInfoMin> _DocsInfo = null;
      /// <summary>
      /// Filled only by a successful direct send; stays null after a mail send or any failure.
      /// </summary>
      List<RTFDocInfoMin> _DocsInfoRet = null;
      private Ctx _Ctx;

      public PQSendStatus Status { get { return _Status; } set { _Status = value; } }
      /// <summary>
      /// Set from the first record of a direct reply; left untouched when the reply yields no
      /// records.
      /// </summary>
      public PrnQryStt PrnQryStatus { get; set; }

      public List<RTFDocInfoMin> RetDocInfo { get { return _DocsInfoRet; } }

      /// <summary>
      /// Loads minimal info for the given card codes and delivery-note card codes in the context's
      /// firm, passing false as the last flag to GetMinDocsInfo.
      /// </summary>
      public PrintQuerySender( Ctx lx, List<long> cardCodes, List<long> naklCardCodes) {
         _Ctx = lx;
         _Status = PQSendStatus.NotSent;
         _DocsInfo = ZvitInterface.ObjHelper.GetRTFs.GetMinDocsInfo(cardCodes, naklCardCodes, lx.FirmCode, false);
      }

      /// <summary>
      /// Same as above, but with no code lists and the last flag true, so GetMinDocsInfo alone
      /// decides which documents are included.
      /// </summary>
      public PrintQuerySender( Ctx lx) {
         _Ctx = lx;
         _Status = PQSendStatus.NotSent;
         _DocsInfo = ZvitInterface.ObjHelper.GetRTFs.GetMinDocsInfo(null, null, lx.FirmCode, true );
      }

      public bool SendQuery(bool @override) {  
         // With nothing to ask about it returns false before building anything, and Status stays
         // NotSent.
         if (_DocsInfo == null || _DocsInfo.Count == 0)
            return false;

         IGlobalConfig gc = ObjHelper.GetGlobalConfig;
         byte[] resultDataBlock = null;
         byte[] trasportInfoBlock = null;

         using (MemoryStream memStrDocs = new MemoryStream()) {
            // Code page 1251 here matches the encoding ProcessResponse reads the reply with, and
            // the reply uses the same element names.
            using (XmlWriter docsSet = new XmlTextWriter(memStrDocs, System.Text.Encoding.GetEncoding( 1251 ))) {
               docsSet.WriteStartDocument();
               docsSet.WriteStartElement("GETDOCPRINT");
               docsSet.WriteStartElement("PROGRAM");
               docsSet.WriteValue("Medoc");
               docsSet.WriteEndElement();

               foreach (RTFDocInfoMin di in _DocsInfo) {
                  docsSet.WriteStartElement("DOC");
                  if (@override)
                     docsSet.WriteElementString("OVERRIDE", null);
                  docsSet.WriteElementString("OUTDOCID", di.DocOutId);
                  docsSet.WriteElementString("NUM", di.DocNum);
                  // DOCDATE is left out for documents without a date; when present it is day,
                  // month and four-digit year joined by dots, the same format ProcessResponse
                  // parses.
                  if (di.DocDate != null)
                     docsSet.WriteElementString("DOCDATE", di.DocDate.Value.ToString("dd.MM.yyyy"));
                  docsSet.WriteElementString("DOCCODE", di.GrpCode);
                  docsSet.WriteElementString("EDRPOUSND", di.FirmEdrpou);
                  docsSet.WriteEndElement();
               }
               docsSet.WriteEndElement();
               docsSet.WriteEndDocument();
            }
            // ToArray runs after the writer is disposed, so the closing tags have already been
            // flushed into the stream.
            resultDataBlock = memStrDocs.ToArray();
         }

         var ta = TrHeaderHelper.GetDefaultTransHd(118, _Ctx);
         // A random GUID as 32 upper-case hex digits plus .XML names the block in the transport
         // header and is reused as the file name when mailing.
         String tFileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
         ta.FILENAME      = tFileName;

         trasportInfoBlock = ta.MakeBlock();
         byte[] realBlockData = null;
         using (MemoryStream memStrFile = new MemoryStream()) {
            // The block to sign is the transport header bytes followed directly by the XML bytes,
            // with nothing written between them.
            using (BinaryWriter binWrt = new BinaryWriter(memStrFile)) {
               binWrt.Write(trasportInfoBlock);
               binWrt.Write(resultDataBlock);
               binWrt.Flush();
            }
            realBlockData = memStrFile.ToArray();
         }
         // Если SDO не в сети, то отправлять по почте
         ICert certObj = ObjHelper.GetCert;
         string edrpou = _Ctx.FirmEDRPOU;
         DocSignState dss = DocSignState.OrgPersonal;
         // The first lookup is for encryption certificates registered for the firm's own EDRPOU,
         // under the organisational sign state.
         ZvitData.CertDS.CERTIFDataTable certReestr = certObj.GetCertReestr(edrpou, edrpou, 2, true, CertAppointment.Encryption);
         if(certReestr == null || certReestr.Count == 0) {
            // Only codes longer than 8 characters get a second lookup, for access-control
            // certificates, and that also switches the key lookups below to the personal-key
            // state.
            if (edrpou.Length > 8) {
               certReestr = certObj.GetCertReestr(edrpou, edrpou, 0, true, CertAppointment.OrganizationalAccessControl);
               dss = DocSignState.PersonalKey;
            }
         }

         // If neither lookup finds a certificate, the send ends with false and Status unchanged.
         if(certReestr == null || certReestr.Count == 0)
            return false;

         // Keys are tried in order: cached access-control key, cached seal-and-signature key, then
         // the context's handler, which receives the registry rows found above.
         CertSk cert = _Ctx.KeysCache.Get(dss, CertAppointment.OrganizationalAccessControl);
         if (cert == null)
            cert = _Ctx.KeysCache.Get(dss, CertAppointment.OrganizationalKeyForSealAndSignature);
         if (cert == null)
            cert = _Ctx.QueryAdditionalKeysWithCertHandler(certReestr, dss);
         if (cert == null)
            return false;

         byte[] resultDataBlockMade = null;
         // Any nonzero result from MakeSign is a failure; on success the signed bytes replace the
         // unsigned block.
         if (ZvitInterface.UniCrypt.UniCryptWrapper.MakeSign(
               realBlockData,
               ref resultDataBlockMade,
               cert.Sk,
               ((CertInfo)cert).Cert,
               cert.Pwd,
               gc.InteropMode ) != 0)
            return false;

         realBlockData = resultDataBlockMade;

         SendContext sc = new SendContext(_Ctx);
         sc.NeedInitOrgKeys = false;
         // Init sets SpecOpUse; only YesUseDirect takes the direct branch, and every other value
         // falls through to mail.
         sc.Init(null, MailAddrType.EDRPOUOneSend, true, false, true);
         if (sc.SpecOpUse == SpecOpUse.YesUseDirect) {
            ISpecOp so = DmInit.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.ISpecOp)) as ISpecOp;
            int res = 0;
            try {
               // The reply is written into resultDataBlockMade, reusing the variable that held the
               // signed block. An exception here returns false without touching Status.
               res = so.TransBlock(_Ctx.IdUser, gc.SDOAddr, so.MakeUserId(_Ctx.FirmEDRPOU, _Ctx.FirmDept), realBlockData, out resultDataBlockMade );
            }
            catch {
               return false;
            }
            // A set high bit in the result code is treated as a transport error.
            if ((res & 0x80000000) != 0) {
               _Status = PQSendStatus.SendErrors;
               return false;
            }
         }
         else {
            Mailer m = new Mailer(_Ctx);
            // When guaranteed delivery is in use the query is not mailed at all and counts as a
            // send error.
            if (m.UseGuaranteedDelivery()) {
               _Status = PQSendStatus.SendErrors;
               return false;
            }

            Mailer mm = new Mailer( _Ctx );
            // Mail goes to the configured SDO address under the GUID file name; the out values are
            // discarded and no reply is parsed here, so RetDocInfo stays null.
            if (!mm.SendBlockByMail(sc, 
                                    ObjHelper.GetIMail, 
                                    SpecOpUse.YesUseMail, 
                                    tFileName, 
                                    gc.SDOEMail, 
                                    (short)1,
                                    realBlockData,
                                    false, 
                                    null, 
                                    out string _,
                                    out ExchangeMsgWay _,
                                    null,
                                    null)) {
               _Status = PQSendStatus.SendErrors;
               return false;
            }
            _Status = PQSendStatus.SentByMail;
            return true;
         }

         // The reply holds as many bytes as the marker, then a 32-bit offset, then that many bytes
         // to skip, then the XML body. Example: a 100-byte reply with offset 10 gives a body of
         // 100 - 19 - 4 - 10 = 67 bytes.
         using (Stream strm      = new MemoryStream(resultDataBlockMade)) {
            resultDataBlock = new byte[zPOSTTRANSPORTABLE.Length];
            // A reply shorter than the marker returns false with Status unchanged.
            if (strm.Read(resultDataBlock, 0, resultDataBlock.Length) != resultDataBlock.Length)
               return false;

            int take_off = new BinaryReader(strm).ReadInt32();

            resultDataBlock = new byte[strm.Length - strm.Position - take_off];
            strm.Seek(take_off, SeekOrigin.Current);
            strm.Read(resultDataBlock, 0, resultDataBlock.Length);
         }

         _DocsInfoRet = ProcessResponse(resultDataBlock, true, @override);
         if (_DocsInfoRet.Count > 0)
            PrnQryStatus = _DocsInfoRet[0].PrnQryStt;
         _Status = PQSendStatus.SentDirect;
         return true;
      }

      /// <summary>
      /// Collects values from a 1251-encoded XML reply and builds one record per DOC that has both
      /// OUTDOCID and RESULT. If any were built, UpdateDocsPrnQryInfo updates them for the
      /// context's firm, and its list is what gets returned.
      /// </summary>
      public List<RTFDocInfoMin> ProcessResponse( byte[] response_body, bool getDocInfo, bool @override = false ) {
         List <RTFDocInfoMin> ret = new List<RTFDocInfoMin>();

         String docOutId   = null;
         String nPrnQry    = null;
         string cardCode   = null;
         string edrpouScnd = null;
         string number     = null;

         DateTime docDate = DateTime.MinValue;
         DateTime sttTim  = DateTime.MinValue;

         // A trailing zero byte is overwritten with a space in the caller's array, so the reader
         // does not meet a NUL after the document; the array must not be empty.
         if (response_body[response_body.Length - 1] == 0)
            response_body[response_body.Length - 1] = Encoding.ASCII.GetBytes(" ")[0];

         using (MemoryStream ms = new MemoryStream(response_body)) {
            using (XmlTextReader reader = new XmlTextReader(new StreamReader(ms, Encoding.GetEncoding(1251)))) {
               // No external resources are fetched while reading.
               reader.XmlResolver = null;
               while (reader.Read()) {
                  if (reader.NodeType == XmlNodeType.Element) {
                     switch (reader.Name) {
                        case "OUTDOCID":
                           // Values are kept until the closing DOC tag, and these names are
                           // matched on any element, not only on children of DOC.
                           docOutId = reader.ReadString();
                           break;
                        case "RESULT":
                           nPrnQry = reader.ReadString();
                           break;
                        case "DOCDATE":
                           // A date that does not parse leaves MinValue, which the check below
                           // treats as absent.
                           DateTime.TryParseExact(reader.ReadString(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out docDate);
                           break;
                        case "DOCCODE":
                           cardCode = reader.ReadString();
                           break;
                        case "STATTIM":
                           DateTime.TryParseExact(reader.ReadString(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out sttTim);
                           break;
                        case "EDRPOUSND":
                           edrpouScnd = reader.ReadString();
                           break;
                        case "NUM":
                           number = reader.ReadString();
                           break;
                     }
                  }
                  else {
                     if (reader.NodeType == XmlNodeType.EndElement) {
                        if (reader.Name == "DOC") {
                           if (docOutId != null && nPrnQry != null) {
                              // RESULT must be integer text, since Convert.ToInt16 throws on
                              // anything else; its number becomes the print-query status.
                              RTFDocInfoMin inf = new RTFDocInfoMin() { CharCode = cardCode, DocOutId = docOutId, PrnQryStt = (PrnQryStt)Convert.ToInt16(nPrnQry), IsNaklDoc = NaklFunction.IsNaklForm(cardCode) };
                              if (docDate > DateTime.MinValue)
                                 inf.DocDate = docDate;
                              if (sttTim > DateTime.MinValue)
                                 inf.SttTim = sttTim;
                              ret.Add(inf);
                              inf.FirmEdrpou = edrpouScnd;
                              inf.DocNum = number;
                           }
                           // All fields are reset after every DOC, kept or not, so one document's
                           // values never carry into the next.
                           number = null;
                           edrpouScnd = null;
                           cardCode = null;
                           nPrnQry = null;
                           docOutId = null;
                           sttTim = DateTime.MinValue;
                           docDate = DateTime.MinValue;
                        }
                     }
                  }
               }
            }
         }

         if (ret.Count > 0) {
            ret = ObjHelper.GetRTFs.UpdateDocsPrnQryInfo(ret, _Ctx.FirmCode, getDocInfo, @override);
         }

         return ret;
      }

   }
}
