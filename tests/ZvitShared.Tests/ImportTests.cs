using System;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J9: a file of universal XML imported from a folder becomes a primary document on its form's template.
	/// </summary>
	public class ImportTests
	{
		[Fact]
		public void UniversalXmlCardBecomesDocumentOnItsTemplate()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), edrpou = new Random().Next(10000000, 99999999).ToString();
			Directory.CreateDirectory(dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			var db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			long org = db.NextId("ORG"), user = db.NextId("USERS");
			db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, 'Seller', 1)", org, edrpou);
			db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'UNI_ACT', 'Act', @p1)", db.NextId("RDTEMPLATE"), System.Text.Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"UNI_ACT\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(dir, "act.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><ZVIT><ORG><FIELDS><EDRPOU>" + edrpou + "</EDRPOU></FIELDS><CARD><FIELDS><CHARCODE>UNI_ACT</CHARCODE>" +
				"</FIELDS><DOCUMENT><ROW LINE=\"0\" TAB=\"0\" NAME=\"NUM\"><VALUE>42</VALUE></ROW></DOCUMENT></CARD></ORG></ZVIT>");
			try
			{
				Ctx ctx = CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
				ZDocImpItem item = new Import(new BackgroundImpParams(ctx)).DoImport(new[] { file }.ToList())[0].ImpItems[0];

				Assert.True(item.pImpFilesCardCode > 0, string.Join("; ", item.ErrorList));
				Assert.Equal("UNI_ACT", ObjHelper.GetRTFs.GetCharcodeByCardcode(item.pImpFilesCardCode));
				using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(item.pImpFilesCardCode))
					Assert.Equal("42", doc.GetDocumentInstance().GetStringValue("NUM"));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
