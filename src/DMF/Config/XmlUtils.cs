/*
 * Readers created here take their settings from SafeSettings, and documents get a null
 * XmlResolver. The overloads differ only in where the XML comes from (bytes, stream, file, text
 * reader or string), and each of them loads through a reader.
 */
using System.IO;
using System.Xml;

namespace DMF.Config
{
	/// <summary>
	/// Loads XML without fetching external resources and with DTDs ignored.
	/// </summary>
	public static class XmlUtils
	{
		private static XmlReaderSettings SafeSettings(XmlReaderSettings settings = null)
		{
			// A caller's settings are cloned, so the object passed in stays unchanged; only DTD
			// handling and the resolver are overridden.
			XmlReaderSettings s = settings != null ? settings.Clone() : new XmlReaderSettings();
			s.DtdProcessing = DtdProcessing.Ignore;
			s.XmlResolver = null;
			return s;
		}

		public static XmlReader CreateReader(Stream stream)
		{
			return XmlReader.Create(stream, SafeSettings());
		}

		public static XmlReader CreateReader(Stream stream, XmlReaderSettings settings)
		{
			return XmlReader.Create(stream, SafeSettings(settings));
		}

		public static XmlDocument Load(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
				return Load(ms);
		}

		public static XmlDocument Load(Stream stream)
		{
			XmlDocument doc = new XmlDocument();
			Load(doc, stream);
			return doc;
		}

		public static XmlDocument Load(XmlReader reader)
		{
			XmlDocument doc = NewDocument();
			// The caller's reader is used as it is, so its own settings decide how it reads.
			doc.Load(reader);
			return doc;
		}

		public static void Load(XmlDocument doc, string fileName)
		{
			// The file stream and the reader are disposed when loading ends, even on a parse
			// error.
			using (FileStream fs = File.OpenRead(fileName))
				Load(doc, fs);
		}

		public static void Load(XmlDocument doc, Stream stream)
		{
			doc.XmlResolver = null;
			using (XmlReader reader = CreateReader(stream))
				doc.Load(reader);
		}

		public static void Load(XmlDocument doc, TextReader textReader)
		{
			doc.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(textReader, SafeSettings()))
				doc.Load(reader);
		}

		public static void LoadXml(XmlDocument doc, string xml)
		{
			using (StringReader sr = new StringReader(xml))
				Load(doc, sr);
		}

		private static XmlDocument NewDocument()
		{
			return new XmlDocument { XmlResolver = null };
		}
	}
}
