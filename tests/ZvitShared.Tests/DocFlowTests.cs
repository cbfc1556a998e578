using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.Document;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics.AutomaticProcessing.Processors;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Searches and tags over the primary documents: J6 (documents found for sending as PDF by e-mail) and J12
	/// (incoming documents compared with their base).
	/// </summary>
	public class DocFlowTests : DatabaseTest
	{
		private SQLKeeper Setup(out long org, out Ctx ctx)
		{
			ctx = AddOrg("Firm");
			org = ctx.FirmCode;
			return Db;
		}

		[Fact]
		public void SignedDocumentWaitsForPdfMail()
		{
			SQLKeeper db = Setup(out long org, out Ctx ctx);
			long card = Card(db, org, "ACT", RTFDocRoute.Outgoing, "10");
			ObjHelper.GetReps.AddCardJournalOper(card, "act.p7s", OperFileType.CommentApprove, DocSendStt.Signed, null, null);
			var sett = new AutoSendPDFMailSett(ctx) { DocTypesString = "1", RstStartDate = DateTime.Today.AddDays(-1) };
			var item = new AutoSendPDFMailItem();
			item.InitAfterCreate(null, sett, ctx);

			item.Run(s => false, (s, m) => { });

			Assert.Equal((long)PdfSendStt.PdfMailWaitForSend, ObjHelper.GetReps.GetPdfExpstt(card));
		}

		[Fact]
		public void IncomingAgreeingWithItsBaseIsTaggedDone()
		{
			SQLKeeper db = Setup(out long org, out Ctx ctx);
			Card(db, org, "BASE_ACT", RTFDocRoute.Outgoing, "10");
			long incoming = Card(db, org, "INC_ACT", RTFDocRoute.Incoming, "10");
			var sett = new AutoIncomingQUAVOTRASettings(ctx);
			sett.Rules.Add(new AutoIncomingQUAVOTRARule { Enabled = true, IncomingCharCode = "INC_ACT", BaseCharCode = "BASE_ACT", Fields = { "SUM" } });
			var item = new AutoIncomingQUAVOTRAProcItem();
			item.InitAfterCreate(null, sett, ctx);

			item.Run(s => false, (s, m) => { });

			Assert.Equal("Звірено з документом підстави", db.Scalar<string>("SELECT H.NAME FROM CARDTAG T JOIN HBTAG H ON H.CODE = T.IDTAG WHERE T.CARDCODE = @p0", incoming));
		}
	}
}
