/*
 * Tests the automatic-processing control reached through ObjHelper.APControl, both called directly
 * in this process and published over a loopback TCP remoting channel and called through an
 * IAPServiceControl proxy. Each test follows the control's call order: Configure with
 * per-organisation item settings, PreStart to learn the needed keys, then Start, with Stop or
 * StopCurrent at the end. The import tests write source files, poll every 500 ms for up to 60
 * seconds until cards or journal lines appear, then assert on them. The ObjHelper.APControl
 * instance is shared, so every test stops it, disconnects it and unregisters its channel in
 * finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
	/// The automatic-processing control, run in this process, imports the files put in the
	/// folders of an organisation's folder import and ERP import; published over remoting, it tells its client
	/// which keys the configured items need.
	/// </summary>
	public class APServiceTests : DatabaseTest
	{
		[Fact]
		public void PreStartNamesTheNeededKeysToARemoteClient()
		{
			// The director's key that AddSigner registers here is the serial PreStart is expected
			// to report back.
			Ctx ctx = AddOrg("Seller");
			AddSigner(ctx, "1111111111", ZFormPartSubSys.OperationalOutput);
			// Published as APService publishes it, and asked from a client channel.
			var channel = new TcpChannel(new Hashtable { ["name"] = "apkeys", ["port"] = 0, ["bindTo"] = "127.0.0.1" }, new BinaryClientFormatterSinkProvider(),
				new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
			// Port 0 lets the system pick a free port and bindTo keeps it on loopback;
			// TypeFilterLevel.Full lets the server side deserialize the full range of argument
			// types the interface passes.
			ChannelServices.RegisterChannel(channel, false);
			// The same instance the test later disconnects, so the finally block can undo exactly
			// this publication.
			var published = (MarshalByRefObject)ObjHelper.APControl;
			RemotingServices.Marshal(published, "apkeys");
			try
			{
				// GetUrlsForUri yields the URL with the port actually chosen, and
				// Activator.GetObject returns a proxy, so every call below crosses the channel.
				var ap = (IAPServiceControl)Activator.GetObject(typeof(IAPServiceControl), channel.GetUrlsForUri("apkeys")[0]);
				ap.Configure(new AutoProcStartParamsList { new AutoProcStartParams { IdOrg = ctx.FirmCode, IdUser = ctx.IdUser, CommonParams = new AutoProcCommonParams { Interval = 60000 },
					ItemParams = new Dictionary<LogEnum, Dictionary<string, object>> { [LogEnum.AutoComparisonERPN] = new Dictionary<string, object> { ["CntForDate"] = "1" } } } });

				// PreStart runs before Start and reports, per organisation, the certificates the
				// configured items need.
				Dictionary<BasicOrgInfo, ProposedCertList> needs = ap.PreStart();

				// Single asserts exactly one proposed certificate for the organisation; the lookup
				// key carries only Code.
				Assert.Equal(ctx.KeysCache.Get(DocSignState.Director).Serial, Assert.Single(needs[new BasicOrgInfo { Code = ctx.FirmCode }]).SERIAL);
			}
			finally
			{
				// Disconnecting and unregistering frees the channel name so a later registration
				// in the same process does not collide.
				RemotingServices.Disconnect(published);
				ChannelServices.UnregisterChannel(channel);
			}
		}

		[Fact]
		public void ConfiguredImportsPickUpFilesFromTheirFolders()
		{
			string impDir = Path.Combine(Dir, "import"), optimaDir = Path.Combine(Dir, "optima");
			Directory.CreateDirectory(impDir);
			Directory.CreateDirectory(optimaDir);

			Ctx ctx = AddOrg("Seller");
			long org = ctx.FirmCode, user = ctx.IdUser;
			string edrpou = ctx.FirmEDRPOU;
			// The tax number is built from the EDRPOU, e.g. 12345678 becomes 123456780000.
			Db.Execute("UPDATE ORG SET INDTAXNUM = @p0 WHERE CODE = @p1", edrpou + "0000", org);
			// The organisation's template of the ERP's documents.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'OPTIMA', 'Invoice', @p1)", Db.NextId("RDTEMPLATE"),
				Encoding.UTF8.GetBytes("<RTFDOCUMENT NAME=\"Invoice\" CHARCODE=\"OPTIMA\"><CLASS><PROP NAME=\"NUMBER\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));

			File.WriteAllText(Path.Combine(impDir, "J1201010_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + edrpou +
				"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER><PERIOD_MONTH>3</PERIOD_MONTH><PERIOD_TYPE>1</PERIOD_TYPE>" +
				"<PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>5</HNUM><HTINSEL>" + edrpou +
				"</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
			// The ERP import is checked through this full path, which appears in its success
			// journal line.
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
				// With no signing items configured, no keys are needed, so Start can follow at
				// once.
				Assert.Empty(control.PreStart());
				// The start protocol is the assertion message, so a refused start shows why.
				Assert.True(control.Start(starter), control.GetLastStartProtocol());

				// The ERP import journals a file after deleting it: wait for the journal line too.
				string log = "";
				// At most 120 rounds of 500 ms: stops once the import folder is empty and the
				// success line for the ERP file is in the journal.
				for (int i = 0; i < 120 && (Directory.GetFiles(impDir).Length > 0 || !log.Contains("Успішно імпортовано файл : " + optimaFile)); i++)
				{
					Thread.Sleep(500);
					// The journal is rebuilt from the subscription messages on each round and
					// serves as the failure message below.
					log = string.Join(Environment.NewLine, control.GetStateComplex(org, (int)user, 5).SubscriptionStates.Messages);
				}

				// A card code above zero means a card was created for the folder-import file.
				Assert.True(ObjHelper.GetReps.GetCardCodeByFileName("J1201010_1.xml") > 0, log);
				// The ERP import deletes a file once it is imported.
				Assert.False(File.Exists(optimaFile), log);
				Assert.Contains("Успішно імпортовано файл : " + optimaFile, log);
			}
			finally
			{
				// Stop is called only when Start got the control running.
				if (control.State == AutoProcState.Work)
					control.Stop(starter);
				// The flag is static, so it is cleared for the tests that follow.
				Ctx.IsLocalAutoProc = false;
			}
		}

		/// <summary>
		/// A client of the published control uploads a file into the server's import folder, the folder import takes it in,
		/// and StopCurrent stops the organisation's processing.
		/// </summary>
		[Fact]
		public void UploadedFileIsImportedUntilStopCurrent()
		{
			Ctx ctx = AddOrg("Seller");
			long org = ctx.FirmCode, user = ctx.IdUser;
			Db.Execute("UPDATE ORG SET INDTAXNUM = @p0 WHERE CODE = @p1", ctx.FirmEDRPOU + "0000", org);
			// The upload below goes through the server's import handling, and the folder-import
			// item here has no folder setting of its own.
			Directory.CreateDirectory("/tmp/zvit-tests/import");
			// Published as APService does, asked through the interface over a TCP channel.
			var props = new Hashtable { ["name"] = "aptest", ["port"] = 0, ["bindTo"] = "127.0.0.1" };
			var channel = new TcpChannel(props, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
			ChannelServices.RegisterChannel(channel, false);
			var published = (MarshalByRefObject)ObjHelper.APControl;
			RemotingServices.Marshal(published, "aptest");
			var ap = (IAPServiceControl)Activator.GetObject(typeof(IAPServiceControl), channel.GetUrlsForUri("aptest")[0]);
			var starter = new OperationInitiator { UserId = user, UserName = "operator", MachineName = Environment.MachineName };
			try
			{
				ap.Configure(new AutoProcStartParamsList { new AutoProcStartParams { IdOrg = org, IdUser = user, CommonParams = new AutoProcCommonParams { Interval = 1000 },
					ItemParams = new Dictionary<LogEnum, Dictionary<string, object>> { [LogEnum.IMPORT_FROM_DIR] = new Dictionary<string, object>() } } });
				Assert.Empty(ap.PreStart());
				Assert.True(ap.Start(starter), ap.GetLastStartProtocol());

				byte[] file = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU +
					"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>5</HNUM><HTINSEL>" +
					ctx.FirmEDRPOU + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
				// The organisation code in the name keeps the lookup below specific to this test,
				// e.g. code 42 gives J1201010_42.xml.
				string name = "J1201010_" + org + ".xml";
				// The import waits while the client uploads.
				while (!ap.ExtendImportBlocking(org))
					Thread.Sleep(100);
				// The upload runs in order: create a server path, write the bytes, close, then
				// release the blocking so the import resumes with the closed file.
				Guid upload = ap.CreateServerPath(name, ctx.FirmEDRPOU, null);
				ap.WriteBufferToTempFile(upload, file, file.Length);
				ap.FileClose(upload);
				ap.ReleaseImportBloking(org);
				// Waits at most 60 seconds for a card to appear under the uploaded name.
				for (int i = 0; i < 120 && ObjHelper.GetReps.GetCardCodeByFileName(name) <= 0; i++)
					Thread.Sleep(500);
				Assert.True(ObjHelper.GetReps.GetCardCodeByFileName(name) > 0, string.Join(Environment.NewLine, ap.GetStateComplex(org, (int)user, 5).SubscriptionStates.Messages));

				// While running, the only configured organisation is reported as active.
				Assert.Equal(new List<(long, bool)> { (org, true) }, ap.GetConfiguredOrgsWithState());
				// StopCurrent stops this organisation; as it was the only one, the list empties
				// and the whole control ends Stopped.
				ap.StopCurrent(org, starter);
				Assert.Empty(ap.GetConfiguredOrgs());
				Assert.Equal(AutoProcState.Stopped, ap.State);
			}
			finally
			{
				// The local instance is checked, not the proxy, so cleanup still works if the
				// channel call would fail.
				if (published is IAPServiceControl control && control.State == AutoProcState.Work)
					control.Stop(starter);
				RemotingServices.Disconnect(published);
				ChannelServices.UnregisterChannel(channel);
			}
		}
	}
}
