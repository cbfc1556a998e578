/*
 * Checks the taxpayer card package and print-status queries. The card package is the transport
 * header followed by a packed XML, and the test unpacks it past the header's length. The reply
 * test saves a status from the reply on the matching RDCARD row. The last test sends the card and
 * a print query through the operator and checks that two signed files, with their document types,
 * reach the operator's queue.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The taxpayer card package; print-status replies.
	/// </summary>
	public class SendingTests : DatabaseTest
	{
		[Fact]
		public void CardPackageHoldsTheFirmRequisites()
		{
			Ctx ctx = AddOrg("Seller", "12345678");

			// Returns the transport header block followed by the packed card.
			byte[] block = new OrgCardSender(ctx).BlockPrepare(null, null, false);

			// The header length is taken from a default header of the payer-info type; skipping
			// that many bytes leaves only the packed part.
			int head = TrHeaderHelper.GetDefaultTransHd((int)DOCTYPE.ZPND_PAYER_INFO, ctx).MakeBlock().Length;
			Assert.True(ZipPacker.UnpackXmlLZMA(block.Skip(head).ToArray(), out byte[] xml));
			string text = Encoding.GetEncoding(1251).GetString(xml);
			Assert.Contains("<ORGINFO>", text);
			Assert.Contains("12345678", text);
		}

		[Fact]
		public void PrintStatusReplyIsSavedOnTheDocument()
		{
			Ctx ctx = AddOrg("Seller");
			long card = Db.NextId("CARD");
			Db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, CHARCODE, FORMNAME, DOCID) VALUES (@p0, 0, @p1, 'UNI_ACT', 'Act', 'OUT-17')", card, ctx.FirmCode);
			// The RDCARD row uses the card's code for both CODE and CARDCODE.
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE) VALUES (@p0, @p0, 'UNI_ACT')", card);

			// The reply's OUTDOCID differs from the stored DOCID in letter case, and the test
			// expects the two to match anyway. RESULT 3 is expected to give Delivered.
			var docs = new PrintQuerySender(ctx).ProcessResponse(Encoding.GetEncoding(1251).GetBytes(
				"<DOCS><DOC><OUTDOCID>out-17</OUTDOCID><RESULT>3</RESULT><NUM>17</NUM></DOC></DOCS>"), true);

			// The name comes from the card's FORMNAME and the number from the reply's NUM.
			Assert.Equal(new object[] { "Act", "17" }, new object[] { docs.Single().DocName, docs.Single().DocNum });
			Assert.Equal((int)PrnQryStt.Delivered, Db.Scalar<int>("SELECT PRNQRYSTT FROM RDCARD WHERE CARDCODE = @p0", card));
		}

		[Fact]
		public void CardAndPrintQueryReachTheOperator()
		{
			UseSpecOpServer();
			Ctx ctx = AddOrg("Seller");
			// The register's director or accountant signs the card, the stamp the print query.
			AddSigningKey(ctx, ctx.FirmEDRPOU);
			AddSigningKey(ctx, ctx.FirmEDRPOU, DocSignState.Stamp);
			long card = Db.NextId("CARD");
			Db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, CHARCODE, FORMNAME, DOCID, DOCNUM) VALUES (@p0, 0, @p1, 'UNI_ACT', 'Act', 'OUT-18', '18')", card, ctx.FirmCode);
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE) VALUES (@p0, @p0, 'UNI_ACT')", card);

			// The card is sent before the print query.
			Assert.Equal(SendOrgCardRes.OK, new OrgCardSender(ctx).SendOrgCard());
			var query = new PrintQuerySender(ctx, new List<long> { card }, null);
			Assert.True(query.SendQuery(false));

			Assert.Equal(PQSendStatus.SentDirect, query.Status);
			// After a direct send the RDCARD row is in process, waiting for a reply.
			Assert.Equal((int)PrnQryStt.InProcess, Db.Scalar<int>("SELECT PRNQRYSTT FROM RDCARD WHERE CARDCODE = @p0", card));
			// Both signed, in the operator's queue.
			Assert.Equal(new[] { (int)DOCTYPE.ZPND_PAYER_INFO, 118 }, Directory.GetFiles(Path.Combine(Dir, "sdo", "queue", "operator")).OrderBy(f => f).Select(f =>
			{
				var hd = new TTransHd();
				Assert.True(hd.ParseBlock(File.ReadAllBytes(f), out byte[] signed));
				Assert.Equal(0, UniCryptWrapper.SignCheckValid(signed, out _, out _, out _));
				return hd.DOC_TYPE;
			}));
		}
	}
}
