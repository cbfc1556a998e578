namespace ZvitInterface.ETtn
{
	using System;

	/// <summary>
	/// The result of importing a received waybill.
	/// </summary>
	[Serializable]
	public class ETtnImportResult
	{
		public bool Result { get; set; }
		public string Message { get; set; }
		public long CardCode { get; set; }
		public DocSendStt EventStt { get; set; }
		public string EventName { get; set; }
	}
}
