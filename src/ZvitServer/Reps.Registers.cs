using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DocFlowPublic;
using ZvitInterface;
using ZvitInterface.Mail;

namespace ZvitServer
{
	/// <summary>
	/// Queries of the state registers (asked through the special operator).
	/// </summary>
	public partial class Reps
	{
		/// <summary>
		/// The register of VAT payers on the counterparties (by EDRPOU, else by tax number): null when it holds
		/// none of them, none when the register could not be asked.
		/// </summary>
		public RegisterContragentInDPA.RegVATActualRow[] RegVATCheck(long idUser, List<RegisterContragentInDPA.RegVATReqRow> rows)
		{
			IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
			var hd = new TTransHd { DOC_TYPE = DocFlowCore.DOC_TYPE_VATREG_QUERY, FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML", RCV_EDRPOU = cfg.SDOCertInn, SDO_EDRPOU = cfg.SDOCertInn };
			XElement answer = SpecOpQuery.Ask(idUser, cfg.SDOAddr, hd, new XElement("VATQRY", rows.Select(r => new XElement("R", new XAttribute("EDRPOU", r.EDRPOU ?? ""), new XAttribute("INN", r.INN ?? "")))));
			if (answer == null)
				return new RegisterContragentInDPA.RegVATActualRow[0];
			DateTime Date(XElement r, string name) => (string)r.Attribute(name) is string d && d != "" ? DateTime.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateTime.MinValue;
			RegisterContragentInDPA.RegVATActualRow[] found = answer.Elements("R").Select(r => new RegisterContragentInDPA.RegVATActualRow
			{
				EDRPOU = (string)r.Attribute("EDRPOU"),
				INN = (string)r.Attribute("INN"),
				Name = (string)r.Attribute("NAME"),
				dtBeg = Date(r, "DTBEG"),
				dtEnd = Date(r, "DTEND"),
			}).ToArray();
			return found.Length == 0 ? null : found;
		}
	}
}
