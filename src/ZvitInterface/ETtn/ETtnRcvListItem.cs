namespace ZvitInterface.ETtn
{
	using System;

	/// <summary>
	/// One object in the list of received objects; Id is the position of the receive cursor.
	/// </summary>
	[Serializable]
	public class ETtnRcvListItem
	{
		public long Id { get; set; }
		public string ObjectType { get; set; }
		public long ObjectId { get; set; }
		public long DocumentId { get; set; }
	}
}
