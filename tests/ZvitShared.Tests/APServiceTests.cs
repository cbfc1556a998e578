using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J1, J9, J13: the automatic-processing control, run in this process, imports the files put in the
	/// folders of an organisation's folder import and ERP import; published over remoting, it tells its client
	/// which keys the configured items need.
	/// </summary>
	public class APServiceTests : DatabaseTest
	{
		[Fact]
		public void ConfiguredImportsPickUpFilesFromTheirFolders()
		{
			string impDir = Path.Combine(Dir, "import"), optimaDir = Path.Combine(Dir, "optima");
			Directory.CreateDirectory(impDir);
			Directory.CreateDirectory(optimaDir);

			Ctx ctx = AddOrg("Seller");
			long org = ctx.FirmCode, user = ctx.IdUser;
			string edrpou = ctx.FirmEDRPOU;
			Db.Execute("UPDATE ORG SET INDTAXNUM = @p0 WHERE CODE = @p1", edrpou + "0000", org);
			// The organisation's template of the ERP's documents.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'OPTIMA', 'Invoice', @p1)", Db.NextId("RDTEMPLATE"),
				Encoding.UTF8.GetBytes("<RTFDOCUMENT NAME=\"Invoice\" CHARCODE=\"OPTIMA\"><CLASS><PROP NAME=\"NUMBER\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));

			File.WriteAllText(Path.Combine(impDir, "J1201010_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + edrpou +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER><PERIOD_MONTH>3</PERIOD_MONTH><PERIOD_TYPE>1</PERIOD_TYPE>" +
				"<PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>5</HNUM><HTINSEL>" + edrpou +
				"</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
			string optimaFile = Path.Combine(optimaDir, "optima.xml");
			File.WriteAllText(optimaFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Document><NUMBER>7</NUMBER></Document>");

			// The desktop program runs the control in its own process this way (folders from the item settings).
			Ctx.IsLocalAutoProc = true;
			IAPServiceControl control = ObjHelper.APControl;
			var starter = new OperationInitiator { UserId = user, UserName = "operator", MachineName = Environment.MachineName };
			try
			{
				control.Configure(new AutoProcStartParamsList { new AutoProcStartParams { IdOrg = org, IdUser = user,
					CommonParams = new AutoProcCommonParams { Interval = 1000 },
					ItemParams = new Dictionary<LogEnum, Dictionary<string, object>> {
						[LogEnum.IMPORT_FROM_DIR] = new Dictionary<string, object> { ["ImportDirName"] = impDir },
						[LogEnum.AutomaticImport_Optima] = new Dictionary<string, object> { ["ImpDirName"] = optimaDir } } } });
				Assert.Empty(control.PreStart());
				Assert.True(control.Start(starter), control.GetLastStartProtocol());

				for (int i = 0; i < 120 && (Directory.GetFiles(impDir).Length > 0 || File.Exists(optimaFile)); i++)
					Thread.Sleep(500);
				string log = string.Join(Environment.NewLine, control.GetStateComplex(org, (int)user, 5).SubscriptionStates.Messages);

				Assert.True(ObjHelper.GetReps.GetCardCodeByFileName("J1201010_1.xml") > 0, log);
				// The ERP import deletes a file once it is imported.
				Assert.False(File.Exists(optimaFile), log);
				Assert.Contains("Успішно імпортовано файл : " + optimaFile, log);
			}
			finally
			{
				if (control.State == AutoProcState.Work)
					control.Stop(starter);
				Ctx.IsLocalAutoProc = false;
			}
		}

		[Fact]
		public void PreStartNamesTheNeededKeysToARemoteClient()
		{
			Ctx ctx = AddOrg("Seller");
			AddSigner(ctx, "1111111111", ZFormPartSubSys.OperationalOutput);
			// Published as APService publishes it, and asked from a client channel.
			int port = new Random().Next(20000, 30000);
			var server = new TcpServerChannel(new Hashtable { ["name"] = "ap" + port, ["port"] = port, ["bindTo"] = "127.0.0.1" },
				new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
			var client = new TcpClientChannel("apc" + port, null);
			ChannelServices.RegisterChannel(server, false);
			ChannelServices.RegisterChannel(client, false);
			Ctx.IsLocalAutoProc = true;
			try
			{
				RemotingServices.Marshal((MarshalByRefObject)ObjHelper.APControl, "ap" + port, typeof(IAPServiceControl));
				var ap = (IAPServiceControl)Activator.GetObject(typeof(IAPServiceControl), "tcp://127.0.0.1:" + port + "/ap" + port);
				ap.Configure(new AutoProcStartParamsList { new AutoProcStartParams { IdOrg = ctx.FirmCode, IdUser = ctx.IdUser, CommonParams = new AutoProcCommonParams { Interval = 60000 },
					ItemParams = new Dictionary<LogEnum, Dictionary<string, object>> { [LogEnum.AutoComparisonERPN] = new Dictionary<string, object> { ["CntForDate"] = "1" } } } });

				Dictionary<BasicOrgInfo, ProposedCertList> needs = ap.PreStart();

				Assert.Equal(ctx.KeysCache.Get(DocSignState.Director).Serial, needs.Single(n => n.Key.Code == ctx.FirmCode).Value.Single().SERIAL);
			}
			finally
			{
				Ctx.IsLocalAutoProc = false;
				ChannelServices.UnregisterChannel(client);
				ChannelServices.UnregisterChannel(server);
			}
		}
	}
}
