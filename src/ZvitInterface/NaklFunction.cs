namespace ZvitInterface
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using DMF.Document;

	/// <summary>
	/// Predicates over the forms of tax and excise invoices and the documents around them.
	/// A form is given by its char code ("J1201010": J or F for a company or a person, a five-digit
	/// group "12010" and a two-digit version "10") or by its code in the forms reference book, which is
	/// resolved to the char code once and remembered.
	/// </summary>
	public static class NaklFunction
	{
		/// <summary>The field of a tax invoice with the name of the person who drew it up.</summary>
		public const string RespPersonField = "HBOS";
		/// <summary>The field of an excise invoice with the name of the person who drew it up.</summary>
		public const string RespPersonFieldExcise = "HBOS";

		// Form groups (the five digits after J/F).
		static readonly string[] PNGroups = { "12010" };
		static readonly string[] D2Groups = { "12012" };
		static readonly string[] ExpPNGroups = { "12015" };
		static readonly string[] ExpD2Groups = { "12016" };
		static readonly string[] FuelExciseInvoiceGroups = { "13010" };
		static readonly string[] AlcoExciseInvoiceGroups = { "13020" };
		static readonly string[] ExciseUpdateGroups = { "13011", "13021" };
		static readonly string[] ExciseRequestGroups = { "13012", "13019", "13023" };
		static readonly string[] RefillRequestGroups = { "13013" };
		static readonly string[] InventoryActGroups = { "13014" };
		static readonly string[] WaybillGroups = { "13015" };
		static readonly string[] ExcEquipGroups = { "14044" };
		static readonly string[] AnswerExcEquipGroups = { "14045" };
		static readonly string[] LicenceRequestGroups = { "14031" };
		static readonly string[] LicenceFuelRequestGroups = { "14033" };
		static readonly string[] LicenceAnswerGroups = { "14032", "14041", "14042", "14043" };
		static readonly string[] LicenceStorageAnswerGroups = { "14042" };
		static readonly string[] LicenceAnswerNoParentGroups = { "14032", "14043" };
		static readonly string[] LicenceOtherGroups = { "14035" };
		static readonly string[] FuelLicenceGroups = { "14033", "14043" };
		static readonly string[] GovKvtGroups = { "15001" };
		static readonly string[] RiskInfoGroups = { "12013" };
		static readonly string[] RiskAnswerGroups = { "12014" };
		static readonly string[] NNRKGroups = { "12010", "12012" };
		static readonly string[] GovQryRequestGroups = { "13012", "13019", "13023" };
		static readonly string[] GovQryAnswerGroups = { "13022", "13018", "13024" };
		static readonly string[] PublicRegisterQryGroups = { "13030" };
		static readonly string[] ConsDataInfoGroups = { "12017" };
		static readonly string[] NBU2GNAUGroups = { "14001" };
		static readonly string[] BankGroups = { "14001", "14002" };
		static readonly string[] IFRSGroups = { "17001" };
		/// <summary>Char codes of the documents that any organisation may send, whatever its template book.</summary>
		static readonly string[] EveryDocCharCodes = { "EVERYDOC", "LETTER" };

		static readonly ConcurrentDictionary<long, string> _CharCodes = new ConcurrentDictionary<long, string>();

		static string CharCode(long formCode)
		{
			if (formCode <= 0)
				return string.Empty;
			return _CharCodes.GetOrAdd(formCode, c => ObjHelper.GetReps.GetCHARCODEByFormCode(c) ?? string.Empty);
		}

		static string Group(string charCode)
		{
			string c = (charCode ?? string.Empty).Trim().ToUpperInvariant();
			return c.Length >= 6 && (c[0] == 'J' || c[0] == 'F') ? c.Substring(1, 5) : string.Empty;
		}

		static int Version(string charCode)
		{
			string c = (charCode ?? string.Empty).Trim();
			return c.Length >= 8 && int.TryParse(c.Substring(6, 2), out int v) ? v : 0;
		}

		static bool In(string charCode, string[] groups) => groups.Contains(Group(charCode));

		static bool In(long formCode, string[] groups) => In(CharCode(formCode), groups);

		public static bool IsPNForm(this string charCode) => In(charCode, PNGroups);
		public static bool IsPNForm(this long formCode) => IsPNForm(CharCode(formCode));
		public static bool IsD2Form(this string charCode) => In(charCode, D2Groups);
		public static bool IsD2Form(this long formCode) => IsD2Form(CharCode(formCode));
		/// <summary>An adjustment form of the versions used before 2015 (up to version 6).</summary>
		public static bool IsD2FormBef2015(this long formCode) => IsD2Form(formCode) && Version(CharCode(formCode)) < 7;
		/// <summary>A tax invoice or an adjustment to it.</summary>
		public static bool IsNaklForm(this string charCode) => IsPNForm(charCode) || IsD2Form(charCode);
		public static bool IsNaklForm(this long formCode) => IsNaklForm(CharCode(formCode));
		public static bool IsNaklJurForm(this long formCode)
		{
			string c = CharCode(formCode);
			return IsNaklForm(c) && c.StartsWith("J", StringComparison.OrdinalIgnoreCase);
		}
		public static bool IsHigherThen7NaklForm(this long formCode)
		{
			string c = CharCode(formCode);
			return IsNaklForm(c) && Version(c) > 7;
		}
		public static bool IsExpProvisionPNForm(this long formCode) => In(formCode, ExpPNGroups);
		public static bool IsExpProvisionDod2Form(this long formCode) => In(formCode, ExpD2Groups);

		public static bool IsFuelExciseInvoice(this string charCode) => In(charCode, FuelExciseInvoiceGroups);
		public static bool IsFuelExciseInvoice(this long formCode) => IsFuelExciseInvoice(CharCode(formCode));
		public static bool IsAlcoExciseInvoice(this string charCode) => In(charCode, AlcoExciseInvoiceGroups);
		public static bool IsAlcoExciseInvoice(this long formCode) => IsAlcoExciseInvoice(CharCode(formCode));
		public static bool IsExciseInvoice(this string charCode) => IsFuelExciseInvoice(charCode) || IsAlcoExciseInvoice(charCode);
		public static bool IsExciseInvoice(this long formCode) => IsExciseInvoice(CharCode(formCode));
		/// <summary>An excise invoice of the first versions (before version 2).</summary>
		public static bool IsOldExciseInvoice(this long formCode)
		{
			string c = CharCode(formCode);
			return IsExciseInvoice(c) && Version(c) < 2;
		}
		public static bool IsExciseUpdate(this string charCode) => In(charCode, ExciseUpdateGroups);
		public static bool IsExciseUpdate(this long formCode) => IsExciseUpdate(CharCode(formCode));
		public static bool IsExciseRequest(this long formCode) => In(formCode, ExciseRequestGroups);
		public static bool IsRefillRequest(this long formCode) => In(formCode, RefillRequestGroups);
		public static bool IsInventoryAct(this string charCode) => In(charCode, InventoryActGroups);
		public static bool IsInventoryAct(this long formCode) => IsInventoryAct(CharCode(formCode));
		public static bool IsWaybill(this string charCode) => In(charCode, WaybillGroups);
		public static bool IsWaybill(this long formCode) => IsWaybill(CharCode(formCode));
		/// <summary>A document of the excise invoice system.</summary>
		public static bool IsExciseForm(this string charCode) =>
			IsExciseInvoice(charCode) || IsExciseUpdate(charCode) || In(charCode, RefillRequestGroups) || IsInventoryAct(charCode) || IsWaybill(charCode);
		public static bool IsExciseForm(this long formCode) => IsExciseForm(CharCode(formCode));
		/// <summary>A document registered in a unified register: a tax invoice form or an excise form.</summary>
		public static bool IsCoveringForm(this string charCode) => IsNaklForm(charCode) || IsExciseForm(charCode);
		public static bool IsCoveringForm(this long formCode) => IsCoveringForm(CharCode(formCode));

		public static bool IsExcEquip(this long formCode) => In(formCode, ExcEquipGroups);
		public static bool IsAnswerExcEquip(this long formCode) => In(formCode, AnswerExcEquipGroups);
		public static bool IsExicseLicenseRequestForm(this string charCode) => In(charCode, LicenceRequestGroups);
		public static bool IsExciseLicenseFuelRequestForm(this string charCode) => In(charCode, LicenceFuelRequestGroups);
		public static bool IsExciseLicenceAnswerForm(this string charCode) => In(charCode, LicenceAnswerGroups);
		public static bool IsExciseStorageLicenceAnswerForm(this string charCode) => In(charCode, LicenceStorageAnswerGroups);
		public static bool ExicseLicenseAnswerFormCanExistWithNoParent(this string charCode) => In(charCode, LicenceAnswerNoParentGroups);
		public static bool IsExicseLicenseForm(this string charCode) =>
			IsExicseLicenseRequestForm(charCode) || IsExciseLicenseFuelRequestForm(charCode) || IsExciseLicenceAnswerForm(charCode) || In(charCode, LicenceOtherGroups);
		public static bool IsExciseLicense1403501(this string charCode) => (charCode ?? string.Empty).Length >= 8 && Group(charCode) == "14035" && Version(charCode) == 1;
		/// <summary>The group part of a file name ("J14033") belongs to a fuel licence form.</summary>
		public static bool IsFuelExcLicGrp(this string grpCode) => In(grpCode + "00", FuelLicenceGroups);

		public static bool isGnauKvtDoc(this long formCode) => In(formCode, GovKvtGroups);
		public static bool IsGnauRiskInfoDoc(this long formCode) => In(formCode, RiskInfoGroups);
		public static bool IsGnauRiskAnswerDoc(this long formCode) => In(formCode, RiskAnswerGroups);
		public static bool IsGNAUNNRKGrpCode(this string charCode) => In(charCode, NNRKGroups);
		public static bool IsConsDataInfo(this long formCode) => In(formCode, ConsDataInfoGroups);
		public static bool IsNBU2GNAUBankInc(this long formCode) => In(formCode, NBU2GNAUGroups);
		public static bool IsBankDoc(this string charCode) => In(charCode, BankGroups);
		public static bool IsIFRS(this long formCode) => In(formCode, IFRSGroups);
		public static bool IsEveryDoc(this string charCode) => EveryDocCharCodes.Contains((charCode ?? string.Empty).Trim().ToUpperInvariant());

		public static bool isRequestGovQry(GovQryType type, long formCode) =>
			In(formCode, type == GovQryType.eReestrPublicAccess ? PublicRegisterQryGroups : GovQryRequestGroups);
		/// <summary>A query of the main kinds to the tax service; with a char code given, that is checked instead of the form.</summary>
		public static bool isRequestGovQryMainTypes(this long formCode, string charCode = null) => In(charCode ?? CharCode(formCode), GovQryRequestGroups);
		public static bool IsAnswerGovQryMainTypes(this long formCode, string charCode) => In(charCode ?? CharCode(formCode), GovQryAnswerGroups);

		/// <summary>A VAT form, which goes to the tax service on behalf of the main organisation.</summary>
		public static bool IsPDVbyMain(this int formCode) => IsNaklForm(formCode);

		/// <summary>Registration in the register is checked for tax invoice and excise forms, not for requests.</summary>
		public static bool CheckNeedSetERNNFlag(this long formCode)
		{
			string c = CharCode(formCode);
			return IsNaklForm(c) || IsExciseInvoice(c) || IsExciseUpdate(c);
		}

		/// <summary>Forms whose signer is not checked against the person who drew them up.</summary>
		public static bool SkipSignerCheck(this long formCode)
		{
			string c = CharCode(formCode);
			return IsInventoryAct(c) || In(c, RefillRequestGroups) || IsWaybill(c);
		}

		/// <summary>The tax service's gateway (postamt) is used when the installation allows it.</summary>
		public static bool CanUsePostampt(long idUser) => idUser > 0 && ObjHelper.GetGlobalConfig.UsePostConnection;

		public static string GetNumFieldName(this long formCode) => IsCoveringForm(formCode) ? "HNUM" : "DOCNUM";
		public static string GetDateFieldName(this long formCode) => IsCoveringForm(formCode) ? "HFILL" : "DOCDATE";

		public static string GetJoinedVals(List<int> values) => string.Join(",", values);

		public static NaklOpt GetNaklOpt(this long formCode)
		{
			string c = CharCode(formCode);
			if (IsExpProvisionPNForm(formCode))
				return NaklOpt.EXPPN;
			if (IsExpProvisionDod2Form(formCode))
				return NaklOpt.EXPDOD2;
			if (IsPNForm(c))
				return NaklOpt.PN;
			if (IsD2Form(c))
				return NaklOpt.NAKL;
			if (IsExciseUpdate(c))
				return NaklOpt.UPDATE;
			if (IsInventoryAct(c))
				return NaklOpt.INVENTORY;
			if (In(c, RefillRequestGroups))
				return NaklOpt.REFILL_REQUEST;
			if (IsExciseForm(c))
				return NaklOpt.EXCISE;
			return NaklOpt.RTFDoc;
		}

		public static SubSystems GetSubSystem(this long formCode)
		{
			string c = CharCode(formCode);
			if (IsExciseForm(c))
				return SubSystems.Excise;
			if (IsD2Form(c))
				return SubSystems.InvoiceNaklUpdForm;
			if (IsNaklForm(c))
				return SubSystems.Invoice;
			if (isRequestGovQryMainTypes(formCode, c) || IsAnswerGovQryMainTypes(formCode, c))
				return SubSystems.AnswerGovQry;
			if (IsIFRS(formCode))
				return SubSystems.IFRS;
			return SubSystems.RD;
		}

		/// <summary>
		/// How a tax invoice is processed, from its fields: one not given to the buyer (HORIG1 = 1) has no partner,
		/// one for a customs declaration (HTYPR 13) is a customs one, an adjustment only to the partner is OnlyAdd2.
		/// </summary>
		public static NaklProcSpeciality GetNaklProcSpec(this long formCode, VisualDocument document)
		{
			if (document == null || !IsNaklForm(formCode))
				return NaklProcSpeciality.None;
			if (Field(document, "HORIG1") == "1")
				return Field(document, "HTYPR") == "13" ? NaklProcSpeciality.Customs : NaklProcSpeciality.NoPartnerPS;
			return IsD2Form(formCode) && Field(document, "HERPN") == "1" ? NaklProcSpeciality.OnlyAdd2 : NaklProcSpeciality.None;
		}

		static string Field(VisualDocument document, string name)
		{
			return document.FieldExists(name) ? Convert.ToString(document.GetValue(name))?.Trim() : null;
		}

		/// <summary>The states a document has before it is sent: made, edited, imported or at a step of signing.</summary>
		public static bool IsPreceedingSendStatus(DocSendStt sendStt) => Array.IndexOf(new[] { DocSendStt.None, DocSendStt.Created, DocSendStt.Imported, DocSendStt.ImportedForSign,
			DocSendStt.Edition, DocSendStt.Unsigned, DocSendStt.Signed, DocSendStt.SignStart, DocSendStt.NotSigned, DocSendStt.SignedForSend, DocSendStt.SignedForSend2,
			DocSendStt.NotSent, DocSendStt.NotSended }, sendStt) >= 0;
	}
}
