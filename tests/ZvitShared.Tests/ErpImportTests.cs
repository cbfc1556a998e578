using System.IO;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J14: a file made on a Winner template becomes a primary document of the organisation on that template.
	/// </summary>
	public class ErpImportTests : DatabaseTest
	{
		[Fact]
		public void WinnerFileBecomesDocumentOnItsTemplate()
		{
			Ctx ctx = AddOrg("Buyer");
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'WIN_NAKL', 'Waybill', @p1)", Db.NextId("RDTEMPLATE"), Encoding.GetEncoding(1251).GetBytes(
				"<RTFDOCUMENT NAME=\"Waybill\" CHARCODE=\"WIN_NAKL\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(Dir, "w.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><WIN_NAKL><NUM>42</NUM></WIN_NAKL>");
			Assert.True(HelperImport.ImportXmlFromWinner(ctx, file, out string message), message);
			long card = Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode);
			Assert.Equal("Waybill № 42", ObjHelper.GetRTFs.GetDocName(card));
			Assert.Equal("WIN_NAKL", ObjHelper.GetRTFs.GetCharcodeByCardcode(card));
			Assert.True(File.Exists(Path.Combine(Dir, "SuccessFiles", "w.xml")));
		}
	}
}
