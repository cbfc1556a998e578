/*
 * Checks automatic report sending. The Import helper writes report XML files with chosen form,
 * subform, version and year, and imports them. The Send helper takes the report-sending item from
 * the factory's list, sets a one-year period and the tax service's address-book entry, runs it and
 * returns the log lines. One test checks which imports are selected; the other signs a report,
 * sends it and follows it into the tax service's mailbox and the card's journal and state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZvitData;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Sending reports takes the organisation's unsent reports of the period, not its tax invoices, and sends them to the tax service.
	/// </summary>
	public class ReportsTests : DatabaseTest
	{
		[Fact]
		public void ReportsOfThePeriodAreTakenForSending()
		{
			Ctx ctx = AddOrg("Seller");
			Import(ctx, "J02|001|18|2024", "J02|001|18|2023", "J12|010|10|2024");
			// Of three imports only the J02 one for the period's year is selected. The J02 one
			// from the year before falls outside the period, and the J12 one is an invoice. An
			// address of 0 is enough to read the selection from the log.
			Assert.Contains("До відправки призначено 1 документів", Send(ctx, 0));
		}

		[Fact]
		public void SignedReportIsMailedToTaxService()
		{
			Ctx seller = Org("seller@test");
			AddSigner(seller, "1234567890", ZFormPartSubSys.Akcept);
			long gov = AddTaxService(seller, out Ctx dps, out CertSk dpsKey);
			long card = Import(seller, "J02|001|18|2024")[0].ImpItems[0].pImpFilesCardCode;
			// Moves the imported report's form into the tax-service part, so the sending item
			// treats it as a report for the tax service.
			Db.Execute("UPDATE FORMS SET PART = @p0 WHERE CODE = (SELECT FORM FROM CARD WHERE CODE = @p1)", (int)ZFormPart.DPS, card);

			// What Signer.SignBySk does past its licence check.
			ObjHelper.GetReps.SetDocumentToSigningReestrEx(card, false, out _, out RepDS.DOCSIGNDataTable signs, out _, out _);
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			// Zero means the signing succeeded. The signed bytes replace the unsigned file in the
			// sign row that is saved next.
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, signs[0].SIGNFILE, out byte[] signed, key.Sk, null, key.Cert, "pwd", false, ZFormPart.None, false, false, seller.FirmCode, SubSystems.ZvitDPA));
			signs[0].SIGNFILE = signed;
			DocSignHelper.SaveDocSignRow(signs[0], new DoneSignInfo(key, DocSignState.Director), 1, seller.UserLogin, false, true, true, true);

			Assert.Contains("Відправку звітності завершено. Було відправлено 1 документів", Send(seller, gov));

			// The tax service must get exactly the signed bytes, unchanged.
			Assert.Equal(signed, ReceiveSigned(dps, dpsKey, out _, out _));
			// The newest journal entry of the card, by highest CODE, must record the send by post.
			Assert.Equal((int)DocSendStt.SendPostTo, Db.Scalar<int>("SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = @p0 ORDER BY CODE DESC LIMIT 1", card));
			// The card's state and its last address type are read as one row and compared as
			// integers.
			Assert.Equal(new[] { (int)DocSendStt.DocSended, (int)MailAddrType.DPGroup }, Db.Select("SELECT SENDSTT, SNDLASTADRTYPE FROM CARD WHERE CODE = @p0", card).Rows[0].ItemArray.Select(Convert.ToInt32));
		}

		/// <summary>Reports (form|subform|version|year) of the organisation, written to Dir and imported.</summary>
		private List<ImportingFile> Import(Ctx ctx, params string[] forms)
		{
			string edrpou = ctx.FirmEDRPOU;
			var files = forms.Select((f, i) =>
			{
				// Splits "form|subform|version|year" into p[0] to p[3]. For example,
				// "J02|001|18|2024" gives C_DOC J02, version 18, year 2024.
				string[] p = f.Split('|');
				// The index i goes into the file name, C_DOC_CNT and HNUM, so reports of the same
				// form stay distinct files and documents.
				string file = Path.Combine(Dir, edrpou + "_" + i + ".xml");
				File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + edrpou + "</TIN><C_DOC>" + p[0] +
					"</C_DOC><C_DOC_SUB>" + p[1] + "</C_DOC_SUB><C_DOC_VER>" + p[2] + "</C_DOC_VER><C_DOC_CNT>" + i + "</C_DOC_CNT><PERIOD_MONTH>3</PERIOD_MONTH>" +
					"<PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>" + p[3] + "</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>" + i +
					"</HNUM><HTINSEL>" + edrpou + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
				return file;
			}).ToList();
			return new Import(new BackgroundImpParams(ctx)).DoImport(files);
		}

		/// <summary>Runs the reports' sending for 2024 with the tax service's address book entry; gives its log.</summary>
		private static List<string> Send(Ctx ctx, long govAddr)
		{
			// Single() throws unless exactly one item carries the report-sending log name.
			IAutoProcItem item = new AutoProcItemListFactory(ctx).CreateImportSendNaklAutoItems(SubSystems.Other).Single(i => i.LogEnumName == LogEnum.AutoProc_SendReps);
			var sett = (AutoSendComRepSett)item.Settings;
			sett.DateStart = new DateTime(2024, 1, 1);
			sett.DateEnd = new DateTime(2024, 12, 31);
			sett.GovAddrDPA = govAddr;
			var log = new List<string>();
			// Collects every logged line; the assertions look for one whole message in this list.
			item.LoggerEvent += (s, a) => log.Add(a.Text);
			item.Run(null, null);
			return log;
		}
	}
}
