/*
 * Unwraps a layered document block one envelope at a time until plain content is left, and
 * collects signers, timestamps, OCSP results and decrypted bytes into an OpInfo. On each pass the
 * fullest ParseOpBlock overload asks UniCryptWrapper for the type of the current buffer and
 * handles that layer: it decrypts, strips a transport header, unpacks, removes a timestamp,
 * verifies a signature or opens an EDI message, then repeats on the inner bytes. The certificate
 * taken from the latest signature or address box is the one that encrypted layers are decrypted
 * for. The remaining bytes are decoded to text, with the charset chosen from the transport header.
 * The shorter overloads fill in defaults (CRL and OCSP checks off, user id 0) and call into that
 * core, and one of them also renders the signers as a readable summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZvitInterface;
using ZvitInterface.MessageParsingData;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using static System.Collections.Specialized.BitVector32;
using static ZvitShared.EDI.EDIMessage;
using ZvitInterface.Doc;
using System.Runtime.Remoting;
using ZvitShared.EDI;
using System.Xml;
using ZvitShared.Resource;

namespace ZvitShared.MessageParsing;
public class DocOpParser
{
	/// <summary>
	/// Parses with CRL and OCSP checking off and user id 0, and returns the combined signer summary
	/// and text.
	/// </summary>
	public static string ParseOpBlock(byte[] block)
	{
		SignCheckParams chkParams = new SignCheckParams();
		chkParams.CheckByCRL = false;
		chkParams.CheckByOCSP = false;
		long userId = 0;
		return ParseOpBlock(block, chkParams, userId, false);
	}

	public static string ParseOpBlock(byte[] block, SignCheckParams chkParams, long userId)
	{
		return ParseOpBlock(block, chkParams, userId, false);
	}

	/// <summary>
	/// A null block returns an empty string. With signOnly set, only the signer summary comes back.
	/// Text that begins with an RTF header is returned without the signers, because any prefix
	/// would break the RTF. Otherwise signers and text are joined by CRLF.
	/// </summary>
	public static string ParseOpBlock(byte[] block, SignCheckParams chkParams, long userId, bool signOnly)
	{
		if (block == null) return string.Empty;
		ParseOpBlock(block, false, chkParams, userId, out string signers, out string opText);
		if (signOnly) return signers;
		if (opText.StartsWith("{\\rtf1")) return opText;
		return signers + "\r\n" + opText;
	}

	public static void ParseOpBlock(byte[] block, bool is1C, out string signers, out string opText)
	{
		SignCheckParams chkParams = new SignCheckParams();
		chkParams.CheckByCRL = false;
		chkParams.CheckByOCSP = false;
		long userId = 0;
		ParseOpBlock(block, is1C, chkParams, userId, out signers, out opText);
	}

	/// <summary>
	/// Keeps only the signer summary and the final Text of the OpInfo.
	/// </summary>
	public static void ParseOpBlock(byte[] block, bool is1C, SignCheckParams chkParams, long userId, out string signers, out string opText)
	{
		OpInfo blockInfo;
		ParseOpBlock(block, is1C, chkParams, userId, out signers, out blockInfo);
		opText = blockInfo.Text;
	}

	public static byte[] ParseOpBlock(byte[] block, bool is1C, out string signers, out OpInfo blockInfo)
	{
		SignCheckParams chkParams = new SignCheckParams();
		chkParams.CheckByCRL = false;
		chkParams.CheckByOCSP = false;
		long userId = 0;
		return ParseOpBlock(block, is1C, chkParams, userId, out signers, out blockInfo);
	}

	/// <summary>
	/// Builds the signer summary. Each signer gets a line from MailResource.SignerName with title
	/// plus DRFO and the name, a verdict when Verif is correct or incorrect, and then the timestamp
	/// and OCSP entry found at the same index.
	/// </summary>
	public static byte[] ParseOpBlock(byte[] block, bool is1C, SignCheckParams chkParams, long userId, out string signers, out OpInfo blockInfo)
	{
		int iSigner = 0;
		byte[] opBlock = ParseOpBlock(block, is1C, chkParams, userId, out blockInfo,false, false);

		signers = string.Empty;
		foreach (var item in blockInfo.Signers)
		{
			OpSigner signer = item;
			signers += string.Format(ZvitShared.Resource.MailResource.SignerName, signer.Title + " " + signer.DRFO, signer.Name);
			if (signer.Verif == VerificationOfSignatures.CorrectSignature) signers += ". Підпис вірний.";
			else if (signer.Verif == VerificationOfSignatures.IncorrectSignature) signers += ". Підпис неправильний.";
			// Timestamps and OCSP results are paired with signers by index only. The Count checks
			// stop a signer without a matching entry from throwing, and a MinValue timestamp means
			// none was found.
			if (blockInfo.TimeStamps != null && iSigner < blockInfo.TimeStamps.Count)
			{
				DateTime timestamp = blockInfo.TimeStamps[iSigner];
				if (timestamp != DateTime.MinValue) signers += "\r\nПозначка часу: " + timestamp.ToString("dd.MM.yyyy HH:mm");
			}
			if (blockInfo.OCSP != null && blockInfo.OCSP.Count > iSigner)
			{
				var val = blockInfo.OCSP[iSigner];
				// certStatus 0 adds the success note, and 1 adds the revocation date with the
				// reason text from OSCPCertSttToString. Any other value, such as the 2 that
				// SkipCadesSign stores when no response exists, adds nothing.
				if (val.certStatus == 0) signers += "\r\nНа час підписання перевірка сертифіката сервером OCSP проведена вдало.";
				else if (val.certStatus == 1) signers += "\r\nНа час підписання: " + string.Format(DocSignSttRes.OSCPCertInvalid, val.GetRevocationDate, OSCPCertSttToString(val.crlReason));
            }
			signers += "\r\n";
			iSigner++;
		}

        string opText;
        // An XML reply is reduced to its message. The first choice is the last child of
        // NAKL_RPL/RPL_TEXT, then the inner text of the last child of a root Answer element, and
        // otherwise the text stays as it is. The result replaces blockInfo.Text. A parse failure
        // is logged and leaves Text unchanged.
        if (blockInfo.Text.StartsWith("<?xml"))
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                DMF.Config.XmlUtils.LoadXml(xml, blockInfo.Text);
                var node = xml.SelectSingleNode("//NAKL_RPL/RPL_TEXT");
                if (node != null && node.LastChild != null) opText = node.LastChild.Value;
                else
                {
                    node = xml.SelectSingleNode("/Answer");
                    if (node != null) opText = node.LastChild?.InnerText ?? blockInfo.Text;
                    else opText = blockInfo.Text;
                }
                blockInfo.Text = opText;
            }
            catch (Exception ex) 
            {
                DMF.Config.Logger.LogException(nameof(DocOpParser) + "." + nameof(ParseOpBlock), ex);
            }
        }
        return opBlock;
	}

	/// <summary>
	/// Turns an OCSP revocation reason code into "(code) text". Codes without a case fall to the
	/// default text; for example, 7 gives "(7) причина не визначена".
	/// </summary>
	static public string OSCPCertSttToString(int stt)
	{
		string msg;
		switch (stt)
		{
			case 0: msg = "причина не визначена"; break;
			case 1: msg = "компрометація особистого ключа"; break;
			case 2: msg = "компрометація особистого ключа акредитованого центру"; break;
			case 3: msg = "зміна даних про власника сертифіката"; break;
			case 4: msg = "сертифікат ключа замінений"; break;
			case 5: msg = "припинення операцій"; break;
			case 6: msg = "сертифікат ключа блоковано"; break;
			case 8: msg = "сертифікат ключа поновлено"; break;
			case 9: msg = "повноваження скасовано"; break;
			default: msg = "причина не визначена"; break;
		}
		return "(" + stt.ToString() + ") " + msg;
	}

	/// <summary>
	/// Same as the default overload, but with validateSigners on, so CAdES verification errors
	/// throw instead of only ending the unwrap.
	/// </summary>
	public static byte[] ParseOpBlockValidateSigners(byte[] block, bool is1C, out OpInfo blockInfo, bool ignoreBlockInfotext = false, bool ignoreDefaultTitles = false)
	{
		SignCheckParams chkParams = new SignCheckParams() { CheckByCRL = false, CheckByOCSP = false };
		return ParseOpBlock(block, is1C, chkParams, 0, out blockInfo, null, null, null, ignoreBlockInfotext, ignoreDefaultTitles, true, null);
	}

	public static byte[] ParseOpBlock(byte[] block, bool is1C, out OpInfo blockInfo, bool ignoreBlockInfotext = false, bool ignoreDefaultTitles = false)
	{
		SignCheckParams chkParams = new SignCheckParams() { CheckByCRL = false, CheckByOCSP = false };
		return ParseOpBlock(block, is1C, chkParams, 0, out blockInfo, ignoreBlockInfotext, ignoreDefaultTitles);
	}

	public static byte[] ParseOpBlock(byte[] block, bool is1C, SignCheckParams chkParams, long userId, out OpInfo blockInfo, bool ignoreBlockInfotext = false, bool ignoreDefaultTitles = false)
	{
		return ParseOpBlock(block, is1C, chkParams, userId, out blockInfo, null, null, null, ignoreBlockInfotext, ignoreDefaultTitles);
	}

	public static byte[] ParseOpBlock(byte[] block, bool is1C, SignCheckParams chkParams, long userId, out OpInfo blockInfo, byte[] cert, byte[] sk, string pwd, bool ignoreBlockInfotext, bool ignoreDefaultTitles)
	{
		return ParseOpBlock(block, is1C, chkParams, userId, out blockInfo, cert, sk, pwd, ignoreBlockInfotext, ignoreDefaultTitles, false, null);
	}

	/// <summary>
	/// Each pass handles the buffer by its detected type, and the type is detected again only when
	/// err is 0. The loop ends on a nonzero err, on BUF_ERROR or an unhandled type, or on an EDI
	/// message with no XML item. cert, sk, pwd and token are the key material for encrypted layers.
	/// A transport header that fails to parse sets err to 14.
	/// </summary>
	public static byte[] ParseOpBlock(byte[] block, bool is1C, SignCheckParams chkParams, long userId, out OpInfo blockInfo, byte[] cert, byte[] sk, string pwd, bool ignoreBlockInfotext, bool ignoreDefaultTitles, bool validateSigners, UADongleId token)
	{
		// cContCert holds the certificate from the latest signature or address box. Encrypted
		// layers below it are decrypted against this certificate.
		byte[] cContCert = null, cADRCert = null;
		UATSInfo tsInfo = default;
		int err = 0;
		byte[] bufIn = block, bufOut;
		bool bUKR = false;
		blockInfo = new OpInfo();

		USCBuffType typeBuf = UniCryptWrapper.Buffer_GetType(bufIn);
		DateTime prevTimestamp;
		bool b = true;
		// tsLayer is true right after a standalone timestamp layer, so the signed layer beneath it
		// updates that entry instead of appending a second one.
		bool tsLayer = false;
		while (b && err == 0 && typeBuf != USCBuffType.BUF_ERROR)
		{
			switch (typeBuf)
			{
				case USCBuffType.BUF_USC_CRYPT:
					throw new Exception("BUF_USC_CRYPT");

				case USCBuffType.BUF_CADES_CRYPT:
					{
						// When a signer is already known but the key file or password is missing,
						// the recipients from GetCryptInfo are reported through
						// RequireDecryptionException and no decryption is tried.
						if (cContCert != null && (sk == null || string.IsNullOrEmpty(pwd)))
						{
							List<UACertInfo> cryptInfo;
							UniCryptWrapper.GetCryptInfo(bufIn, out cryptInfo);
							throw new RequireDecryptionException(cryptInfo, nameof(USCBuffType.BUF_CADES_CRYPT));
						}
						int tmp = UniCryptWrapper.CadesDecrypt(bufIn, ref bufIn, ref cContCert, sk, pwd, cert);
						if (tmp != 0)
						{
							throw new Exception("Decrypt: ошибка расшифрования. Code = " + tmp.ToString());
						}
						// The decrypted bytes are copied because bufIn is replaced as later layers
						// are removed.
						blockInfo.DecryptedBuffer = new byte[bufIn.Length];
						bufIn.CopyTo(blockInfo.DecryptedBuffer, 0);
					}
					break;
				case USCBuffType.BUF_IVK_CRYPT:
					throw new Exception("BUF_IVK_CRYPT");
				case USCBuffType.BUF_UNI_CRYPT:
					{
						// Besides a key file plus password, a token plus password also satisfies
						// this layer, and that pair selects the token-based CryptDecrypt overload.
						if (cContCert != null && (sk == null || string.IsNullOrEmpty(pwd)) && (token == null || string.IsNullOrEmpty(pwd)))
						{
							List<UACertInfo> cryptInfo;
							UniCryptWrapper.GetCryptInfo(bufIn, out cryptInfo);
							throw new RequireDecryptionException(cryptInfo, nameof(USCBuffType.BUF_UNI_CRYPT));
						}
						// With no certificate from an outer signature or address box, parsing
						// stops and returns null, leaving blockInfo only partly filled.
						if (cContCert == null)
						{
							bufIn = null;
							return null;
						}
						int tmp;
						if (token != null && !string.IsNullOrEmpty(pwd)) tmp = UniCryptWrapper.CryptDecrypt(userId, bufIn, ref bufIn, cert, sk, token, pwd, cContCert);
						else tmp = UniCryptWrapper.CryptDecrypt(bufIn, ref bufIn, cert, sk, pwd, cContCert);
						if (tmp != 0)
						{
							throw new Exception("Decrypt: ошибка расшифрования. Code = " + tmp.ToString());
						}
						blockInfo.DecryptedBuffer = new byte[bufIn.Length];
						bufIn.CopyTo(blockInfo.DecryptedBuffer, 0);
					}
					break;
				case USCBuffType.BUF_TRANSPORT:
					{
						// Any ENCODING value other than WIN switches the final text decoding to
						// Encoding866.UkrGetString.
						blockInfo.TransHeader = new MailHeader(false, is1C, 1);
						if (!blockInfo.TransHeader.ParseBlock(bufIn, out bufOut))
						{
							err = 14;
						}
						else if (blockInfo.TransHeader.ContainsKey(MailHeader.HeaderKeys.ENCODING.ToString()) && blockInfo.TransHeader.GetValue(MailHeader.HeaderKeys.ENCODING) != "WIN")
						{
							bUKR = true;
						}
						bufIn = bufOut;
					}
					break;
				case USCBuffType.BUF_PACKAGE_BOX:
					err = UnpackBlock(bufIn, out bufOut);
					bufIn = bufOut;
					break;
				case USCBuffType.BUF_ZTRANS_BOX:
					err = SkipZPostTrans(bufIn, out bufOut);
					bufIn = bufOut;
					break;
				case USCBuffType.BUF_TIMESTAMP:
				case USCBuffType.BUF_DECRLWED_TIMESTAMP:
				case USCBuffType.BUF_BASE64_TIMESTAMP:
					// A successful removal appends the stamped time, and the next signed layer may
					// overwrite it.
					err = SkipTimestamp(bufIn, out bufOut, out prevTimestamp);
					if (err == 0)
					{
						blockInfo.TimeStamps.Add(prevTimestamp);
						tsLayer = true;
					}
					bufIn = bufOut;
					break;
				case USCBuffType.BUF_SIGNED:
				case USCBuffType.BUF_DECRLWED_SIGNED:
				case USCBuffType.BUF_BASE64_SIGN:
					// The latest collected timestamp, or the current time when there is none,
					// becomes the date handed to SkipSign.
					if (blockInfo.TimeStamps.Count > 0)
					{
						prevTimestamp = blockInfo.TimeStamps[blockInfo.TimeStamps.Count - 1];
					}
					else
					{
						prevTimestamp = DateTime.Now;
					}
					OpSigner signer;
					err = SkipSign(bufIn, out bufOut, out signer, prevTimestamp, chkParams, userId);

					if (err == 0)
					{
						blockInfo.Signers.Add(signer);
						// Only the first, outermost signed buffer is stored.
						if (blockInfo.SignedBlock == null)
							blockInfo.SignedBlock = bufIn;

						//Time stamp
						bool hasTs = UniCryptWrapper.UA1_GetTimestampInfo(bufIn, ref tsInfo) == 0;
						// Trace: a timestamp layer T followed by a signed layer with embedded time
						// E gives TimeStamps [E], and without E the list stays [T]. A signed layer
						// with no timestamp layer above it appends E, or MinValue when E is
						// absent.
						if (tsLayer && hasTs) blockInfo.TimeStamps[blockInfo.TimeStamps.Count - 1] = tsInfo.GetGenTime;
						else if (!tsLayer) blockInfo.TimeStamps.Add(hasTs ? tsInfo.GetGenTime : DateTime.MinValue);
						tsLayer = false;
					}
					bufIn = bufOut;

					// This certificate becomes the recipient certificate for any encrypted layer
					// found beneath.
					cContCert = signer.Cert;
					break;
				case USCBuffType.BUF_CORRECT:
					break;
				case USCBuffType.BUF_ADR_BOX:
					// GetCryptCert may rewrite bufIn through ref, and the certificate it yields
					// replaces cContCert for the next encrypted layer.
					err = UniCryptWrapper.GetCryptCert(ref bufIn, ref cADRCert);
					if (err == 0 && cADRCert != null)
					{
						cContCert = cADRCert;
					}
					break;
				case USCBuffType.BUF_CADES_SIGNED:
					err = SkipCadesSign(bufIn, out bufOut, blockInfo, chkParams, userId, ignoreDefaultTitles, validateSigners);
					if (err == 0)
					{
						if (blockInfo.SignedBlock == null) blockInfo.SignedBlock = bufIn;
					}
					else
					{
						// With validateSigners on, a root-certificate error becomes
						// EDIMessageItemIncorrectException carrying CADES_CERT_ROOT, and any other
						// error is logged and thrown. Without it, a nonzero err just ends the
						// loop.
						if (validateSigners && err == (int)CryptErrors.CADES_CERT_ROOT)
						{
							throw new EDIMessageItemIncorrectException("Криптографічна помилка перевірки підпису рутовим сертифікатом: " + ((CryptErrors)err).ToString(), CryptErrors.CADES_CERT_ROOT);
						}
						if (validateSigners)
						{
							DMF.Config.Logger.LogError("Помилка перевірки підпісу: " + ((CryptErrors)err).ToString());
							throw new Exception("Помилка перевірки підпісу: " + ((CryptErrors)err).ToString());
						}
					}
					bufIn = bufOut;
					if (blockInfo.Signers.Count > 0)
					{
						cContCert = blockInfo.Signers[blockInfo.Signers.Count - 1].Cert;
					}
					break;
				// Unwrapping continues with the body of the first nested item typed MEDOC_XML,
				// EDI_XML or GOV_XML. If there is none, b stays false and the message bytes become
				// the content.
				case USCBuffType.BUF_EDI_MESSAGE:
					{
						b = false;
						EDIMessage ediMessage = new EDIMessage(bufIn);
						if (ediMessage.MessageRoot != null && ediMessage.MessageRoot.NestedItems.Count > 0)
						{
							foreach (MsgItem msgItem in ediMessage.MessageRoot.NestedItems)
							{
								if (msgItem.Type == MsgItemType.MEDOC_XML || msgItem.Type == MsgItemType.EDI_XML || msgItem.Type == MsgItemType.GOV_XML)
								{
									bufIn = msgItem.Body;
									b = true;
									break;
								}
							}
						}
					}
					break;
				case USCBuffType.BUF_ERROR:
				default:
					b = false;
					break;
			}
			// After an error, bufIn keeps whatever the failing step produced, and it is still
			// decoded below unless it is null.
			if (err == 0) typeBuf = UniCryptWrapper.Buffer_GetType(bufIn);
		}
		if (!ignoreBlockInfotext && bufIn != null)
		{
			// Leading and trailing zero bytes are trimmed. Example: bytes 00 00 41 42 00 give
			// start 2, last nonzero index 3 and len 2. An empty or all-zero buffer gives a len of
			// zero or less, and Text becomes empty.
			int start = 0, len = bufIn.Length;
			int i;
			for (i = 0; i < bufIn.Length; i++) { if (bufIn[i] != 0) break; }
			start = i;
			for (i = bufIn.Length - 1; i >= 0; i--) { if (bufIn[i] != 0) break; }
			len = i - start + 1;

			if (len > 0)
			{
				if (bUKR) blockInfo.Text = ZvitInterface.Utl.Encoding866.UkrGetString(bufIn, start, len);
				else blockInfo.Text = Encoding.GetEncoding("windows-1251").GetString(bufIn, start, len);

				// A UTF-8 XML declaration, matched case-insensitively, means the first decode used
				// the wrong charset, so the same span is decoded again as UTF-8.
				if (blockInfo.Text.IndexOf("<?xml version=\"1.0\" encoding=\"utf-8\"", StringComparison.OrdinalIgnoreCase) >= 0) blockInfo.Text = Encoding.UTF8.GetString(bufIn, start, len);
			}
			else
			{
				blockInfo.Text = string.Empty;
			}
		}

		return bufIn;
	}

	/// <summary>
	/// SignCheckValid returns the inner content, passed out as bufOut, and the chain kept as
	/// info.Cert. Type values 0 to 3 map to director, accountant, stamp and employee, with a
	/// default caption when the title is empty; other types keep the raw title with Unknown state.
	/// On failure, bufOut is null and Title is CertParseError.
	/// </summary>
	public static int SkipSign(byte[] bufIn, out byte[] bufOut, out OpSigner info, DateTime curDate, SignCheckParams chkParams, long userId)
	{
		info = new OpSigner();
		byte[] cert, chain;
		int iChainLen;
		int err = UniCryptWrapper.SignCheckValid(bufIn, out cert, out chain, out iChainLen); ;

		UAExtCertInfo struB = default;
		if (err == 0)
		{
			info.Cert = chain;
			bufOut = cert;
			if (UniCryptWrapper.UCL_Cert_GetExtStructB(chain, ref struB) == 0)
			{
				switch (struB.Type)
				{
					case 0:
						info.Title = string.IsNullOrEmpty(struB.Title) ? DocSigner.DirCaption : struB.Title;
						info.SignState = DocSignState.Director;
						break;
					case 1:
						info.Title = string.IsNullOrEmpty(struB.Title) ? DocSigner.BuhCaption : struB.Title;
						info.SignState = DocSignState.Accountant;
						break;
					case 2:
						info.Title = string.IsNullOrEmpty(struB.Title) ? DocSigner.StampCaption : struB.Title;
						info.SignState = DocSignState.Stamp;
						break;
					case 3:
						info.Title = string.IsNullOrEmpty(struB.Title) ? DocSigner.EmployeeCaption : struB.Title;
						info.SignState = DocSignState.Employee;
						break;
					default:
						info.Title = struB.Title;
						info.SignState = DocSignState.Unknown;
						break;
				}
				info.EDRPOU = struB.EDRPOU;
				info.DRFO = struB.DRFO;
				info.Name = struB.Name;
				info.Issuer = struB.issuer;
				info.Serial = struB.subjectKeyIdentifier;
				info.DateBeg = struB.GetDateBeg;
				info.DateEnd = struB.GetDateEnd;
				info.SN = struB.serialNumber;
			}
			else
				info.Title = ZvitShared.Resource.MailResource.CertParseError;

			string sDongleType;
			UniCryptWrapper.UCL_Cert_GetDongleType(chain, out sDongleType);

			// These fields are filled even when GetExtStructB failed, and then they come from the
			// default struB. An empty dongle type reads as Незахищений.
			info.IsQualified = Convert.ToBoolean(struB.isQualified) ? "Кваліфікований" : "Некваліфікований";
			info.IsKeyInDevice = Convert.ToBoolean(struB.isKeyInDevice) ? "Кваліфікований" : "Удосконалений";
			info.DongleType = !string.IsNullOrEmpty(sDongleType) ? sDongleType : "Незахищений";

		}
		else
		{
			bufOut = null;
			info.Title = ZvitShared.Resource.MailResource.CertParseError;

		}
		return err;
	}

	/// <summary>
	/// Checks a CAdES signature and returns the inner content through bufOut. For each certificate
	/// it appends one signer, one timestamp (MinValue when the matching tsInfos entry is missing or
	/// has status -1) and one OCSP entry (certStatus 2 when missing). ignoreDefaultTitles leaves an
	/// empty title empty instead of using a default caption.
	/// </summary>
	public static int SkipCadesSign(byte[] bufIn, out byte[] bufOut, OpInfo opInfo, SignCheckParams chkParams, long userId, bool ignoreDefaultTitles = false, bool validateSigners = false)
	{
		int err;
		List<byte[]> certs;
		UATSInfo tsInfo = default;
		List<UATSInfo> tsInfos;
		List<UAOCSPCertInfo> oscps;

		err = UniCryptWrapper.CadesCheckSign(bufIn, validateSigners, out certs, out tsInfo, out tsInfos, out oscps, out bufOut);

		// A nonzero error returns before anything is added to opInfo.
		if (err != 0) return err;
		UACertInfo subjB = default;
		for (int i = 0; i < certs.Count; i++)
		{
			var cert = certs[i];

			OpSigner signer = new OpSigner();
			signer.Cert = cert;

			//Timestamp
			if (tsInfo.status >= 0) opInfo.ContentTimeStamp = tsInfo.GetGenTime;
			else opInfo.ContentTimeStamp = DateTime.MinValue;

			DateTime curDate;
			if (tsInfos.Count > i && tsInfos[i].status != -1)
			{
				curDate = tsInfos[i].GetGenTime;
				opInfo.TimeStamps.Add(curDate);
			}
			else
			{
				curDate = DateTime.Now;
				opInfo.TimeStamps.Add(DateTime.MinValue);
			}

			//OSCP
			if (oscps.Count > i) opInfo.OCSP.Add(oscps[i]);
			else opInfo.OCSP.Add(new UAOCSPCertInfo() { certStatus = 2 });

			if (UniCryptWrapper.UCL_Cert_GetStructB(cert, ref subjB) == 0)
			{
				switch (subjB.Type)
				{
					case 0:
						signer.Title = string.IsNullOrEmpty(subjB.Title) && !ignoreDefaultTitles ? DocSigner.DirCaption : subjB.Title;
						signer.SignState = DocSignState.Director;
						break;
					case 1:
						signer.Title = string.IsNullOrEmpty(subjB.Title) && !ignoreDefaultTitles ? DocSigner.BuhCaption : subjB.Title;
						signer.SignState = DocSignState.Accountant;
						break;
					case 2:
						signer.Title = string.IsNullOrEmpty(subjB.Title) && !ignoreDefaultTitles ? DocSigner.StampCaption : subjB.Title;
						signer.SignState = DocSignState.Stamp;
						break;
					case 3:
						signer.Title = string.IsNullOrEmpty(subjB.Title) && !ignoreDefaultTitles ? DocSigner.EmployeeCaption : subjB.Title;
						signer.SignState = DocSignState.Employee;
						break;
					default:
						signer.Title = subjB.Title;
						signer.SignState = DocSignState.Unknown;
						break;
				}
				signer.EDRPOU = subjB.EDRPOU;
				signer.DRFO = subjB.DRFO;
				signer.Name = subjB.Name;
				signer.Issuer = subjB.Issuer;
				signer.Serial = subjB.Serial;
				signer.DateBeg = subjB.GetDateBeg;
				signer.DateEnd = subjB.GetDateEnd;
				signer.SN = subjB.SN;
			}
			else
				signer.Title = ZvitShared.Resource.MailResource.CertParseError;


			string sDongleType;
			UniCryptWrapper.UCL_Cert_GetDongleType(cert, out sDongleType);

			signer.IsQualified = subjB.IsQualified ? "Кваліфікований" : "Некваліфікований";
			signer.IsKeyInDevice = subjB.isKeyInDevice ? "Кваліфікований" : "Удосконалений";
			signer.DongleType = !string.IsNullOrEmpty(sDongleType) ? sDongleType : "Незахищений";

			opInfo.Signers.Add(signer);
		}
		return err;
	}

	/// <summary>
	/// Unpacks an LZMA-compressed XML package, returning 12 on failure and 0 on success.
	/// </summary>
	public static int UnpackBlock(byte[] bufIn, out byte[] bufOut)
	{
		if (!ZipPacker.UnpackXmlLZMA(bufIn, out bufOut))
		{
			return 12;
		}
		else
		{
			return 0;
		}
	}

	/// <summary>
	/// A 32-bit length read at offset 19 gives the number of block bytes to drop after it, and the
	/// rest is the content. Example: a 100-byte buffer with length 10 gives i = 23 and a 67-byte
	/// bufOut copied from offset 33. A length above the remaining 77 bytes returns 12.
	/// </summary>
	public static int SkipZPostTrans(byte[] bufIn, out byte[] bufOut)
	{
		string zpostKey = "ZPOSTTRANSPORTABLE";
		bufOut = null;
		int i = zpostKey.Length + 1;  // ключ + Version
		int iBlockLen = BitConverter.ToInt32(bufIn, i);     // длина блока
		i += sizeof(int);
		if (iBlockLen > bufIn.Length - i)       // неверный размер пакета
		{
			return 12;
		}
		bufOut = new byte[bufIn.Length - i - iBlockLen];
		Array.Copy(bufIn, i + iBlockLen, bufOut, 0, bufIn.Length - i - iBlockLen);
		return 0;
	}
	/// <summary>
	/// Returns the inner bytes and the stamped time, and the caller records the time only when the
	/// result is 0.
	/// </summary>
	public static int SkipTimestamp(byte[] bufIn, out byte[] bufOut, out DateTime tm)
	{
		return UniCryptWrapper.Timestamp_RemoveP(bufIn, out bufOut, out tm);
	}
}
