/*
 * Stores a text file and an XML file as appendixes of a newly numbered card, then exports that
 * card's appendixes to a separate folder and checks that each file comes out under its own name
 * with unchanged text.
 */
using System.IO;
using Xunit;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Files appended to a document are stored with it and exported from it.
	/// </summary>
	public class AttachmentTests : DatabaseTest
	{
		[Fact]
		public void AppendedFileIsExportedFromTheDocument()
		{
			string outDir = Directory.CreateDirectory(Path.Combine(Dir, "out")).FullName;
			long card = Db.NextId("CARD");
			string file = Path.Combine(Dir, "act.txt");
			File.WriteAllText(file, "Act No 17 for 1000.00");
			string xml = Path.Combine(Dir, "act.xml");
			File.WriteAllText(xml, "<?xml version=\"1.0\"?><ACT NUM=\"17\"/>");

			// The helper's message becomes the assertion text, so a refused append reports why.
			Assert.True(PDAppendixHelper.AddAppendixFiles(new[] { file, xml }, card, 1, out string mess, false), mess);
			PDAppendixHelper.ExportAppendixes(outDir, card, out mess);

			Assert.Equal("Act No 17 for 1000.00", File.ReadAllText(Path.Combine(outDir, "act.txt")));
			Assert.Equal("<?xml version=\"1.0\"?><ACT NUM=\"17\"/>", File.ReadAllText(Path.Combine(outDir, "act.xml")));
		}
	}
}
