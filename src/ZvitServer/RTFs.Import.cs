using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DMF.Config;
using DMF.Document;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents made from an ERP's file on the organisation's template.
	/// </summary>
	public partial class RTFs
	{
		/// <summary>
		/// A new document of the template <see cref="RTFDocCrtParam.CharCode"/> holding the values of the ERP's XML
		/// (an element without child elements gives the template's field of its name); null when there is no such
		/// template or the file fills none of its fields.
		/// </summary>
		public ZDocumentImplData Import_Optima(Guid streamId, RTFDocCrtParam param)
		{
			var tmpl = Db.Fill(new ZvitData.RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE CHARCODE = @p0 ORDER BY CODE DESC LIMIT 1", param.CharCode);
			if (tmpl.Count == 0 || tmpl[0].IsNull("RTFDOC"))
				return null;
			RTFDocument doc = RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString(tmpl[0].RTFDOC));
			var xml = new XmlDocument();
			using (var ms = new MemoryStream(DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(streamId)))
				xml.Load(ms);
			int filled = 0;
			foreach (XmlElement el in xml.SelectNodes("//*").Cast<XmlElement>().Where(e => !e.HasChildNodes || e.ChildNodes.Cast<XmlNode>().All(n => n is XmlText)))
			{
				string field = doc.Properties.Select(p => p.Name).FirstOrDefault(n => string.Equals(n, el.LocalName, StringComparison.OrdinalIgnoreCase));
				if (field != null)
				{
					doc.SetValue(field, el.InnerText);
					filled++;
				}
			}
			if (filled == 0)
				return null;
			return NewCard(doc, param, tmpl[0]);
		}

		/// <summary>Stores the new document as a card of the organisation (CARD and its RDCARD, outgoing).</summary>
		private static ZDocumentImplData NewCard(RTFDocument doc, RTFDocCrtParam param, ZvitData.RTFTmplDS.RDTEMPLATERow tmpl)
		{
			string charCode = tmpl.CHARCODE;
			long formCode = Db.Scalar<long>("SELECT CODE FROM FORMS WHERE CHARCODE = @p0", charCode);
			if (formCode == 0)
			{
				formCode = Db.NextId("FORMS");
				Db.Execute("INSERT INTO FORMS (CODE, CHARCODE, NAME) VALUES (@p0, @p1, @p2)", formCode, charCode, tmpl["NAME"] as string ?? charCode);
			}
			long card = Db.NextId("CARD");
			string guid = Guid.NewGuid().ToString();
			DateTime perDate = param.PerDate == default ? DateTime.Today : param.PerDate;
			Db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, PERDATE, PERTYPE, FORM, IDORG, MODUSER, CHARCODE, FORMNAME, DOCID, SENDSTT, DOCSTATUS, DOCDATA, CREATEDATE, MODDATE) " +
				"VALUES (@p0, 0, 0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, 0, 0, @p9, @p10, @p10)",
				card, perDate, (int)EPeriodType.None, formCode, param.IDOrg, param.CrtUserId, charCode, tmpl["NAME"] as string ?? charCode, guid,
				Encoding.UTF8.GetBytes(doc.ToBinaryString()), DateTime.Now);
			Db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE, SDOCTYPE, ROUTE, ROUTEPOSITION, GUID, PARTCODE) VALUES (@p0, @p0, @p1, @p2, @p3, 0, @p4, @p5)",
				card, charCode, tmpl.IsNull("SDOCTYPE") ? null : tmpl["SDOCTYPE"], (int)RTFDocRoute.Outgoing, guid, (int)param._RtfDocPart);
			ObjHelper.GetReps.AddCardJournalOper(card, null, OperFileType.Import, DocSendStt.Created, null, null, operator_name: Db.Scalar<string>("SELECT NAME FROM USERS WHERE CODE = @p0", (int)param.CrtUserId));
			return new ZDocumentImplData(doc)
			{
				FCardCode = card,
				FormCode = formCode,
				InitIdOrg = param.IDOrg,
				FDocumentName = tmpl["NAME"] as string,
				IsNew = true,
				FTmpl = new ZRTFTemplateImplData { CardCode = card, CharCode = charCode, GUID = guid, Route = RTFDocRoute.Outgoing, RtfDocTmpl = doc }
			};
		}
	}
}
