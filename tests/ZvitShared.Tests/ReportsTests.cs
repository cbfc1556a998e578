using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J8: sending reports takes the organisation's unsent reports of the period, not its tax invoices.
	/// </summary>
	public class ReportsTests : DatabaseTest
	{
		[Fact]
		public void ReportsOfThePeriodAreTakenForSending()
		{
			Ctx ctx = AddOrg("Seller");
			string edrpou = ctx.FirmEDRPOU;
			// Reports of 2024 and 2023 and a tax invoice of 2024.
			var files = new[] { "J02|001|18|2024", "J02|001|18|2023", "J12|010|10|2024" }.Select((f, i) =>
			{
				string[] p = f.Split('|');
				string file = Path.Combine(Dir, edrpou + "_" + i + ".xml");
				File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + edrpou + "</TIN><C_DOC>" + p[0] +
					"</C_DOC><C_DOC_SUB>" + p[1] + "</C_DOC_SUB><C_DOC_VER>" + p[2] + "</C_DOC_VER><C_DOC_CNT>" + i + "</C_DOC_CNT><PERIOD_MONTH>3</PERIOD_MONTH>" +
					"<PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>" + p[3] + "</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>" + i +
					"</HNUM><HTINSEL>" + edrpou + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
				return file;
			}).ToList();
			new Import(new BackgroundImpParams(ctx)).DoImport(files);

			IAutoProcItem item = new AutoProcItemListFactory(ctx).CreateImportSendNaklAutoItems(SubSystems.Other).Single(i => i.LogEnumName == LogEnum.AutoProc_SendReps);
			var sett = (AutoSendComRepSett)item.Settings;
			sett.DateStart = new DateTime(2024, 1, 1);
			sett.DateEnd = new DateTime(2024, 12, 31);
			var log = new List<string>();
			item.LoggerEvent += (s, a) => log.Add(a.Text);
			item.Run(null, null);

			Assert.Contains("До відправки призначено 1 документів", log);
		}
	}
}
