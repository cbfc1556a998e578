namespace ZvitShared.ETtn
{
	/// <summary>
	/// Stages of an e-TTN's route through the central database (n14).
	/// </summary>
	public enum ETtnRouteKind
	{
		Unknown,
		/// <summary>The consignor sends the note to the consignee.</summary>
		SendTenToPok,
		/// <summary>The consignee answers the consignor.</summary>
		SendTenFromPok,
		/// <summary>The consignor sends the note to the driver.</summary>
		SendTenToDriver,
		/// <summary>The driver answers the consignee.</summary>
		SendTenFromDriver
	}
}
