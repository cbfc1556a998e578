using System.Collections.Generic;
using ZvitData;

namespace ZvitInterface
{
	/// <summary>
	/// Builds partner descriptions from documents and writes them into the partner directory.
	/// </summary>
	public static class PartnerInfoUpdater
	{
		/// <summary>Field of the description and the directory column it goes to.</summary>
		private static readonly KeyValuePair<PartnerField, string>[] ColumnMap =
		{
			new KeyValuePair<PartnerField, string>(PartnerField.FullName, "NAME"),
			new KeyValuePair<PartnerField, string>(PartnerField.ShortName, "SHORTNAME"),
			new KeyValuePair<PartnerField, string>(PartnerField.Name, "SHORTNAME"),
			new KeyValuePair<PartnerField, string>(PartnerField.Address, "ADR"),
			new KeyValuePair<PartnerField, string>(PartnerField.IndTaxNum, "INDTAXNUM")
		};

		/// <summary>The buyer of each tax invoice, as the invoice names it.</summary>
		public static List<PartnerInfo> GetPartnerInfoForNaklDocs(List<NaklMainTableItem> naklDocs)
		{
			var result = new List<PartnerInfo>();
			if (naklDocs == null)
				return result;
			foreach (NaklMainTableItem item in naklDocs)
			{
				var pi = new PartnerInfo();
				pi.CardCode = item.CardCode;
				pi.FormCode = item.FormCode;
				pi.DocDate = item.DocDate;
				pi.IsNaklDoc = true;
				pi.EDRPOU = item.PartnerEdrpou;
				pi.Dept = item.DEPT_POK;
				pi.IPN = item.PartnerIpn;
				pi[PartnerField.ShortName] = item.PartnerName;
				pi[PartnerField.FullName] = item.PartnerName;
				pi[PartnerField.Address] = item.Addr;
				pi[PartnerField.Phone] = item.Phone;
				result.Add(pi);
			}
			return result;
		}

		/// <summary>The counterparty of each RTF document, as the document names it.</summary>
		public static List<PartnerInfo> GetPartnerInfoForRTFDocs(List<ZDocumentImplData> docs)
		{
			var result = new List<PartnerInfo>();
			if (docs == null)
				return result;
			foreach (ZDocumentImplData doc in docs)
			{
				var pi = new PartnerInfo();
				pi.CardCode = doc.FCardCode;
				pi.GetInfoFromRTFDoc(doc, pi);
				result.Add(pi);
			}
			return result;
		}

		/// <summary>
		/// Writes the description's values into the partner row of ds (fields left null keep the
		/// stored value). A stored partner is updated in the directory column by column; a new
		/// one (isNew) is only filled in, the caller saves it.
		/// </summary>
		public static void Update(PartnerInfo pi, IPartner partnerIntf, PartnerDS ds, bool isNew)
		{
			if (pi == null || ds == null || ds.HBPARTNERONE.Count == 0)
				return;
			PartnerDS.HBPARTNERONERow row = ds.HBPARTNERONE[0];
			var values = new Dictionary<string, string>();
			foreach (var map in ColumnMap)
			{
				string value = pi[map.Key];
				if (value != null && !values.ContainsKey(map.Value))
					values[map.Value] = value;
			}
			if (pi.IPN != null && !values.ContainsKey("INDTAXNUM"))
				values["INDTAXNUM"] = pi.IPN;
			if (pi.CodeNds != null)
				values["CODENDS"] = pi.CodeNds;

			foreach (var pair in values)
			{
				string stored = row.IsNull(pair.Key) ? null : (string)row[pair.Key];
				if (string.Equals(stored, pair.Value))
					continue;
				row[pair.Key] = pair.Value;
				if (!isNew && row.CODE > 0 && partnerIntf != null)
				{
					partnerIntf.UpdatePartnerColumn(new Dictionary<long, object> { { row.CODE, pair.Value } }, pair.Key, typeof(string));
				}
			}
		}
	}
}
