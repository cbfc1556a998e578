// Part of the report renderer stand-in (also compiled into the DevExpress stand-in): gives PDFsharp a TrueType font of this machine (it finds
// none by itself outside Windows) when no font resolver is set yet.
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace DMF.DocEngine
{
	internal static class PdfFonts
	{
		public const string Family = "Sans";
		private static readonly object _Lock = new object();

		public static void Init()
		{
			lock (_Lock)
			{
				if (GlobalFontSettings.FontResolver == null)
				{
					GlobalFontSettings.FontResolver = new Resolver();
				}
			}
		}

		private class Resolver : IFontResolver
		{
			private static readonly string[] Candidates =
			{
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
				"/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
				"/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf"
			};

			private byte[] _Font;

			public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
			{
				return new FontResolverInfo(Family);
			}

			public byte[] GetFont(string faceName)
			{
				if (_Font == null)
				{
					string path = Candidates.FirstOrDefault(File.Exists)
						?? (Directory.Exists("/usr/share/fonts") ? Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).FirstOrDefault() : null);
					if (path == null)
					{
						throw new FileNotFoundException("No TrueType font found for PDF text.");
					}
					_Font = File.ReadAllBytes(path);
				}
				return _Font;
			}
		}
	}
}
