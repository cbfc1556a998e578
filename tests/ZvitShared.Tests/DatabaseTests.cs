using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using DMF.Transport;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A document's life in the database: the import job stores tax invoices through IReps,
	/// whose send status and journal are then changed and read back.
	/// </summary>
	public class DatabaseTests : DatabaseTest
	{
		private readonly string _Edrpou = new Random().Next(10000000, 99999999).ToString();
		private readonly Ctx _Ctx;

		public DatabaseTests()
		{
			_Ctx = AddOrg("Seller", _Edrpou);
		}

		/// <summary>The -d option: the connect offers the databases of the configured server, the configured one first, and connects to the one
		/// named; a name the server does not hold fails.</summary>
		[Fact]
		public void ConnectTakesTheNamedDatabase()
		{
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			List<string> names = connect.Connections.Select(c => c.Name).ToList();

			Assert.Equal(new SQLKeeper(SQLKeeper.ConfiguredConnection).Database, names[0]);
			Assert.Contains("postgres", names);
			Assert.ThrowsAny<Exception>(() => connect.Connect(new ConnectionInfo { Name = "no_such_database_" + _Edrpou }));
		}

		/// <summary>The -d option: the databases are offered when the configured one is absent (a program of its own, its db_connection naming none).</summary>
		[Fact]
		public void DatabasesAreOfferedWithTheConfiguredOneAbsent()
		{
			AppDomain program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				program.DoCallBack(ListWithTheConfiguredDatabaseAbsent);
				Assert.Contains(Db.Database, (string[])program.GetData("names"));
			}
			finally
			{
				AppDomain.Unload(program);
			}
		}

		private static void ListWithTheConfiguredDatabaseAbsent()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["db_connection"] = SQLKeeper.ConfiguredConnection + "_absent";
			AppDomain.CurrentDomain.SetData("names", DMFEnvironment.GetObject<IStartupConnect>().Connections.Select(c => c.Name).ToArray());
		}

		[Fact]
		public void ImportedInvoiceIsFoundAndKeepsStatusAndJournal()
		{
			ZDocImpItem item = ImportInvoices(_Ctx, _Edrpou, "17")[0].ImpItems[0];
			IReps reps = ObjHelper.GetReps;

			long card = reps.GetCardCodeByFileName(Path.Combine(Dir, _Edrpou + "_0.xml"));
			Assert.Equal(DocImpCancelled.FILE_IMPORT_OK, item.pImpFilesCancelled);
			Assert.Equal(item.pImpFilesCardCode, card);
			Assert.Equal(card, reps.GetDocumentById(item.DocId, _Ctx.FirmCode, DocMoveType.None));
			Assert.Equal("J1201010", reps.GetCHARCODEByFormCode(reps.GetFormCodeByCardCode(card)));
			Assert.Equal(new DateTime(2024, 3, 1), reps.GetCardData(card, false)[0].PERDATE);

			reps.AddCardJournalOperWithSendStt(card, _Edrpou + "_0.p7s", OperFileType.Packet, DocSendStt.Sent, "to the buyer", null, operator_name: _Ctx.UserLogin);
			Assert.Equal(DocSendStt.Sent, reps.GetDocSTT(card));
			var journal = reps.GetCardJournalWithoutDataLite(card);
			Assert.Equal(new[] { (int)DocSendStt.Created, (int)DocSendStt.Sent }, journal.Select(r => (int)r.OPERTYPE));
			Assert.Equal("operator", journal[1].USERNAME);
		}

		[Fact]
		public void SecondInvoiceWithSameNumberIsDuplicate()
		{
			var files = ImportInvoices(_Ctx, _Edrpou, "18", "18");

			Assert.Equal(DocImpCancelled.Dublicate, files[1].ImpItems[0].pImpFilesCancelled);
			Assert.Equal(files[0].ImpItems[0].pImpFilesCardCode, files[1].ImpItems[0].pExistingCardCode);
		}

		[Fact]
		public void InvoiceOfAnotherOrganisationIsRefused()
		{
			ZDocImpItem item = ImportInvoices(_Ctx, "11111111", "19")[0].ImpItems[0];

			Assert.Equal(DocImpCancelled.FILE_WRONG_FIRM_CODE, item.pImpFilesCancelled);
			Assert.Equal(0, ObjHelper.GetReps.GetCardCodeByFileName(Path.Combine(Dir, _Edrpou + "_0.xml")));
		}
	}
}
