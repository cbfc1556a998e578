/*
 * Issues a test certificate for an organisation "Seller" and reads its extended info. It passes
 * that info twice to CheckUpdatePartner for the buyer, the second time with an IPN and a VAT code.
 * It then checks that one partner row exists, carrying the later values.
 */
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The receive's check of a message's sender: the organisation that signed it joins the receiver's partners once.
	/// </summary>
	public class PartnerTests : DatabaseTest
	{
		[Fact]
		public void SenderOfSignedMessageBecomesPartnerOnce()
		{
			Ctx ctx = AddOrg("Buyer");

			var sender = new UAExtCertInfo();
			// UCL_Cert_GetExtStructB must return 0 for the sender info to be filled from the
			// freshly issued certificate.
			Assert.Equal(0, UniCryptWrapper.UCL_Cert_GetExtStructB(new UCCert { Name = "Petrenko Ivan", EDRPOU = "12345678", DRFO = "1234567890", OrganizationName = "Seller" }
				.Issue(UCCert.CreateKey("pwd"), "pwd", null, null, null), ref sender));

			CheckUpdate.CheckUpdatePartner(ctx, new MailHeader(), sender, null);
			// The second call with the same sender must update, not duplicate, since Single below
			// would throw on two rows.
			CheckUpdate.CheckUpdatePartner(ctx, new MailHeader(), sender, null, "123456789012", "100200300");

			PartnerInfo partner = ObjHelper.GetPartner.GetPartnerInfo(ctx.FirmCode, "12345678", null).Single();
			Assert.Equal(new[] { "Seller", "123456789012", "100200300" }, new[] { partner.Name, partner.IPN, partner.CodeNds });
		}
	}
}
