using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DMF.Config;
using DocFlowPublic;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.Utl;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A document's partner is resolved through the central reference book (a card in its folder) and joins
	/// the organisation's partners with the book's data and date.
	/// </summary>
	public class RefBookTests : DatabaseTest
	{
		[Fact]
		public void PartnerUnknownToTheBookIsAddedWithCentralRefBookData()
		{
			Ctx ctx = AddOrg("Buyer");
			string edrpou = new Random().Next(10000000, 99999999).ToString();
			Directory.CreateDirectory(Path.Combine(Dir, "CentralRefBook"));
			File.WriteAllText(Path.Combine(Dir, "CentralRefBook", edrpou + ".xml"), "<CARDS>" +
				"<CARD DATEFROM='2020-01-01' EDRPOU='" + edrpou + "' IPN='123456789012'><F N='Name'>Old Seller</F></CARD>" +
				"<CARD DATEFROM='2024-03-01' EDRPOU='" + edrpou + "' IPN='123456789012'><F N='Name'>Seller</F></CARD></CARDS>");

			// The first document adds the partner; the next one resolves the stored partner and notes the book's date on it.
			for (int i = 0; i < 2; i++)
			{
				var updater = new RefBookUpdaterAutoProc(ctx) { CheckPartnerExists = true };
				updater.PartnersInfo.Add(new PartnerInfo(edrpou, null) { Dept = "", DocDate = DateTime.Today });
				updater.Update();
				Assert.False(updater.PartnersInfo[0].IsFailed);
			}

			PartnerInfo partner = ObjHelper.GetPartner.GetPartnerInfo(ctx.FirmCode, edrpou, null).Single();
			Assert.Equal(new object[] { "Seller", "123456789012", new DateTime(2024, 3, 1) }, new object[] { partner.Name, partner.IPN, partner.DateFrom });
		}

		/// <summary>
		/// The book's answer on a partner as the special operator gives it (a transport header in front), mailed to the
		/// organisation as a partner-registry response, is received and updates the stored partner.
		/// </summary>
		[Fact]
		public void CentralRefBookAnswerThroughTheOperatorUpdatesThePartner()
		{
			Ctx ctx = Org("buyer@test"), sdo = Org("sdo@test");
			UseSpecOpServer();
			string edrpou = new Random().Next(10000000, 99999999).ToString(), cards = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "CentralRefBook")).FullName, edrpou + ".xml");
			File.WriteAllText(cards, "<CARDS><CARD DATEFROM='2020-01-01' EDRPOU='" + edrpou + "'><F N='Name'>Old Seller</F></CARD></CARDS>");
			var updater = new RefBookUpdaterAutoProc(ctx) { CheckPartnerExists = true };
			updater.PartnersInfo.Add(new PartnerInfo(edrpou, null) { Dept = "", DocDate = DateTime.Today });
			updater.Update();
			File.WriteAllText(cards, "<CARDS><CARD DATEFROM='2024-03-01' EDRPOU='" + edrpou + "'><F N='Name'>Seller</F></CARD></CARDS>");

			ISpecOp specOp = DMFEnvironment.GetObject<ISpecOp>();
			byte[] query = new TTransHd { DOC_TYPE = DocFlowCore.DOC_TYPE_EDK_QUERY, FILENAME = "EDK.XML", EDRPOU = ctx.FirmEDRPOU }.MakeBlock()
				.Concat(Encoding.UTF8.GetBytes("<EDKQRY><P EDRPOU='" + edrpou + "' DEPT=''/></EDKQRY>")).ToArray();
			Assert.Equal(0, specOp.TransBlock(ctx.IdUser, "sdo.test", specOp.MakeUserId(ctx.FirmEDRPOU, null), query, out byte[] answer));
			var header = new MailHeader { HdrKvtDocType = MailHeader.KvtDocType.IDDEXISTENCECHECKREQUESTKVT };
			header.SetValue(MailHeader.HeaderKeys.FP_EDRPOU, ctx.FirmEDRPOU);
			DMFEnvironment.GetObject<IZMail>().SendEmail(new EmailSendOptions { IdOrg = sdo.FirmCode, Recipient = "buyer@test", Attachments = new List<(string, byte[])> { ("EDK.XML", header.GetBlock().Concat(answer).ToArray()) } });
			CertSk key = AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp);
			Assert.True(Task.Run(() => new Mailer(ctx).ReceiveCorrespondence(new List<CertSk> { key }, true)).Wait(60000), "the receive does not end");

			PartnerInfo partner = ObjHelper.GetPartner.GetPartnerInfo(ctx.FirmCode, edrpou, null).Single();
			Assert.Equal(new object[] { "Seller", new DateTime(2024, 3, 1) }, new object[] { partner.Name, partner.DateFrom });
		}
	}
}
