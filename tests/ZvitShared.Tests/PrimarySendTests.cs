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
	/// J4/S2: the automatic send to counterparties sends a signed primary document through the service host's
	/// SrvSendPrimaryDocument (embedded, as in a local-only program) to the partner's special-operator queue.
	/// </summary>
	public class PrimarySendTests : DatabaseTest
	{
		[Fact]
		public void SignedPrimaryDocumentReachesThePartner()
		{
			UseSpecOpServer();
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			// The manual signing takes the set of all documents, the background one the document type's set.
			AddSigner(seller, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.Akcept);
			CertSk buyerKey = AddSigningKey(buyer, buyer.FirmEDRPOU, DocSignState.Stamp);
			AddPartnerAddress(seller, buyer, "buyer@test");
			long card = Card(Db, seller.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			Db.Execute("UPDATE CARD SET PEDRPOU = @p1 WHERE CODE = @p0; UPDATE RDCARD SET PEDRPOU = @p1 WHERE CODE = @p0", card, buyer.FirmEDRPOU);
			new RtfDocManagerShared(seller).SignDocumentList(new List<long> { card }, out _);

			List<string> log = RunItem(seller, LogEnum.AutoSndContractor, new Dictionary<string, object> { ["DocTypes"] = ((int)SDoc.undefined).ToString() });

			Assert.Contains("Загальна кількість первинних документів, які відправлено контрагенту - 1", log);
			new SpecOpLikeHandler(buyer).Receive2(new SpecOpRcvParams { SpecOp = DMFEnvironment.GetObject<ISpecOp>(), OrgCertSk = buyerKey }, RcvMethod.SpecOp);
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			string from = null;
			var hd = new TTransHd();
			Assert.True(hd.ParseBlock(mail.GetMailMessage(mail.GetMailMessages(RcvMethod.SpecOp, buyer.FirmEDRPOU, null).Single(), buyer.FirmEDRPOU, null, ref from), out _));
			Assert.Equal(new[] { seller.FirmEDRPOU, buyer.FirmEDRPOU, Db.Scalar<string>("SELECT FILENAME FROM DOCSIGN WHERE CARDCODE = @p0", card) }, new[] { hd.EDRPOU, hd.RCV_EDRPOU, hd.FILENAME });
			// Sent, with the partner's contacts given the document's link as well.
			Assert.Equal(new[] { DocSendStt.DMSignManual, DocSendStt.Sent, DocSendStt.SEND_ADD_LINK_AP, DocSendStt.SEND_ADD_LINK_AP }.Select(s => (int)s),
				Db.Select("(SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 ORDER BY CODE) UNION ALL SELECT SENDSTT FROM CARD WHERE CODE = @p0", card).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])));
		}
	}
}
