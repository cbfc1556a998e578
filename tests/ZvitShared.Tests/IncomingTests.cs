using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J2: received primary documents are exported to the configured folder.
	/// </summary>
	public class IncomingTests : DatabaseTest
	{
		[Fact]
		public void ReceivedDocumentIsExportedToFolder()
		{
			Ctx ctx = AddOrg("Buyer");
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'ACT', 'Act', @p1)", Db.NextId("RDTEMPLATE"), Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"ACT\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\"/></CLASS><RTF><![CDATA[{\\rtf1 Act}]]></RTF></RTFDOCUMENT>"));
			long card = ObjHelper.GetRTFs.CreateRTFDocument(new RTFDocCrtParam { IDOrg = ctx.FirmCode, CrtUserId = ctx.IdUser, CharCode = "ACT" }, false);
			Db.Execute("UPDATE RDCARD SET ROUTE = @p1, SDOCTYPE = @p2 WHERE CARDCODE = @p0", card, (int)RTFDocRoute.Incoming, (int)SDoc.sdocTypeRecallAgrDoc);
			Db.Execute("UPDATE CARD SET SENDSTT = @p1 WHERE CODE = @p0", card, (int)DocSendStt.Received);
			string outDir = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;

			RunItem(ctx, LogEnum.AP_INCOMING, new Dictionary<string, object> { ["Export"] = "True", ["ExportPath"] = outDir, ["ExportType"] = "2",
				["DocTypes"] = ((int)SDoc.sdocTypeRecallAgrDoc).ToString() });

			// The documents' portable XML and their PDF beside it; the document is marked exported.
			Assert.Equal(new[] { ".PDF", ".XML" }, Directory.GetFiles(outDir).Select(f => Path.GetExtension(f).ToUpperInvariant()).OrderBy(e => e));
			Assert.NotNull(Db.Scalar<DateTime?>("SELECT EXPORTDATE FROM CARD WHERE CODE = @p0", card));
		}
	}
}
