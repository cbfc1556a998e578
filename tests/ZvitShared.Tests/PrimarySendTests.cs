using System;
using System.Collections.Generic;
using System.Linq;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Services;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J4/S2: the automatic send to counterparties signs a primary document and sends it through the service host's
	/// SrvSendPrimaryDocument (embedded, as in a local-only program) to the partner, whose receive makes it a card with its values and signature.
	/// </summary>
	public class PrimarySendTests : DatabaseTest
	{
		[Fact]
		public void PrimaryDocumentBecomesThePartnersCard()
		{
			UseSpecOpServer();
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			// The manual signing takes the set of all documents, the background one the document type's set.
			AddSigner(seller, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.Akcept);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1 WHERE CODE = @p0", card, buyer.FirmEDRPOU);
			// a sign row waiting for the director's signature, its file not yet exported
			new RtfDocManagerShared(seller).SignDocumentList(new List<long> { card }, out _);
			Db.Execute("UPDATE DOCSIGN SET SIGNFILE = NULL, SIGNNUM = 0, STATE = @p1 WHERE CARDCODE = @p0", card, (int)DocSendStt.NotSigned);

			List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object> { ["DocTypes"] = ((int)SDoc.undefined).ToString() });

			Assert.Contains("Загальна кількість первинних документів, які відправлено контрагенту - 1", log);
			AddTemplate("ACT", "SUM", "ROUTE", "OUTID");
			new Mailer(buyer).ReceiveCorrespondence(new List<CertSk> { buyerKey }, true);
			long received = Db.Scalar<long>("SELECT CODE FROM CARD WHERE IDORG = @p0", buyer.FirmCode);
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(received, false))
				Assert.Equal("10", doc.GetDocumentInstance().GetStringValue("SUM"));
			Assert.Equal("1234567890", Db.Scalar<string>("SELECT DRFO FROM CARDSIGNIMG WHERE CARDCODE = @p0", received));
			// Signed twice (by hand, then again by the item), sent, with the partner's contacts given the document's link as well.
			Assert.Equal(new[] { DocSendStt.DMSignManual, DocSendStt.DMSignManual, DocSendStt.Sent, DocSendStt.SEND_ADD_LINK_AP, DocSendStt.SEND_ADD_LINK_AP }.Select(s => (int)s),
				Db.Select("(SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 ORDER BY CODE) UNION ALL SELECT SENDSTT FROM CARD WHERE CODE = @p0", card).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])));
		}
	}
}
