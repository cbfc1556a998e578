/*
 * Exercises the export side. It parses the bank's MFU426 receipt, with error names looked up in
 * the ACCERRDICT directory, and saves receipts to a folder under the file name they carry. It
 * writes exported XML into a dated folder for each document kind without overwriting, and
 * round-trips a document with sign images and attachments through an EDI container. It also builds
 * an XSD schema and field metadata from an RTF template, where only properties that appear as
 * fields in the template text are kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Document;
using Xunit;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.EDI;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Exports and tools (bank receipts, XML export, template schema, document containers).
	/// </summary>
	public class ExportTests : DatabaseTest
	{
		[Fact]
		public void ReceiptRowsAreReadWithTheResponseText()
		{
			// PROC_FILE_ERROR_CODE gives FileError, PROC_FILE_QTREC gives RowsCount and
			// RESPONSE_TEXT gives FileErrorText. Each ROWS element becomes a record error pairing
			// ROWNUM_FILE_ISH with ERROR_CODE, here row 2 with error 17.
			MFU426KvtParser kvt = MFU426KvtParser.Parse("<DECLAR><DECLARBODY><RESPONSE_TEXT>Rejected</RESPONSE_TEXT><PROC_FILE_ERROR_CODE>3</PROC_FILE_ERROR_CODE>" +
				"<ROWS><ROWNUM_FILE_ISH>2</ROWNUM_FILE_ISH><ERROR_CODE>17</ERROR_CODE></ROWS><PROC_FILE_QTREC>5</PROC_FILE_QTREC></DECLARBODY></DECLAR>");

			Assert.Equal(3, kvt.FileError);
			Assert.Equal(5, kvt.RowsCount);
			Assert.Equal("Rejected", kvt.FileErrorText);
			Assert.Equal(new[] { 2, 17 }, new[] { kvt.RecordErrors[0].RecNo, kvt.RecordErrors[0].Error });
		}

		[Fact]
		public void ReceiptWithoutTextNamesItsErrorsFromTheDirectory()
		{
			// The directory maps code 3 and code 17 to names, which ToString writes after each
			// code.
			Db.Execute("INSERT INTO ACCERRDICT (CODE, NAME) VALUES ('3', 'Bad file'), ('17', 'Bad account')");

			string text = MFU426KvtParser.Parse("<DECLAR><DECLARBODY><PROC_FILE_ERROR_CODE>3</PROC_FILE_ERROR_CODE>" +
				"<ROWS><ROWNUM_FILE_ISH>2</ROWNUM_FILE_ISH><ERROR_CODE>17</ERROR_CODE></ROWS></DECLARBODY></DECLAR>").ToString();

			// With no RESPONSE_TEXT, the first line is built from code 3 and its directory name. A
			// blank line follows, then one line per row error. When a response text is present it
			// replaces only the first line.
			Assert.Equal("Помилка: 3 Bad file\r\n\r\nЗапис №: 2, помилка: 17 Bad account\r\n", text);
			// with a response text the rows are still named from the directory
			Assert.Equal("Rejected\r\n\r\nЗапис №: 2, помилка: 17 Bad account\r\n", MFU426KvtParser.Parse("<DECLAR><DECLARBODY><RESPONSE_TEXT>Rejected</RESPONSE_TEXT>" +
				"<PROC_FILE_ERROR_CODE>3</PROC_FILE_ERROR_CODE><ROWS><ROWNUM_FILE_ISH>2</ROWNUM_FILE_ISH><ERROR_CODE>17</ERROR_CODE></ROWS></DECLARBODY></DECLAR>").ToString());
		}

		[Fact]
		public void ReceiptIsSavedUnderTheFileNameItNames()
		{
			// C_DOC_FNAME holds a full Windows path, and only its last part, MFU426_17.xml, is
			// used as the saved name.
			byte[] kvt = Encoding.UTF8.GetBytes("<DECLAR><DECLARBODY><C_DOC_FNAME>C:\\in\\MFU426_17.xml</C_DOC_FNAME></DECLARBODY></DECLAR>");

			Assert.True(NBUKvtExport.Create(AddOrg("Bank client")).Export426(kvt, Dir, null));

			Assert.Equal(kvt, File.ReadAllBytes(Path.Combine(Dir, "MFU426_17.xml")));
		}

		[Fact]
		public void ReceiptReplacesALongerFileOfTheSameName()
		{
			// A receipt naming KI012345678.xml is saved by Export993 as KI012345.678, the path
			// built on the next lines.
			byte[] kvt = Encoding.UTF8.GetBytes("<DECLAR><DECLARBODY><C_DOC_FNAME>KI012345678.xml</C_DOC_FNAME></DECLARBODY></DECLAR>");
			NBUKvtExport export = NBUKvtExport.Create(AddOrg("Bank client"));
			string file = Path.Combine(Dir, "KI012345.678");
			Assert.True(export.Export993(kvt, Dir));
			byte[] first = File.ReadAllBytes(file);
			// Ten extra bytes are appended, so a second export that only overwrote the start of
			// the file would leave them behind. The last assertion proves the file is cut back to
			// the first export's bytes.
			File.WriteAllBytes(file, first.Concat(Encoding.ASCII.GetBytes("stale tail")).ToArray());

			Assert.True(export.Export993(kvt, Dir));

			Assert.Equal(first, File.ReadAllBytes(file));
		}

		[Fact]
		public void ExportedXmlGoesToTodaysKindFolderWithoutOverwriting()
		{
			var info = new PrimaryDocInfoMin { ExpKind = PrimaryDocKind.PN };
			// The first export takes a.xml, and the second under the same name must not overwrite
			// it.
			ExportUtils.ExportXml(new byte[] { 1 }, info, Dir, "a.xml");

			string second = ExportUtils.ExportXml(new byte[] { 2 }, info, Dir, "a.xml");

			// The path is Dir, then today's date as dd.MM.yyyy, then the folder ПН for kind PN,
			// then a(1).xml, the first numbered free name.
			Assert.Equal(Path.Combine(Dir, DateTime.Today.ToString("dd.MM.yyyy"), "ПН", "a(1).xml"), second);
			Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(second));
		}

		[Fact]
		public void ContainerKeepsSignImagesAndAttachmentsUnderTheDocument()
		{
			var msg = new EDIMessage();
			var doc = new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_XML, Encoding.UTF8.GetBytes("<DECLAR/>"));
			msg.AddItem(doc);
			// Sign images and attachments are hung on the document item by its ID. The second
			// attachment has empty data to check that an empty body survives the round trip.
			msg.CreateEDIContainer(doc.ID, new[] { new SignImageInfo { Data = new byte[] { 1, 2 }, Name = "Director", Side = 1 } },
				new[] { new RtfAppendixe { FileName = "act.txt", Data = Encoding.UTF8.GetBytes("Act 17"), CadesUsed = true, CardCode = 9 },
					new RtfAppendixe { FileName = "empty.txt", Data = new byte[0], CardCode = 9 } });

			// ToBlock serialises the message and the constructor parses it back, so the assertions
			// see only what survived. The root holds exactly one item, the document, with
			// everything else nested under it.
			EDIMessage.MsgItem read = Assert.Single(new EDIMessage(msg.ToBlock()).MessageRoot.NestedItems);

			Assert.Equal("<DECLAR/>", Encoding.UTF8.GetString(read.Body));
			Assert.Equal("Director", read.NestedItems.Single(i => i.Type == EDIMessage.MsgItemType.DOC_SIGN_IMAGE).HeaderItems["SIGNERNAME"]);
			EDIMessage.MsgItem att = read.NestedItems.Single(i => i.Type == EDIMessage.MsgItemType.DOC_ATTACHMENT && i.HeaderItems["FILENAME"] == "act.txt");
			Assert.Equal(new[] { "act.txt", "Act 17" }, new[] { att.HeaderItems["FILENAME"], Encoding.UTF8.GetString(att.Body) });
			Assert.Empty(read.NestedItems.Single(i => i.Type == EDIMessage.MsgItemType.DOC_ATTACHMENT && i.HeaderItems["FILENAME"] == "empty.txt").Body);
		}

		[Fact]
		public void SchemaDescribesTheTemplateFields()
		{
			// The CLASS declares ACTNUM and NOTE, but the RTF body has a field only for ACTNUM.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\"><CLASS><PROP NAME=\"ACTNUM\" TYPE=\"String\"/><PROP NAME=\"NOTE\" TYPE=\"String\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Act {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [ACTNUM]}}\\par}]]></RTF></RTFDOCUMENT>");

			string xsd = new RTFXSDSchemaGenerator(new ZRTFTemplateImplData { CharCode = "ACT", RtfDocTmpl = doc, TmplDS = new RTFTmplDS() }, null).GenerateSchema();

			Assert.Contains("name=\"ACTNUM\"", xsd);
			// NOTE is declared but never placed in the template text, so it must not reach the
			// schema.
			Assert.DoesNotContain("NOTE", xsd);
		}

		[Fact]
		public void MetadataListsTheTemplateFieldsAndTableColumns()
		{
			// TAB1 is a table property with a WORK column, and the RTF has a table row whose cell
			// holds [WORK].
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\"><CLASS><PROP NAME=\"ACTNUM\" TYPE=\"String\"/>" +
				"<PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" EXT=\"tableid=11\"><PROP NAME=\"WORK\" TYPE=\"String\"/></PROP></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Act {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [ACTNUM]}}\\par\\trowd\\cellx3000 [WORK]\\cell\\row}]]></RTF></RTFDOCUMENT>");

			var fields = new ExportRTFMetadata(new ZRTFTemplateImplData { CharCode = "ACT", RtfDocTmpl = doc, TmplDS = new RTFTmplDS() }, null).SetPresentedFields();

			// Fields outside tables are keyed under MAIN, and table columns under their table
			// property's name.
			Assert.Equal(new[] { "ACTNUM" }, fields["MAIN"].Keys);
			Assert.Equal(new[] { "WORK" }, fields["TAB1"].Keys);
		}
	}
}
