using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitInterface.Mail;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Primary RTF documents signed with the director's key, as their organisation's sign settings ask.
	/// </summary>
	public class RtfDocTests : DatabaseTest
	{
		[Fact]
		public void DocumentsAreSignedByTheDirectorsKey()
		{
			Ctx ctx = AddOrg("Seller");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10"), card2 = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "20");
			AddSigner(ctx, "1234567890", ZFormPartSubSys.All);

			new RtfDocManagerShared(ctx).SignDocumentList(new List<long> { card, card2 }, out int signs);

			Assert.Equal(1, signs); // one key pass
			foreach (long c in new[] { card, card2 })
			{
				Assert.Equal(DocSendStt.DMSignManual, ObjHelper.GetReps.GetDocSTT(c));
				Assert.Equal(0, UniCryptWrapper.CadesCheckSign(ObjHelper.GetReps.GetDocumentSigningBlob(c), true, out _, out _, out _, out _, out _));
			}
		}

		/// <summary>The partner's delivery receipt on a sent document (.RTFKVT, mailed as it is) is taken by the sender's receive and moves the document's state.</summary>
		[Fact]
		public void PartnersReceiptIsTakenBySender()
		{
			Ctx ctx = AddOrg("Seller");
			string dir = Directory.CreateDirectory(Path.Combine(Dir, "in")).FullName;
			Db.Execute("INSERT INTO MAILSERVERS (CODE, IDORG, EMAIL, USEFOLDERS, FOLDERIN, FOLDEROUT) VALUES (@p0, @p1, 'seller@test', 1, @p2, @p3)", Db.NextId("MAILSERVERS"), ctx.FirmCode, dir, Path.Combine(Dir, "out"));
			long card = AddSentCard(ctx, "ACT", "DOC17.XML");
			// the receipt as the partner's primary documents' filter writes it
			var header = new MailHeader(false, false, 1) { HdrKvtDocType = MailHeader.KvtDocType.VDELIVERYNOTIFICATIONKVT };
			header.Add(MailHeader.HeaderKeys.FileName, "DOC17.XML");
			header.Add(MailHeader.HeaderKeys.AuthorCode, "87654321");
			header.Add(MailHeader.HeaderKeys.SenderOrgEDRPOU, "87654321");
			header.Add(MailHeader.HeaderKeys.DstOrgEDRPOU, ctx.FirmEDRPOU);
			header.Add(MailHeader.HeaderKeys.ProcResult, "1");
			header.Add(MailHeader.HeaderKeys.StereotypeHeader, "1");
			header.Add(MailHeader.HeaderKeys.MsgDateTime, DateTime.Now.ToString("yyyyMMddHHmmss"));
			Mailer.WriteMessageToFolder("DOC17.RTFKVT", "seller@test", header.GetBlock().Concat(Encoding.GetEncoding(1251).GetBytes("Документ доставлено")).ToArray(), dir);

			new Mailer(ctx).ReceiveCorrespondence(new List<CertSk> { AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp) }, true);
			Assert.Empty(Directory.GetFiles(dir));
			Assert.Equal(DocSendStt.dssArchived, ObjHelper.GetReps.GetDocSTT(card));
		}
	}
}
