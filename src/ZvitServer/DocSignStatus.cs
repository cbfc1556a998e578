using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// How signatures are checked, by the key type of the organisation (its caller passes
	/// IGlobalConfig.SighKeyType): the common settings CheckByCRL.&lt;type&gt; and CheckByOCSP.&lt;type&gt;.
	/// </summary>
	public class DocSignStatus : IDocSignStatus
	{
		public void LoadChkParams(int firmCode, ref SignCheckParams checkParams)
		{
			checkParams = new SignCheckParams
			{
				CheckByCRL = Settings.Get("CheckByCRL." + firmCode, true),
				CheckByOCSP = Settings.Get("CheckByOCSP." + firmCode, false)
			};
		}
	}
}
