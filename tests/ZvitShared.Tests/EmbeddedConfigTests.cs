/*
 * Checks that the embedded XML lists of mail filters and automatic-processing items match, in
 * order, the objects that IncomingMailFilters and AutoProcItemList build. The filters are read
 * from the private _Processors field by reflection and compared with each filter's class
 * attribute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The embedded lists of incoming mail filters and automatic-processing items.
	/// </summary>
	public class EmbeddedConfigTests
	{
		[Fact]
		public void EveryListedFilterAndItemIsCreated()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			// Takes the organisation's EDRPOU from AutoIncomingQUAVOTRAFirms, so the context
			// belongs to one of the firms that list names.
			var ctx = new CtxDetached { FirmEDRPOU = AutoProcItemListFactory.AutoIncomingQUAVOTRAFirms[0] };

			var filters = (List<IMailProcessor>)typeof(IncomingMailFilters).GetField("_Processors", BindingFlags.NonPublic | BindingFlags.Instance)
				.GetValue(new IncomingMailFilters(ctx));
			Assert.Equal(Listed("MailFiltering.Configuration.mailfilters.xml", "//filter/@class"), filters.Select(f => f.GetType().FullName));

			var items = new AutoProcItemList(ctx, SubSystems.Other);
			// A processor attribute holds a type name followed by a comma and more, so only the
			// part before the first comma is compared with each item's full type name.
			Assert.Equal(Listed("Mechanics.AutomaticProcessing.AutoItemConfig.xml", "//item/@processor").Select(p => p.Split(',')[0]),
				items.Select(i => i.GetType().FullName));
			Assert.NotNull(items.CommonSettings);
		}

		private static IEnumerable<string> Listed(string resource, string xpath)
		{
			var xml = new XmlDocument();
			xml.Load(typeof(IncomingMailFilters).Assembly.GetManifestResourceStream("ZvitShared." + resource));
			return xml.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToList();
		}
	}
}
