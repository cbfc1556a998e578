/*
 * Tests for the incoming-documents automatic-processing item. Each test builds a received act or a
 * tax invoice for a test organisation and runs the item with export or auto-accept settings. It
 * then checks the files written to a folder, the DBF packed in a ZIP, the card's export date and
 * status, or the processing log. The shared ExportReceived and Received helpers create the card
 * directly in the database and mark it received before the item runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using ZvitInterface;
using DMF.Config;
using DMF.Document;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;
using ZvitInterface.Mail;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Received primary documents are exported to the configured folder and approved.
	/// </summary>
	public class IncomingTests : DatabaseTest
	{
		/// <summary>A received document; runs the item exporting it in the format given into the folder "out".</summary>
		private long ExportReceived(Ctx ctx, string format, out string outDir)
		{
			// The card is created first so that it exists, marked received, when the item scans
			// for documents.
			long card = Received(ctx);
			outDir = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;
			// DocTypes is limited to sdocTypeRecallAgrDoc, the same type Received imports the act
			// with, so the item selects exactly this card.
			RunItem(ctx, LogEnum.AP_INCOMING, new Dictionary<string, object> { ["Export"] = "True", ["ExportPath"] = outDir, ["ExportType"] = format,
				["DocTypes"] = ((int)SDoc.sdocTypeRecallAgrDoc).ToString() });
			return card;
		}

		/// <summary>A received act (number A-17) of the partner given, named Продавець.</summary>
		private long Received(Ctx ctx, string partner = "12345678")
		{
			// The template declares NUM and FIRM_EDRPOU, the two properties set below; the partner
			// code later shows up in the DBF export.
			const string act = "<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"ACT\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/><PROP NAME=\"FIRM_EDRPOU\" TYPE=\"String\" INDEX=\"2\"/></CLASS><RTF><![CDATA[{\\rtf1 Act}]]></RTF></RTFDOCUMENT>";
			RTFDocument doc = RTFDocument.FromBinaryRTFString(act);
			doc.SetValue("NUM", "A-17");
			doc.SetValue("FIRM_EDRPOU", partner);
			long card = ObjHelper.GetRTFs.ImportRTFDocument(new RTFDocCrtParam { IDOrg = ctx.FirmCode, CrtUserId = ctx.IdUser, CharCode = "ACT" }, act, doc.ToBinaryString(), "Act", 0,
				(short)SDoc.sdocTypeRecallAgrDoc, 0, false, null).FCardCode;
			// The import alone does not make the card a received one: SENDSTT, the partner code
			// and the partner name are written here so the incoming item treats it as a partner's
			// document.
			Db.Execute("UPDATE CARD SET SENDSTT = @p1, PEDRPOU = @p2, PNAME = 'Продавець' WHERE CODE = @p0", card, (int)DocSendStt.Received, partner);
			return card;
		}

		[Fact]
		public void ReceivedDocumentIsExportedToFolder()
		{
			long card = ExportReceived(AddOrg("Buyer"), "2", out string outDir);

			// The documents' portable XML and their PDF beside it; the document is marked exported.
			Assert.Equal(new[] { ".PDF", ".XML" }, Directory.GetFiles(outDir).Select(f => Path.GetExtension(f).ToUpperInvariant()).OrderBy(e => e));
			Assert.NotNull(Db.Scalar<DateTime?>("SELECT EXPORTDATE FROM CARD WHERE CODE = @p0", card));
		}

		[Fact]
		public void ReceivedDocumentIsExportedToFolderAsDbf()
		{
			Ctx ctx = AddOrg("Buyer");
			long card = ExportReceived(ctx, "0", out string outDir);

			string zip = Directory.GetFiles(outDir).Single();
			// The ZIP name joins the organisation's code, a double underscore, today's date as
			// yyyyMMdd, an underscore and the card code.
			Assert.Equal(ctx.FirmEDRPOU + "__" + DateTime.Today.ToString("yyyyMMdd") + "_" + card + ".ZIP", Path.GetFileName(zip));
			byte[] dbf;
			using (var z = new ZipFile(zip))
			using (var ms = new MemoryStream())
			{
				z.GetInputStream(z[0]).CopyTo(ms);
				dbf = ms.ToArray();
			}
			// Bytes 4 to 7 of a DBF header hold the record count, so the single received act gives
			// one row.
			Assert.Equal(1, BitConverter.ToInt32(dbf, 4));
			string text = Encoding.GetEncoding(866).GetString(dbf);
			Assert.Contains("A-17", text);
			// The partner code sits in a fixed-width field padded with spaces, so the name
			// Продавець follows after four spaces.
			Assert.Contains("12345678    Продавець", text);
		}

		[Fact]
		public void ReceivedDocumentIsApproved()
		{
			// The sdo_server setting is pointed at a fresh folder under the test directory, used
			// by the approval run.
			DMFEnvironment.CurrEnvironment["sdo_server"] = Directory.CreateDirectory(Path.Combine(Dir, "sdo")).FullName;
			Ctx seller = Org("seller@test"), buyer = Org("buyer@test");
			AddSigningKey(seller, "1111111111");
			// The buyer gets one signer for all documents and one for the DocFlow set, and the
			// seller gets a signing key; the approval is then checked by the card reaching
			// Approved.
			AddSigner(buyer, "2222222222", ZFormPartSubSys.All);
			AddSigner(buyer, "3333333333", ZFormPartSubSys.DocFlow);
			AddPartnerAddress(buyer, seller, "seller@test");
			long card = Received(buyer, seller.FirmEDRPOU);

			RunItem(buyer, LogEnum.AP_INCOMING, new Dictionary<string, object> { ["AutoAccept"] = "True" });

			Assert.Equal((int)DocSendStt.Approved, Db.Scalar<int>("SELECT SENDSTT FROM CARD WHERE CODE = @p0", card));
		}

		/// <summary>A received invoice whose delivery receipt came from the tax service is exported as one that went through it.</summary>
		[Fact]
		public void InvoiceDeliveredToTaxServiceIsExported()
		{
			Ctx ctx = AddOrg("Buyer");
			ImportingFile imported = ImportInvoices(ctx, ctx.FirmEDRPOU, "7").Single();
			string name = Path.GetFileName(imported.FileName);
			// Journal operation on the invoice card, named after the imported file; the header's
			// DPAAttachmentFN below carries the same name.
			ObjHelper.GetReps.AddCardJournalOperWithSendStt(imported.ImpItems[0].pImpFilesCardCode, name, OperFileType.MailFile, DocSendStt.Received, null, null);
			var header = new MailHeader { HdrStType = MailHeader.StType.GOVQuery };
			header.SetValue(MailHeader.HeaderKeys.GovAttachmentFN, "26500" + ctx.FirmEDRPOU + "0J1201010100000000703202426500.XML");
			header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, name);
			header.SetValue(MailHeader.HeaderKeys.Dpa_Value, "1");
			header.SetValue(MailHeader.HeaderKeys.SrcName, ctx.FirmEDRPOU);
			byte[] receipt = Encoding.GetEncoding(1251).GetBytes("Документ доставлений до Державної податкової служби України " + DateTime.Today.ToString("dd.MM.yyyy") + " в 10:15:00");
			var filters = new IncomingMailFilters(ctx);
			var prt = new MailRcvPrt();
			filters.BeginProcess(prt);
			Assert.Equal(0, filters.ProcessMessage(null, "J1201010.KVT", ExchangeMsgWay.Postamt, header, receipt, receipt, prt, Transport(ctx), null));
			// The receipt is processed first, so the invoice's journal already has the tax
			// service's delivery before the export runs.
			string outDir = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;

			List<string> log = RunItem(ctx, LogEnum.AP_INCOMING, new Dictionary<string, object> { ["Export"] = "True", ["ExportERPN"] = "True", ["ExportPath"] = outDir,
				["ExportType"] = "1", ["DocTypes"] = ((int)SDoc.Nalog_Nakl).ToString() });

			// the tax service's format (XML) of the documents that went through it
			Assert.Equal(".XML", Path.GetExtension(Directory.GetFiles(outDir).Single()), true);
			// The log count confirms the invoice was among the documents chosen for export.
			Assert.Contains(log, l => l.Contains("Для експорту призначено 1 документів"));
		}
	}
}
