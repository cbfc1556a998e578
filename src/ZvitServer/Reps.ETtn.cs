using System;
using System.Data;
using System.Xml;
using ZvitInterface;
using ZvitInterface.ETtn;

namespace ZvitServer
{
	/// <summary>
	/// The e-TTN received from the central database (ETTN: the object's card and each document of it received,
	/// by the database's id CDB_ID on the document's root and its STATE on the signed envelope).
	/// </summary>
	public partial class Reps : IETtnImport
	{
		public long? GetExistsCardCode(long firmCode, long objectId)
		{
			long code = Db.Scalar<long>("SELECT MAX(CARDCODE) FROM ETTN WHERE IDORG = @p0 AND OBJECTID = @p1", firmCode, objectId);
			return code > 0 ? code : (long?)null;
		}

		/// <summary>The document of the object was received: its state's name and when.</summary>
		public bool IsEttnExists(long firmCode, long objectId, long documentId, out string description, out DateTime? date)
		{
			DataTable t = Db.Select("SELECT STATE, RCVDATE FROM ETTN WHERE IDORG = @p0 AND OBJECTID = @p1 AND DOCUMENTID = @p2 ORDER BY CODE", firmCode, objectId, documentId);
			description = t.Rows.Count > 0 ? EttnState(t.Rows[0]["STATE"] as string).Item2 : null;
			date = t.Rows.Count > 0 ? (DateTime?)t.Rows[0]["RCVDATE"] : null;
			return t.Rows.Count > 0;
		}

		/// <summary>
		/// Keeps a received e-TTN (a tax-format DECLAR with its SIGN_ENVELOPE) as the organisation's incoming
		/// document: a new card, or the object's card (<paramref name="cardCode"/>) takes the newer document.
		/// </summary>
		public ETtnImportResult Import(string edrpou, long firmCode, long idUser, byte[] data, long objectId, long cardCode)
		{
			var xml = new XmlDocument();
			try
			{
				using (var ms = new System.IO.MemoryStream(data ?? new byte[0]))
					xml.Load(ms);
			}
			catch (XmlException ex)
			{
				return new ETtnImportResult { Message = ex.Message };
			}
			if (!(xml.SelectSingleNode("/DECLAR/SIGN_ENVELOPE") is XmlElement envelope))
				return new ETtnImportResult { Message = "е-ТТН: відсутній елемент DECLAR/SIGN_ENVELOPE" };
			long.TryParse(xml.DocumentElement.GetAttribute("CDB_ID"), out long documentId);
			if (cardCode == 0)
			{
				ZDocImpItem item = Import("ETTN_" + objectId + ".XML", data, firmCode, idUser, DocMoveType.Incoming, NaklCheckDuplicateOptions.None, null, false);
				if (item.pImpFilesIsError != 0)
					return new ETtnImportResult { Message = string.Join(Environment.NewLine, item.ErrorList) };
				cardCode = item.pImpFilesCardCode;
			}
			else
				Db.Execute("UPDATE CARD SET DOCDATA = @p1, MODDATE = @p2 WHERE CODE = @p0", cardCode, data, DateTime.Now);
			string state = envelope.GetAttribute("STATE");
			Db.Execute("INSERT INTO ETTN (IDORG, OBJECTID, DOCUMENTID, CARDCODE, STATE, RCVDATE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", firmCode, objectId, documentId, cardCode, state, DateTime.Now);
			DataRow card = Db.Select("SELECT FORMNAME, DOCNUM FROM CARD WHERE CODE = @p0", cardCode).Rows[0];
			(DocSendStt stt, string name) = EttnState(state);
			return new ETtnImportResult { Result = true, CardCode = cardCode, EventStt = stt, EventName = name, Message = card["FORMNAME"] + " № " + card["DOCNUM"] };
		}

		/// <summary>The sending state and name of a document's signing state.</summary>
		private static (DocSendStt, string) EttnState(string state)
		{
			switch (state?.ToUpper())
			{
				case "ORIGINATOR_SIGNED": return (DocSendStt.None, "Підписано відправником");
				case "TRANSPORTER_SIGNED_LOADED": return (DocSendStt.Sent, "Підписано перевізником, який завантажив");
				case "RECIPIENT_SIGNED": return (DocSendStt.PrvF, "Підписано отримувачем");
				case "TRANSPORTER_SIGNED_UNLOADED": return (DocSendStt.Fini, "Підписано перевізником, який розвантажив");
				default: return (DocSendStt.None, state);
			}
		}
	}
}
