using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J9: files imported from a folder become primary documents on their form's template.
	/// </summary>
	public class ImportTests : DatabaseTest
	{
		[Fact]
		public void UniversalXmlCardBecomesDocumentOnItsTemplate()
		{
			Ctx ctx = AddOrg("Seller");
			string edrpou = ctx.FirmEDRPOU;
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'UNI_ACT', 'Act', @p1)", Db.NextId("RDTEMPLATE"), System.Text.Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"UNI_ACT\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(Dir, "act.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><ZVIT><ORG><FIELDS><EDRPOU>" + edrpou + "</EDRPOU></FIELDS><CARD><FIELDS><CHARCODE>UNI_ACT</CHARCODE>" +
				"</FIELDS><DOCUMENT><ROW LINE=\"0\" TAB=\"0\" NAME=\"NUM\"><VALUE>42</VALUE></ROW></DOCUMENT></CARD></ORG></ZVIT>");
			ZDocImpItem item = new Import(new BackgroundImpParams(ctx)).DoImport(new[] { file }.ToList())[0].ImpItems[0];

			Assert.True(item.pImpFilesCardCode > 0, string.Join("; ", item.ErrorList));
			Assert.Equal("UNI_ACT", ObjHelper.GetRTFs.GetCharcodeByCardcode(item.pImpFilesCardCode));
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(item.pImpFilesCardCode))
				Assert.Equal("42", doc.GetDocumentInstance().GetStringValue("NUM"));
		}

		[Fact]
		public void AttachmentFileBecomesDocumentNamedByItsFileName()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			AddTemplate("ACT", "NUM", "SIDE_EDRPOU_K");
			File.WriteAllText(Path.Combine(Dir, "ACT_15032024_7_12345678.pdf"), "%PDF-1.4 act");
			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportAtt"] = "True", ["ImportAttDirName"] = Dir, ["TempCharcode"] = "ACT" });

			long card = Db.Scalar<long>("SELECT CARDCODE FROM RDAPPENDIX WHERE FILENAME = 'ACT_15032024_7_12345678.pdf'");
			Assert.True(card > 0, string.Join("\n", log));
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
			{
				Assert.Equal("7", doc.GetDocumentInstance().GetStringValue("NUM"));
				Assert.Equal("12345678", doc.GetDocumentInstance().GetStringValue("SIDE_EDRPOU_K"));
			}
		}

		/// <summary>J9: an SCH_ package of tax forms gives a card and a journal entry naming it for each form.</summary>
		[Fact]
		public void PackageOfTaxFormsJournalsEachDocument()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			string Declar(string cDoc) => "<DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU + "</TIN><C_DOC>" + cDoc + "</C_DOC><C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>15</C_DOC_VER>" +
				"<PERIOD_MONTH>3</PERIOD_MONTH><PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY/></DECLAR>";
			File.WriteAllText(Path.Combine(Dir, "SCH_PACK2.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><PAKAGE><PAKAGE_SUBS>" + Declar("J01") + Declar("J02") + "</PAKAGE_SUBS></PAKAGE>");
			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = Dir });

			// one journal entry a document, naming it
			foreach (string form in new[] { "J0100115", "J0200115" })
				Assert.Contains(log, l => l.StartsWith(string.Format(DocRst.ImportMess1, "SCH_PACK2.xml")) && l.Contains(string.Format(DocRst.ImportMess2_2, form)));
		}
	}
}