/*
 * Points the e-TTN server setting at a folder under the test directory, publishes a signed waybill
 * there for the organisation's tax code, and drives ETtnReceiver against it. One test receives the
 * same listing twice and checks that it yields one card, with DOCNUM taken from the XML's
 * C_DOC_CNT and exactly one NotSignedByDriver entry in its journal. The other test opens the
 * received card and checks the state and actions that FillTabAction offers for it.
 */
using System.IO;
using System.Text;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.ETtn;
using ZvitShared.ETtn;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// An e-TTN the central database lists for the organisation is received once into a card of the object.
	/// </summary>
	public class ETtnTests : DatabaseTest
	{
		public ETtnTests()
		{
			// Set in the constructor so that every test of the class sees the server setting
			// pointing under its own Dir.
			DMFEnvironment.CurrEnvironment["ettn_server"] = Directory.CreateDirectory(Path.Combine(Dir, "cdb")).FullName;
		}

		[Fact]
		public void WaybillListedByTheCentralDatabaseIsReceivedOnce()
		{
			Ctx ctx = AddOrg("Carrier");
			long org = ctx.FirmCode;
			string edrpou = ctx.FirmEDRPOU;
			Hosts.ETtnServer.Publish(77, Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>11223344</TIN><C_DOC>T01</C_DOC><C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER>" +
				"<C_DOC_CNT>15</C_DOC_CNT></DECLARHEAD><DECLARBODY/><SIGN_ENVELOPE STATE=\"ORIGINATOR_SIGNED\"/></DECLAR>"), edrpou);

			var receiver = new ETtnReceiver(ctx, org, edrpou, ctx.IdUser);
			EttnXchgHeader.MakeRcvDocHeader(edrpou, out byte[] id, out byte[] hd);
			Assert.True(receiver.Receive(id, hd, new MailRcvPrt()).Result);
			// The second Receive of the same header also reports success; the journal count of 1
			// asserted below shows it added nothing.
			Assert.True(receiver.Receive(id, hd, new MailRcvPrt()).Result);

			// The card is looked up by 77, the waybill number passed to Publish.
			long card = DMFEnvironment.GetObject<IETtn>().GetExistsCardCode(org, 77).Value;
			// DOCNUM "15" is the C_DOC_CNT of the published XML.
			Assert.Equal(new object[] { "15", 1 }, new object[] { ObjHelper.GetReps.GetCardFieldsData(card, "DOCNUM")["DOCNUM"],
				Db.Scalar<int>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", card, (int)DocSendStt.NotSignedByDriver) });
		}
		[Fact]
		public void ReceivedWaybillOffersTheETtnActions()
		{
			Ctx ctx = AddOrg("Carrier");
			Hosts.ETtnServer.Publish(78, Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>11223344</TIN><C_DOC>J13</C_DOC><C_DOC_SUB>015</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER>" +
				"<C_DOC_CNT>16</C_DOC_CNT></DECLARHEAD><DECLARBODY/><SIGN_ENVELOPE STATE=\"ORIGINATOR_SIGNED\"/></DECLAR>"), ctx.FirmEDRPOU);
			EttnXchgHeader.MakeRcvDocHeader(ctx.FirmEDRPOU, out byte[] id, out byte[] hd);
			Assert.True(new ETtnReceiver(ctx, ctx.FirmCode, ctx.FirmEDRPOU, ctx.IdUser).Receive(id, hd, new MailRcvPrt()).Result);

			string state = null, actions = null;
			// FillTabAction reports its state text and action list through the callback, which
			// captures them for the asserts.
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(DMFEnvironment.GetObject<IETtn>().GetExistsCardCode(ctx.FirmCode, 78).Value))
				PossibleActionsPreparer.FillTabAction(ctx, doc, ZvitInterface.RTFDoc.RTFDocRoute.In, null, false, false, (s, a) => { state = s; actions = a; });

			Assert.Equal("Не відправлено", state);
			Assert.Contains(DocEditAction.SendETtn, actions);
		}
	}
}
