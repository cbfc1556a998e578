using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using DMF.Document;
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

		/// <summary>A document on the senders' route whose route table holds only the sender takes its receiver from the receiver's fields.</summary>
		[Fact]
		public void ReceiverOfASendersRouteOfOneSideIsReadFromItsFields()
		{
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"SIDE_EDRPOU_K\" TYPE=\"String\" INDEX=\"1\"/>" +
				"<PROP NAME=\"" + DocRouteSide.RouteTableName + "\" TYPE=\"DocumentTableType\" INDEX=\"2\"><PROP NAME=\"DOCROUTE_EDRPOU\" TYPE=\"String\" INDEX=\"1\"/>" +
				"<PROP NAME=\"DOCROUTE_POSITION\" TYPE=\"String\" INDEX=\"2\"/></PROP></CLASS></RTFDOCUMENT>");
			doc.SetValue("SIDE_EDRPOU_K", "87654321");
			doc.SetTableField(DocRouteSide.RouteTableName, 0, "DOCROUTE_EDRPOU", "12345678");
			var tmpl = new ZvitData.RTFTmplDS();
			var card = (ZvitData.RTFTmplDS.RDCARDRow)tmpl.RDCARD.NewRow();
			card.CODE = 1;
			card.ROUTE = (short)RTFDocRoute.Senders;
			tmpl.RDCARD.Rows.Add(card);

			Assert.True(RTFDocMailFilterHelper.GetRcvPartnerRek(new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { TmplDS = tmpl } }, out string edrpou, out _, out _));
			Assert.Equal("87654321", edrpou);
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
