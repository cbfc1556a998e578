using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J14-J16: ERP files become primary documents of the organisation on their templates.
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

		[Fact]
		public void PelvitixItemImportsFolderFiles()
		{
			Ctx ctx = AddOrg("Buyer");
			AddTemplate("PelvitixSwkdImport", "NUM");
			File.WriteAllText(Path.Combine(Dir, "p.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DOC><NUM>17</NUM></DOC>");
			List<string> log = RunItem(ctx, LogEnum.AutomaticImport_Pelvitix, new Dictionary<string, object> { ["ImpDirName"] = Dir });
			Assert.Equal("PelvitixSwkdImport № 17", ObjHelper.GetRTFs.GetDocName(Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode)));
			Assert.True(File.Exists(Path.Combine(Dir, "SuccessFiles", "p.xml")), string.Join("\n", log));
		}

		[Fact]
		public void QuavilorItemImportsPartnersAndMaterials()
		{
			Ctx ctx = AddOrg("Buyer");
			AddTemplate("QuavilorPartner", "NAME");
			AddTemplate("QuavilorMaterial", "NAME");
			File.WriteAllText(Path.Combine(Dir, "1_DEBMAS_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DEBMAS><NAME>Shop</NAME></DEBMAS>");
			File.WriteAllText(Path.Combine(Dir, "1_MATMAS_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><MATMAS><NAME>Milk</NAME></MATMAS>");
			List<string> log = RunItem(ctx, LogEnum.AutomaticImportQuavilor, new Dictionary<string, object> { ["ImportDirParnters"] = Dir, ["ImportDirMaterials"] = Dir,
				["ImportDirInvoices"] = Dir, ["ImportDirBills"] = Dir, ["ImportDirProtocols"] = Dir });
			Assert.Contains("Оброблено файлів: 2, імпортовано файлів: 2", log);
			Assert.Equal(new[] { "QUAVILORMATERIAL", "QUAVILORPARTNER" }, Db.Select("SELECT CHARCODE FROM CARD WHERE IDORG = @p0 ORDER BY 1", ctx.FirmCode).Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
		}
	}
}
