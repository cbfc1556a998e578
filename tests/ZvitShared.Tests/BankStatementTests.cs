using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A bank statement of a partner, made as the folder import does once the partner's licence is confirmed (the check refuses here).
	/// </summary>
	public class BankStatementTests : DatabaseTest
	{
		[Fact]
		public void StatementDocumentNamesThePartner()
		{
			Ctx ctx = AddOrg("Client");
			AddTemplate("BANKST", "DOCDATE", "SIDE_EDRPOU_K", "SIDE_DEPT_K");
			var partner = new PartnerInfo();
			partner.AddValue(PartnerField.EDRPOU, "12345678");
			partner.AddValue(PartnerField.Dept, "12");

			long card = BankStHelper.CreateBankStatement(ctx, "BANKST", null, null, partner);

			Assert.True(card > 0);
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
			{
				Assert.Equal("12345678", doc.GetDocumentInstance().GetStringValue("SIDE_EDRPOU_K"));
				Assert.Equal("12", doc.GetDocumentInstance().GetStringValue("SIDE_DEPT_K"));
				Assert.NotEqual("", doc.GetDocumentInstance().GetStringValue("DOCDATE"));
			}
		}
	}
}
