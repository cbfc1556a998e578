using System;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The partners' reference book: partners (HBPARTNER, the DataSet's HBPARTNERONE), their groups of an
	/// organisation (HBPARTNERGRP) and addresses (HBPARTNERADR); PartnerInfo views in Partner.Info.cs, the synchronisation
	/// with the central reference book in Partner.CentralRefBook.cs.
	/// </summary>
	public partial class Partner : IPartner
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		private const string OfOrg = "SELECT P.* FROM HBPARTNER P JOIN HBPARTNERGRP G ON G.CODE = P.IDPARTNERGRP WHERE G.IDORG = @p0 ";

		private static PartnerDS NewDS()
		{
			return new PartnerDS { EnforceConstraints = false };
		}

		public PartnerDS GetPartnerDSByCode(long partnerCode, bool withAddresses = false)
		{
			PartnerDS ds = NewDS();
			Db.Fill(ds.HBPARTNERONE, "SELECT * FROM HBPARTNER WHERE CODE = @p0", partnerCode);
			if (withAddresses)
				Db.Fill(ds.HBPARTNERADR, "SELECT * FROM HBPARTNERADR WHERE IDPARTNER = @p0", partnerCode);
			return ds;
		}

		/// <summary>The organisation's partner with the code and unit (no unit: the partner without one).</summary>
		public PartnerDS GetPartnerDSByEDRPOU(string edrpou, string dept, long firmCode)
		{
			PartnerDS ds = NewDS();
			Db.Fill(ds.HBPARTNERONE, OfOrg + "AND P.NUM = @p1 AND COALESCE(P.DEPT, '') = @p2 ORDER BY P.CODE", firmCode, edrpou, dept ?? "");
			return ds;
		}

		public PartnerDS.HBPARTNERGRPDataTable GetPartnerGroupsForOrg(long firmCode)
		{
			return Db.Fill(new PartnerDS.HBPARTNERGRPDataTable(), "SELECT * FROM HBPARTNERGRP WHERE IDORG = @p0 ORDER BY NUM", firmCode);
		}

		/// <summary>Saves the changes of groups, partners and addresses (in that order); new rows get their codes.</summary>
		public PartnerDS DataSetUpdate(PartnerDS data)
		{
			Db.Save(data.HBPARTNERGRP, "HBPARTNERGRP");
			Db.Save(data.HBPARTNERONE, "HBPARTNER");
			Db.Save(data.HBPARTNERADR, "HBPARTNERADR");
			return data;
		}

		public string GetEdrpouByIPN(string ipn, long firmCode, ref string partnerName)
		{
			PartnerDS.HBPARTNERONEDataTable found = Db.Fill(new PartnerDS.HBPARTNERONEDataTable(), OfOrg + "AND P.INDTAXNUM = @p1 ORDER BY P.CODE LIMIT 1", firmCode, ipn);
			if (found.Count == 0)
				return null;
			partnerName = found[0].NAME;
			return found[0].NUM;
		}

		public void GetPartnerIPNAndNameByEDRPOU(string edrpou, string dept, long firmCode, out string ipn, out string name)
		{
			PartnerDS.HBPARTNERONEDataTable found = GetPartnerDSByEDRPOU(edrpou, dept, firmCode).HBPARTNERONE;
			ipn = found.Count > 0 && !found[0].IsNull("INDTAXNUM") ? found[0].INDTAXNUM : null;
			name = found.Count > 0 ? found[0].NAME : null;
		}
	}
}
