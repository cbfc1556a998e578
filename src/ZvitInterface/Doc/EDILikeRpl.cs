/*
 * Builds and reads a small XML receipt. ToArray writes each non-null property as a child element
 * of an RPL root, encoded in Windows-1251. Load reads such a document back into the same
 * properties. A property that was null is left out on writing and comes back null on reading. The
 * creation date is written and parsed through one fixed text format.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ZvitInterface.Doc
{
	/// <summary>
	/// A receipt (reply) on a document in the EDI-like exchange: which file it answers, the status
	/// letter (A accepted, R rejected, D delivered, ...) and the message text, as an XML document.
	/// </summary>
	public class EDILikeRpl
	{
		private const string RootName = "RPL";
		private const string DateFormat = "yyyyMMddHHmmss";
		private static readonly Encoding XmlEncoding = Encoding.GetEncoding(1251);

		public string FileName { get; set; }
		public string Status { get; set; }
		public string RplMessage { get; set; }
		public string OutId { get; set; }
		public DateTime? CreateDate { get; set; }
		public string Charcode { get; set; }
		public string Num { get; set; }

		public byte[] ToArray()
		{
			using (var ms = new MemoryStream())
			{
				var settings = new XmlWriterSettings { Encoding = XmlEncoding, Indent = true };
				// The bytes are read only after this using block has disposed the writer, which
				// flushes its buffered XML into the stream.
				using (XmlWriter writer = XmlWriter.Create(ms, settings))
				{
					writer.WriteStartDocument();
					writer.WriteStartElement(RootName);
					WriteValue(writer, "FILENAME", FileName);
					WriteValue(writer, "STATUS", Status);
					WriteValue(writer, "RPLMESSAGE", RplMessage);
					WriteValue(writer, "OUTID", OutId);
					// Fractions of a second and the DateTime Kind are not written, so Load gives
					// back whole seconds with Kind Unspecified.
					WriteValue(writer, "CREATEDATE", CreateDate?.ToString(DateFormat, CultureInfo.InvariantCulture));
					WriteValue(writer, "CHARCODE", Charcode);
					WriteValue(writer, "NUM", Num);
					writer.WriteEndElement();
					writer.WriteEndDocument();
				}
				return ms.ToArray();
			}
		}

		/// <summary>Reads a receipt made by ToArray; false when the data is not one.</summary>
		public bool Load(byte[] data)
		{
			if (data == null || data.Length == 0)
				return false;
			var doc = new XmlDocument();
			try
			{
				using (var ms = new MemoryStream(data))
					doc.Load(ms);
			}
			catch (XmlException)
			{
				// Malformed XML gives false instead of throwing.
				return false;
			}
			XmlElement root = doc.DocumentElement;
			// The root name must match exactly, with case counting. A well-formed document with
			// another root is rejected before any property changes.
			if (root == null || root.Name != RootName)
				return false;
			FileName = ReadValue(root, "FILENAME");
			Status = ReadValue(root, "STATUS");
			RplMessage = ReadValue(root, "RPLMESSAGE");
			OutId = ReadValue(root, "OUTID");
			Charcode = ReadValue(root, "CHARCODE");
			Num = ReadValue(root, "NUM");
			string date = ReadValue(root, "CREATEDATE");
			// An absent or unparsable CREATEDATE sets CreateDate to null and does not fail the
			// load.
			CreateDate = DateTime.TryParseExact(date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime created)
				? created
				: (DateTime?)null;
			return true;
		}

		private static void WriteValue(XmlWriter writer, string name, string value)
		{
			if (value != null)
				writer.WriteElementString(name, value);
		}

		private static string ReadValue(XmlElement root, string name)
		{
			// The indexer finds the first direct child element with that name. An absent element
			// gives null, and a duplicate element after the first is ignored.
			return root[name]?.InnerText;
		}
	}
}
