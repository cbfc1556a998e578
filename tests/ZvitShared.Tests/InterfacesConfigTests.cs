using System.IO;
using System.Windows.Forms;
using DMF.Config;
using Xunit;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The interfaces configuration: a service named there is what the context gets from DMFEnvironment.
	/// </summary>
	public class InterfacesConfigTests
	{
		[Fact]
		public void ContextReachesConfiguredServiceControl()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<configuration><interfaces><add interface=\"ZvitInterface.IAPServiceControl\" " +
				"type=\"ZvitShared.Mechanics.APServiceControl, ZvitShared\"/></interfaces></configuration>");
			CurrentConfig.LoadConfig(file);
			File.Delete(file);

			// Shutting the unified automatic processing down asks the service control named in the configuration.
			var ctx = new CtxDetached { IsUnifiedAutoProc = true };
			Assert.Equal(DialogResult.Yes, ctx.ShowShutDownStation(true, null));
		}
	}
}
