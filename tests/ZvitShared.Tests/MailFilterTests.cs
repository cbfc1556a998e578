/*
 * Each test adds an organisation to the test database, hand-builds a MailHeader and a message
 * body, and passes them to one incoming-mail filter or to the whole IncomingMailFilters chain. It
 * then checks what ProcessMessage returns and what the database now holds: a card's send state, a
 * stored signature picture, or a journal entry. Filters get Init with the context, and sometimes
 * the filter list and BeginProcess, before ProcessMessage is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.MailFiltering.Filters;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Incoming mail filters.
	/// </summary>
	public class MailFilterTests : DatabaseTest
	{
		/// <summary>The bank's package of the tax service's final receipt on a report marks the report accepted.</summary>
		[Fact]
		public void BankPackageReceiptMarksReportAccepted()
		{
			Ctx ctx = AddOrg("Seller");
			// The report's file name starts with the organisation's EDRPOU, and the receipt's zip
			// entry below is named from that same string.
			string report = ctx.FirmEDRPOU + "J0200118100000000013122026.XML";
			long card = AddSentCard(ctx, "J0200118", report);
			byte[] receipt = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><C_DOC>J14</C_DOC><C_DOC_SUB>057</C_DOC_SUB></DECLARHEAD>" +
				"<DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME><HNUMREG>9012345</HNUMREG><M0100>1</M0100></DECLARBODY></DECLAR>");
			var zip = new MemoryStream();
			// Disposing the ZipOutputStream writes the zip's closing records. ToArray at 70 still
			// works after the MemoryStream is closed.
			using (var zs = new ZipOutputStream(zip))
			{
				// The entry name is "@R2" followed by the sent report's file name, so the receipt
				// names the card added at 61.
				zs.PutNextEntry(new ZipEntry("@R2" + report));
				zs.Write(receipt, 0, receipt.Length);
			}
			byte[] pack = zip.ToArray();
			// PAK_DOC marks the outer message as a package, which is what the bank filter unpacks.
			var header = new MailHeader { HdrStType = MailHeader.StType.MailOuterMessage, HdrKvtDocType = MailHeader.KvtDocType.PAK_DOC };
			header.SetValue(MailHeader.HeaderKeys.FileName, "BANK.ZIP");
			header["KVTNUM"] = "0";
			header["FINKVT"] = "0";
			var filters = new List<IMailProcessor> { new GovKvtFilter(), new BankDocMailFilter() };
			// Each filter gets the same list, in this order, before BeginProcess, so a filter can
			// reach the others in the list.
			filters.ForEach(f => { f.Init(ctx); f.SetListMailProcessor(filters); f.BeginProcess(null); });

			// Only the BankDocMailFilter at index 1 is called, with the zip passed as both the raw
			// and the decoded body.
			Assert.Equal(0, filters[1].ProcessMessage(null, null, default(ExchangeMsgWay), header, pack, pack, new MailRcvPrt(), null, null));
			// GetDocSTT reads back the card's send state after processing.
			Assert.Equal(DocSendStt.GOOD_RECV_FLAG, ObjHelper.GetReps.GetDocSTT(card));
		}

		/// <summary>The counterparty's acceptance receipt on a sent IFRS report marks the report processed.</summary>
		[Fact]
		public void IfrsAcceptanceReceiptMarksReportProcessed()
		{
			Ctx ctx = AddOrg("Seller");
			long card = AddSentCard(ctx, "S0100115", "IFRS_REPORT.XML");
			var header = new MailHeader();
			header.SetValue(MailHeader.HeaderKeys.MaskId, "10200");
			// RenameOrgId carries the organisation's EDRPOU. No body is given, because the receipt
			// arrives as the EDIMessage in the last argument.
			header.SetValue(MailHeader.HeaderKeys.RenameOrgId, ctx.FirmEDRPOU);
			// The receipt item names the file of the card sent at 87, with status "A".
			var receipt = new EDIMessage(new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT, new EDILikeRpl { FileName = "IFRS_REPORT.XML", Status = "A" }.ToArray()));
			var filter = new IFRSMailFilter();
			filter.Init(ctx);

			Assert.Equal(0, filter.ProcessMessage(null, null, default(ExchangeMsgWay), header, null, null, new MailRcvPrt(), null, receipt));
			Assert.Equal(DocSendStt.DocumentIsProcessed, ObjHelper.GetReps.GetDocSTT(card));
		}

		/// <summary>The counterparty's receipt that it answered a sent primary document moves the document to that state.</summary>
		[Fact]
		public void RtfReceiptMarksDocumentAnswered()
		{
			Ctx ctx = AddOrg("Seller");
			long card = AddSentCard(ctx, "ACT", "ACT_17.XML");
			var header = new MailHeader();
			// The header's file name matches the sent card. The processing result code and the
			// message time are read from the header.
			header.SetValue(MailHeader.HeaderKeys.FileName, "ACT_17.XML");
			header.SetValue(MailHeader.HeaderKeys.ProcResult, "2");
			header.SetValue(MailHeader.HeaderKeys.MsgDateTime, "20261213101500");
			IMailProcessor filter = new RTFDocMailFilter();
			filter.Init(ctx);
			filter.BeginProcess(null);

			// The name passed in is the RTFKVT variant of the act's name. A one-byte array serves
			// as both the raw and the decoded body.
			Assert.Equal(0, filter.ProcessMessage(null, "ACT_17.RTFKVT", default(ExchangeMsgWay), header, new byte[1], new byte[1], new MailRcvPrt(), Transport(ctx), null));
			Assert.Equal(DocSendStt.dssReplyOrgSended, ObjHelper.GetReps.GetDocSTT(card));
		}

		/// <summary>A received document keeps the sender's signature picture given in its IMAGES, with the signer's name.</summary>
		[Fact]
		public void ReceivedDocumentKeepsSignatureImage()
		{
			Ctx ctx = AddOrg("Buyer");
			var header = new MailHeader();
			header.SetValue(MailHeader.HeaderKeys.FileName, "ACT_17.XML");
			header.SetValue(MailHeader.HeaderKeys.SenderOrgEDRPOU, "12345678");
			header.SetValue(MailHeader.HeaderKeys.MsgDateTime, "20261213101500");
			// The DATA row's FIRM_EDRPOU equals the header's sender EDRPOU, and the IMAGES element
			// carries one signer's picture with the name checked at 137.
			byte[] body = Encoding.UTF8.GetBytes("<DOCUMENT><HEADER><CHARCODE>SIGNACT</CHARCODE><DOCNAME>Act</DOCNAME><PARTCODE>0</PARTCODE></HEADER>" +
				"<DATA><ROW TAB=\"0\" NAME=\"FIRM_EDRPOU\"><VALUE>12345678</VALUE></ROW></DATA>" +
				"<TEMPLATE><![CDATA[<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"SIGNACT\"><CLASS><PROP NAME=\"FIRM_EDRPOU\" TYPE=\"String\" INDEX=\"1\"/>" +
				"<PROP NAME=\"OUTID\" TYPE=\"String\" INDEX=\"2\"/><PROP NAME=\"ROUTE\" TYPE=\"String\" INDEX=\"3\"/></CLASS></RTFDOCUMENT>]]></TEMPLATE>" +
				"<IMAGES><IMAGE SIGNSTATE=\"0\" DRFO=\"1234567890\" SIGNERNAME=\"Director\" SIGNERPOSNAME=\"Head\">AQID</IMAGE></IMAGES></DOCUMENT>");
			IMailProcessor filter = new RTFDocMailFilter();
			filter.Init(ctx);
			filter.BeginProcess(null);
			// The out folder under the test directory is created before processing.
			Directory.CreateDirectory(Path.Combine(Dir, "out"));

			Assert.Equal(0, filter.ProcessMessage(null, "ACT_17.XML", default(ExchangeMsgWay), header, body, body, new MailRcvPrt(), Transport(ctx), null));
			// The signer name is found through the organisation's card joined to CARDSIGNIMG.
			Assert.Equal("Director", Db.Scalar<string>("SELECT I.SIGNERNAME FROM CARDSIGNIMG I JOIN CARD C ON C.CODE = I.CARDCODE WHERE C.IDORG = @p0", ctx.FirmCode));
		}

		/// <summary>The bank's notice that an account was opened is imported and answered with the director's signed first receipt.</summary>
		[Fact]
		public void AccountNoticeIsAnsweredWithSignedReceipt()
		{
			Ctx org = AddOrg("Seller");
			// HostCtx keeps the same organisation and user but answers the automatic-processing
			// settings query, which turns on the receipt.
			var ctx = new HostCtx(org.FirmCode, org.IdUser);
			AddSigner(ctx, "1234567890", ZFormPartSubSys.ParentRestrForms);
			var header = new MailHeader { HdrStType = MailHeader.StType.Vid };
			header.SetValue(MailHeader.HeaderKeys.DocType, "1");
			header.SetValue(MailHeader.HeaderKeys.FormType, "1");
			header.SetValue(MailHeader.HeaderKeys.AccToCode, ctx.FirmEDRPOU);
			header.SetValue(MailHeader.HeaderKeys.AccFromAddr, "bank@example.com");
			header.SetValue(MailHeader.HeaderKeys.FileName, "@U4000017.XML");
			byte[] notice = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU +
				"</TIN><C_DOC>F14</C_DOC><C_DOC_SUB>120</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER><C_FIN>300000</C_FIN></DECLARHEAD><DECLARBODY><C_DOC_FNAME>@U4000017.XML</C_DOC_FNAME></DECLARBODY></DECLAR>");
			string outFolder = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;
			// Exchange mode is a folder, so the signed answer is written into outFolder as well as
			// journalled, and 167 expects exactly one file there.
			var transport = new MailAnswTransport(ctx, ObjHelper.GetIMail, SpecOpUse.NoUseMail, null, null, null, default(TTransHd), false,
				Key(ctx.FirmEDRPOU), Key("30000000").Cert, MailXchgMode.ExchgFolder, outFolder, null, null, null, null, true, null);
			var filter = new AccOpenCloseFilter();
			filter.Init(ctx);

			// Unlike the other filters here, a handled account notice returns a positive result.
			Assert.True(filter.ProcessMessage(null, null, default(ExchangeMsgWay), header, notice, notice, new MailRcvPrt(), transport, null) > 0);
			// The answer to the notice "@U4000017.XML" is journalled as "@U1000017.XML" with the
			// SendToSrv operation type.
			byte[] sent = Db.Scalar<byte[]>("SELECT DATAFILE FROM CARDJOURNALOPER WHERE FILENAME = '@U1000017.XML' AND OPERTYPE = @p0", (int)DocSendStt.SendToSrv);
			// The journalled data is a mail header block followed by the signed data, which
			// ParseOpBlock splits into signer names and the operation text.
			Assert.True(new MailHeader().ParseBlock(sent, out byte[] signed));
			DocOpParser.ParseOpBlock(signed, false, out string signers, out OpInfo info);
			Assert.Contains("Director", signers);
			Assert.Contains("Рахунки узято на облік", info.Text);
			Assert.Single(Directory.GetFiles(outFolder));
		}

		/// <summary>The desktop program's context, whose automatic-processing settings turn on the first receipt on account notices.</summary>
		private class HostCtx : CtxDetached
		{
			public HostCtx(long org, long user) : base(org, user, false, false, false)
			{
				// Only "AutoSendKvtU" among the requested names is answered, with "true". Any
				// other name is left out of the dictionary.
				QueryAutoProcParamsHandler = (assembly, type, names) => names.Where(n => n == "AutoSendKvtU").ToDictionary(n => n, n => "true");
			}
		}

		/// <summary>An EDI message passes the program's filter chain and is taken by the EDI filter at its end.</summary>
		[Fact]
		public void EdiMessageIsTakenAtTheEndOfTheChain()
		{
			Ctx ctx = AddOrg("Buyer");
			// The EDI document type in the header routes the message past the other filters to the
			// EDI one.
			var header = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.EDI };
			header.SetValue(MailHeader.HeaderKeys.FileName, "ORDERS_17.XML");
			byte[] body = Encoding.UTF8.GetBytes("<ORDER><NUMBER>17</NUMBER></ORDER>");
			// The full chain is built from the context, so this checks routing rather than one
			// filter.
			var filters = new IncomingMailFilters(ctx);
			filters.BeginProcess(null);

			// The EDI message wraps the same body as an item of Unknown type.
			Assert.Equal(0, filters.ProcessMessage(null, "ORDERS_17.XML", default(ExchangeMsgWay), header, body, body, new MailRcvPrt(), Transport(ctx),
				new EDIMessage(new EDIMessage.MsgItem(EDIMessage.MsgItemType.Unknown, body))));
		}

		/// <summary>The tax service's receipt on no document of the organisation passes the chain and is kept as the organisation's received receipt.</summary>
		[Fact]
		public void AbandonedReceiptIsKeptAsReceivedReceipt()
		{
			Ctx ctx = AddOrg("Seller");
			// No card exists for this file name before processing. At 209 GetCardCodeByFileName
			// finds the card the chain created.
			string name = ctx.FirmEDRPOU + "J1500101.XML";
			byte[] receipt = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU +
				"</TIN><C_DOC>J15</C_DOC><C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER></DECLARHEAD><DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME></DECLARBODY></DECLAR>");
			// A Good status with header version "2" is the form in which the chain keeps the
			// receipt as received.
			var header = new MailHeader { HdrStType = MailHeader.StType.Good };
			header.SetValue(MailHeader.HeaderKeys.Version, "2");
			header.SetValue(MailHeader.HeaderKeys.FileName, name);
			var filters = new IncomingMailFilters(ctx);
			filters.BeginProcess(null);

			Assert.Equal(0, filters.ProcessMessage(null, name, default(ExchangeMsgWay), header, receipt, receipt, new MailRcvPrt(), Transport(ctx), null));
			Assert.Equal(DocSendStt.Received_ReceiptOfRcpt, ObjHelper.GetReps.GetDocSTT(ObjHelper.GetReps.GetCardCodeByFileName(name)));
		}
	}
}
