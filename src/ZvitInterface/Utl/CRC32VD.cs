namespace ZvitInterface.Utl
{
	using System.Text;
	using System.Xml;
	using DMF.Document;

	/// <summary>
	/// CRC-32 (IEEE 802.3, reflected, polynomial 0xEDB88320) check sums.
	/// </summary>
	public static class CRC32VD
	{
		static readonly uint[] Table = MakeTable();

		/// <summary>The check sum of a document's data: the CRC-32 of its XML form in UTF-8.</summary>
		public static decimal ComputeDocumentCheckSum(VisualDocument document)
		{
			XmlDocument xml = new XmlDocument();
			XmlElement root = xml.CreateElement("DOCUMENT");
			xml.AppendChild(root);
			document.WriteXml(root);
			return Compute(Encoding.UTF8.GetBytes(root.OuterXml));
		}

		public static uint Compute(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
				crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			return ~crc;
		}

		static uint[] MakeTable()
		{
			uint[] table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				table[i] = c;
			}
			return table;
		}
	}
}
