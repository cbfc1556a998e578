using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DMF.Config;
using Xunit;
using ZvitData;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A signed tax invoice sent to the tax service for registration; its statuses after the tax service's answer and the send to the partner.
	/// </summary>
	public class TaxServiceSendTests : DatabaseTest
	{
		[Fact]
		public void SignedInvoiceIsMailedToTaxService()
		{
			Ctx seller = Org("seller@test");
			long card = SendToTaxService(seller, out RepDS.DOCSIGNRow row, out Ctx dps, out CertSk dpsKey);

			Assert.Equal(row.SIGNFILE, ReceiveSigned(dps, dpsKey, out _, out _));
			Assert.Equal((int)NaklStatus.DPASended, Db.Scalar<int>("SELECT SENDSTT FROM NAKL WHERE CARDCODE = @p0", card));
			Assert.Equal(new[] { (int)DocSendStt.SendPostTo, (int)DocSendStt.SendPostTo, (int)MailAddrType.DPGroup, 1 }, Db.Select("SELECT (SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = C.CODE ORDER BY CODE DESC LIMIT 1), " +
				"SENDSTT, SNDLASTADRTYPE, (SELECT COUNT(*) FROM DFINPROC WHERE CARDCODE = C.CODE) FROM CARD C WHERE CODE = @p0", card).Rows[0].ItemArray.Select(Convert.ToInt32));
		}

		/// <summary>
		/// The invoice sent to the tax service, registered (or rejected) by the tax service's final receipt, then mailed to the partner keeps
		/// the tax service's status beside the partner's: in processing it offers sending to the partner again; out of it its history says it was sent to the partner.
		/// </summary>
		[Theory]
		[InlineData("0", NaklStatus.Registered)]
		[InlineData("1", NaklStatus.GovRejected)]
		public void RegisteredInvoiceMailedToPartnerKeepsItsRegistration(string rejected, NaklStatus status)
		{
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			long card = SendToTaxService(seller, out RepDS.DOCSIGNRow row, out _, out _);
			// the tax service's final receipt (IsAccepted 1: rejected) through the seller's mail filters
			var header = new MailHeader { HdrStType = MailHeader.StType.GOVQuery };
			header.SetValue(MailHeader.HeaderKeys.GovAttachmentFN, "26500" + seller.FirmEDRPOU + "0J1201016100000001711220262650.XML");
			header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, row.FILENAME);
			header.SetValue(MailHeader.HeaderKeys.Dpa_Value, "2");
			header.SetValue(MailHeader.HeaderKeys.TypeKvtFin, "1");
			header.SetValue(MailHeader.HeaderKeys.IsAccepted, rejected);
			header.SetValue(MailHeader.HeaderKeys.DocRNN, "9012345");
			byte[] receipt = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><C_DOC>J14</C_DOC><C_DOC_SUB>057</C_DOC_SUB></DECLARHEAD>" +
				"<DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME><HNUMREG>9012345</HNUMREG><M0100>1</M0100></DECLARBODY></DECLAR>");
			var filters = new IncomingMailFilters(seller);
			var prt = new MailRcvPrt();
			filters.BeginProcess(prt);
			Assert.Equal(0, filters.ProcessMessage(null, "J1201016.KVT", ExchangeMsgWay.Postamt, header, receipt, receipt, prt, Transport(seller), null));
			// mailed to the buyer as SendTests.InvoiceMailedToPartnerIsMarkedSent mails it
			CertSk buyerKey = Key(buyer.FirmEDRPOU);
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, DRFO, CERTDATA, FORCRYPT) VALUES (@p0, @p1, @p2, @p2, @p3, 1)", Db.NextId("CERTIF"), buyerKey.Serial, buyer.FirmEDRPOU, buyerKey.Cert);
			Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, RCVEMAIL, CERTSERIAL) VALUES (@p0, @p1, @p2, @p3, 'buyer@test', @p3)",
				Db.NextId("ADDRBOOK"), seller.FirmCode, (short)MailAddrType.EMail, buyer.FirmEDRPOU);
			var send = new SendParams(new Mailer.SendRecipientList { new Mailer.SendRecipient((long)row.CODE, buyer.FirmEDRPOU) }, MailAddrType.EMail) { RefreshView = false, HideResultSendMsgBox = true };
			Assert.Equal(Mailer.SendResult.SendOk, new Mailer(seller).Send(send)[(long)row.CODE]);

			Assert.Equal(status, ObjHelper.GetNakl.GetNaklSendDPAStatus(card));
			Assert.Contains(NaklResource.ActSendPartnerAgain, Tab(seller, card));
			ObjHelper.GetReps.DFSetRouteEnded(card); // out of processing
			Assert.Contains("Документ відправлявся контрагенту", Tab(seller, card, true));
			// the send's result as the automatic send to the partner (NaklManagerShared.SendNaklAction) takes it, then reads it as sent
			new NaklManagerShared(seller).ProcessSendPartnerResult(new SendProto(), Mailer.SendResult.SendOk, null, null, card, buyer.FirmEDRPOU, null, row.FILENAME, ExchangeMsgWay.Postamt,
				null, status, null, null, true, EPeriodType.None, DateTime.Today, null, "J1201016", null);
			Assert.Equal((int)DocSendStt.Sent, ObjHelper.GetNakl.GetNaklSendStt(card));
		}

		/// <summary>The automatic send's selection of its invoice pass ([NaklReceipt]), of the adjustments ([RK]) and, with no types, of both.</summary>
		[Fact]
		public void AutomaticSendSelectsInvoicesAsNaklReceiptAndAdjustmentsAsRk()
		{
			Ctx seller = Org("seller@test");
			long invoice = Import(seller, "J1201016"), adjustment = Import(seller, "J1201216");

			Assert.Equal(new[] { invoice }, Selected(seller, LogEnum.AUTO_PROC_DPA, SDoc.NaklReceipt).Select(d => d.Code));
			Assert.Equal(new[] { adjustment }, Selected(seller, LogEnum.AUTO_PROC_DPA, SDoc.RK).Select(d => d.Code));
			Assert.Equal(new[] { invoice, adjustment }, Selected(seller, LogEnum.AUTO_PROC_DPA).Select(d => d.Code));
		}

		/// <summary>
		/// Each automatic send selects the invoices with their statuses and exchange, leaves out those its own destination (the tax service,
		/// the partner) has, and is kept only from those it rejected itself.
		/// </summary>
		[Fact]
		public void AutomaticSendsSelectInvoicesNotSentToTheirOwnDestination()
		{
			Ctx seller = Org("seller@test");
			long invoice = Import(seller, "J1201016"), adjustment = Import(seller, "J1201216");
			// the invoice send's rejection (NaklManagerShared.ToSignReestrNaklAction) keeps a document from its destination's job alone: the partner's from the send to partners, the tax service's from the send to the tax service
			ObjHelper.GetRTFs.AddRejectedDoc(invoice, seller.FirmCode, (int)RTFDocRoute.CenterAndPartner, (int)DocSendStt.SignedForSend1, true);
			ObjHelper.GetRTFs.AddRejectedDoc(adjustment, seller.FirmCode, (int)RTFDocRoute.CenterAndPartner, (int)DocSendStt.SignedForSend2, true);
			Assert.Equal(new[] { invoice, adjustment }, new[] { Selected(seller, LogEnum.AUTO_PROC_DPA).Single().Code, Selected(seller, LogEnum.AutoSndContractor).Single().Code });
			Db.Execute("INSERT INTO DFXCHG (IDORG, SDOCTYPE, ROUTE, POS, XCHGCODE) VALUES (@p0, @p1, @p2, 1, @p3)", seller.FirmCode, (int)SDoc.Nalog_Nakl, (int)RTFDocRoute.Outgoing, (int)DFXchgCode.ERPN);
			ObjHelper.GetNakl.SetNaklSendStatus(invoice, null, NaklStatus.PartnerSended);
			ObjHelper.GetNakl.SetNaklSendStatus(adjustment, null, NaklStatus.Registered);

			PrimaryDocInfo toTaxService = Selected(seller, LogEnum.AUTO_PROC_DPA).Single(), toPartner = Selected(seller, LogEnum.AutoSndContractor).Single();
			Assert.Equal(new object[] { invoice, (short)SDoc.Nalog_Nakl, null, NaklStatus.PartnerSended, DFXchgCode.ERPN },
				new object[] { toTaxService.Code, toTaxService.SDoc, toTaxService.SendDPAStatus, toTaxService.SendPersonStatus, toTaxService.XChgCode });
			Assert.Equal(new object[] { adjustment, NaklStatus.Registered, null, DFXchgCode.None },
				new object[] { toPartner.Code, toPartner.SendDPAStatus, toPartner.SendPersonStatus, toPartner.XChgCode });
			// put in process, the invoice takes the flow's first exchange for its kind (its form's)
			DMFEnvironment.GetObject<IDFDocs>().DirectAddToInProc(new[] { invoice }, seller.FirmCode, (int)RTFDocRoute.Outgoing, (int)NNXchgMode.Default);
			Assert.Equal(DFXchgCode.ERPN, DMFEnvironment.GetObject<IDFDocs>().GetCurXchgCode(seller.FirmCode, invoice, SDoc.Nalog_Nakl, RTFDocRoute.Outgoing));
			ObjHelper.GetRTFs.AddRejectedDoc(invoice, seller.FirmCode, 2, (int)LogEnum.AUTO_PROC_DPA, true);
			ObjHelper.GetRTFs.AddRejectedDoc(adjustment, seller.FirmCode, 2, (int)LogEnum.AUTO_PROC_DPA, true);
			Assert.Empty(Selected(seller, LogEnum.AUTO_PROC_DPA));
			Assert.Equal(new[] { adjustment }, Selected(seller, LogEnum.AutoSndContractor).Select(d => d.Code));
		}

		private static long Import(Ctx seller, string form) => ObjHelper.GetReps.ImportXMLDoc(seller.FirmEDRPOU + form + ".XML", Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" +
			seller.FirmEDRPOU + "</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>" + form.Substring(3, 3) + "</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD><DECLARBODY><HFILL>13122026</HFILL>" +
			"<HNUM>17</HNUM><HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>"), seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;

		/// <summary>The job's selection of the organisation's documents of the types, with the parameters its builder (CreateRstNaklParamsForRegistInDPA, CreateRstNaklParamsForContractor) sets.</summary>
		private static PrimaryDocInfoList Selected(Ctx seller, LogEnum job, params SDoc[] types) => ObjHelper.GetRTFs.GetDocsForAutoProc(new RTFDocRstParams { UserID = seller.IdUser,
			IDOrg = seller.FirmCode, LogEnumName = job, IncludeSignedOrRegisteredAdd2 = true, Route = RTFDocRoute.Outcoming, PartCode = RTFDocPart.Bookkeeping, DocTypeFilterList = types.ToList(),
			OrderByDate = true, OnlyWithDates = true, DateBeg = DateTime.MinValue.AddDays(1.0), DateEnd = DateTime.MaxValue.AddDays(-1.0) });

		/// <summary>
		/// The organisation's tax invoice (its director signs it) signed and mailed to the tax service (AddTaxService) as NaklManagerShared.SendNaklToDPAAction
		/// sends it; gives the card and its signing row.
		/// </summary>
		private long SendToTaxService(Ctx seller, out RepDS.DOCSIGNRow row, out Ctx dps, out CertSk dpsKey)
		{
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			long gov = AddTaxService(seller, out dps, out dpsKey);
			byte[] xml = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU + "</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD>" +
				"<DECLARBODY><HFILL>13122026</HFILL><HNUM>17</HNUM><HNAMESEL>Seller</HNAMESEL><HNAMEBUY>Buyer</HNAMEBUY><HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>87654321</HTINBUY><R04G11>1200.00</R04G11></DECLARBODY></DECLAR>");
			long card = ObjHelper.GetReps.ImportXMLDoc(seller.FirmEDRPOU + "J1201016.XML", xml, seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			NaklMainTableItem item = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { card }).Single();
			List<NaklMainTableItem> failed = null;
			var manager = new NaklManagerShared(seller);

			// What NaklManagerShared.SendNaklToDPAAction does before signing, and Signer.SignBySk past its licence check.
			row = manager.ToSignReestrNaklAction(new List<NaklMainTableItem> { item }, false, NaklSendOption.Gov, true, false, new SendProto(), ref failed,
				true, seller.SignerChecker, 1, false, EndDocAction.Nothing).Values.Single()[0];
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)row.CODE), out byte[] signed, key.Sk, null, key.Cert, "pwd", false,
				ZFormPart.None, false, false, seller.FirmCode, SubSystems.RepNaklFK));
			row.SIGNFILE = signed;
			DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(key, DocSignState.Director), 1, seller.UserLogin, false, true, true, true);
			// What its private SendGovSignedNakl then does.
			var recipient = new Mailer.SendRecipient((long)row.CODE, "") { AddrBookId = gov, fileName = row.FILENAME };
			Mailer.SendResult sent = new Mailer(seller).Send(new SendParams(new Mailer.SendRecipientList { recipient }, MailAddrType.TaxNet) { HideMsgBoxes = true, HideResultSendMsgBox = true })[(long)row.CODE];
			manager.ProcessSendGOVResult(new SendProto(), sent, item.PERTYPE, item.PERDATE, item.CHARCODE, card, item.DocName, true, null, null, recipient.ErrorMessage, item.IgnoreRoute, null);
			Assert.Equal(Mailer.SendResult.SendOk, sent);
			return card;
		}
	}
}
