/*
 * Chooses a mail recipient's encryption certificates from an address book row, and provides a few
 * small mail helpers. Both lookup methods take the certificate key from CERTSERIAL, or fetch DPI
 * and UDK certificates by RCVPARENT. They query the registry through the ICert service, rank the
 * rows by signature level, load missing certificate bytes and drop certain level-5 rows.
 * GetCertTableByAddr returns the whole filtered table and GetSertByAddr returns one row. The other
 * helpers read company mail settings, deduplicate a certificate list by serial, refuse one subject
 * pattern for unpacking and ask the crypto wrapper for a buffer's type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Класс поддержки почты
    /// </summary>
    public partial class Mailer
    {
        #region Внешние функции

        /// <summary>
        /// Получение сертификатов для отправки адресату
        /// </summary>
        /// <param name="cskType">cskType</param>
        /// <param name="addrType">тип адреса</param>
        /// <param name="addrRow">строка адресной книги</param>
        /// <param name="FormSubSys">для какой подсистемы</param>
        /// <param name="certDRFO">идентификационный код (ДРФО / ЄДРПОУ) или серийный номер сертификата адресата</param>
        /// <returns>Таблица серверных сертификатов данных</returns>
        public static ZvitData.CertDS.CERTIFDataTable GetCertTableByAddr(int cskType, ZvitInterface.MailAddrType addrType, ZvitData.MailAddrBookDS.ADDRBOOKRow addrRow, ZvitInterface.ZFormPartSubSys FormSubSys, out string certDRFO)
        {
            // Every registry query and certificate-data load below goes through this single ICert
            // instance.
            ZvitInterface.ICert cert = (ZvitInterface.ICert)DMF.Config.DMFEnvironment.GetObject<ZvitInterface.ICert>();
            // The out value is assigned before any early return, so callers get "" when the row
            // has no CERTSERIAL or the address type is not handled.
            certDRFO = "";
            switch (addrType)
            {
                // Person, RNP file, passport service and both company kinds all use CERTSERIAL as
                // the lookup key; a null serial ends the lookup with null.
                case ZvitInterface.MailAddrType.PrivatePerson:
                case ZvitInterface.MailAddrType.RNPFile:
                case ZvitInterface.MailAddrType.PassportService:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                case ZvitInterface.MailAddrType.CompanyOriginal:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                case ZvitInterface.MailAddrType.CompanyByDRFO:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                // DPI skips the registry. The first row is stamped with the requested cskType, and
                // AcceptChanges keeps that edit from staying pending. certDRFO stays "".
                case ZvitInterface.MailAddrType.DPI:
                    var dpiCert = cert.GetDPICert(addrRow.RCVPARENT);
                    if (dpiCert == null || dpiCert.Count == 0)
                        return null;
                    dpiCert[0].CERTTYPE = cskType;
                    dpiCert.AcceptChanges();
                    return dpiCert;

                case ZvitInterface.MailAddrType.UDK:
                    var udkCert = cert.GetUDKCert(addrRow.RCVPARENT);
                    if (udkCert == null || udkCert.Count == 0)
                        return null;
                    udkCert[0].CERTTYPE = cskType;
                    udkCert.AcceptChanges();
                    return udkCert;
                default:
                    return null;
            }

            // Every branch of the switch below assigns certDT, and only a null table stops the
            // method before ranking.
            ZvitData.CertDS.CERTIFDataTable certDT;
            switch (FormSubSys)
            {
                case ZvitInterface.ZFormPartSubSys.ESR:
                    bool bRRCertExist = false;
                    string rrDRFO = null;
                    // ESR can look up the parent's registry record instead. This happens only when
                    // RCVPARENT equals the serial, ignoring case, and is either 8 characters of
                    // two letters plus six digits (e.g. "АБ123456", checked after ToUpper) or any
                    // 10 characters, such as "1234567890". Because && binds tighter than ||, the
                    // regex is checked only for length 8.
                    if (!addrRow.IsRCVPARENTNull())
                    {
                        rrDRFO = addrRow.RCVPARENT;
                        Regex regRRCertSerial = new Regex(@"^[А-ЯЄЇЫЁA-Z]{2}\d{6}");
                        if (rrDRFO.Equals(certDRFO, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (rrDRFO.Length == 8 && regRRCertSerial.IsMatch(rrDRFO.ToUpper()) || rrDRFO.Length == 10)
                            {
                                bRRCertExist = true;
                                // certDRFO takes RCVPARENT's own letter case, which can differ
                                // from CERTSERIAL's.
                                certDRFO = rrDRFO;
                            }
                        }
                    }
                    if (bRRCertExist)
                    {
                        // For the parent record, an empty result for valid certificates falls back
                        // to a second query for expired ones. Other ESR addresses query valid
                        // certificates only.
                        certDT = cert.GetSertReestr(rrDRFO, rrDRFO, DocSignState.CertValid, true);
                        if (certDT == null || certDT.Count == 0)
                            certDT = cert.GetSertReestr(rrDRFO, rrDRFO, DocSignState.CertExpired, true);
                    }
                    else
                    {
                        certDT = cert.GetSertReestr(certDRFO, certDRFO, DocSignState.CertValid, true);
                    }
                    break;
                case ZvitInterface.ZFormPartSubSys.MV:
                    certDT = cert.GetSertReestr(certDRFO, certDRFO, DocSignState.CertMV, true);
                    break;
                default:
                    // Outside ESR and MV, company-by-code addresses use the overload that takes a
                    // numeric first argument and returns a dataset. Other addresses pass a null
                    // state.
                    if (addrType == ZvitInterface.MailAddrType.CompanyByDRFO)
                    {
                        certDT = cert.GetSertReestr(0, certDRFO).CERTIF;
                    }
                    else
                    {
                        certDT = cert.GetSertReestr(certDRFO, certDRFO, null, true);
                    }
                    break;
            }
            if (certDT == null)
                return null;

            ZvitData.CertDS.CERTIFRow sertRw = null;
            DataView dv = null;
            // The table gains a SIGNLEVELSORT column only when it holds more than one row. Levels
            // map as 2→0, 0→1, 1→2, 3→3, -1→99 and 5→100. Rows with a null or unlisted level keep
            // a null key. For example, a level-2 row is listed before a level-0 row. Ties go to
            // lower FORSIGN, then to the later DTEND.
            if (certDT.Count > 1)
            {
                certDT.Columns.Add("SIGNLEVELSORT", typeof(int));
                foreach (ZvitData.CertDS.CERTIFRow r in certDT)
                {
                    if (!r.IsSIGNLEVELNull())
                    {
                        switch (r.SIGNLEVEL)
                        {
                            case -1:
                                r["SIGNLEVELSORT"] = 99;
                                break;
                            case 0:
                                r["SIGNLEVELSORT"] = 1;
                                break;
                            case 1:
                                r["SIGNLEVELSORT"] = 2;
                                break;
                            case 2:
                                r["SIGNLEVELSORT"] = 0;
                                break;
                            case 3:
                                r["SIGNLEVELSORT"] = 3;
                                break;
                            case 5:
                                r["SIGNLEVELSORT"] = 100;
                                break;
                        }
                    }
                }

                // The sort is set on the table's DefaultView, so the returned table keeps this
                // order for callers that read its DefaultView.
                dv = certDT.DefaultView;
                dv.Sort = "SIGNLEVELSORT ASC, FORSIGN ASC, DTEND DESC";
            }
            else
                dv = certDT.DefaultView;

            // Missing CERTDATA is fetched by the row's CODE and written back into the row. Rows
            // that still have no data are skipped and never picked or removed.
            foreach (DataRowView dvr in dv)
            {
                if (dvr["CERTDATA"] == DBNull.Value)
                {
                    dvr["CERTDATA"] = cert.GetCertData(Convert.ToInt64(dvr["CODE"]));
                    if (dvr["CERTDATA"] == DBNull.Value || dvr["CERTDATA"] == null)
                        continue;
                }
                // Only rows of the requested cskType are examined, and only until a row is picked.
                // Later rows are neither removed nor picked, so level-5 rows ranked after the pick
                // stay in the table.
                if (sertRw == null && Convert.ToInt32(dvr["CERTTYPE"]) == cskType)
                {
                    // Outside MV, an examined level-5 row is marked deleted instead of picked.
                    if (FormSubSys != ZvitInterface.ZFormPartSubSys.MV && dvr["SIGNLEVEL"] != DBNull.Value && Convert.ToInt32(dvr["SIGNLEVEL"]) == 5)
                    {
                        dvr.Delete();
                    }
                    else if (addrType == ZvitInterface.MailAddrType.PrivatePerson)
                    {
                        // A private person's certificate is picked only when ISGOV is 1. Otherwise
                        // later rows keep being examined.
                        if (dvr["ISGOV"] != DBNull.Value && Convert.ToInt32(dvr["ISGOV"]) == 1)
                        {
                            sertRw = dvr.Row as ZvitData.CertDS.CERTIFRow;
                        }
                    }
                    else
                    {
                        sertRw = dvr.Row as ZvitData.CertDS.CERTIFRow;
                    }
                }
            }
            // This commits the loaded CERTDATA values and removes the rows marked deleted, so the
            // returned table holds every other row, not just the picked one.
            certDT.AcceptChanges();
            return certDT;
        }

        /// <summary>
        /// Получение сертификата для отправки адресату
        /// </summary>
        /// <param name="addrType">тип адреса</param>
        /// <param name="addrRow">строка адресной книги</param>
        /// <param name="certDRFO">идентификационный код (ДРФО / ЄДРПОУ) или серийный номер сертификата адресата</param>
        /// <param name="zFormPart">для какой подсистемы</param>
        /// <returns>Таблица серверных сертификатов данных</returns>
        public static ZvitData.CertDS.CERTIFRow GetSertByAddr(ZvitInterface.MailAddrType addrType, ZvitData.MailAddrBookDS.ADDRBOOKRow addrRow, out string certDRFO, ZvitInterface.ZFormPartSubSys zFormPart = (ZvitInterface.ZFormPartSubSys)(-1))
        {
            ZvitInterface.ICert cert = (ZvitInterface.ICert)DMF.Config.DMFEnvironment.GetObject<ZvitInterface.ICert>();
            certDRFO = "";
            // cskType stays -1 throughout. DPI and UDK rows are stamped with -1, and the type test
            // in the loop below passes for every row.
            int cskType = -1;

            switch (addrType)
            {
                case ZvitInterface.MailAddrType.PrivatePerson:
                case ZvitInterface.MailAddrType.RNPFile:
                case ZvitInterface.MailAddrType.PassportService:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                case ZvitInterface.MailAddrType.CompanyOriginal:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                case ZvitInterface.MailAddrType.CompanyByDRFO:
                    {
                        if (addrRow.IsCERTSERIALNull())
                            return null;
                        certDRFO = addrRow.CERTSERIAL;
                    }
                    break;
                case ZvitInterface.MailAddrType.DPI:
                    ZvitData.CertDS.CERTIFDataTable dpiCert = cert.GetDPICert(addrRow.RCVPARENT);
                    if (dpiCert == null || dpiCert.Count == 0)
                        return null;
                    dpiCert[0].CERTTYPE = cskType;
                    dpiCert.AcceptChanges();
                    return dpiCert[0];
                case ZvitInterface.MailAddrType.UDK:
                    ZvitData.CertDS.CERTIFDataTable udkCert = cert.GetUDKCert(addrRow.RCVPARENT);
                    if (udkCert == null || udkCert.Count == 0)
                        return null;
                    udkCert[0].CERTTYPE = cskType;
                    udkCert.AcceptChanges();
                    return udkCert[0];
                default:
                    return null;
            }

            ZvitData.CertDS.CERTIFDataTable certDT;
            // Both queries here are made for the esr appointment, whatever zFormPart is.
            if (addrType == ZvitInterface.MailAddrType.CompanyByDRFO)
            {
                certDT = cert.GetSertReestr(0, certDRFO, CertAppointment.esr, true).CERTIF;
            }
            else
            {
                certDT = cert.GetCertReestr(certDRFO, certDRFO, null, true, ZvitInterface.CertAppointment.esr, addrType == ZvitInterface.MailAddrType.PrivatePerson);
            }

            if (certDT == null)
                return null;

            ZvitData.CertDS.CERTIFRow sertRw = null;
            DataView dv = null;
            // The ranking matches GetCertTableByAddr: the same key mapping and the same three-part
            // sort.
            if (certDT.Count > 1)
            {
                certDT.Columns.Add("SIGNLEVELSORT", typeof(int));
                foreach (ZvitData.CertDS.CERTIFRow r in certDT)
                {
                    if (!r.IsSIGNLEVELNull())
                    {
                        switch (r.SIGNLEVEL)
                        {
                            case -1:
                                r["SIGNLEVELSORT"] = 99;
                                break;
                            case 0:
                                r["SIGNLEVELSORT"] = 1;
                                break;
                            case 1:
                                r["SIGNLEVELSORT"] = 2;
                                break;
                            case 2:
                                r["SIGNLEVELSORT"] = 0;
                                break;
                            case 3:
                                r["SIGNLEVELSORT"] = 3;
                                break;
                            case 5:
                                r["SIGNLEVELSORT"] = 100;
                                break;
                        }
                    }
                }

                dv = certDT.DefaultView;
                dv.Sort = "SIGNLEVELSORT ASC, FORSIGN ASC, DTEND DESC";
            }
            else
                dv = certDT.DefaultView;

            ZvitData.CertDS.CERTIFRow certRow = null;
            // Unlike the table variant, this loop stops at the first row it picks.
            foreach (DataRowView dvr in dv)
            {
                if (dvr["CERTDATA"] == DBNull.Value)
                {
                    dvr["CERTDATA"] = cert.GetCertData(Convert.ToInt64(dvr["CODE"]));
                    if (dvr["CERTDATA"] == DBNull.Value || dvr["CERTDATA"] == null)
                        continue;
                }
                // certRow follows the loop, so it ends as the last visited row that has
                // certificate data and was not deleted.
                ZvitData.CertDS.CERTIFRow prevCertRow = certRow;
                certRow = dvr.Row as ZvitData.CertDS.CERTIFRow;
                if (Convert.ToInt32(dvr["CERTTYPE"]) == cskType || cskType == 9 || cskType == 0 || cskType == -1)
                {
                    // TryParse leaves bSubSys at 0 when RCVPARENT is empty, null or not a byte
                    // value. Only the values 43 and 44 exempt level-5 rows from removal.
                    byte.TryParse(addrRow["RCVPARENT"].ToString(), out byte bSubSys);
                    if (bSubSys != 44 &&
                        bSubSys != 43 &&
                        zFormPart != ZvitInterface.ZFormPartSubSys.MV &&
                        dvr["SIGNLEVEL"] != DBNull.Value &&
                        Convert.ToInt32(dvr["SIGNLEVEL"]) == 5)
                    {
                        dvr.Delete();
                        // A removed row must not become the fallback result, so the previously
                        // remembered row is restored.
                        certRow = prevCertRow;
                    }
                    else if (addrType == ZvitInterface.MailAddrType.PrivatePerson)
                    {
                        if (dvr["ISGOV"] != DBNull.Value && Convert.ToInt32(dvr["ISGOV"]) == 1)
                        {
                            sertRw = dvr.Row as ZvitData.CertDS.CERTIFRow;
                            // For private persons, the first row with ISGOV set to 1 wins. Any
                            // other address type takes the first row that survives the level-5
                            // check.
                            break;
                        }
                    }
                    else
                    {
                        sertRw = dvr.Row as ZvitData.CertDS.CERTIFRow;
                        break;
                    }
                }
            }
            certDT.AcceptChanges();
            // When nothing was picked, for example a private person with no ISGOV certificate, the
            // last kept row whose data was loaded is returned instead; null when there is none.
            return sertRw ?? certRow;
        }

        /// <summary>
        /// Получение настроек почтового клиента по компании
        /// </summary>
        /// <returns></returns>
        public ZvitData.MailAddrBookDS.MAILSERVERSRow GetMailSettings()
        {
            ZvitInterface.IZMail zm = (ZvitInterface.IZMail)DMF.Config.DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IZMail));
            var dt = zm.GetMailSettings(_Ctx.FirmCode);
            // A company without configured settings gets null. If there are several rows, the
            // first one is used.
            if (dt.Rows.Count == 0)
                return null;
            return dt[0];
        }

        /// <summary>
        /// Adds csk unless a certificate with the same serial is already listed, so the first entry
        /// for a serial is kept. The check scans the whole list each time.
        /// </summary>
        private static void AddToSKList(List<CertSk> lst, CertSk csk)
        {
            foreach (CertSk sk in lst)
            {
                if (sk.CertInfo.Serial == csk.CertInfo.Serial)
                    return;
            }
            lst.Add(csk);
        }

        /// <summary>
        /// Проверка возможности распаковки
        /// </summary>
        /// <param name="header">заголовок письма</param>
        /// <returns>true - письмо возможно распаковать / false - письмо распаковать нельзя</returns>
        private static bool CanUnpackMessage(ZvitInterface.Mail.MailHeader header)
        {
            // A missing header does not block unpacking.
            if (header == null)
                return true;
            string fileName = header.GetValue(MailHeader.HeaderKeys.MessageSubject);
            // Only subjects exactly 47 characters long are checked. Such a subject is refused when
            // its extension is ".XML", matched case-sensitively, and the 8 characters from index
            // 14 equal the fixed code. All other subjects return true.
            if (fileName.Length == 47)
            {
                string ext = Path.GetExtension(fileName);
                string bank = fileName.Substring(14, 8);
                if (ext == ".XML" && bank == "J1400103")
                {
                    return false;
                }
            }
            return true;
        }
        #region крыжкразу
        /// <summary>
        /// Определение типа бинарного буфера
        /// </summary>
        /// <param name="buf">Буфер с данными</param>
        /// <param name="bufType">Тип бинарного буфера</param>
        /// <returns>Код ошибки разбора буфера обмена</returns>
        public static int GetBufType(byte[] buf, out USCBuffType bufType)
        {
            // bufType is passed by ref below, so it must be assigned first. The wrapper's error
            // code is returned unchanged.
            bufType = default;
            return UniCryptWrapper.Buffer_GetTypeEx(buf, ref bufType);
        }
        #endregion
        #endregion
    }
}
