using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The invoice journal's rows, the packets of invoices and the registration queries.
	/// </summary>
	public partial class Nakl
	{
		/// <summary>Journal operations that mark an invoice received from its seller.</summary>
		internal const string ReceivedOper = "EXISTS (SELECT 1 FROM CARDJOURNALOPER J WHERE J.CARDCODE = C.CODE AND J.OPERTYPE = 14)";

		private static NaklMoveType MoveType(DataRow r)
		{
			// an invoice taken in from another firm (by its code) or from a unit of the organisation is an incoming one
			NaklMoveType move = r.IsNull("MOVETYPE") ? NaklMoveType.emtNone : (NaklMoveType)Convert.ToInt32(r["MOVETYPE"]);
			if (move == NaklMoveType.FirmEdrpou || move == NaklMoveType.FirmDept)
				return NaklMoveType.Incoming;
			if (move != NaklMoveType.emtNone)
				return move;
			return Convert.ToBoolean(r["RECEIVED"]) ? NaklMoveType.Incoming : NaklMoveType.Outcoming;
		}

		private static int? Int(DataRow r, string column) => r.IsNull(column) ? (int?)null : Convert.ToInt32(r[column]);

		/// <summary>
		/// The invoices (card, form, period, both parties and statuses) in the order of the codes; codes with no card are left out.
		/// </summary>
		public List<NaklMainTableItem> GetMainTableDataList(List<long> cardCodes)
		{
			if (cardCodes == null || cardCodes.Count == 0)
				return new List<NaklMainTableItem>();
			DataTable t = Db.Select("SELECT C.CODE, C.IDORG, C.FORM, C.CHARCODE, C.FORMNAME, C.DOCDATE, C.PERDATE, C.PERTYPE, C.SENDSTT, C.DOCSTATUS, C.PEDRPOU, C.PNAME, C.PDEPT, " +
				"O.EDRPOU, O.INDTAXNUM, O.NAME, O.DEPT, N.SENDSTT AS SENDDPA, N.SENDPERSON, N.SENDER, N.INERPN, N.MOVETYPE, N.PROCTYPE, N.IGNOREROUTE, " + ReceivedOper + " AS RECEIVED " +
				"FROM CARD C LEFT JOIN ORG O ON O.CODE = C.IDORG LEFT JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.CODE = ANY(@p0)", cardCodes.ToArray());
			var items = new List<NaklMainTableItem>();
			foreach (DataRow r in t.Rows)
			{
				long card = Convert.ToInt64(r["CODE"]);
				NaklMoveType move = MoveType(r);
				items.Add(new NaklMainTableItem
				{
					CardCode = card,
					FormCode = r.IsNull("FORM") ? 0 : Convert.ToInt64(r["FORM"]),
					CHARCODE = r["CHARCODE"] as string,
					DocName = r["FORMNAME"] as string,
					DocDate = r.IsNull("DOCDATE") ? (DateTime?)null : (DateTime)r["DOCDATE"],
					PERDATE = r.IsNull("PERDATE") ? DateTime.MinValue : (DateTime)r["PERDATE"],
					PERTYPE = (EPeriodType)(Int(r, "PERTYPE") ?? 0),
					NaklType = move,
					NAKL_TYPE = move == NaklMoveType.Incoming ? 1 : 0,
					ProcType = (NaklProcSpeciality)(Int(r, "PROCTYPE") ?? 0),
					FirmEdrpou = r["EDRPOU"] as string,
					FirmIPN = r["INDTAXNUM"] as string,
					FirmName = r["NAME"] as string,
					DEPT_POK = r["PDEPT"] as string,
					PartnerEdrpou = r["PEDRPOU"] as string,
					PartnerName = r["PNAME"] as string,
					PartnerDept = r["PDEPT"] as string,
					PartnerIpn = r.IsNull("IDORG") ? null : GetIPN(card, Convert.ToInt64(r["IDORG"])),
					SendStt = (DocSendStt)(Int(r, "SENDSTT") ?? 0),
					Status = (DocStatus)(Int(r, "DOCSTATUS") ?? 0),
					SEND_DPA = Int(r, "SENDDPA"),
					SEND_PERSON = Int(r, "SENDPERSON"),
					ErpnFlg = Int(r, "INERPN") ?? 0,
					Sender = (MailAddrType)(Int(r, "SENDER") ?? 0),
					IgnoreRoute = (IgnoreRouteType)(Int(r, "IGNOREROUTE") ?? 0)
				});
			}
			return items.OrderBy(i => cardCodes.IndexOf(i.CardCode)).ToList();
		}

		/// <summary>Archived invoices stay in CARD (marked in trash), so they are read as the others are.</summary>
		public List<NaklMainTableItem> GetArcTableDataList(List<long> cardCodes) => GetMainTableDataList(cardCodes);

		/// <summary>Keeps the packet an invoice came in with its card.</summary>
		public void SaveNaklDataPacket(long cardCode, NaklPacketData packet)
		{
			using (var ms = new MemoryStream())
			{
				new BinaryFormatter().Serialize(ms, packet);
				Set(cardCode, "PACKET", ms.ToArray());
			}
		}

		/// <summary>
		/// The invoice as it goes in a packet: the packet it came in, else one made of its last signed file, the
		/// appendices (corrections linked to it), the receipts of its journal and the registration data; null when there is no card.
		/// </summary>
		public NaklPacketData GetNaklDataPacket(long cardCode, long firmCode)
		{
			byte[] saved = Db.Scalar("SELECT PACKET FROM NAKL WHERE CARDCODE = @p0", cardCode) as byte[];
			if (saved != null)
				using (var ms = new MemoryStream(saved))
					return (NaklPacketData)new BinaryFormatter().Deserialize(ms);
			DataTable card = Db.Select("SELECT C.IDORG, C.DOC_OUTID, C.SENDSTT, C.FLAGS, N.REGNUM, N.DPAREGDATE, COALESCE(N.SENDSTT, 0) AS DPA FROM CARD C LEFT JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.CODE = @p0", cardCode);
			if (card.Rows.Count == 0)
				return null;
			DataRow c = card.Rows[0];
			var packet = new NaklPacketData
			{
				DocOutId = c["DOC_OUTID"] as string,
				Status = (DocSendStt)(Int(c, "SENDSTT") ?? 0),
				Flags = (DocFlags)(Int(c, "FLAGS") ?? 0),
				DocRegNum = c["REGNUM"] as string,
				DocRegDate = c.IsNull("DPAREGDATE") ? (DateTime?)null : (DateTime)c["DPAREGDATE"],
				HasRegCancelMessage = Convert.ToInt32(c["DPA"]) == (int)NaklStatus.DpaCancelled
			};
			DataTable sign = Db.Select("SELECT SIGNFILE, GOVFILENM FROM DOCSIGN WHERE CARDCODE = @p0 ORDER BY CODE DESC LIMIT 1", cardCode);
			if (sign.Rows.Count > 0)
			{
				packet.DocSignData = sign.Rows[0]["SIGNFILE"] as byte[];
				packet.GovFileName = sign.Rows[0]["GOVFILENM"] as string;
			}
			foreach (long d1 in GetDod1CorrespToNakl(cardCode, c.IsNull("IDORG") ? 0 : Convert.ToInt64(c["IDORG"])))
			{
				byte[] data = Db.Scalar("SELECT SIGNFILE FROM DOCSIGN WHERE CARDCODE = @p0 ORDER BY CODE DESC LIMIT 1", d1) as byte[];
				if (data != null)
					packet.Dod1Data.Add(data);
			}
			foreach (DataRow j in Db.Select("SELECT FILENAME, DATAFILE, OPERTYPE, EXCHANGEWAY, REASON FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND DATAFILE IS NOT NULL AND FILETYPE IN (@p1, @p2) ORDER BY CODE",
				cardCode, (int)OperFileType.KvtDelivered, (int)OperFileType.KvtStatus).Rows)
				packet.KvtData.Add(new NaklKvtData
				{
					FileName = j["FILENAME"] as string,
					Body = j["DATAFILE"] as byte[],
					OperType = (DocSendStt)(Int(j, "OPERTYPE") ?? 0),
					ExchangeMsgWay = (ExchangeMsgWay)(Int(j, "EXCHANGEWAY") ?? 0),
					IsFinKvt = true,
					Reason = j["REASON"] as string
				});
			return packet;
		}

		/// <summary>
		/// The organisation's received invoices of the period that the tax service has not registered yet, each with
		/// the query card it is already named in (0: none); with <paramref name="ignoreWithKvt"/> those with a receipt
		/// of the tax service are left out.
		/// </summary>
		public List<NaklQueryItem> GetNaklQueries(List<long> cardCodes, DateTime? dateBeg, DateTime? dateEnd, bool ignoreWithKvt, long firmCode)
		{
			string sql = "SELECT C.CODE, C.CHARCODE, COALESCE(N.GOVQRY, 0) AS Q FROM CARD C LEFT JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 AND " + ReceivedOper +
				" AND COALESCE(N.SENDSTT, 0) NOT IN (@p1, @p2) AND (@p3::TIMESTAMP IS NULL OR C.DOCDATE >= @p3) AND (@p4::TIMESTAMP IS NULL OR C.DOCDATE <= @p4)" +
				(ignoreWithKvt ? " AND N.DPAREGDATE IS NULL" : "") + (cardCodes != null ? " AND C.CODE = ANY(@p5)" : "") + " ORDER BY C.CODE";
			return Db.Select(sql, firmCode, (int)NaklStatus.Registered, (int)NaklStatus.RegistredDPA, dateBeg, dateEnd?.Date.AddDays(1).AddTicks(-1), cardCodes?.ToArray())
				.Rows.Cast<DataRow>().Where(r => ((string)r["CHARCODE"]).IsNaklForm())
				.Select(r => new NaklQueryItem { NaklCode = Convert.ToInt64(r["CODE"]), GovQryCode = Convert.ToInt64(r["Q"]) }).ToList();
		}
	}
}
