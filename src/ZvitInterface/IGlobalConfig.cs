/*
 * Declares installation-wide settings. Most are get-only properties; the rest are methods, three
 * of which take an organisation code because their answer varies per organisation.
 */
namespace ZvitInterface
{
	/// <summary>
	/// Settings common to the whole installation.
	/// </summary>
	public interface IGlobalConfig
	{
		bool ApStoreKeys { get; }
		int? CheckWebGtInterval { get; }
		PrgInteropMode InteropMode { get; }
		bool InZvit { get; }
		bool IsEmbeddedFB { get; }
		/// <summary>Code of the legislation the reference books follow.</summary>
		int Law { get; }
		bool MergedDocumentsEditAllow { get; }
		bool ModernView { get; }
		bool NewDocExchangeRules { get; }
		bool NewSignSetting { get; }
		string PrgName { get; }
		string PrgNameForSpecOp { get; }
		/// <summary>
		/// Holds one of the GlobalCfgPrgSubType editions, which a caller can branch on.
		/// </summary>
		GlobalCfgPrgSubType PrgSubType { get; }
		string SDOAddr { get; }
		string SDOCertInn { get; }
		string SDOEMail { get; }
		bool UseDirectConnection { get; }
		bool UseDirectRoute { get; }
		bool UsePostConnection { get; }
		/// <summary>
		/// Version and VersionRaw are kept as two separate strings, and a caller picks the one it
		/// needs.
		/// </summary>
		string Version { get; }
		string VersionRaw { get; }
		bool CheckEDKDisabled();
		MailAddrType GetAddrTypeForNaklAdd2(long firmCode);
		int GetContragentRequestCount();
		bool GovIgnoreTspError(long firmCode);
		/// <summary>
		/// Answers with a plain int per organisation rather than an enum.
		/// </summary>
		int SighKeyType(long firmCode);
	}
}
