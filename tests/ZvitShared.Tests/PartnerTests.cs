using System;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J20/J21's check of a message's sender: the organisation that signed it joins the receiver's partners once.
	/// </summary>
	public class PartnerTests : IDisposable
	{
		private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public PartnerTests()
		{
			Directory.CreateDirectory(_Dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = _Dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
		}

		public void Dispose()
		{
			Directory.Delete(_Dir, true);
		}

		[Fact]
		public void SenderOfSignedMessageBecomesPartnerOnce()
		{
			var db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			long org = db.NextId("ORG"), user = db.NextId("USERS");
			db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, 'Buyer', 1)", org, new Random().Next(10000000, 99999999).ToString());
			db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			Ctx ctx = CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);

			var sender = new UAExtCertInfo();
			Assert.Equal(0, UniCryptWrapper.UCL_Cert_GetExtStructB(new UCCert { Name = "Petrenko Ivan", EDRPOU = "12345678", DRFO = "1234567890", OrganizationName = "Seller" }
				.Issue(UCCert.CreateKey("pwd"), "pwd", null, null, null), ref sender));

			CheckUpdate.CheckUpdatePartner(ctx, new MailHeader(), sender, null);
			CheckUpdate.CheckUpdatePartner(ctx, new MailHeader(), sender, null, "123456789012", "100200300");

			PartnerInfo partner = ObjHelper.GetPartner.GetPartnerInfo(org, "12345678", null).Single();
			Assert.Equal(new[] { "Seller", "123456789012", "100200300" }, new[] { partner.Name, partner.IPN, partner.CodeNds });
		}
	}
}
