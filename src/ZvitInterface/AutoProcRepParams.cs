using System;

namespace ZvitInterface
{
	/// <summary>
	/// Selection of an organisation's reports that automatic processing sends: the period and, when
	/// CheckNotation is set, the notation the reports carry.
	/// </summary>
	[Serializable]
	public class AutoProcRepParams
	{
		public long IdOrg { get; set; }
		public DateTime? DateStart { get; set; }
		public DateTime? DateEnd { get; set; }
		public bool CheckNotation { get; set; }
		public string Notation { get; set; }
	}
}
