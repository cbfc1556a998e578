using System;

namespace ZvitInterface
{
	/// <summary>
	/// The automatic handler that holds an organisation's resources: the user who started it.
	/// </summary>
	[Serializable]
	public class AutoHandlerResourceParams
	{
		public long IdUser { get; set; }
	}
}
