using System.Collections.Generic;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J32: a primary RTF document signed with the director's key, as its organisation's sign settings ask.
	/// </summary>
	public class RtfDocTests : DatabaseTest
	{
		[Fact]
		public void DocumentIsSignedByTheDirectorsKey()
		{
			Ctx ctx = AddOrg("Seller");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "10");
			AddSigner(ctx, "1234567890", ZFormPartSubSys.All);

			new RtfDocManagerShared(ctx).SignDocumentList(new List<long> { card }, out int signs);

			Assert.Equal(1, signs);
			Assert.Equal(DocSendStt.DMSignManual, ObjHelper.GetReps.GetDocSTT(card));
		}
	}
}
