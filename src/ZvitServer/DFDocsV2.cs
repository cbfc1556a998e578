using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZvitDocFlowInterface.Rst.V2;
using ZvitInterface;
using ZvitInterface.RstCommon;

namespace ZvitServer
{
	/// <summary>
	/// Searches over the organisation's primary documents (CARD C with their RDCARD R) and their tags (CARDTAG,
	/// the tags being the reference book HBTAG).
	/// </summary>
	public class DFDocsV2 : IDFDocsV2
	{
		/// <summary>
		/// The organisation's primary documents that meet every condition: a column (of RDCARD when it has one,
		/// else of CARD) compared with the value, or the raw expressions given for the section RTF as they are.
		/// The codes (with each card's number, date and char code) come back in the register of primary documents, in both items.
		/// </summary>
		public (LightweightSerializableDS<DataSet>, DFDocSeekRstParams) GetDocRst(DFDocSeekRstParams param)
		{
			var args = new List<object> { param.IdOrg };
			string sql = "SELECT DISTINCT C.CODE, C.DOCNUM, C.DOCDATE, C.CHARCODE FROM CARD C JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0";
			HashSet<string> rdColumns = StartupConnect.Db.Columns("RDCARD");
			foreach (Condition c in param.Conditions ?? new ConditionsCollection())
			{
				if (c.SectionConditions != null)
				{
					foreach (ConditionInSection s in c.SectionConditions.Where(s => s.Section == "RTF"))
						sql += " AND (" + s.RawExpression + ")";
					continue;
				}
				string column = (rdColumns.Contains(c.Name) ? "R." : "C.") + c.Name;
				string p = "@p" + args.Count;
				switch (c.Type)
				{
					case ConditionType.DateGreaterOrEqual:
						sql += " AND " + column + " >= " + p;
						args.Add(Convert.ToDateTime(c.Value));
						break;
					case ConditionType.In:
						sql += " AND " + column + " = ANY(" + p + ")";
						args.Add(((IEnumerable)c.Value).Cast<object>().Select(v => Convert.ToInt64(v)).ToArray());
						break;
					default:
						sql += " AND " + column + " = " + p;
						args.Add(c.DataType != null ? Convert.ChangeType(c.Value, c.DataType) : c.Value);
						break;
				}
			}
			var ds = new PrimaryDocRstDS();
			StartupConnect.Db.Fill(ds.DOCRST, sql + " ORDER BY C.CODE", args.ToArray());
			param.PrimaryDocRstDS = new LightweightSerializableDS<PrimaryDocRstDS>(ds);
			return (new LightweightSerializableDS<DataSet>(ds), param);
		}

		/// <summary>Puts the tag on the documents (once each), with who did it and when.</summary>
		public void SetDocHBTag(int idTag, long[] cardCodes, string userLogin)
		{
			foreach (long card in cardCodes)
				StartupConnect.Db.Execute("INSERT INTO CARDTAG (CARDCODE, IDTAG, USERLOGIN, MODDATE) VALUES (@p0, @p1, @p2, @p3) " +
					"ON CONFLICT (CARDCODE, IDTAG) DO UPDATE SET USERLOGIN = @p2, MODDATE = @p3", card, idTag, userLogin, DateTime.Now);
		}
	}
}
