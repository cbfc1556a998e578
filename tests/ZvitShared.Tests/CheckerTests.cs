/*
 * Imports two tax invoices for a new organisation and replaces the invoice form's script with two
 * check rules: the total must equal the sum of its two parts, and the author must not be blank. It
 * then runs the checker over both invoices. The test expects errors only for the bad invoice, a
 * matching status and error list stored on each card, and the same result from a second run. A
 * second test maps three dates to VAT declaration form codes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Tax invoices checked before signing by the check rules of their form's script.
	/// </summary>
	public class CheckerTests : DatabaseTest
	{
		[Fact]
		public void InvoiceBreakingFormRulesIsReportedAndCorrectOnePasses()
		{
			Ctx ctx = AddOrg("Seller");
			// The good invoice adds up (100.00 + 20.00 = 120.00) and has an author; the bad one
			// totals 150.00 and has an empty author, so it breaks both rules.
			long good = Invoice(ctx, "1", "Petrenko", "120.00"), bad = Invoice(ctx, "2", "", "150.00");
			Db.Execute("UPDATE FORMS SET SCRIPT = @p0 WHERE CHARCODE = 'J1201011'", "Sub CHECK\n" +
				"IF CONVERT(R04G11, 'System.Decimal') <> CONVERT(R01G11, 'System.Decimal') + CONVERT(R03G11, 'System.Decimal') THEN ERROR R04G11, \"Wrong total\"\n" +
				"IF LEN(TRIM(HBOS)) = 0 THEN ERROR HBOS, \"No author\"\nEnd Sub");

			List<DocErrorInfo> errors = NaklDocChecker.CheckDocList(ctx, new List<long> { good, bad });

			// The errors are expected in the order of the rules in the script, as field name plus
			// message.
			Assert.Equal(new[] { "R04G11 Wrong total", "HBOS No author" }, errors.Select(e => e.docFieldName + " " + e.errorMessage));
			Assert.All(errors, e => Assert.Equal(bad, e.cardCode));
			// The cards are reopened without their data so that only the stored status and errors
			// are compared.
			ZDocumentImplData passed = ObjHelper.GetReps.OpenDocumentWithoutData(good, false), failed = ObjHelper.GetReps.OpenDocumentWithoutData(bad, false);
			Assert.Equal(DocStatus.Checked, passed.FStatus);
			Assert.Empty(passed.ErrorInfo);
			Assert.Equal(DocStatus.Checking_Failed, failed.FStatus);
			Assert.Equal(2, failed.ErrorInfo.Count);
			// the partner check's stored flag leaves the invoices tax invoices: a second check runs their form's script again
			Assert.Equal(errors.Select(e => e.cardCode + e.docFieldName + e.errorMessage), NaklDocChecker.CheckDocList(ctx, new List<long> { good, bad }).Select(e => e.cardCode + e.docFieldName + e.errorMessage));
		}

		/// <summary>A VAT declaration's form code is that of the forms in force on the period's date.</summary>
		[Fact]
		public void DeclarationFormCodeIsThatOfThePeriod()
		{
			// Each date is expected to give the form code in force on it.
			Assert.Equal(new[] { (int)WellKnownFormCodes.J0200113, (int)WellKnownFormCodes.J0200118, (int)WellKnownFormCodes.J0200121 },
				new[] { new System.DateTime(2013, 6, 1), new System.DateTime(2016, 9, 1), new System.DateTime(2020, 3, 1) }
					.Select(d => Const.VATKindInfo.GetFormCodeVATDocByPerDateAndDocType(d, Const.VATKind.Main, Const.VATDocType.Declar)));
		}

		/// <summary>
		/// Builds a J12 010 version 11 invoice whose TIN is the organisation's EDRPOU, imports it
		/// for the context's user and returns the new card's code.
		/// </summary>
		private static long Invoice(Ctx ctx, string num, string author, string total) => ObjHelper.GetReps.ImportXMLDoc(num + ".XML", Encoding.UTF8.GetBytes(
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU + "</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>11</C_DOC_VER>" +
			"</DECLARHEAD><DECLARBODY><HFILL>13122026</HFILL><HNUM>" + num + "</HNUM><HNAMEBUY>Buyer</HNAMEBUY><HTINBUY>87654321</HTINBUY><R01G11>100.00</R01G11>" +
			"<R03G11>20.00</R03G11><R04G11>" + total + "</R04G11><HBOS>" + author + "</HBOS></DECLARBODY></DECLAR>"), ctx.FirmCode, true, false, null, ctx.IdUser).pImpFilesCardCode;
	}
}
