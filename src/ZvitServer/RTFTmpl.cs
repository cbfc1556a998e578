using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The templates of primary documents (RDTEMPLATE). Members not written yet are in RTFTmpl.Pending.cs.
	/// </summary>
	public partial class RTFTmpl : IRTFTmpl
	{
		/// <summary>
		/// The global templates are published into the same database as the organisation's (RDTEMPLATE), so
		/// the list read by the other members is always the current one: there is no copy to refresh.
		/// </summary>
		public void RefreshGlobalTemplateList(long idUser, bool force)
		{
		}
	}
}
