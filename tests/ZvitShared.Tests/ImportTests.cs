using System.IO;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J9: a file of universal XML imported from a folder becomes a primary document on its form's template.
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
	}
}
