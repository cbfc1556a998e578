using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DMF.Document;
using DMF.Storage.SQLKeeper;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Comparing the organisation's incoming primary documents with the outgoing documents they are based on:
	/// the outgoing documents of the base form to the same counterparty, field by field. The documents dealt with
	/// carry one of the two tags of the organisation (HBTAG) that this class keeps.
	/// </summary>
	public class AutoIncomingQUAVOTRA : IAutoIncomingQUAVOTRA
	{
		private static SQLKeeper Db => StartupConnect.Db;

		private const string DoneTag = "Звірено з документом підстави";
		private const string ErrorTag = "Розбіжність з документом підстави";

		/// <summary>The organisation's tags of the matched and of the rejected documents (added when missing).</summary>
		public void GetDoneTagName(long firmCode, ref int doneTag, ref int errorTag)
		{
			doneTag = Tag(firmCode, DoneTag);
			errorTag = Tag(firmCode, ErrorTag);
		}

		private static int Tag(long firmCode, string name)
		{
			int code = Db.Scalar<int>("SELECT CODE FROM HBTAG WHERE IDORG = @p0 AND NAME = @p1", firmCode, name);
			if (code == 0)
			{
				code = (int)Db.NextId("HBTAG");
				Db.Execute("INSERT INTO HBTAG (CODE, IDORG, NAME) VALUES (@p0, @p1, @p2)", code, firmCode, name);
			}
			return code;
		}

		/// <summary>
		/// The organisation's incoming documents of the rule's form dated in the period, from counterparties of the
		/// groups (any when none are given), that carry neither tag yet.
		/// </summary>
		public List<long> GetIncomingDocs(long firmCode, DateTime? dateBeg, DateTime? dateEnd, List<long> partnerGroups, AutoIncomingQUAVOTRARule rule)
		{
			return Db.Select("SELECT C.CODE FROM CARD C JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 AND R.ROUTE = ANY(@p1) " +
				"AND UPPER(COALESCE(R.CHARCODE, C.CHARCODE)) = UPPER(@p2) AND (@p3::TIMESTAMP IS NULL OR R.DOCDATE >= @p3) AND (@p4::TIMESTAMP IS NULL OR R.DOCDATE < @p4) " +
				"AND (CARDINALITY(@p5::BIGINT[]) = 0 OR EXISTS (SELECT 1 FROM HBPARTNER P WHERE P.IDPARTNERGRP = ANY(@p5) AND P.NUM = COALESCE(R.PEDRPOU, C.PEDRPOU))) " +
				"AND NOT EXISTS (SELECT 1 FROM CARDTAG T JOIN HBTAG H ON H.CODE = T.IDTAG WHERE T.CARDCODE = C.CODE AND H.IDORG = C.IDORG AND H.NAME IN (@p6, @p7)) ORDER BY C.CODE",
				firmCode, RTFs.Routes(RTFDocRoute.Incoming), rule.IncomingCharCode ?? "", dateBeg?.Date, dateEnd?.Date.AddDays(1), (partnerGroups ?? new List<long>()).ToArray(), DoneTag, ErrorTag)
				.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["CODE"])).ToList();
		}

		/// <summary>
		/// Whether one of the organisation's outgoing documents of the base form to the incoming document's
		/// counterparty agrees with it in every field of the rule: true when one does, false when there are such
		/// documents and none does, null when there is none.
		/// </summary>
		public bool? FindOutgoing(long firmCode, long cardCode, AutoIncomingQUAVOTRARule rule)
		{
			DataTable bases = Db.Select("SELECT B.DOCDATA FROM CARD B JOIN RDCARD R ON R.CARDCODE = B.CODE JOIN CARD I ON I.CODE = @p1 LEFT JOIN RDCARD IR ON IR.CARDCODE = I.CODE " +
				"WHERE B.IDORG = @p0 AND COALESCE(B.INTRASH, 0) = 0 AND R.ROUTE = ANY(@p2) AND UPPER(COALESCE(R.CHARCODE, B.CHARCODE)) = UPPER(@p3) " +
				"AND COALESCE(R.PEDRPOU, B.PEDRPOU) = COALESCE(IR.PEDRPOU, I.PEDRPOU) ORDER BY B.CODE DESC",
				firmCode, cardCode, RTFs.Routes(RTFDocRoute.Outgoing), rule.BaseCharCode ?? "");
			if (bases.Rows.Count == 0)
				return null;
			VisualDocument incoming = Document(Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[]);
			return incoming != null && bases.Rows.Cast<DataRow>().Select(r => Document(r["DOCDATA"] as byte[])).Where(b => b != null)
				.Any(b => rule.Fields.All(f => string.Equals(incoming.GetStringValue(f)?.Trim(), b.GetStringValue(f)?.Trim(), StringComparison.OrdinalIgnoreCase)));
		}

		private static VisualDocument Document(byte[] data) => data == null ? null : RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString(data));
	}
}
