using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J1 and a document's life in the database: the import job stores tax invoices through IReps,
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

		private List<ImportingFile> Import(string tin, params string[] numbers)
		{
			var files = numbers.Select((num, i) =>
			{
				string file = Path.Combine(Dir, _Edrpou + "_" + i + ".xml");
				File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + tin +
					"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER><PERIOD_MONTH>3</PERIOD_MONTH>" +
					"<PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>" + num +
					"</HNUM><HNAMEBUY>Buyer</HNAMEBUY><HTINSEL>" + tin + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
				return file;
			}).ToList();
			return new Import(new BackgroundImpParams(_Ctx) { CheckForDuplNakl = true }).DoImport(files);
		}

		[Fact]
		public void ImportedInvoiceIsFoundAndKeepsStatusAndJournal()
		{
			ZDocImpItem item = Import(_Edrpou, "17")[0].ImpItems[0];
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
			var files = Import(_Edrpou, "18", "18");

			Assert.Equal(DocImpCancelled.Dublicate, files[1].ImpItems[0].pImpFilesCancelled);
			Assert.Equal(files[0].ImpItems[0].pImpFilesCardCode, files[1].ImpItems[0].pExistingCardCode);
		}

		[Fact]
		public void InvoiceOfAnotherOrganisationIsRefused()
		{
			ZDocImpItem item = Import("11111111", "19")[0].ImpItems[0];

			Assert.Equal(DocImpCancelled.FILE_WRONG_FIRM_CODE, item.pImpFilesCancelled);
			Assert.Equal(0, ObjHelper.GetReps.GetCardCodeByFileName(Path.Combine(Dir, _Edrpou + "_0.xml")));
		}
	}
}
