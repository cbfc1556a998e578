using System;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J42: files appended to a document are stored with it and exported from it.
	/// </summary>
	public class AttachmentTests : IDisposable
	{
		private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public void Dispose()
		{
			Directory.Delete(_Dir, true);
		}

		[Fact]
		public void AppendedFileIsExportedFromTheDocument()
		{
			string outDir = Directory.CreateDirectory(Path.Combine(_Dir, "out")).FullName;
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = _Dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			long card = new SQLKeeper(SQLKeeper.ConfiguredConnection).NextId("CARD");
			string file = Path.Combine(_Dir, "act.txt");
			File.WriteAllText(file, "Act No 17 for 1000.00");

			Assert.True(PDAppendixHelper.AddAppendixFiles(new[] { file }, card, 1, out string mess, false), mess);
			PDAppendixHelper.ExportAppendixes(outDir, card, out mess);

			Assert.Equal("Act No 17 for 1000.00", File.ReadAllText(Path.Combine(outDir, "act.txt")));
		}
	}
}
