/*
 * Registers a counterparty from a signed message. The byte overload peels transport, packing,
 * timestamp and signature layers off the body. For each signature it verifies, it passes the
 * signer's parsed certificate to the certificate overload. That overload updates the partner
 * record, stores an unrevoked, unexpired signing certificate that the registry does not yet hold,
 * and adds or renames the counterparty's mail address book entry. The private unwrapping helpers
 * return 0 on success and a non-zero code on failure, so the loop tests a single status value.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitInterface.Mail;
using DMF.Config;

namespace ZvitShared.Helpers
{
    public class CheckUpdate
    {
        /// <summary>
        /// Reads the layout: a prefix as long as the flag text plus one byte, then an Int32 length,
        /// then that many skipped bytes, then the payload. Only the prefix length is used; the flag
        /// bytes themselves are not compared.
        /// </summary>
        static private Int32 SkipZPostTrans(Byte[] bufIn, out Byte[] bufOut)
        {
            string lbePostFlag = "ZPOSTTRANSPORTABLE";

            bufOut = null;

            // The flag has 18 characters, so the length field starts at offset 19.
            Int32 offset = lbePostFlag.Length + 1;
            // The buffer must hold at least the prefix and the 4-byte length field (23 bytes);
            // otherwise it fails with no output.
            if (bufIn.Length < offset + sizeof(Int32))
            {
                return 12;
            }
            // BitConverter reads the length in the machine's byte order.
            Int32 TransportLen = BitConverter.ToInt32(bufIn, offset);

            offset += sizeof(Int32);
            // Rejects a negative length or one that runs past the end of the buffer, so the copy
            // below cannot go out of range.
            if (TransportLen < 0 || TransportLen > bufIn.Length - offset)
            {
                return 12;
            }

            // Example: a 100-byte buffer with length 40 gives a 37-byte payload copied from index
            // 63.
            bufOut = new Byte[bufIn.Length - offset - TransportLen];
            Array.Copy(bufIn, offset + TransportLen, bufOut, 0, bufIn.Length - offset - TransportLen);
            return 0;
        }


        static private Int32 SkipTimestamp(Byte[] bufIn, out Byte[] bufOut)
        {
            return UniCryptWrapper.Timestamp_RemoveP(bufIn, out bufOut);
        }


        /// <summary>
        /// Turns the unpacker's boolean result into the 0/12 status used by the loop in the byte
        /// overload.
        /// </summary>
        static Int32 UnpackBlock(Byte[] bufIn, out Byte[] bufOut)
        {
            if (!ZipPacker.UnpackXmlLZMA(bufIn, out bufOut))
                return 12;
            return 0;
        }


        public static void CheckUpdatePartner(Ctx lx, ZvitInterface.Mail.MailHeader header, UAExtCertInfo certInfo, Byte[] certBuf, string IPN = null, string codeNDS = null)
        {
            // An empty department is passed to the partner check when the header is null or has no
            // SND_DEPT.
            string SND_DEPT = string.Empty;
            if (header != null && header.ContainsKey("SND_DEPT"))
                SND_DEPT = header.GetValue(MailHeader.HeaderKeys.SND_DEPT);
            //проверка контрагента
            IPartner iPartner = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IPartner)) as IPartner;
            // Organisation certificates take this branch: EDRPOU differs from DRFO, the type is
            // not PaymentSystem, and it is not a Certificate whose EDRPOU is longer than 8
            // characters.
            if (certInfo.EDRPOU != certInfo.DRFO &&
                    !(certInfo.Type == CertificateType.Certificate &&
                        certInfo.EDRPOU.Length > 8)
                    && certInfo.Type != CertificateType.PaymentSystem)
            {
                string PartnerName = ((certInfo.EDRPOU == certInfo.DRFO || certInfo.Type == CertificateType.PaymentSystem) ? certInfo.Name : certInfo.OrganizationName);
                // If the chosen name is null, the EDRPOU code is used as the partner name.
                iPartner.CheckPartner(certInfo.EDRPOU, SND_DEPT, PartnerName == null ? certInfo.EDRPOU : PartnerName, lx.FirmCode, IPN, codeNDS);
                // Returning here means organisation certificates update only the partner record,
                // not the certificate registry or the address book.
                return;
            }

            // An empty DRFO takes the EDRPOU value. DRFO is the key for the address book lookup
            // and is stored with the certificate.
            if (string.IsNullOrEmpty(certInfo.DRFO))
                certInfo.DRFO = certInfo.EDRPOU;

            iPartner.CheckPartner(certInfo.EDRPOU, SND_DEPT, certInfo.Name, lx.FirmCode, IPN, codeNDS);
            //проверка сертификата и(или) запись нового
            Int32 ACSKCODE = UniCryptWrapper.GetCertACSK(certInfo.iUserSerialNumber);
            bool IsRevoked = false;

            // высчитываем значение SNDecNumbase10 из encoding SN=hex
            long SNDecNumbase10;

            // The serial number is read as hex, for example "12AB" gives 4779. If parsing fails,
            // for example on non-hex text or on more than 16 hex digits, the revocation list is
            // not checked and the certificate counts as not revoked.
            if (long.TryParse(certInfo.serialNumber, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture,
                out SNDecNumbase10))
            {
                // The revocation list is consulted only for these two authority codes and only
                // within these decimal serial ranges.
                if ((ACSKCODE == (int)ACSKType.AcskCpb && SNDecNumbase10 >= 313181382 && SNDecNumbase10 <= 313184821) || (ACSKCODE == (int)ACSKType.AcskUss && SNDecNumbase10 >= 6907402 && SNDecNumbase10 <= 8938499))
                {
                    if (RevokedCertListParser.IsCertRevoked(certInfo.serialNumber, (ACSKType)ACSKCODE))
                        IsRevoked = true;
                }
            }

            // A certificate is stored only if it is not revoked and its end date is later than the
            // current local time.
            if (!IsRevoked && certInfo.GetDateEnd > DateTime.Now)
            {
                ICert iCert = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ICert)) as ICert;
                // The lookup is by subject key identifier among signing certificates. If any row
                // is found, the registry is left unchanged.
                ZvitData.CertDS.CERTIFDataTable certTable = iCert.GetCertBySerial(certInfo.subjectKeyIdentifier, CertAppointment.Sign);
                if (certTable.Rows.Count == 0)
                {
                    ZvitData.CertDS.CERTIFRow certRow = certTable.NewCERTIFRow();
                    // The row is added to the table first, and its fields are then set on the row
                    // already in the table.
                    certTable.AddCERTIFRow(certRow);

                    certRow.CERTBLOCK = 0;
                    // SERIAL holds the subject key identifier, and SN below holds the certificate
                    // serial number.
                    certRow.SERIAL = certInfo.subjectKeyIdentifier;
                    certRow.CERTDATA = certBuf;
                    certRow.DTFROM = certInfo.GetDateBeg;
                    certRow.DTEND = certInfo.GetDateEnd;
                    certRow.DTIMP = DateTime.Now.Date;
                    certRow.EDRPOU = certInfo.EDRPOU;
                    // FORCRYPT becomes 1 if any of the three encryption or key-agreement usages is
                    // present. FORSIGN is set from the digital-signature usage alone.
                    if ((certInfo.KeyUsage & (KeyUsage.DataEncipherment | KeyUsage.KeyEncipherment | KeyUsage.KeyAgreement)) != 0)
                        certRow.FORCRYPT = 1;
                    else
                        certRow.FORCRYPT = 0;

                    if ((certInfo.KeyUsage & KeyUsage.DigitalSignature) != 0)
                        certRow.FORSIGN = 1;
                    else
                        certRow.FORSIGN = 0;

                    certRow.DRFO = certInfo.DRFO;
                    certRow.ISNAME = certInfo.Name;
                    certRow.ISSUERNAME = certInfo.issuer;
                    certRow.CERTTYPE = ACSKCODE;
                    certRow.SIGNLEVEL = 2;
                    certRow.SN = certInfo.serialNumber;
                    // A unit name longer than 4 characters is stored as empty. A shorter one, for
                    // example "0012", is kept, and a null or empty one is stored as it is.
                    certRow.DEPT = !string.IsNullOrEmpty(certInfo.OrganizationalUnitName) && certInfo.OrganizationalUnitName.Length > 4 ? string.Empty : certInfo.OrganizationalUnitName;
                    iCert.SaveCertReestr(certTable);
                }
            }


            //проверка почтовых адресов
            IZMail iZmail = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
            ZvitData.MailAddrBookDS.ADDRBOOKDataTable nmsTable;
            // Like the other header checks in this method, this line allows a null header.
            if (header != null && header.ContainsKey("SND_DEPT"))
            {
                string deptIn = header.GetValue(MailHeader.HeaderKeys.SND_DEPT);
                // If the header names a sender department, the address list is filtered by that
                // department as well as by DRFO.
                nmsTable = iZmail.GetAddrListByType(MailAddrType.Contragent, lx.FirmCode, certInfo.DRFO, true, deptIn);
            }
            else
            {
                nmsTable = iZmail.GetAddrListByType(MailAddrType.Contragent, lx.FirmCode, certInfo.DRFO);
            }

            ZvitData.MailAddrBookDS.ADDRBOOKRow addRow = null;

            String dept = null;
            if (header != null && header.ContainsKey("SND_DEPT"))
            {
                // A department that is only whitespace becomes null, so it is treated like a
                // missing one.
                dept = header.GetValue(MailHeader.HeaderKeys.SND_DEPT).Trim();
                if (dept.Length == 0)
                    dept = null;
            }

            bool foundEmptyDept = false;
            // Looks for any entry with no receiving department, counting both DBNull and
            // whitespace.
            foreach (System.Data.DataRow row in nmsTable.Rows)
            {
                if (row["RCVDEPT"] == DBNull.Value || row["RCVDEPT"].ToString().Trim().Length == 0)
                {
                    foundEmptyDept = true;
                    break;
                }
            }

            // A new entry is added when there are no entries, or when the message has no
            // department and no existing entry is department-free.
            if (nmsTable.Count == 0 || (dept == null && !foundEmptyDept))
            {
                addRow = nmsTable.NewADDRBOOKRow();
                // CODE -1 marks the row as new for the save call.
                addRow.CODE = -1;
                addRow.USESPECOP = 0;
                addRow.RCVTYPE = 2;
                addRow.RCVORG = lx.FirmCode;
                // The sender address comes from the header when a header exists; otherwise the
                // certificate's email is used.
                addRow.RCVEMAIL = header != null ? header.GetValue(MailHeader.HeaderKeys.SND_EADDR) : certInfo.Email;
                addRow.RCVPARENT = certInfo.EDRPOU;
                addRow.CERTSERIAL = certInfo.DRFO;
                if (!String.IsNullOrEmpty(dept))
                    addRow.RCVDEPT = dept;
                addRow.CODENDS = codeNDS;
                nmsTable.Rows.Add(addRow);
            }
            else
            {
                // Otherwise the first returned entry is reused, whatever its department.
                addRow = (ZvitData.MailAddrBookDS.ADDRBOOKRow)nmsTable.Rows[0];
            }
            // The entry's name is refreshed from the certificate in both cases, so a save always
            // happens.
            addRow.RCVNAME = certInfo.Name;
            nmsTable = iZmail.SaveAddrList(nmsTable, MailAddrType.Contragent, lx.FirmCode, certInfo.DRFO, 0, false);
        }


        /// <summary>
        /// Unwraps the body layer by layer and calls the certificate overload once for each
        /// signature layer that verifies, including nested signatures.
        /// </summary>
        public static void CheckUpdatePartner(Ctx lx, ZvitInterface.Mail.MailHeader header, Byte[] body, string IPN, string codeNDS)
        {
            Int32 lRetValue = 0;
            byte[] dataBuffer = new Byte[body.Length];
            byte[] tempBuffer = new Byte[0];
            byte[] certBuf = new Byte[0];
            // The loop works on a copy of body, so the caller's array is not altered.
            body.CopyTo(dataBuffer, 0);

            USCBuffType dataType;

            dataType = UniCryptWrapper.Buffer_GetType(dataBuffer);

            // Peels one wrapping layer per pass until bare data remains or a step fails; a type
            // not in the switch ends the loop as a failure.
            while (lRetValue == 0 && dataType != USCBuffType.ctTypeNakedData)
            {
                switch (dataType)
                {
                    case USCBuffType.ctTypePackedXML:
                        //распаковка контейнера
                        lRetValue = UnpackBlock(dataBuffer, out tempBuffer);
                        dataBuffer = tempBuffer;
                        break;
                    case USCBuffType.ctTypeZPostTransportable:
                        //распаковка контейнера обработанного ZPOST
                        lRetValue = SkipZPostTrans(dataBuffer, out tempBuffer);
                        dataBuffer = tempBuffer;
                        break;

                    case USCBuffType.ctTypePureTSP:
                    case USCBuffType.ctTypeTimestampP:
                    case USCBuffType.ctTypePackedXMLTSP:
                        //распаковка штампа времени
                        lRetValue = SkipTimestamp(dataBuffer, out tempBuffer);
                        dataBuffer = tempBuffer;
                        break;
                    case USCBuffType.ctTypeSignedData:
                    case USCBuffType.ctTypePureSignature:
                    case USCBuffType.ctTypeSignedDataTSP:
                    {
                        UAExtCertInfo certInfo = new UAExtCertInfo();

                        // Verification returns the signed content in tempBuffer and the signer's
                        // certificate in certBuf.
                        lRetValue = UniCryptWrapper.SignCheckValid(dataBuffer, ref tempBuffer, ref certBuf);
                        if (lRetValue != 0)
                            continue;

                        lRetValue = UniCryptWrapper.UCL_Cert_GetExtStructB(certBuf, ref certInfo);

                        if (lRetValue != 0)
                            continue;

                        // dataBuffer moves to the inner content only after the certificate has
                        // been parsed.
                        dataBuffer = tempBuffer;

                        CheckUpdatePartner(lx, header, certInfo, certBuf, IPN, codeNDS);
                        break;
                    }
                    default:
                        // Any type not listed ends the loop with a failure status.
                        lRetValue = 12;
                        break;
                }

                // The type is detected again on each new buffer, so the next pass handles the next
                // layer inward.
                dataType = UniCryptWrapper.Buffer_GetType(dataBuffer);
            }
        }
    }
}
