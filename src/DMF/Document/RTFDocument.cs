using System;
using System.Collections.Generic;
using System.Xml;
using DMF.Document.MetaInfo;
using DMF.Document.Script;

namespace DMF.Document
{
	/// <summary>
	/// A document whose layout is RTF text. A template is kept as one XML text (the "binary RTF
	/// string"): the class, attributes, script, RTF layout and, when filled, the values.
	/// </summary>
	[Serializable]
	public class RTFDocument : VisualDocument
	{
		private RTFReport _RTFReport = new RTFReport();

		public RTFReport RTFReport
		{
			get { return _RTFReport; }
			set { _RTFReport = value ?? new RTFReport(); }
		}

		/// <summary>The template asks for a time stamp and OCSP answer in its signatures.</summary>
		public bool TSPOCSP
		{
			get { return GetAttribute("doc_tspocsp") == "1"; }
		}

		/// <summary>Names of the EDRPOU fields of the exchange sides: the firm first, then the counterparties.</summary>
		public List<string> ExchangeSidesEDRPOU
		{
			get { return SideFields("doc_sides_edrpou", "FIRM_EDRPOU", "SIDE_EDRPOU_K"); }
		}

		/// <summary>Names of the department fields, side by side with ExchangeSidesEDRPOU.</summary>
		public List<string> ExchangeSidesDEPT
		{
			get
			{
				string given = GetAttribute("doc_sides_dept");
				return string.IsNullOrEmpty(given) ? ExchangeSidesEDRPOU.ConvertAll(n => n.Replace("EDRPOU", "DEPT"))
					: new List<string>(given.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		/// <summary>The signature numbers the receiving side puts on the document, in order.</summary>
		public Queue<int> SignQueueListReciever
		{
			get
			{
				var queue = new Queue<int>();
				foreach (string s in (GetAttribute("doc_signqueue_rcv") ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					queue.Enqueue(int.Parse(s.Trim()));
				}
				return queue;
			}
		}

		private List<string> SideFields(string attribute, string firmField, string sidePrefix)
		{
			var list = new List<string>();
			string given = GetAttribute(attribute);
			if (!string.IsNullOrEmpty(given))
			{
				list.AddRange(given.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
				return list;
			}
			if (FieldExists(firmField))
			{
				list.Add(firmField);
			}
			foreach (PropertyInfo p in Properties)
			{
				if (!p.IsTable && p.Name.StartsWith(sidePrefix, StringComparison.OrdinalIgnoreCase))
				{
					list.Add(p.Name);
				}
			}
			return list;
		}

		public static RTFDocument FromBinaryRTFString(string data)
		{
			var xml = new XmlDocument();
			xml.LoadXml(data);
			XmlElement root = xml.DocumentElement;
			var doc = new RTFDocument();
			doc.Name = root.GetAttribute("NAME");
			doc.Report.CharCode = root.GetAttribute("CHARCODE");
			foreach (XmlElement a in root.SelectNodes("ATTRIBUTES/ATTR"))
			{
				doc.SetAttribute(a.GetAttribute("NAME"), a.GetAttribute("VALUE"));
			}
			var cls = new ClassInfo { Name = doc.Name };
			XmlElement clsNode = root["CLASS"];
			if (clsNode != null)
			{
				cls.ReadXml(clsNode);
			}
			doc.Class = cls;
			XmlElement script = root["SCRIPT"];
			if (script != null)
			{
				doc.Script = new VBDocumentScript(script.InnerText);
			}
			XmlElement rtf = root["RTF"];
			doc.RTFReport.RTFShema = rtf == null ? string.Empty : rtf.InnerText;
			XmlElement values = root["DOCUMENT"];
			if (values != null)
			{
				doc.ReadXml(values);
			}
			return doc;
		}

		public string ToBinaryString()
		{
			var xml = new XmlDocument();
			XmlElement root = xml.CreateElement("RTFDOCUMENT");
			xml.AppendChild(root);
			root.SetAttribute("NAME", Name ?? string.Empty);
			root.SetAttribute("CHARCODE", Report.CharCode ?? string.Empty);
			XmlElement attrs = xml.CreateElement("ATTRIBUTES");
			root.AppendChild(attrs);
			foreach (KeyValuePair<string, string> a in Attributes)
			{
				XmlElement el = xml.CreateElement("ATTR");
				el.SetAttribute("NAME", a.Key);
				el.SetAttribute("VALUE", a.Value);
				attrs.AppendChild(el);
			}
			XmlElement cls = xml.CreateElement("CLASS");
			root.AppendChild(cls);
			Class.WriteXml(cls);
			VBDocumentScript vb = Script as VBDocumentScript;
			if (vb != null)
			{
				root.AppendChild(xml.CreateElement("SCRIPT")).AppendChild(xml.CreateCDataSection(vb.VBScript));
			}
			root.AppendChild(xml.CreateElement("RTF")).AppendChild(xml.CreateCDataSection(RTFReport.RTFShema ?? string.Empty));
			XmlElement values = xml.CreateElement("DOCUMENT");
			root.AppendChild(values);
			WriteXml(values);
			return root.OuterXml;
		}
	}
}
