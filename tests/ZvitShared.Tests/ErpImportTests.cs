using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J14: a file made on a Winner template becomes a primary document of the organisation on that template.
	/// </summary>
	public class ErpImportTests
	{
		[Fact]
		public void WinnerFileBecomesDocumentOnItsTemplate()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			var db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			long org = db.NextId("ORG"), user = db.NextId("USERS");
			db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, 'Buyer', 1)", org, new Random().Next(10000000, 99999999).ToString());
			db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'WIN_NAKL', 'Waybill', @p1)", db.NextId("RDTEMPLATE"), Encoding.GetEncoding(1251).GetBytes(
				"<RTFDOCUMENT NAME=\"Waybill\" CHARCODE=\"WIN_NAKL\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(dir, "w.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><WIN_NAKL><NUM>42</NUM></WIN_NAKL>");
			try
			{
				Ctx ctx = CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
				Assert.True(HelperImport.ImportXmlFromWinner(ctx, file, out string message), message);
				long card = db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", org);
				Assert.Equal("Waybill № 42", ObjHelper.GetRTFs.GetDocName(card));
				Assert.Equal("WIN_NAKL", ObjHelper.GetRTFs.GetCharcodeByCardcode(card));
				Assert.True(File.Exists(Path.Combine(dir, "SuccessFiles", "w.xml")));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
