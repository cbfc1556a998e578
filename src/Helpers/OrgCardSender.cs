/*
 * Builds, signs and sends an organisation's requisites card and its history packages as signed
 * transport blocks. SendOrgCard runs three public steps in a fixed order. BlockPrepare makes a
 * transport header plus LZMA-packed XML. BlockSign turns that block and any history packages into
 * a list of signed byte arrays. BlockSend delivers each array over direct special-operative mail
 * or ordinary mail. The currOrgInfo field is filled during BlockPrepare and read by BlockSend
 * after a fully successful send, so the same instance must run both steps for the organisation
 * history to be updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;
using ZvitData;
using ZvitInterface.Mail;

namespace ZvitShared.Helpers
{
    /// <summary>
    /// One instance keeps the last generated file name and the last prepared organisation snapshot
    /// between calls, so the prepare, sign and send steps must share an instance.
    /// </summary>
    public class OrgCardSender
    {
        /// <summary>
        /// Reassigned to a fresh name for every package sent by mail: 32 upper-case hex digits of a
        /// GUID plus ".XML".
        /// </summary>
        private string FileName;
        /// <summary>
        /// The explicit trailing NUL is part of the constant, so GetBlock1 encodes it too, giving
        /// 19 bytes in code page 1251.
        /// </summary>
        private const string ZPOSTTRANSPORTABLE = "ZPOSTTRANSPORTABLE\0";
        private Ctx _Ctx;
        /// <summary>
        /// Set by GetBlock3 through BlockPrepare; null when the current firm's own card was built.
        /// It is not touched when sendHistoryOnly is true, so it keeps whatever an earlier
        /// BlockPrepare on this instance left.
        /// </summary>
        private PartnerInfo currOrgInfo;

        public OrgCardSender(Ctx ctx)
        {
            _Ctx = ctx;
        }

        public SendOrgCardRes SendOrgCard()
        {
            // With no dataset and no date, the current firm's own ORGINFO card is sent, dated
            // today, and no history packages are gathered.
            return SendOrgCard(null, null);
        }

        public SendOrgCardRes SendOrgCard(OrgDS org_ds, DateTime? datefrom)
        {
            return SendOrgCard(org_ds, datefrom, false);
        }

        public SendOrgCardRes SendOrgCard(OrgDS org_ds, DateTime? datefrom, bool sendHistoryOnly)
        {
            byte[] outBlock = null;
            
            // With sendHistoryOnly the returned block is null, so only history packages go on to
            // be signed.
            outBlock = BlockPrepare(org_ds, datefrom, sendHistoryOnly);
            List<byte[]> packs = BlockSign(org_ds, sendHistoryOnly, outBlock);
            // A null list means no signing certificate, no key, or a failed signature. In that
            // case nothing has been sent yet.
            if (packs == null)
            {
                return SendOrgCardRes.Cancel;
            }
            // If nothing was prepared and there are no history packages, the list is empty.
            // BlockSend then sends nothing but still marks history as sent and returns OK.
            return BlockSend(org_ds, packs);
        }

        public byte[] BlockPrepare(OrgDS org_ds, DateTime? datefrom, bool sendHistoryOnly)
        {
            byte[] block;
            byte[] block3 = null;
            byte[] tmpblock;
            byte[] retVal = null;

			// The header type depends only on whether a dataset was passed: the partner variant
			// when one was, the plain payer-info variant otherwise.
			block = GetDefaultBlock(org_ds != null);

			//******************************************************************************   
			//                                   	Блок 3 Пакет з реквізитами платника податків
			//******************************************************************************
			if (!sendHistoryOnly)
			{
				block3 = GetBlock3(org_ds, datefrom, out currOrgInfo);
				// The packed output replaces the raw XML, so the returned block carries the
				// compressed payload, not the XML itself.
				ZipPacker.PackXmlLZMA(block3, out tmpblock);
				block3 = tmpblock;
				tmpblock = null;
				// The result is the header bytes immediately followed by the packed payload, with
				// no length prefix, because BinaryWriter.Write(byte[]) writes raw bytes. For
				// example, a 100-byte header and a 40-byte payload give a 140-byte block.
				retVal = new Byte[block.Length + block3.Length];
				using (MemoryStream targetStream = new MemoryStream())
				{
					BinaryWriter sw = new BinaryWriter(targetStream);
					sw.Write(block);
					sw.Write(block3);
					targetStream.ToArray().CopyTo(retVal, 0);
				}

				return retVal;
			}

            return null;
           
        }

        public List<byte[]> BlockSign(OrgDS org_ds, bool sendHistoryOnly, byte[] inBlock)
        {
            ICert cert = ObjHelper.GetCert;
            IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
            string edrpou = _Ctx.FirmEDRPOU;
            DocSignState registOrgSignLevel = DocSignState.DirectorBookkeeper;

            // Only the last entry of the sign queue is used to choose the certificate level for
            // the first lookup.
            SignInfo[] belongedSignInfo = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, ZFormPartSubSys.None);
            CertDS.CERTIFDataTable orgCerts = null;

            if (belongedSignInfo != null && belongedSignInfo.Length > 0)
            {
                SignInfo si = belongedSignInfo[belongedSignInfo.Length - 1];
                orgCerts = MailerCommons.GetOrgCertBySignLevel(_Ctx, si.SignState, true);
            }

            // The first fallback asks the register for DirectorBookkeeper signing certificates of
            // the firm itself.
            if (orgCerts == null || orgCerts.Count == 0)
            {    //Підпис бухгалтера
                orgCerts = cert.GetCertReestr(edrpou, edrpou, (int)DocSignState.DirectorBookkeeper, true, CertAppointment.Sign);
            }
            if (orgCerts == null || orgCerts.Count == 0)
            {    //Підпис керівника
                // The Director fallback applies only when the code is longer than 8 characters.
                // Only this branch switches the key level to Director; every other path keeps
                // DirectorBookkeeper.
                if (edrpou.Length > 8)
                {
                    orgCerts = cert.GetCertReestr(edrpou, edrpou, (int)DocSignState.Director, true, CertAppointment.Sign);
                    registOrgSignLevel = DocSignState.Director;
                }
            }
            if (orgCerts == null || orgCerts.Count == 0)
            {
                // After the warning, the caller gets null and reports Cancel.
                MsgBox.Show(MailResource.ThereIsNoSignCert, cfg.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
            // Key lookup falls back step by step: a cached Sign key first, then a cached
            // SignProcessCoord key, then the handler given the found certificates. A null from all
            // three aborts signing.
            CertSk key = _Ctx.KeysCache.Get(registOrgSignLevel, CertAppointment.Sign);
            if (key == null)
            {
                key = _Ctx.KeysCache.Get(registOrgSignLevel, CertAppointment.SignProcessCoord);
            }
            if (key == null)
            {
                key = _Ctx.QueryAdditionalKeysWithCertHandler(orgCerts, registOrgSignLevel);
            }
            if (key == null)
            {
                return null;
            }
            List<byte[]> packs = null;
			// History packages get the same header as the card itself, so every package has the
			// same header-then-payload layout.
			byte[] block = GetDefaultBlock(org_ds != null);
            if (org_ds != null)
            {
                // When sendHistoryOnly is true, the dataset's own ORGHISTORY table is passed in;
                // otherwise null is passed.
                packs = ObjHelper.GetOrg.GetOrgHistoryPackage(_Ctx.FirmCode, (sendHistoryOnly && org_ds != null ? org_ds.ORGHISTORY : null));
                if (packs != null && packs.Count > 0)
                {
                    for (Int32 i = 0; i < packs.Count; i++)
                    {
                        byte[] tmpBytes;
                        // A package that fails to pack is set to null. The signing loop below then
                        // leaves it null instead of signing it.
                        if (ZipPacker.PackXmlLZMA(packs[i], out tmpBytes))
                        {
                            // The layout is header first, then packed payload. For example, a
                            // 100-byte header and a 60-byte package give a 160-byte entry.
                            Byte[] retVal = new Byte[block.Length + tmpBytes.Length];
                            Array.Copy(block, retVal, block.Length);
                            Array.Copy(tmpBytes, 0, retVal, block.Length, tmpBytes.Length);
                            packs[i] = retVal;
                        }
                        else
                        {
                            packs[i] = null;
                        }
                    }
                }
            }
            if (packs == null)
            {
                packs = new List<byte[]>();
            }
            if (inBlock!= null)
            {
                // The card block is appended last, so history packages are sent before the card.
                packs.Add(inBlock);
            }

            for (int i = 0; i < packs.Count; i++)
            {
                byte[] tmpBytes;
                if (packs[i] != null)
                {
                    // Any non-zero result aborts the whole batch. Signatures already made are
                    // discarded and the caller reports Cancel.
                    if (UniCryptWrapper.MakeSign(packs[i], out tmpBytes, key.Sk, key.Token, key.Cert, key.Pwd, cfg.InteropMode) != 0)
                    {
                        return null;
                    }
                    // The signed output replaces the unsigned entry in place, so the list holds
                    // only signed data or nulls.
                    packs[i] = tmpBytes;
                }
            }
            inBlock = null;
            return packs;
        }

        /// <summary>
        /// Packages are sent in list order. The first failure returns NetError at once, leaves
        /// later packages unsent and skips the history update. Message boxes appear only when a
        /// dataset was passed, so the no-argument call reports failure through its return value
        /// alone.
        /// </summary>
        public SendOrgCardRes BlockSend(OrgDS org_ds, List<byte[]> packages)
        {
            IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
            string mailid = string.Empty;
            SendContext ctx = new SendContext(_Ctx);
            ctx.NeedInitOrgKeys = false;
            ctx.Init(null, MailAddrType.Main, true, false, true);
            foreach (byte[] pack in packages)
            {
                // The channel is read from the send context for each package, but the context is
                // set up once before the loop.
                if (ctx.SpecOpUse == SpecOpUse.YesUseDirect)
                { //Спецоперативная почта 
                    ISpecOp specOp = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISpecOp)) as ISpecOp;
                    int sdoans = 0;
                    try
                    {
                        sdoans = specOp.SendBlock(_Ctx.IdUser, cfg.SDOAddr,
                            specOp.MakeUserId(_Ctx.FirmEDRPOU, _Ctx.FirmDept), pack, out mailid);
                    }
                    catch (Exception ex)
                    {
                        if (org_ds != null)
                        {
                            MsgBox.Show("Помилка відправки." + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        // An exception from the direct channel counts as a network error, as a
                        // failure code does.
                        return SendOrgCardRes.NetError;
                    }
                    // Bit 31 flags a failed send, so any negative result is an error. For example,
                    // 0x80000001 fails and 0x00000001 succeeds.
                    if ((sdoans & 0x80000000) != 0)
                    { //Произошла ошибка отправки
                        if (org_ds != null)
                        {
                            MsgBox.Show("Помилка відправки. Перевірте з'єднання з мережею", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        return SendOrgCardRes.NetError;
                    }
                }
                else
                {
                    // Each mailed package gets its own unique name, which overwrites any name left
                    // by GetBlock2.
                    FileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML";

                    Mailer mailer = new Mailer(_Ctx);
                    string whyNoSend;
                    ExchangeMsgWay whatWay;
                    bool sentOk = mailer.SendBlockByMail(ctx, ObjHelper.GetIMail, SpecOpUse.YesUseMail,
                        FileName, cfg.SDOEMail, 1, pack, false, null, out whyNoSend, out whatWay, null,null);
                    if (org_ds != null && !sentOk)
                    {
                        MsgBox.Show("Помилка відправки: " + whyNoSend, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // A failed mail send stops the loop whatever the dataset, even though the
                    // message box appears only when a dataset was passed.
                    if (!sentOk)
                    {
                        return SendOrgCardRes.NetError;
                    }
                }
            }
            // Reached only after every package was sent. History is then flagged as sent, and the
            // organisation snapshot, if any, is stored as the current record.
            ObjHelper.GetOrg.SetOrgHistorySent(_Ctx.FirmCode);
            if (currOrgInfo != null)
            {
                currOrgInfo.CurrentRecord = true;
                ObjHelper.GetOrg.UpdateOrgHistory(new List<PartnerInfo> { currOrgInfo }, _Ctx.FirmCode, false, true);
            }
            return SendOrgCardRes.OK;
        }

        /// <summary>
        /// With no dataset this returns the current firm's ORGINFO document and a null snapshot.
        /// Otherwise it writes a CONTRINFO document from the first ORG row and fills a matching
        /// PartnerInfo for BlockSend.
        /// </summary>
        private byte[] GetBlock3(OrgDS org_ds, DateTime? datefrom, out PartnerInfo currentOrgInfo)
        {
            if (org_ds == null)
            {
                currentOrgInfo = null;
                return GetBlockForCurrentFirm();
            }
            else
            {
                currentOrgInfo = new PartnerInfo();
            }
            // An empty ORG table returns null; the snapshot has already been created but stays
            // empty.
            if (org_ds.ORG.Rows.Count == 0)
            {
                return null;
            }
            byte[] retVal;
            OrgDS.ORGRow org = org_ds.ORG[0];
            using (MemoryStream outStream = new MemoryStream())
            {
                // Code page 1251 is used both for the XML declaration and for the bytes written.
                using (XmlWriter xw = new XmlTextWriter(outStream, Encoding.GetEncoding(1251)))
                {
                    xw.WriteStartDocument();
                    xw.WriteStartElement("CONTRINFO");

                    string edrpou = org.IsEDRPOUNull() ? null : org.EDRPOU;
                    string ks = org.IsKSNull() ? null : org.KS.ToString();
                    string dept = org.IsDEPTNull() ? null : org.DEPT;
                    string name = org.IsNAMENull() ? null : org.NAME;
                    string nameShort = org.IsNAMENull() ? null : org.NAME;
                    string ipn = org.IsINDTAXNUMNull() ? null : org.INDTAXNUM;
                    string fulladr = null;
                    string tel = null;

                    // A null value still writes the element, just empty, so every tag is present
                    // whatever the data.
                    xw.WriteElementString("EDRPOU", edrpou);
                    xw.WriteElementString("KS", ks);
                    xw.WriteElementString("DEPT", dept);
                    xw.WriteElementString("LONGNAME", name);
                    xw.WriteElementString("SHORTNAME", nameShort);
                    xw.WriteElementString("INDTAXNUM", ipn);

                    xw.WriteStartElement("ADR");
                    // Only the first row with JUR=1 is used. When none exists, FULLADDR is omitted
                    // and ADR stays empty unless a phone row exists.
                    OrgDS.ORGADRRow[] orgAdrRows = org_ds.ORGADR.Select("JUR=1") as OrgDS.ORGADRRow[];
                    if (orgAdrRows != null && orgAdrRows.Length > 0)
                    {
                        fulladr = orgAdrRows[0].IsFULLORGADRNull() ? null : orgAdrRows[0].FULLORGADR;
                        xw.WriteElementString("FULLADDR", fulladr);
                    }
                    // The first phone row is taken whether or not it belongs to the legal address.
                    if (org_ds.ORGADRTEL.Count > 0)
                    {
                        tel = org_ds.ORGADRTEL[0].IsTELNUMNull() ? null : org_ds.ORGADRTEL[0].TELNUM;
                        xw.WriteElementString("TEL", tel);
                    }
                    xw.WriteEndElement();
                    // DATEFROM uses the current culture's short date format and defaults to today.
                    // The snapshot's DateFrom below uses the same value.
                    xw.WriteElementString("DATEFROM", datefrom.HasValue ? Convert.ToDateTime(datefrom).ToShortDateString()
                        : DateTime.Today.ToShortDateString());
                    
                    currentOrgInfo.EDRPOU = edrpou;
                    currentOrgInfo.KS = org.IsKSNull() ? 0 : org.KS;
                    currentOrgInfo.Dept = dept;
                    currentOrgInfo.IPN = ipn;
                    currentOrgInfo[PartnerField.LONGNAME] = name;
                    currentOrgInfo[PartnerField.ShortName] = nameShort;
                    currentOrgInfo[PartnerField.FULLADDR] = fulladr;
                    currentOrgInfo[PartnerField.TEL] = tel;
                    currentOrgInfo.DateFrom = datefrom.HasValue ? datefrom.Value : DateTime.Today;
                    // AddDate keeps the full time of day, unlike DateFrom.
                    currentOrgInfo.AddDate = DateTime.Now;

                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush(); xw.Close();
                }
                // The stream is read only after the writer is disposed, so all buffered XML has
                // been flushed into it.
                retVal = new Byte[outStream.ToArray().Length];
                outStream.ToArray().CopyTo(retVal, 0);
            }
            return retVal;
        }

		private byte[] GetBlockForCurrentFirm()
		{
			byte[] retVal;
			// The firm is loaded by its code from the context. If that returns no ORG row, null is
			// returned.
			OrgDS org_ds = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IOrg)) as IOrg).GetOrgByCode(_Ctx.FirmCode);
			if (org_ds.ORG.Rows.Count == 0)
			{
				return null;
			}
			using (MemoryStream outStream = new MemoryStream())
			{
				using (XmlWriter xw = new XmlTextWriter(outStream, Encoding.GetEncoding(1251)))
				{
					xw.WriteStartDocument();
					xw.WriteStartElement("ORGINFO");

					OrgDS.ORGRow org = org_ds.ORG[0];
					// EDRPOU and NAME come from the context, not from the loaded row.
					xw.WriteElementString("EDRPOU", _Ctx.FirmEDRPOU);
					xw.WriteElementString("NAME", _Ctx.FirmName);
					xw.WriteElementString("DPACD", org.IsTAXINSPNUMNull() ? null : org.TAXINSPNUM);
					// GOVREGDATE uses a fixed dd.MM.yyyy format, unlike DATEFROM in GetBlock3,
					// which depends on the current culture.
					xw.WriteElementString("GOVREGDATE", (org.IsGOVREGDATENull() ? null : org.GOVREGDATE.ToString("dd.MM.yyyy")));
					xw.WriteElementString("GOVREG", (org.IsGOVREGNull() ? null : org.GOVREG.ToString()));
					xw.WriteElementString("GOVREGNAME", (org.IsGOVREGNAMENull() ? null : org.GOVREGNAME));
					xw.WriteElementString("PROPERTY", (org.IsPROPERTYNull() ? null : org.PROPERTY.ToString()));
					xw.WriteElementString("ORGLEGAL", (org.IsORGLEGALNull() ? null : org.ORGLEGAL.ToString()));
					xw.WriteElementString("PFUNUM", (org.IsPFUNUMNull() ? null : org.PFUNUM));
					xw.WriteElementString("INSURNUM", (org.IsINSURNUMNull() ? null : org.INSURNUM));
					xw.WriteElementString("CATPLATNUM", (org.IsCATPLATNUMNull() ? null : org.CATPLATNUM.ToString()));
					xw.WriteElementString("OSONUM", (org.IsOSONUMNull() ? null : org.OSONUM.ToString()));
					xw.WriteElementString("PFUDEPT", (org.IsPFUDEPTNull() ? null : org.PFUDEPT));
					xw.WriteElementString("ORG_TYPE_PFU", (org.IsORG_TYPE_PFUNull() ? null : org.ORG_TYPE_PFU.ToString()));
					xw.WriteElementString("PROF_RISK", (org.IsPROF_RISKNull() ? null : org.PROF_RISK));
					xw.WriteElementString("PFUOGU", (org.IsPFUOGUNull() ? null : org.PFUOGU));
					xw.WriteElementString("KOATYY", (org.IsKOATYYNull() ? null : org.KOATYY));
					xw.WriteElementString("WATER", (org.IsWATERNull() ? null : org.WATER));
					xw.WriteElementString("ISSUES", (org.IsISSUESNull() ? null : org.ISSUES.ToString()));
					xw.WriteElementString("KVED", (org.IsKVEDNUMNull() ? null : org.KVEDNUM.ToString()));
					xw.WriteElementString("KVK", (org.IsKVKNull() ? null : org.KVK));
					xw.WriteElementString("KTVK", (org.IsKTVKNull() ? null : org.KTVK));
					xw.WriteElementString("DCZNUM", (org.IsDCZNUMNull() ? null : org.DCZNUM));
					xw.WriteElementString("UNEMPNUM", (org.IsUNEMPNUMNull() ? null : org.UNEMPNUM));
					xw.WriteElementString("BROSPNUM", (org.IsBROSPNUMNull() ? null : org.BROSPNUM));

					// The ADR element is written only when a legal-address row exists, with
					// FULLORGADR and EMAIL from its first row.
					OrgDS.ORGADRRow[] orgAdrRows = org_ds.ORGADR.Select("JUR=1") as OrgDS.ORGADRRow[];
					if (orgAdrRows != null && orgAdrRows.Length > 0)
					{
						OrgDS.ORGADRRow orgAdr = orgAdrRows[0];
						xw.WriteStartElement("ADR");
						xw.WriteElementString("FULLORGADR", (orgAdr.IsFULLORGADRNull() ? null : orgAdr.FULLORGADR));
						xw.WriteElementString("EMAIL", (orgAdr.IsEMAILNull() ? null : orgAdr.EMAIL));
						xw.WriteEndElement();
					}

					xw.WriteEndElement();
					xw.WriteEndDocument();
					xw.Flush(); xw.Close();
				}
				retVal = new Byte[outStream.ToArray().Length];
				outStream.ToArray().CopyTo(retVal, 0);
			}
			return retVal;
		}

		/// <summary>
		/// Produces the marker bytes followed by the given length as a 4-byte little-endian Int32
		/// from BinaryWriter. For example, a length of 200 gives 19 + 4 = 23 bytes.
		/// </summary>
		private byte[] GetBlock1(Int32 Block2Length)
        {
            byte[] retVal;
            using (MemoryStream targetStream = new MemoryStream())
            {
                Byte[] block1 = Encoding.GetEncoding(1251).GetBytes(ZPOSTTRANSPORTABLE.ToCharArray());
                BinaryWriter sw = new BinaryWriter(targetStream);
                sw.Write(block1);
                sw.Write(Block2Length);
                retVal = new Byte[targetStream.ToArray().Length];
                targetStream.ToArray().CopyTo(retVal, 0);
            }
            return retVal;
        }

        /// <summary>
        /// Builds a key=value text header in code page 1251 that starts with an empty line. It also
        /// sets FileName to a new GUID-based name, which is written into the FILENAME line.
        /// </summary>
        private byte[] GetBlock2()
        {
            IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("DOC_TYPE=119");
            FileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
            sb.AppendLine(string.Format("FILENAME={0}", FileName));
            sb.AppendLine(string.Format("EDRPOU={0}", _Ctx.FirmEDRPOU));
            sb.AppendLine(string.Format("DEPT={0}", _Ctx.FirmDept));
            sb.AppendLine(string.Format("SDO_EDRPOU={0}", cfg.SDOCertInn));
            return Encoding.GetEncoding(1251).GetBytes(sb.ToString().ToCharArray());
        }

        /// <summary>
        /// The first TTransHd instance is always replaced by one of the two defaults before
        /// MakeBlock is called.
        /// </summary>
        private byte[] GetDefaultBlock(bool sendToPartnerRst)
        {
            TTransHd trHd = new TTransHd();
            if (sendToPartnerRst)
            {
                trHd = TrHeaderHelper.GetDefaultTransHd((Int32)DOCTYPE.ZPND_PAYER_INFO_PARTRST, _Ctx);
            }
            else
            {
                trHd = TrHeaderHelper.GetDefaultTransHd((Int32)DOCTYPE.ZPND_PAYER_INFO, _Ctx);
            }
            return trHd.MakeBlock();
        }


        /// <summary>
        /// Appends a timestamped entry only if ORGCARDSENDER.log already exists beside the
        /// assembly. Any exception is swallowed, so logging never interrupts the caller.
        /// </summary>
        public static void AddLog(string sNote)
        {
            try
            {
                string sFileE = Path.Combine(Path.GetDirectoryName(typeof(OrgCardSender).Assembly.Location),
                    "ORGCARDSENDER.log");
                if (System.IO.File.Exists(sFileE))
                {
                    using (System.IO.StreamWriter sw = new StreamWriter(sFileE, true))
                    {
                        sw.WriteLine("---------" + DateTime.Now.ToString() + "---------");
                        sw.WriteLine(sNote);
                        sw.WriteLine(" ");
                    }
                }
            }
            catch (System.Exception )
            {
                
            }
        }
    }

}
