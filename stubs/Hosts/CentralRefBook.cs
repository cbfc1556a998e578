// Stand-in for the central reference book of partners and the register of VAT payers, both asked through the
// special operator's server (SpecOpServer.TransBlock answers their queries with this class). Its state is a
// folder (setting "central_refbook", shared by the organisations) with one file an organisation (its EDRPOU and
// department): the cards of its data (CARD, as ZvitServer.Partner writes them), each in force from its DATEFROM;
// a card may hold the organisation's registration as a VAT payer (VATBEG, VATEND). A query on a partner the book
// has no card of adds the card the asking program sends of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocFlowPublic;
using ZvitInterface.Mail;

namespace Hosts
{
	public static class CentralRefBook
	{
		static string Folder => HostFolders.Get("central_refbook", "CentralRefBook");

		/// <summary>The answer (a transport header back to the asker, then the XML) to a query of the book
		/// (DOC_TYPE_EDK_QUERY: each partner's cards) or of the register (DOC_TYPE_VATREG_QUERY).</summary>
		public static byte[] Answer(TTransHd hd, byte[] body)
		{
			XElement query = XElement.Parse(Encoding.UTF8.GetString(body));
			XElement answer = hd.DOC_TYPE == DocFlowCore.DOC_TYPE_EDK_QUERY
				? new XElement("EDK", query.Elements("P").Select(Partner).ToList())
				: new XElement("VAT", query.Elements("R").SelectMany(Payer).ToList());
			byte[] head = new TTransHd { DOC_TYPE = hd.DOC_TYPE, FILENAME = hd.FILENAME, EDRPOU = hd.RCV_EDRPOU, RCV_EDRPOU = hd.EDRPOU, RCV_DEPT = hd.DEPT }.MakeBlock();
			return head.Concat(Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting))).ToArray();
		}

		/// <summary>The partner's cards, found by EDRPOU and department, else by tax number.</summary>
		static XElement Partner(XElement p)
		{
			string edrpou = (string)p.Attribute("EDRPOU") ?? "", ipn = (string)p.Attribute("IPN") ?? "";
			string file = edrpou != "" ? Path.Combine(Folder, HostFolders.Org(edrpou, (string)p.Attribute("DEPT")) + ".xml")
				: ipn == "" ? null : Files().FirstOrDefault(f => Cards(f).Any(c => (string)c.Attribute("IPN") == ipn));
			var res = new XElement("P", p.Attributes());
			List<XElement> cards = file == null ? new List<XElement>() : Cards(file);
			if (cards.Count == 0 && file != null && p.Element("CARD") != null)
			{
				cards.Add(new XElement(p.Element("CARD")));
				new XElement("CARDS", cards).Save(file);
				res.Add(new XAttribute("ADDED", 1));
			}
			res.Add(cards);
			return res;
		}

		/// <summary>The VAT payers the register row asks for (by EDRPOU, else by tax number), from their newest cards.</summary>
		static IEnumerable<XElement> Payer(XElement r)
		{
			string edrpou = (string)r.Attribute("EDRPOU") ?? "", inn = (string)r.Attribute("INN") ?? "";
			foreach (string f in Files())
			{
				XElement c = Cards(f).OrderBy(x => (string)x.Attribute("DATEFROM")).LastOrDefault();
				if (c == null || c.Attribute("VATBEG") == null || (edrpou != "" ? (string)c.Attribute("EDRPOU") != edrpou : inn == "" || (string)c.Attribute("IPN") != inn))
					continue;
				yield return new XElement("R", new XAttribute("EDRPOU", (string)c.Attribute("EDRPOU") ?? ""), new XAttribute("INN", (string)c.Attribute("IPN") ?? ""),
					new XAttribute("NAME", c.Elements("F").FirstOrDefault(x => (string)x.Attribute("N") == "Name")?.Value ?? ""),
					new XAttribute("DTBEG", (string)c.Attribute("VATBEG")), new XAttribute("DTEND", (string)c.Attribute("VATEND") ?? ""));
			}
		}

		static string[] Files() => Directory.GetFiles(Folder, "*.xml");

		static List<XElement> Cards(string file) => File.Exists(file) ? XElement.Load(file).Elements("CARD").ToList() : new List<XElement>();
	}
}
