/*
 * Drives the tax-service query processors against the test database. The comparison test runs an
 * automatic-processing item with for-date requests only, then checks what the tax service's
 * mailbox receives. The limit test builds, by hand, a sent J1301201 query card with a child answer
 * card and a registered query record. It then runs the registration-limit processor with export on
 * and checks that the query file lands in a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Queries to the tax service: comparison with the register of invoices by date, registration-limit
	/// queries and the export of the answered ones.
	/// </summary>
	public class RegistrationQueryTests : DatabaseTest
	{
		/// <summary>
		/// Returns the shared connection and hands back the new organisation's code and context
		/// through the out parameters.
		/// </summary>
		private SQLKeeper Setup(out long org, out Ctx ctx)
		{
			ctx = AddOrg("Seller");
			org = ctx.FirmCode;
			return Db;
		}

		[Fact]
		public void ComparisonQueryForTheDayReachesTheTaxService()
		{
			Ctx ctx = Org("seller@test");
			long gov = AddTaxService(ctx, out Ctx dps, out CertSk dpsKey);
			AddSigner(ctx, "1111111111", ZFormPartSubSys.Akcept);
			// Inserts each query form only when no row with that code exists, so a run against a
			// database that already holds them adds no duplicates.
			foreach (string charCode in new[] { "J1360101", "F1360101" })
				if (Db.Scalar<long>("SELECT COUNT(*) FROM FORMS WHERE CHARCODE = @p0", charCode) == 0)
					Db.Execute("INSERT INTO FORMS (CODE, CHARCODE, NAME, QRYTYPE) VALUES (@p0, @p1, 'Query', @p2)", Db.NextId("FORMS"), charCode, (int)RptQueryType.ReceiveUnlocked);

			// Only the for-date request is enabled, with a count of 1; the list, by-answer and
			// SMKOR requests are switched off.
			List<string> log = RunItem(ctx, LogEnum.AutoComparisonERPN, new Dictionary<string, object> { ["GovAddrBookId"] = gov.ToString(), ["SendReqForDate"] = "True",
				["CntForDate"] = "1", ["SendReqForList"] = "False", ["SendReqByAnsw"] = "False", ["SendReqSMKOR"] = "False" });

			// With a count of 1 the query is for the previous day, so the body must hold today
			// minus one day formatted as ddMMyyyy.
			Assert.Contains("<HDATE>" + DateTime.Today.AddDays(-1).ToString("ddMMyyyy") + "</HDATE>", Encoding.UTF8.GetString(ReceiveSigned(dps, dpsKey, out _, out _)), StringComparison.Ordinal);
		}
	
		[Fact]
		public void AnsweredRegistrationLimitQueryIsExported()
		{
			SQLKeeper db = Setup(out long org, out Ctx ctx);
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// A zero result means the form is missing. The insert then assigns the new code to
			// form inside its argument list.
			long form = db.Scalar<long>("SELECT CODE FROM FORMS WHERE CHARCODE = 'J1301201'");
			if (form == 0)
				db.Execute("INSERT INTO FORMS (CODE, CHARCODE, NAME) VALUES (@p0, 'J1301201', 'Limit')", form = db.NextId("FORMS"));
			long query = db.NextId("CARD"), answer = db.NextId("CARD");
			db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, FORM, CHARCODE, SENDSTT, FILENAME, DOCDATA, CREATEDATE) VALUES (@p0, 0, @p1, @p2, 'J1301201', @p3, @p4, @p5, @p6)",
				query, org, form, (int)DocSendStt.Sent, query + ".XML", System.Text.Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD/><DECLARBODY/></DECLAR>"), DateTime.Now);
			// The answer card points to the query through IDPARENT; this parent link is what the
			// test sets up to mark the query as answered.
			db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, IDPARENT, CREATEDATE) VALUES (@p0, 0, @p1, @p2, @p3)", answer, org, query, DateTime.Now);
			ObjHelper.GetGovQry.InsertQry((int)org, ZFormPart.First, DateTime.Today, DateTime.Today, DateTime.Now, null, query, query + ".XML", form);
			// The group code is a prefix of J1301201. Export is on, repeat is off, and the export
			// path is the temporary folder.
			var sett = new RegLimQrySettings(ctx) { GrpCodes = new[] { "J13012" }.ToList(), Repeat = false, Export = true, ExportPath = dir };
			var item = new AutoProcRegLimDocs();
			item.InitAfterCreate(null, sett, ctx);
			try
			{
				// The cancel check always answers false and the log callback ignores its messages.
				item.Run(s => false, (s, m) => { });

				Assert.True(File.Exists(Path.Combine(dir, query + ".XML")));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
