using System;
using System.Collections.Generic;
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
using ZvitShared.Mechanics;
using ZvitShared.Mechanics.AutomaticProcessing.Processors;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Searches and tags over the primary documents: J6 (signed documents mailed as PDF) and J12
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
		public void SignedDocumentIsMailedAsPdf()
		{
			Ctx ctx = Org("firm@test"), accountant = Org("accountant@test");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			AddSigner(ctx, "1234567890", ZFormPartSubSys.All);
			new RtfDocManagerShared(ctx).SignDocumentList(new List<long> { card }, out _);

			List<string> log = RunItem(ctx, LogEnum.SendDocsPdfMail, new Dictionary<string, object> { ["DocTypes"] = "1", ["RstStartDate"] = DateTime.Today.AddDays(-1),
				["SendImmideatly"] = "True", ["RecieverEmail"] = "accountant@test" });

			ZMailFile mail = DMFEnvironment.GetObject<IZMail>().ReceiveEMail(accountant.FirmCode, null, RcvMethod.Mail, accountant.IdUser).Single();
			Assert.EndsWith(".PDF", mail.Name);
			Assert.Equal((long)PdfSendStt.PdfMailSent, ObjHelper.GetReps.GetPdfExpstt(card));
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
