/*
 * Gives static, read-only shortcuts that each ask DMFEnvironment.GetObject for one service
 * interface, so callers reach reports, documents, certificates, partners, the archive and other
 * services without resolving them themselves. The class holds no state of its own: every read of a
 * property calls GetObject again, so what comes back, and whether it is the same object each time,
 * is decided by the environment.
 */
namespace ZvitInterface
{
	using DMF.Config;
	using ZvitInterface.Archive;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Shortcuts to the service objects of the environment.
	/// </summary>
	public static class ObjHelper
	{
		/// <summary>
		/// Expression-bodied, so the lookup runs on each read rather than once; a caller that uses
		/// the service several times in a row can keep the result in a local.
		/// </summary>
		public static IReps GetReps => DMFEnvironment.GetObject<IReps>();
		public static IRTFs GetRTFs => DMFEnvironment.GetObject<IRTFs>();
		/// <summary>
		/// Asks for the same interface type as GetRTFs, so both names reach whatever the
		/// environment holds for IRTFs.
		/// </summary>
		public static IRTFs GetRtfDoc => DMFEnvironment.GetObject<IRTFs>();
		public static IGlobalConfig GetGlobalConfig => DMFEnvironment.GetObject<IGlobalConfig>();
		public static INakl GetNakl => DMFEnvironment.GetObject<INakl>();
		public static ICert GetCert => DMFEnvironment.GetObject<ICert>();
		public static IGovQry GetGovQry => DMFEnvironment.GetObject<IGovQry>();
		public static IJournalEvents GetJournalEvents => DMFEnvironment.GetObject<IJournalEvents>();
		public static IOrg GetOrg => DMFEnvironment.GetObject<IOrg>();
		public static IRTFTmpl GetRTFTmpl => DMFEnvironment.GetObject<IRTFTmpl>();
		/// <summary>
		/// Asks for IRTFTmpl just as GetRTFTmpl does; the two names lead to the same lookup.
		/// </summary>
		public static IRTFTmpl GetRFTmpl => DMFEnvironment.GetObject<IRTFTmpl>();
		public static IBlockResource GetBlockedResource => DMFEnvironment.GetObject<IBlockResource>();
		/// <summary>
		/// Some members here drop the Get prefix (DocCryptCert, SignSettings, ExciseLicense,
		/// APControl, Progress, Arc, SevOvv, NBUStat), but the lookup works the same way.
		/// </summary>
		public static IDocCryptCert DocCryptCert => DMFEnvironment.GetObject<IDocCryptCert>();
		public static IPartner GetPartner => DMFEnvironment.GetObject<IPartner>();
		/// <summary>
		/// Asks for IPartner just as GetPartner does.
		/// </summary>
		public static IPartner GetIPartner => DMFEnvironment.GetObject<IPartner>();
		public static ISignSettings SignSettings => DMFEnvironment.GetObject<ISignSettings>();
		public static IComparison GetComparison => DMFEnvironment.GetObject<IComparison>();
		public static IUser GetUser => DMFEnvironment.GetObject<IUser>();
		public static IRDHistory GetRDHistory => DMFEnvironment.GetObject<IRDHistory>();
		public static IZMail GetIMail => DMFEnvironment.GetObject<IZMail>();
		public static IExciseLicense ExciseLicense => DMFEnvironment.GetObject<IExciseLicense>();
		public static IAPServiceControl APControl => DMFEnvironment.GetObject<IAPServiceControl>();
		public static IProgress Progress => DMFEnvironment.GetObject<IProgress>();
		public static ISpecOp GetSpecOp => DMFEnvironment.GetObject<ISpecOp>();
		public static IManageRolesData GetManageRolesData => DMFEnvironment.GetObject<IManageRolesData>();
		public static IArchive Arc => DMFEnvironment.GetObject<IArchive>();
		public static IWebSupport GetWebSupport => DMFEnvironment.GetObject<IWebSupport>();
		public static IPersons GetPersons => DMFEnvironment.GetObject<IPersons>();
		public static IPct GetPct => DMFEnvironment.GetObject<IPct>();
		public static IRefBook GetRefBook => DMFEnvironment.GetObject<IRefBook>();
		public static ISevOvv SevOvv => DMFEnvironment.GetObject<ISevOvv>();
		public static INBUStat NBUStat => DMFEnvironment.GetObject<INBUStat>();
	}
}
