using System;

namespace ZvitInterface
{
	/// <summary>
	/// Who started or stopped the automatic processing, when and where, and the state it left.
	/// </summary>
	[Serializable]
	public class OperationInitiator
	{
		public long UserId { get; set; }
		public string UserName { get; set; }
		public string MachineName { get; set; }
		public DateTime OperTime { get; set; }
		public AutoProcState State { get; set; }
		/// <summary>
		/// Next planned run of the asking organisation's processing; null when it is not planned.
		/// </summary>
		public DateTime? NextStart { get; set; }
	}
}
