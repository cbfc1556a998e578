/*
 * Exposes the program's configuration as properties and methods, each reading one named setting
 * through Settings with a fallback value, and some also passing the organisation's code. Name and
 * version values fall back to the executing assembly when no setting supplies them.
 */
using System.Reflection;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The program's configuration, read from the settings (see Settings) under the member's name.
	/// </summary>
	public class GlobalConfig : IGlobalConfig
	{
		public bool ApStoreKeys => Settings.Get("ApStoreKeys", false);
		/// <summary>
		/// The fallback given here is null rather than a number.
		/// </summary>
		public int? CheckWebGtInterval => Settings.Get<int?>("CheckWebGtInterval", null);
		public PrgInteropMode InteropMode => Settings.Get("InteropMode", PrgInteropMode.Full);
		public bool InZvit => Settings.Get("InZvit", true);
		/// <summary>Local-only, the database is reached in this process as an embedded one is.</summary>
		public bool IsEmbeddedFB => DMF.Config.DMFEnvironment.CurrEnvironment.Provider.OnlyLocal;
		public int Law => Settings.Get("Law", 0);
		public bool MergedDocumentsEditAllow => Settings.Get("MergedDocumentsEditAllow", false);
		public bool ModernView => Settings.Get("ModernView", true);
		public bool NewDocExchangeRules => Settings.Get("NewDocExchangeRules", true);
		public bool NewSignSetting => Settings.Get("NewSignSetting", true);
		/// <summary>
		/// Falls back to the executing assembly's simple name when the setting yields null.
		/// </summary>
		public string PrgName => Settings.Get("PrgName") ?? Assembly.GetExecutingAssembly().GetName().Name;
		/// <summary>
		/// Falls back to PrgName, so with neither setting present this is the assembly name too.
		/// </summary>
		public string PrgNameForSpecOp => Settings.Get("PrgNameForSpecOp") ?? PrgName;
		public GlobalCfgPrgSubType PrgSubType => Settings.Get("PrgSubType", default(GlobalCfgPrgSubType));
		public string SDOAddr => Settings.Get("SDOAddr");
		public string SDOCertInn => Settings.Get("SDOCertInn");
		public string SDOEMail => Settings.Get("SDOEMail");
		public bool UseDirectConnection => Settings.Get("UseDirectConnection", false);
		public bool UseDirectRoute => Settings.Get("UseDirectRoute", false);
		public bool UsePostConnection => Settings.Get("UsePostConnection", false);
		public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
		public string VersionRaw => Assembly.GetExecutingAssembly().GetName().Version.ToString();

		public bool CheckEDKDisabled() => Settings.Get("CheckEDKDisabled", false);

		/// <summary>
		/// The organisation's code is passed to Settings.Get with the name and fallback; the same
		/// holds for the firm-scoped settings below.
		/// </summary>
		public MailAddrType GetAddrTypeForNaklAdd2(long firmCode) => Settings.Get("AddrTypeForNaklAdd2", default(MailAddrType), firmCode);

		/// <summary>Requests to the partners' register a day; 0: off.</summary>
		public int GetContragentRequestCount() => Settings.Get("ContragentRequestCount", 0);

		public bool GovIgnoreTspError(long firmCode) => Settings.Get("GovIgnoreTspError", false, firmCode);

		public int SighKeyType(long firmCode) => Settings.Get("SighKeyType", 0, firmCode);
	}
}
