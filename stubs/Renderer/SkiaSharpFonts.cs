// Part of the report renderer stand-in: the font set the renderer draws with. The stand-in
// draws every text in one sans-serif font (PdfFonts), so it carries nothing.
namespace DMF.DocEngine
{
	public class SkiaSharpFonts
	{
	}
}
