using System;
using System.Collections.Generic;
using System.Linq;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Services;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The automatic send to counterparties sends a signed primary document through the service host's
	/// SrvSendPrimaryDocument (embedded, as in a local-only program) to the partner's special-operator queue.
	/// </summary>
	public class PrimarySendTests : DatabaseTest
	{
		[Fact]
		public void SignedPrimaryDocumentReachesThePartner()
		{
			long card = PartnerCard(out Ctx seller, out Ctx buyer, out CertSk buyerKey);
			new RtfDocManagerShared(seller).SignDocumentList(new List<long> { card }, out _);

			List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object> { ["DocTypes"] = ((int)SDoc.undefined).ToString() });

			Assert.Contains("Загальна кількість первинних документів, які відправлено контрагенту - 1", log);
			AssertReceived(seller, buyer, buyerKey, card);
			// Sent, with the partner's contacts given the document's link as well.
			Assert.Equal(new[] { DocSendStt.DMSignManual, DocSendStt.Sent, DocSendStt.SEND_ADD_LINK_AP, DocSendStt.SEND_ADD_LINK_AP }.Select(s => (int)s),
				Db.Select("(SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 ORDER BY CODE) UNION ALL SELECT SENDSTT FROM CARD WHERE CODE = @p0", card).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])));
		}

		/// <summary>Two acts sent by hand become the partner's cards with their numbers, dates and the seller as the partner.</summary>
		[Fact]
		public void SentDocumentListBecomesThePartnersCards()
		{
			long card = PartnerCard(out Ctx seller, out Ctx buyer, out CertSk buyerKey), second = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "20");
			AddTemplate("ACT", "SUM");
			Db.Execute("UPDATE CARD SET DOCNUM = '2', PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET NUM = '2', PEDRPOU = @p1 WHERE CODE = @p0", second, buyer.FirmEDRPOU);
			foreach (long c in new[] { card, second })
				Db.Execute("UPDATE RDCARD SET DATA = @p1 WHERE CODE = @p0", c, ZipPacker.PackRawLZMA(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", c) as byte[]));

			SendProto proto = new RtfDocManagerShared(seller).SendDocumentList(new List<long> { card, second });

			Assert.DoesNotContain(proto, p => p.Failed);
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			Assert.Equal(new[] { "1|" + DateTime.Today + "|" + seller.FirmEDRPOU, "2|" + DateTime.Today + "|" + seller.FirmEDRPOU },
				Db.Select("SELECT C.DOCNUM, C.DOCDATE, C.PEDRPOU, R.NUM, R.DOCDATE, R.PEDRPOU FROM CARD C JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 ORDER BY C.DOCNUM", buyer.FirmCode).Rows
					.Cast<System.Data.DataRow>().SelectMany(r => new[] { r[0] + "|" + r[1] + "|" + r[2], r[3] + "|" + r[4] + "|" + r[5] }).Distinct());
		}

		/// <summary>A card whose end action is Done has no partner check of its own and goes with the others.</summary>
		[Fact]
		public void DoneCardIsSentWithTheOthers()
		{
			long card = PartnerCard(out Ctx seller, out Ctx buyer, out _), second = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "20");
			AddTemplate("ACT", "SUM");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1 WHERE CODE = @p0", second, buyer.FirmEDRPOU);
			foreach (long c in new[] { card, second })
				Db.Execute("UPDATE RDCARD SET DATA = @p1 WHERE CODE = @p0", c, ZipPacker.PackRawLZMA(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", c) as byte[]));

			SendProto proto = new RtfDocManagerShared(seller).SendDocumentList(new List<long> { card, second }, true, true, rj: new Dictionary<long, EndDocAction> { [second] = EndDocAction.Done });

			Assert.DoesNotContain(proto, p => p.Failed);
		}

		/// <summary>The seller's primary document (its director signs, the buyer in its address book) to the buyer, both at the special operator.</summary>
		private long PartnerCard(out Ctx seller, out Ctx buyer, out CertSk buyerKey)
		{
			UseSpecOpServer();
			seller = Org("seller@test");
			buyer = Org("buyer@test");
			// The manual signing takes the set of all documents, the background one the document type's set.
			AddSigner(seller, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.Akcept);
			buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1 WHERE CODE = @p0", card, buyer.FirmEDRPOU);
			return card;
		}

		/// <summary>The buyer's receive from the special operator takes the card's signed file from the seller.</summary>
		private void AssertReceived(Ctx seller, Ctx buyer, CertSk buyerKey, long card)
		{
			new SpecOpLikeHandler(buyer).Receive2(new SpecOpRcvParams { SpecOp = DMFEnvironment.GetObject<ISpecOp>(), OrgCertSk = buyerKey }, RcvMethod.SpecOp);
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			string from = null;
			var hd = new TTransHd();
			Assert.True(hd.ParseBlock(mail.GetMailMessage(mail.GetMailMessages(RcvMethod.SpecOp, buyer.FirmEDRPOU, null).Single(), buyer.FirmEDRPOU, null, ref from), out _));
			Assert.Equal(new[] { seller.FirmEDRPOU, buyer.FirmEDRPOU, Db.Scalar<string>("SELECT FILENAME FROM DOCSIGN WHERE CARDCODE = @p0", card) }, new[] { hd.EDRPOU, hd.RCV_EDRPOU, hd.FILENAME });
		}

		/// <summary>An outgoing tax invoice (stored without a primary document's row) is selected by its form's type and goes to the
		/// partner's send as far as its signing, whose licence check the stand-in refuses.</summary>
		[Fact]
		public void OutgoingInvoiceIsSelectedForThePartner()
		{
			Ctx seller = AddOrg("Seller");
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			long card = ImportInvoices(seller, seller.FirmEDRPOU, "7").Single().ImpItems.Single().pImpFilesCardCode;

			List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object> { ["DocTypes"] = ((int)SDoc.Nalog_Nakl).ToString() });

			Assert.Contains("Загальна кількість ПН/РК/АН/РК(АН), які підлягають відправці контрагенту - 1", log);
			Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM DOCSIGN WHERE CARDCODE = @p0", card));
		}

		/// <summary>With no document types set, the send takes the types of the document type reference, here the tax invoice.</summary>
		[Fact]
		public void InvoiceIsSelectedByTheDefaultTypesWhenNoneIsSet()
		{
			Ctx seller = AddOrg("Seller");
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			ImportInvoices(seller, seller.FirmEDRPOU, "8");
			Db.Execute("INSERT INTO HBSDOC (CODE, NAME) VALUES (@p0, 'Tax invoice')", (short)SDoc.Nalog_Nakl);
			try
			{
				AutoProcHelper.GetHBSDOCType(true);
				List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object>());

				Assert.Contains("Загальна кількість ПН/РК/АН/РК(АН), які підлягають відправці контрагенту - 1", log);
			}
			finally
			{
				Db.Execute("DELETE FROM HBSDOC WHERE CODE = @p0", (short)SDoc.Nalog_Nakl);
				AutoProcHelper.GetHBSDOCType(true);
			}
		}
	}
}
