/*
 * Processes incoming excise-licence mail and records send dates for outgoing licence requests.
 * ProcessMessage takes a form char code from the file name and chooses one of three branches.
 * Replies to a request carry header flags that set the status of the existing request card. Answer
 * forms are imported and linked to a parent request card. Other licence forms are imported and
 * journaled, and their receive date is saved. A message that matches none of these goes to
 * ProcessFuelExcLicFromGNAU, which checks a different slice of the name. ProcessMessage returns 0
 * when a branch handled the message and -1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using DMF.Config;
using System.Xml;

namespace ZvitShared.MailFiltering.Filters
{
    public class ExciseLicenseMailFilter : IMailProcessor
    {
        /// <summary>
        /// Context stored by Init. It supplies the firm code, user id and login used by every
        /// import and journal call.
        /// </summary>
        Ctx _Ctx;
        public void Init(Ctx context)
        {
            _Ctx = context;
        }

        public void BeginProcess(IMailReceivePrt mailProto)
        {

        }
        public void EndProcess(IMailReceivePrt mailProto)
		{
        }

        /// <summary>
        /// Every message whose char code is a licence form or whose form code is an equipment
        /// answer returns 0, whatever the import result. The only exceptions are the early -1 exits
        /// in the first two branches.
        /// </summary>
        public long ProcessMessage(ZvitInterface.ZMailFile mf, string dataFileName,
                                   ExchangeMsgWay exchangeMsgWay,
                                   MailHeader header, byte[] body, byte[] docBody,
                                   IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport,
								   EDIMessage EDIMessage)
        {
            // The file name is read from the header only, with no fallback to dataFileName.
            string hdrFileName = header.GetValue(MailHeader.HeaderKeys.FileName);
            IReps iReps = ObjHelper.GetReps;
			// For a name of at least 40 characters, the char code is the 8 characters starting at
			// index 14, i.e. indexes 14 to 21.
			string pefCharCode = GetCharCode(hdrFileName);
			long formCode = ObjHelper.GetReps.GetFormCodeByCHARCODE(pefCharCode);
			if (NaklFunction.IsExicseLicenseForm(pefCharCode) || NaklFunction.IsAnswerExcEquip(formCode))
            {
                DocSendStt inSendStt, outSendStt;

                // A request-form char code means this message is a status reply for a request
                // already sent. That request's card is found by the same file name, and an unknown
                // card gives -1 before anything is journaled.
                if (NaklFunction.IsExicseLicenseRequestForm(pefCharCode))
                {
                    long cardCode = iReps.GetCardCodeByFileName(hdrFileName);

                    if (cardCode <= 0)
                    {
                        return -1;
                    }

                    // The three flags default to "0" when their header keys are missing.
                    int flag1501 = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.ExcLic1501Flag, "0"));
                    int flagPFCD = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.ExcLicGetTermPfcdFlag, "0"));
                    int flagPFTD = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.ExcLicGetTermPftdFlag, "0"));

                    // The card's current status is read before anything changes, and it decides at
                    // the end whether the new status may be saved.
                    DocSendStt outDocStt = iReps.GetDocSTT(cardCode);

                    // Status mapping by flag1501. A value of 1 sets the incoming status to
                    // LicenceExcSendToGNAU and keeps an outgoing FNSDocCanceled. A value of 2
                    // confirms only when both PFCD and PFTD are 1 and otherwise cancels. A value
                    // of 3 bans when PFCD is 0 and otherwise confirms. Any other value returns -1
                    // with nothing journaled.
                    switch (flag1501)
                    {
                        //принят в обработку
                        case 1:
                            inSendStt = DocSendStt.LicenceExcSendToGNAU;
                            outSendStt = (outDocStt == DocSendStt.FNSDocCanceled) ? DocSendStt.FNSDocCanceled : DocSendStt.LicenceExcSendToGNAU;
                            break;
                        //документ отготовлен
                        case 2:
                            outSendStt = (flagPFCD == 1 && flagPFTD == 1) ? DocSendStt.Confirm : DocSendStt.FNSDocCanceled;
                            inSendStt = DocSendStt.FNSDocCanceled;
                            break;
						//Бан на опрерации и принятие решения
						case 3:
							outSendStt = flagPFCD == 0 ? DocSendStt.FNSDocBaned : DocSendStt.Confirm;
							inSendStt = DocSendStt.LicenceExcFNSDocBaned;
							break;
						default:
                            return -1;
                    }
                    // The journal entry stores the header block concatenated with the body and
                    // passes flag1501 as its numeric argument.
                    mailProto.AddOperation(iReps.AddCardJournalOper(cardCode, hdrFileName,
                                                            OperFileType.Receive, inSendStt,
                                                            string.Empty, ZDocImpItem.ConcatenateBlocks(header.GetBlock(), body),
                                                            flag1501, 1, null, null, string.Empty));
                    // For a ban, the registration time is read from HDATE (ddMMyyyy) and HTIME
                    // (HH:mm:ss) joined by a space, and the registration number is read from TEXT.
                    // A missing node or a bad date is logged and processing goes on.
                    if (outSendStt == DocSendStt.FNSDocBaned)
                    {
                        try
                        {
                            XmlDocument xmlDocReq = XmlUtils.Load(docBody);

                            XmlNode hdateNode = xmlDocReq.SelectSingleNode("/DECLAR/DECLARBODY/HDATE");
                            XmlNode htimeNode = xmlDocReq.SelectSingleNode("/DECLAR/DECLARBODY/HTIME");

                            DateTime dpaRegTime = DateTime.ParseExact(hdateNode.LastChild.Value + " " +
                                                                      htimeNode.LastChild.Value,
                                                                      "ddMMyyyy HH:mm:ss",
                                                                      System.Globalization.CultureInfo.InvariantCulture,
                                                                      System.Globalization.DateTimeStyles.None);

                            string text = xmlDocReq.SelectSingleNode("/DECLAR/DECLARBODY/TEXT").InnerText;

                            int exNum = GetExtNumFromText(text);

                            // If saving with the registration time throws, the same number is
                            // saved without the time.
                            try
                            {
                                ZvitInterface.ObjHelper.ExciseLicense.SaveRegInfo(cardCode, null, dpaRegTime, exNum);
                            }
                            catch
                            {
                                ZvitInterface.ObjHelper.ExciseLicense.SaveRegInfoWithNoDpaRegTime(cardCode, null, exNum);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogException("ExciseLicenseMailFilter.ProcessMessage", e);
                        }
                    }
                    else if (outSendStt == DocSendStt.FNSDocCanceled)
                    {
                        // On cancellation the register number from the header is saved, and any
                        // failure is ignored.
                        string RegisterNumber = header.GetValue(MailHeader.HeaderKeys.ExcLicLicRegNumber, "");

                        try
                        {
                            ZvitInterface.ObjHelper.ExciseLicense.SaveRegNumber(cardCode, null, RegisterNumber);
                        }
                        catch { }
                    }
                    // A card already banned or confirmed keeps that status, so a later reply
                    // cannot overwrite either state.
                    if (outDocStt != DocSendStt.FNSDocBaned &&
                        outDocStt != DocSendStt.Confirm)
                        {
                        iReps.SaveDocSTT(cardCode, (int)outSendStt);
                        }
                }
                else if (NaklFunction.IsExciseLicenceAnswerForm(pefCharCode))
                {
                    long parentCode;
					// Storage-licence answers get no parent (-1), and the parent-linking step
					// below is skipped for them.
					if (NaklFunction.IsExciseStorageLicenceAnswerForm(pefCharCode))
					{
						parentCode = -1;
					}
					else
					{
						// The request file name differs only at index 16, which is the third
						// character of the char code, and that character is set to '3'.
						string requestFileName = ChangeFileNameToRequest(hdrFileName);
						parentCode = iReps.GetCardCodeByFileName(requestFileName);
						// If no request card has that name, the card is looked up by the
						// registration number in R02G2S. This lookup is skipped for char codes
						// starting "F14032" or "J14032" and for an empty R02G2S.
						if (parentCode <= 0 && !pefCharCode.StartsWith("F14032") && !pefCharCode.StartsWith("J14032") && !String.IsNullOrEmpty(XmlUtils.Load(docBody).SelectSingleNode("/DECLAR/DECLARBODY/R02G2S").InnerText))
						{
							parentCode = iReps.GetCardCodeByRegNum(XmlUtils.Load(docBody).SelectSingleNode("/DECLAR/DECLARBODY/R02G2S").InnerText, pefCharCode);
						}
						
						// When no parent is found, forms allowed to stand alone get -1. Any other
						// form returns -1 before import.
						if (parentCode <= 0)
						{
							if (NaklFunction.ExicseLicenseAnswerFormCanExistWithNoParent(pefCharCode))
							{
								parentCode = -1;
							}
							else
							{
								return -1;
							}
						}
					}

                    //загружаем полученный документ
                    ZDocImpItem impItem = iReps.ImportXMLDoc(hdrFileName, docBody, _Ctx.FirmCode, false,
                                                             false, null, _Ctx.IdUser, default(DocMoveType), false,
                                                             false,
                                                             0,
                                                             false,
                                                             true,
                                                             false,
                                                             null,
                                                             default(NaklCheckDuplicateOptions),
                                                             true,
                                                             null,
                                                             false,
                                                             null,
                                                             false);
                    // Nothing is linked or journaled unless the import produced a card.
                    if (impItem.pImpFilesCardCode > 0)
                    {
                        if (!NaklFunction.IsExciseStorageLicenceAnswerForm(pefCharCode))
                        {
                            // The parent's trash status is read before the link is saved. A child
                            // of a trashed parent is moved to the trash too, so it does not show
                            // while its parent is hidden.
                            bool inTrashStt = iReps.GetInTrashStatus(parentCode);

                            iReps.SaveDocParent(impItem.pImpFilesCardCode, parentCode);

                            //если родитель в мусорке то и дочерний док тоже должен  быть в мусорке
                            if (inTrashStt)
                            {
                                iReps.SaveInTrashStatus(_Ctx.IdUser, impItem.pImpFilesCardCode, true);
                            }
                        }
						
						// The journal text names the char code, as in "Отримано документ, витяг "
						// followed by the code.
						outSendStt = DocSendStt.AnswRecvGetResultAndSend;
                        mailProto.AddOperation(iReps.AddCardJournalOperWithSendStt(impItem.pImpFilesCardCode, hdrFileName,
                                                                       OperFileType.Receive, outSendStt, String.Format("Отримано документ, витяг {0}.", pefCharCode),
                                                                       body, null, 1, header.GetValue(MailHeader.HeaderKeys.FirmCode), null, _Ctx.UserLogin, exchangeMsgWay));
                    }
                }
                else
                {
					//загружаем полученный документ
					ZDocImpItem impItem = iReps.ImportXMLDoc(hdrFileName, docBody, _Ctx.FirmCode, false,
															 false, null, _Ctx.IdUser, default(DocMoveType), false,
															 false,
															 0,
															 false,
															 true,
															 false,
															 null,
															 default(NaklCheckDuplicateOptions),
															 true,
															 null,
															 false,
															 null,
															 false);

					// For this form the parent is chosen by the excise-licence helper from the new
					// card and is saved before the card code is checked.
					if (NaklFunction.IsExciseLicense1403501(pefCharCode))
					{
						long parentCode = ObjHelper.ExciseLicense.SelectParentForJF1403501(impItem.pImpFilesCardCode);
						iReps.SaveDocParent(impItem.pImpFilesCardCode, parentCode);
					}

					// The receive date is set to the current time, and any failure in saving it is
					// ignored.
					if (impItem.pImpFilesCardCode > 0)
                    {
						outSendStt = DocSendStt.AnswRecvGetResultAndSend;
						mailProto.AddOperation(iReps.AddCardJournalOperWithSendStt(impItem.pImpFilesCardCode, hdrFileName,
																		OperFileType.Receive, outSendStt, String.Format("Отримано документ, витяг {0}.", pefCharCode),
																		body, null, 1, header.GetValue(MailHeader.HeaderKeys.FirmCode), null, _Ctx.UserLogin, exchangeMsgWay));
						try
						{
							ZvitInterface.ObjHelper.ExciseLicense.SaveRcvDate(impItem.pImpFilesCardCode, DateTime.Now);
						}
						catch { }
					}
                }

                // 0 is returned here even when the import in any branch gave no card.
                return 0;
            }
            else if (ProcessFuelExcLicFromGNAU(hdrFileName, body, mailProto, header, exchangeMsgWay))
            {
                return 0;
            }

           return -1;
        }

        /// <summary>
        /// Needs a name of at least 23 characters, and the group is the 6 upper-cased characters
        /// starting at index 14. It returns false for a name that is too short, a group not on the
        /// fuel list, or an import with no card. It returns true after a successful journal entry
        /// and also after an exception, which is only logged.
        /// </summary>
        private bool ProcessFuelExcLicFromGNAU(string hdrFileName, byte[] body, IMailReceivePrt mailProto, MailHeader header, ExchangeMsgWay exchangeMsgWay)
        {
            if (hdrFileName.Length < 23)
            {
                return false;
            }

            if (NaklFunction.IsFuelExcLicGrp(hdrFileName.Substring(14, 6).ToUpper()))
            {
                try
                {
                    // The body is unwrapped with GetNakedData before import, unlike the other
                    // branches, which import docBody.
                    byte[] xmlData = GovMailFilterHelper.GetNakedData(body);

                    ZDocImpItem impItem = ObjHelper.GetReps.ImportXMLDoc(hdrFileName, xmlData, _Ctx.FirmCode, false,
                                                                         false, null, _Ctx.IdUser, default(DocMoveType), false,
                                                                         false,
                                                                         0,
                                                                         false,
                                                                         true,
                                                                         false,
                                                                         null,
                                                                         default(NaklCheckDuplicateOptions),
                                                                         true,
                                                                         null,
                                                                         false,
                                                                         null,
                                                                         false);
                    if (impItem.pImpFilesCardCode > 0)
                    {
                        string info = string.Empty;

                        //Гидроакустическое оборудование
                        if (impItem.pImpFilesFormCharCode == "J1404502" || impItem.pImpFilesFormCharCode == "F1404502")
                        {
                            info = "Отримано " + impItem.pImpFilesDocName + ".";
                        }
                        else
                        {
                            info = "Отримано документ, чаркод " + impItem.pImpFilesFormCharCode + ".";
                        }


                        mailProto.AddText("Документ", info);
                        ObjHelper.GetReps.AddCardJournalOperWithSendStt(impItem.pImpFilesCardCode, hdrFileName,
                                                                       OperFileType.Receive, DocSendStt.AnswRecvGetResultAndSend, info,
                                                                       body, null, 1, header.GetValue(MailHeader.HeaderKeys.FirmCode), null, _Ctx.UserLogin, exchangeMsgWay);
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException("ExciseLicenseMailFilter.ProcessFuelExcLicFromGNAU", e);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a licence request, a fuel licence request or an equipment form is sent, the send
        /// date is saved on the card found from docSignId.
        /// </summary>
        public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
        {
            string fileName = header.GetValue(MailHeader.HeaderKeys.FileName);
            string pefCharCode = GetCharCode(fileName);

			long formCode = ObjHelper.GetReps.GetFormCodeByCHARCODE(pefCharCode);

			if (NaklFunction.IsExicseLicenseRequestForm(pefCharCode) || NaklFunction.IsExciseLicenseFuelRequestForm(pefCharCode) || NaklFunction.IsExcEquip(formCode))
            {
                long cardCode = ObjHelper.GetReps.GetCardCodeFromDocSign(docSignId);
                ObjHelper.ExciseLicense.SaveSndDate(cardCode, null, DateTime.Now);
            }
        }
		
		/// <summary>
		/// Получить чаркод из имени файла
		/// </summary>
		/// <param name="fileName"> имя файла</param>
		/// <returns>чаркод</returns>
		private string GetCharCode(string fileName)
		{
			// Names shorter than 40 characters give null instead of a char code.
			if (fileName.Length < 40)
			{
				return null;
			}
			return fileName.Substring(14, 8);
		}

        /// <summary>
        /// Изменить имя файла на заявку на получение
        /// </summary>
        /// <param name="filename">имя файла</param>
        /// <returns>изменённое имя</returns>
        private string ChangeFileNameToRequest(string filename)
        {
            // For example, a name whose char code starts "J14" at index 14 becomes one starting
            // "J13", since index 16 is the code's third character.
            char[] retChar = filename.ToCharArray();
            retChar[16] = '3';
            return new string(retChar);
        }
		public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
		{
		
		}
        /// <summary>
        /// Returns the first run of digits after the phrase "Реєстраційний номер", so
        /// "...Реєстраційний номер: 12345, від..." gives 12345. It returns 0 when the phrase is
        /// absent, when it starts at index 0, or when no digit follows it.
        /// </summary>
        private int GetExtNumFromText(string text)
        {
            int exNum = 0;

            int posText = text.IndexOf("Реєстраційний номер");

            if (posText > 0)
            {
                bool partDig = false;
                StringBuilder sb = new StringBuilder();
                //ищем первое число после фразы "Реєстраційний номер"
                for (int i = posText;
                    i < text.Length; i++)
                {
                    if (Char.IsDigit(text[i]))
                    {
                        sb.Append(text[i]);

                        partDig = true;
                    }
                    else
                    {
                        // Digits are collected only until the first non-digit that follows them,
                        // so a second number later in the text is never joined to the first.
                        if (partDig)
                        {
                            break;
                        }
                    }
                }

                // A run of digits too long for an int makes Convert.ToInt32 throw, and in
                // ProcessMessage that is caught and logged by the surrounding handler.
                if (sb.Length > 0)
                    exNum = Convert.ToInt32(sb.ToString());
            }
            return exNum;
        }
    }
}
