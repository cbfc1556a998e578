namespace ZvitInterface.ETtn
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The answer of the central database to a request for the list of received objects.
	/// </summary>
	[Serializable]
	public class ETtnRcvList
	{
		public bool Result { get; set; }
		public string Message { get; set; }
		public List<ETtnRcvListItem> Items { get; set; }
	}
}
