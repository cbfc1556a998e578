using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace ZvitInterface.CustomImport.Quavilor
{
	/// <summary>
	/// The part of an ERP exchange file (an IDoc XML document) that the import needs to link
	/// documents: the document number, its positions and, for each position, the document number
	/// and position it refers to. Newer documents sort first.
	/// </summary>
	public abstract class QuavilorLightDoc : IComparable<QuavilorLightDoc>
	{
		protected QuavilorLightDoc(string fileName, bool isArchived)
		{
			FileName = fileName;
			IsArchived = isArchived;
			PosList = new List<string>();
			PosNumList = new Dictionary<string, string[]>();
			try
			{
				var xml = new XmlDocument();
				xml.Load(fileName);
				Date = ReadDate(xml);
				Load(xml);
				RepositoryReady = !string.IsNullOrEmpty(Num);
			}
			catch (Exception ex) when (ex is XmlException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
			{
				RepositoryReady = false;
			}
		}

		public string FileName { get; set; }
		public bool IsArchived { get; set; }
		/// <summary>The document number.</summary>
		public string Num { get; protected set; }
		/// <summary>When the file was created by the ERP system.</summary>
		public DateTime Date { get; private set; }
		/// <summary>Position numbers of the document.</summary>
		public List<string> PosList { get; }
		/// <summary>Position number -> { referred document number, referred position }.</summary>
		public Dictionary<string, string[]> PosNumList { get; }
		/// <summary>The file was read and has a document number.</summary>
		public bool RepositoryReady { get; private set; }

		protected abstract void Load(XmlDocument xml);

		/// <summary>
		/// Reads the number (header segment E1EDK01/BELNR) and the positions (E1EDP01/POSEX) with
		/// their references (E1EDP02: BELNR, ZEILE) of an order or invoice document.
		/// </summary>
		protected void LoadOrderLike(XmlDocument xml)
		{
			Num = Text(xml.SelectSingleNode("//E1EDK01/BELNR"));
			foreach (XmlNode pos in xml.SelectNodes("//E1EDP01"))
			{
				string posNum = Text(pos.SelectSingleNode("POSEX"));
				if (string.IsNullOrEmpty(posNum))
					continue;
				PosList.Add(posNum);
				XmlNode reference = pos.SelectSingleNode("E1EDP02[BELNR]");
				string refNum = Text(reference?.SelectSingleNode("BELNR"));
				if (!string.IsNullOrEmpty(refNum) && !PosNumList.ContainsKey(posNum))
					PosNumList.Add(posNum, new[] { refNum, Text(reference.SelectSingleNode("ZEILE")) });
			}
		}

		protected static string Text(XmlNode node)
		{
			return node?.InnerText.Trim();
		}

		private static DateTime ReadDate(XmlDocument xml)
		{
			string date = Text(xml.SelectSingleNode("//EDI_DC40/CREDAT"));
			string time = Text(xml.SelectSingleNode("//EDI_DC40/CRETIM")) ?? "000000";
			DateTime.TryParseExact(date + time, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result);
			return result;
		}

		public int CompareTo(QuavilorLightDoc other)
		{
			if (other == null)
				return -1;
			int byDate = other.Date.CompareTo(Date);
			return byDate != 0 ? byDate : string.Compare(FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
