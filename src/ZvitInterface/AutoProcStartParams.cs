using System;
using System.Collections.Generic;

namespace ZvitInterface
{
	/// <summary>
	/// Configuration of one organisation's automatic processing: its common parameters and, per item,
	/// the item's settings by name. Only the items listed in ItemParams run.
	/// </summary>
	[Serializable]
	public class AutoProcStartParams
	{
		public long IdOrg { get; set; }
		public long IdUser { get; set; }
		public AutoProcCommonParams CommonParams { get; set; }
		public Dictionary<LogEnum, Dictionary<string, object>> ItemParams { get; set; }
	}
}
