/*
 * Two database tests drive automatic processing items end to end through RunItem. The first signs
 * an outgoing card, optionally marks it archived, runs the PDF mailing item twice with the same
 * parameters, then checks that the accountant's mailbox holds a single PDF and that the card's PDF
 * state records the send. The second builds an incoming act whose SUM differs from its base act
 * and runs the incoming comparison item with a rule on SUM. It then checks the denial log line and
 * the denial the partner receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.Document;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.AutomaticProcessing;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitInterface.Mail;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Searches and tags over the primary documents: signed documents mailed as PDF and
	/// incoming documents compared with their base.
	/// </summary>
	public class DocFlowTests : DatabaseTest
	{
		/// <summary>A signed document, archived or not, is mailed as PDF once: the next run does not mail it again.</summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SignedDocumentIsMailedAsPdf(bool archived)
		{
			Ctx ctx = Org("firm@test"), accountant = Org("accountant@test");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			AddSigner(ctx, "1234567890", ZFormPartSubSys.All);
			new RtfDocManagerShared(ctx).SignDocumentList(new List<long> { card }, out _);
			// The theory runs with and without a CARDHISTORY archive row, so an archived card must
			// be mailed just like a live one.
			if (archived)
				Db.Execute("INSERT INTO CARDHISTORY (CARDCODE, ARCHDATE) VALUES (@p0, @p1)", card, DateTime.Now);

			// The second run must find nothing left to send, because Single() below fails if the
			// card was mailed twice.
			for (int run = 0; run < 2; run++)
				RunItem(ctx, LogEnum.SendDocsPdfMail, new Dictionary<string, object> { ["DocTypes"] = "1", ["RstStartDate"] = DateTime.Today.AddDays(-1),
					["SendImmideatly"] = "True", ["RecieverEmail"] = "accountant@test" });

			ZMailFile mail = DMFEnvironment.GetObject<IZMail>().ReceiveEMail(accountant.FirmCode, null, RcvMethod.Mail, accountant.IdUser).Single();
			Assert.EndsWith(".PDF", mail.Name);
			Assert.Equal((long)PdfSendStt.PdfMailSent, ObjHelper.GetReps.GetPdfExpstt(card));
		}

		[Fact]
		public void IncomingDifferingFromItsBaseIsDeniedToItsSender()
		{
			DMFEnvironment.CurrEnvironment["sdo_server"] = Directory.CreateDirectory(Path.Combine(Dir, "sdo")).FullName;
			Ctx partner = Org("partner@test"), ctx = AddOrg("Firm", AutoProcItemListFactory.AutoIncomingQUAVOTRAFirms[1]);
			Db.Execute("INSERT INTO MAILSERVERS (CODE, IDORG, EMAIL) VALUES (@p0, @p1, 'firm@test')", Db.NextId("MAILSERVERS"), ctx.FirmCode);
			CertSk partnerKey = AddSigningKey(partner, "1111111111");
			AddSigner(ctx, "1234567890", ZFormPartSubSys.All, ZFormPartSubSys.DocFlow);
			AddPartnerAddress(ctx, partner, "partner@test");
			// The base card holds sum 10 and the incoming card sum 20.
			Card(Db, ctx.FirmCode, "BASE_ACT", RTFDocRoute.Outgoing, "10");
			long incoming = Card(Db, ctx.FirmCode, "INC_ACT", RTFDocRoute.Incoming, "20");
			// The received act as its import records it: the sender is the firm of the document, we are its side.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"INC_ACT\"><CLASS><PROP NAME=\"SUM\" TYPE=\"String\" INDEX=\"1\"/>" +
				"<PROP NAME=\"FIRM_EDRPOU\" TYPE=\"String\" INDEX=\"2\"/><PROP NAME=\"SIDE_EDRPOU_K\" TYPE=\"String\" INDEX=\"3\"/></CLASS><RTF><![CDATA[{\\rtf1 Act}]]></RTF></RTFDOCUMENT>");
			// Sets SUM to 20 in the document body, matching the incoming card's value.
			doc.SetValue("SUM", "20");
			doc.SetValue("FIRM_EDRPOU", partner.FirmEDRPOU);
			doc.SetValue("SIDE_EDRPOU_K", ctx.FirmEDRPOU);
			// The parameters are positional: @p0 firm, @p1 incoming card, @p2 document body, @p3
			// partner EDRPOU. Every card of the firm, in CARD and RDCARD, is marked with the
			// partner's code.
			Db.Execute("UPDATE CARD SET DOCDATA = @p2 WHERE CODE = @p1; UPDATE CARD SET PEDRPOU = @p3 WHERE IDORG = @p0; UPDATE RDCARD SET PEDRPOU = @p3 WHERE CARDCODE IN (SELECT CODE FROM CARD WHERE IDORG = @p0)",
				ctx.FirmCode, incoming, Encoding.UTF8.GetBytes(doc.ToBinaryString()), partner.FirmEDRPOU);
			var sett = new AutoIncomingQUAVOTRASettings(ctx);
			// The rule compares only SUM, so incoming 20 against base 10 differs and the item
			// denies the act.
			sett.Rules.Add(new AutoIncomingQUAVOTRARule { Enabled = true, IncomingCharCode = "INC_ACT", BaseCharCode = "BASE_ACT", Fields = { "SUM" } });

			List<string> log = RunItem(ctx, LogEnum.eDocIncomingAutomaticInvoice, sett.Properties);

			Assert.Contains("Відхилено документ INC_ACT № 1 дата " + DateTime.Today.ToString("dd.MM.yyyy") + " від ", log);
			TTransHd hd = ReceiveSpecOp(partner, partnerKey);
			// The denial travels from the firm (EDRPOU) to the partner (RCV_EDRPOU).
			Assert.Equal(new[] { ctx.FirmEDRPOU, partner.FirmEDRPOU }, new[] { hd.EDRPOU, hd.RCV_EDRPOU });
		}
	}
}
