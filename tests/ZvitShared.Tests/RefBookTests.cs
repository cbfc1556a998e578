using System;
using System.IO;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitInterface.Utl;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J36: a document's partner is resolved through the central reference book (a card in its folder) and joins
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
	}
}
