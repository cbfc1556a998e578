using System.Collections.Generic;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J32: primary RTF documents signed with the director's key, as their organisation's sign settings ask.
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
	}
}
