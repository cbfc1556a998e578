using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DMF.Config;
using DocFlowPublic;
using ZvitInterface;
using ZvitInterface.Mail;

namespace ZvitServer
{
	/// <summary>
	/// Synchronisation with the central reference book of partners (asked through the special operator): the book
	/// answers each partner with its cards (P, CARD elements), the newest first, each in force from its DATEFROM.
	/// </summary>
	public partial class Partner
	{
		/// <summary>
		/// Asks the central reference book for the partners' cards: each found gets them (UpdatedRecords, newest
		/// first) with the date of its data; a partner the book has none of gets the sync status Error. A partner
		/// not in the book yet whose data the organisation altered is sent along for the book to add (IsAdding).
		/// The result is noted on the stored partners; with <paramref name="edkPriority"/> the book's data replaces
		/// theirs.
		/// </summary>
		public (PartnerSyncResult, PartnerInfo[]) SyncWithCentralRefBook(string sdoAddr, string sdoCertInn, long firmCode, string edrpou, string dept, string prgVer, long idUser, Guid sessionId, bool withCerts, bool edkPriority, ref PartnerInfo[] partners)
		{
			var query = new XElement("EDKQRY", partners.Select(p => new XElement("P", new XAttribute("EDRPOU", p.EDRPOU ?? ""), new XAttribute("DEPT", p.Dept ?? ""),
				new XAttribute("IPN", p.IPN ?? ""), p.Altered && p.DateFrom == null ? ToCard(p, DateTime.Today) : null)));
			var hd = new TTransHd { DOC_TYPE = DocFlowCore.DOC_TYPE_EDK_QUERY, FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML", EDRPOU = edrpou, DEPT = dept,
				RCV_EDRPOU = sdoCertInn, SDO_EDRPOU = sdoCertInn, PRG_VER = prgVer };
			XElement answer = SpecOpQuery.Ask(idUser, sdoAddr, hd, query);
			if (answer == null)
				return (PartnerSyncResult.ConnectionError, partners);
			List<XElement> found = answer.Elements("P").ToList();
			if (found.Count != partners.Length)
				return (PartnerSyncResult.Error, partners);
			for (int i = 0; i < partners.Length; i++)
				Apply(partners[i], found[i], edkPriority);
			return (PartnerSyncResult.Ok, partners);
		}

		/// <summary>
		/// An answer of the central reference book received later (by mail): the cards of the organisation's own
		/// go to its history, those of its partners to the stored partners (their data too with <paramref name="updateAll"/>).
		/// </summary>
		public PartnerSyncResult ProcessPartnerInfoResponse(long firmCode, string edrpou, string dept, byte[] response, bool updateAll)
		{
			XElement answer = SpecOpQuery.Parse(response);
			if (answer == null)
				return PartnerSyncResult.Error;
			PartnerSyncResult result = PartnerSyncResult.Synced;
			foreach (XElement p in answer.Elements("P"))
			{
				string pEdrpou = (string)p.Attribute("EDRPOU"), pDept = (string)p.Attribute("DEPT") ?? "";
				if (pEdrpou == edrpou && pDept == (dept ?? ""))
				{
					List<PartnerInfo> cards = Cards(p);
					if (cards.Count > 0)
						cards[0].CurrentRecord = true;
					DMFEnvironment.GetObject<IOrg>().UpdateOrgHistory(cards, firmCode, true, true);
					result = PartnerSyncResult.SynchronizationLocalOrgDataWithEDR;
					continue;
				}
				foreach (PartnerInfo stored in GetPartnerInfo(firmCode, pEdrpou, pDept) ?? new PartnerInfo[0])
				{
					Apply(stored, p, updateAll);
					if (result != PartnerSyncResult.SynchronizationLocalOrgDataWithEDR)
						result = PartnerSyncResult.DataReceived;
				}
			}
			return result;
		}

		/// <summary>Gives the partner the book's answer on it and notes it on the stored partner.</summary>
		private static void Apply(PartnerInfo p, XElement answer, bool overwrite)
		{
			List<PartnerInfo> cards = Cards(answer);
			p.UpdateDate = DateTime.Now;
			p.SyncStatus = cards.Count > 0 ? PartnerSyncResult.Synced : PartnerSyncResult.Error;
			if (cards.Count > 0)
			{
				cards.ForEach(c => c.PartnerId = p.PartnerId);
				p.UpdatedRecords = cards;
				p.DateFrom = cards[0].DateFrom;
				p.Altered = cards[0].Altered;
				p.IsAdding = (string)answer.Attribute("ADDED") == "1";
			}
			if (p.PartnerId <= 0)
				return;
			Db.Execute("UPDATE HBPARTNER SET DATEFROM = @p1, SYNCSTT = @p2, LASTCH = @p3 WHERE CODE = @p0", p.PartnerId, p.DateFrom, (short)p.SyncStatus, p.UpdateDate);
			if (cards.Count > 0 && overwrite)
			{
				PartnerInfo c = cards[0];
				Db.Execute("UPDATE HBPARTNER SET NAME = COALESCE(@p1, NAME), SHORTNAME = COALESCE(@p2, SHORTNAME), INDTAXNUM = COALESCE(@p3, INDTAXNUM), " +
					"CODENDS = COALESCE(@p4, CODENDS), ADR = COALESCE(@p5, ADR), ALTERED = @p6 WHERE CODE = @p0",
					p.PartnerId, c[PartnerField.FullName] ?? c.Name, c.ShotName ?? c.Name, c.IPN, c.CodeNds, c[PartnerField.Address], c.Altered ? 1 : 0);
			}
		}

		/// <summary>The cards of a partner in the book's answer, the newest first.</summary>
		private static List<PartnerInfo> Cards(XElement answer)
		{
			return answer.Elements("CARD").Select(FromCard).OrderByDescending(c => c.DateFrom).ToList();
		}

		/// <summary>A card of the central reference book: the codes as attributes, the fields as F elements.</summary>
		internal static XElement ToCard(PartnerInfo p, DateTime dateFrom)
		{
			return new XElement("CARD", new XAttribute("DATEFROM", dateFrom.ToString("yyyy-MM-dd")), new XAttribute("ALTERED", p.Altered ? 1 : 0),
				new XAttribute("EDRPOU", p.EDRPOU ?? ""), new XAttribute("DEPT", p.Dept ?? ""), new XAttribute("IPN", p.IPN ?? ""), new XAttribute("CODENDS", p.CodeNds ?? ""),
				p.FieldValues.Where(f => f.Value != null).Select(f => new XElement("F", new XAttribute("N", f.Key), f.Value)));
		}

		internal static PartnerInfo FromCard(XElement card)
		{
			string A(string name) => (string)card.Attribute(name) is string v && v != "" ? v : null;
			var p = new PartnerInfo(A("EDRPOU"), A("IPN"))
			{
				Dept = A("DEPT") ?? "",
				CodeNds = A("CODENDS"),
				DateFrom = DateTime.ParseExact(A("DATEFROM"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
				Altered = A("ALTERED") == "1",
				SyncStatus = PartnerSyncResult.Synced,
				QryStt = PartnerQryStatus.Ok,
			};
			foreach (XElement f in card.Elements("F"))
				p[(PartnerField)Enum.Parse(typeof(PartnerField), (string)f.Attribute("N"))] = f.Value;
			return p;
		}
	}
}
